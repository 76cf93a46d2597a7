/*
 * Summarizes a stored document for modules: its identity, kind and status, totals, and links to
 * related, final, cancelling and duplicate documents. It also carries the sending history with the
 * last error and PDF availability. DocumentDetails adds the comment, the buyer, the priced lines
 * and the other documents of the same order. DocumentLineData extends an invoice line with net and
 * VAT figures.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// What a module must know about a stored document.
    /// </summary>
    internal class DocumentSummary
    {
        public int Id { get; set; }

        public DocumentKind Kind { get; set; }

        public DocumentStatus Status { get; set; }

        public Guid OrderId { get; set; }

        public string OrderNumber { get; set; }

        public string ExternalId { get; set; }

        public DateTime Date { get; set; }

        public DateTime CreatedAt { get; set; }

        public string InvoiceNumber { get; set; }

        public string PaymentMethod { get; set; }

        /// <summary>
        /// Masked when serialized through PersonalDataContractResolver. Every other field of the
        /// summary stays readable in such output.
        /// </summary>
        [Attributes.PersonalData]
        public string BuyerName { get; set; }

        [Attributes.PersonalData]
        public string BuyerTaxNumber { get; set; }

        public decimal NetTotal { get; set; }

        public decimal VatTotal { get; set; }

        public decimal GrossTotal { get; set; }

        public int? RelatedInvoiceId { get; set; }

        public string RelatedInvoiceNumber { get; set; }

        public int? FinalInvoiceId { get; set; }

        public int? CancelledById { get; set; }

        public int? DuplicateOfId { get; set; }

        public int Attempts { get; set; }

        public DateTime? LastAttemptAt { get; set; }

        public DateTime? AnsweredAt { get; set; }

        /// <summary>
        /// These are the last Agent error's code, message and kind, in the same shape
        /// DocumentResponse and QueryTaxpayerResponse use.
        /// </summary>
        public int? ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public AgentErrorKind ErrorKind { get; set; }

        public bool HasPdf { get; set; }

        public bool CanRetry { get; set; }

        public int MaxAttempts { get; set; }
    }

    /// <summary>
    /// One document in full: its buyer, its lines and the other documents of its order.
    /// </summary>
    internal class DocumentDetails : DocumentSummary
    {
        public string Comment { get; set; }

        public InvoiceBuyerData Buyer { get; set; }

        /// <summary>
        /// Both lists start empty, so details built without them still have counts.
        /// GetInvoiceResponse.LogView reads these counts.
        /// </summary>
        public List<DocumentLineData> Lines { get; set; } = new List<DocumentLineData>();

        public List<DocumentSummary> OrderDocuments { get; set; } = new List<DocumentSummary>();
    }

    /// <summary>
    /// An invoice line as stored. It keeps the requested GrossAmount and adds the net unit price
    /// and the net, VAT and gross amounts.
    /// </summary>
    internal class DocumentLineData : InvoiceLineData
    {
        public decimal NetUnitPrice { get; set; }

        public decimal Net { get; set; }

        public decimal Vat { get; set; }

        public decimal Gross { get; set; }
    }
}
