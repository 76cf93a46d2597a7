using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// A row of the status window: a document and the texts of its columns.
    /// </summary>
    internal sealed class InvoiceStatusItem
    {
        public InvoiceStatusItem(DocumentSummary document)
        {
            Document = document;
        }

        public DocumentSummary Document { get; }

        /// <summary>
        /// The document's date has no time; the fixed pattern matches the details panel.
        /// </summary>
        public string Date => Document.Date.ToString("yyyy.MM.dd");
        public string Kind => StatusMessages.KindText(Document.Kind);
        public string InvoiceNumber => StatusMessages.OrEmpty(Document.InvoiceNumber);
        public string OrderNumber => StatusMessages.OrEmpty(Document.OrderNumber);
        public string Buyer => StatusMessages.OrEmpty(Document.BuyerName);
        /// <summary>
        /// Two decimals with the culture's grouping, like the lines' amounts.
        /// </summary>
        public string Gross => Document.GrossTotal.ToString("N2");
        public string Status => StatusMessages.StatusText(Document.Status);
        public string Attempts => Document.Attempts.ToString();

        /// <summary>
        /// The list of the order's other documents shows each row by this text.
        /// </summary>
        public override string ToString() => $"{Date}  {Kind}  {InvoiceNumber}  {Status}";
    }
}
