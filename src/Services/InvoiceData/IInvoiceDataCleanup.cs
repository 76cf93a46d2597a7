namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData
{
    using System;

    /// <summary>
    /// The scheduled cleanup of old buyer details.
    /// </summary>
    internal interface IInvoiceDataCleanup
    {
        /// <summary>
        /// How many details are stored and which is the oldest.
        /// </summary>
        InvoiceDataSurvey Survey();

        /// <summary>
        /// Removes the details saved before the given UTC time, and the unreadable ones, except
        /// those of orders still open.
        /// </summary>
        InvoiceDataRemoval RemoveOlderThan(DateTime beforeUtc);
    }
}
