/*
 * Answers the list and single-document queries while keeping the log short. The list logs only a
 * count and ids. A single document logs its id, kind, status, number, error code and counts, or
 * Found = false when absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    internal class GetInvoicesResponse : BaseOperationData
    {
        public List<DocumentSummary> Documents { get; set; } = new List<DocumentSummary>();

        /// <summary>
        /// For example, documents with ids 4, 7 and 9 log as Count 3 and Ids "4,7,9".
        /// </summary>
        internal override object LogView() => new
        {
            Count = Documents.Count,
            Ids = string.Join(",", Documents.Select(d => d.Id))
        };
    }

    internal class GetInvoiceResponse : BaseOperationData
    {
        public DocumentDetails Document { get; set; }

        internal override object LogView() => Document == null
            ? (object)new { Found = false }
            : new
            {
                Document.Id,
                Kind = Document.Kind.ToString(),
                Status = Document.Status.ToString(),
                Document.InvoiceNumber,
                Document.ErrorCode,
                Lines = Document.Lines.Count,
                OrderDocuments = Document.OrderDocuments.Count
            };
    }
}
