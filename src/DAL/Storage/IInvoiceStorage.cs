namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    using System;
    using System.Collections.Generic;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    /// <summary>
    /// The journal of the documents sent to the Számlázz.hu Agent and of the answers to them.
    /// Errors of the journal are thrown as <see cref="InvoiceStorageException"/>.
    /// </summary>
    internal interface IInvoiceStorage : IInvoiceJournalCleanup
    {
        /// <summary>
        /// Stores an invoice of the order as pending. A correction names the corrected invoice, a
        /// final invoice the prepayments it deducts. The external id chosen is written back into
        /// the document.
        /// </summary>
        StoredInvoice AddPendingInvoice(
            Guid orderId,
            InvoiceDocument document,
            int? relatedInvoiceId = null,
            IReadOnlyCollection<int> prepaymentIds = null);

        /// <summary>Stores a pending reversal of the invoice.</summary>
        StoredInvoice AddPendingReversal(int invoiceId, DateTime date, string externalId = null);

        /// <summary>Counts an attempt of sending the document, refusing one that is not to be sent.</summary>
        StoredInvoice BeginAttempt(int id);

        /// <summary>Records the Agent's answer to the running attempt.</summary>
        StoredInvoice RecordAnswer(int id, DocumentAnswer answer);

        /// <summary>Stores where the PDF of the document was saved.</summary>
        void SetPdfPath(int id, string pdfPath);

        /// <summary>The document with its lines, or null.</summary>
        StoredInvoice Get(int id);

        /// <summary>The document with the external id, or null.</summary>
        StoredInvoice GetByExternalId(string externalId);

        /// <summary>The documents of the order, oldest first.</summary>
        List<StoredInvoice> GetByOrder(Guid orderId);

        /// <summary>The latest issued invoice of the order that still has something left, or null.</summary>
        StoredInvoice GetLastActiveInvoice(Guid orderId);

        /// <summary>The issued prepayments of the order that no active final invoice deducts.</summary>
        List<StoredInvoice> GetOpenPrepayments(Guid orderId);

        /// <summary>What is left of the invoice after its corrections, or null.</summary>
        InvoiceRemainder GetRemainder(int invoiceId);

        /// <summary>
        /// The documents dated between the two days (both included), newest first, optionally
        /// filtered by a text in their numbers, external id or buyer.
        /// </summary>
        List<StoredInvoice> Find(DateTime from, DateTime to, string search = null);
    }
}
