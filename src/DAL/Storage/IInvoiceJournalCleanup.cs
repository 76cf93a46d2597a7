namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    using System;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;

    /// <summary>
    /// Removes the finished documents of the invoice journal.
    /// </summary>
    internal interface IInvoiceJournalCleanup
    {
        /// <summary>
        /// Deletes the orders whose documents are all finished and dated before the day of
        /// <paramref name="before"/>; an order the front still has open (<paramref name="isOrderOpen"/>)
        /// is kept.
        /// </summary>
        InvoiceCleanupResult DeleteFinishedBefore(DateTime before, Func<Guid, bool> isOrderOpen);
    }
}
