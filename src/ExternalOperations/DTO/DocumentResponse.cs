using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// The Agent answer to a submission: an invoice or a reversal.
    /// </summary>
    internal class DocumentResponse : BaseOperationData
    {
        /// <summary>
        /// On failure, the error code, message and kind describe why.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>Nothing had to be submitted.</summary>
        public bool NothingToDo { get; set; }

        /// <summary>The document had been created already.</summary>
        public bool AlreadyExisted { get; set; }

        /// <summary>The document already exists in Számlázz.</summary>
        public bool IsDuplicate { get; set; }

        /// <summary>
        /// The document was found in Számlázz by Query document.
        /// </summary>
        public bool FoundByQuery { get; set; }

        public DocumentSummary Document { get; set; }

        public DocumentSummary Original { get; set; }

        /// <summary>The assigned number.</summary>
        public string InvoiceNumber { get; set; }

        public int? ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public AgentErrorKind ErrorKind { get; set; }

        public bool PrepaymentUnfinished { get; set; }
    }
}
