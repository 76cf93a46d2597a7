using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities
{
    /// <summary>
    /// A document sent (or to be sent) to the Számlázz.hu Agent, with the last answer to it. The
    /// columns, lengths and indexes are the ones Migrations/InitialCreate creates; the decimals get
    /// precision 18 and scale 4 from PluginDbContext.
    /// </summary>
    [Table("Invoices")]
    internal class InvoiceRecord : BaseEntity<int>
    {
        /// <summary>The kind of the document, stored as a number.</summary>
        public DocumentKind Kind { get; set; }

        /// <summary>The order the document belongs to.</summary>
        [Index]
        public Guid OrderId { get; set; }

        /// <summary>The number of the order.</summary>
        [MaxLength(50)]
        [Index]
        public string OrderNumber { get; set; }

        /// <summary>
        /// The external id sent to the Agent. Required, and unique across all documents.
        /// </summary>
        [Required]
        [MaxLength(50)]
        [Index(IsUnique = true)]
        public string ExternalId { get; set; }

        /// <summary>When the record was stored (UTC).</summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>The date of the document (a calendar day).</summary>
        [Index]
        public DateTime Date { get; set; }

        /// <summary>The payment method.</summary>
        [MaxLength(100)]
        public string PaymentMethod { get; set; }

        /// <summary>The comment on the document.</summary>
        [MaxLength(1000)]
        public string Comment { get; set; }

        /// <summary>The client type of the buyer.</summary>
        public ClientType BuyerClientType { get; set; }

        /// <summary>The name of the buyer.</summary>
        [MaxLength(255)]
        public string BuyerName { get; set; }

        /// <summary>The country of the buyer.</summary>
        [MaxLength(100)]
        public string BuyerCountry { get; set; }

        /// <summary>The ZIP code of the buyer.</summary>
        [MaxLength(20)]
        public string BuyerZip { get; set; }

        /// <summary>The city of the buyer.</summary>
        [MaxLength(100)]
        public string BuyerCity { get; set; }

        /// <summary>The address of the buyer.</summary>
        [MaxLength(255)]
        public string BuyerAddress { get; set; }

        /// <summary>The e-mail address of the buyer.</summary>
        [MaxLength(255)]
        public string BuyerEmail { get; set; }

        /// <summary>Whether the Agent e-mails the invoice to the buyer.</summary>
        public bool BuyerSendEmail { get; set; }

        /// <summary>The Hungarian tax number of the buyer.</summary>
        [MaxLength(20)]
        public string BuyerTaxNumber { get; set; }

        /// <summary>The EU VAT number of the buyer.</summary>
        [MaxLength(20)]
        public string BuyerEuTaxNumber { get; set; }

        /// <summary>The net total: the sum of the lines' net amounts.</summary>
        public decimal NetTotal { get; set; }

        /// <summary>The VAT total: the sum of the lines' VAT amounts.</summary>
        public decimal VatTotal { get; set; }

        /// <summary>The gross total: the sum of the lines' gross amounts.</summary>
        public decimal GrossTotal { get; set; }

        /// <summary>
        /// The corrected, reversed or deleted document. A foreign key into this table that does
        /// not cascade; its index comes from the key.
        /// </summary>
        public int? RelatedInvoiceId { get; set; }

        /// <summary>The related document, the navigation that makes RelatedInvoiceId a key.</summary>
        [ForeignKey("RelatedInvoiceId")]
        public InvoiceRecord RelatedInvoice { get; set; }

        /// <summary>The number of the related document.</summary>
        [MaxLength(50)]
        public string RelatedInvoiceNumber { get; set; }

        /// <summary>The final invoice that deducts this prepayment (not checked by the database).</summary>
        [Index]
        public int? FinalInvoiceId { get; set; }

        /// <summary>The first document that cancelled this one (not checked by the database).</summary>
        public int? CancelledById { get; set; }

        /// <summary>Whether a correction was issued for this document.</summary>
        public bool IsCorrected { get; set; }

        /// <summary>The document whose number this one got (not checked by the database).</summary>
        public int? DuplicateOfId { get; set; }

        /// <summary>The number of attempts begun.</summary>
        public int Attempts { get; set; }

        /// <summary>When the last attempt began (UTC).</summary>
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>When the last answer was recorded (UTC); null while the document is pending.</summary>
        public DateTime? AnsweredAt { get; set; }

        /// <summary>Whether the last answer was a success.</summary>
        public bool IsSuccess { get; set; }

        /// <summary>The number of the issued document.</summary>
        [MaxLength(50)]
        [Index]
        public string InvoiceNumber { get; set; }

        /// <summary>The Agent's id of the document.</summary>
        public long? DocumentId { get; set; }

        /// <summary>The outstanding amount the Agent answered.</summary>
        public decimal? Outstanding { get; set; }

        /// <summary>The Agent's error code of the last answer.</summary>
        public int? ErrorCode { get; set; }

        /// <summary>The error message of the last answer.</summary>
        [MaxLength(1000)]
        public string ErrorMessage { get; set; }

        /// <summary>The kind of the last error, stored as a number.</summary>
        public AgentErrorKind ErrorKind { get; set; }

        /// <summary>The path of the saved PDF.</summary>
        [MaxLength(260)]
        public string PdfPath { get; set; }

        /// <summary>
        /// The lines of the document, the other end of <see cref="InvoiceLineRecord.Invoice"/>.
        /// Starts empty, so a new record takes lines at once; deleting the record deletes them.
        /// </summary>
        public ICollection<InvoiceLineRecord> Lines { get; set; } = new List<InvoiceLineRecord>();
    }
}
