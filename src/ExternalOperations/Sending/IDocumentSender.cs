using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending
{
    /// <summary>
    /// Sends a stored document to the Számlázz Agent.
    /// </summary>
    internal interface IDocumentSender
    {
        /// <summary>
        /// Throws InvoiceStorageException for an unknown id and NotSupportedException for a kind
        /// with no Agent type code.
        /// </summary>
        SendResult Send(int id);

        /// <summary>
        /// Looks the document up in Számlázz by its external id and, if asked, by its order number.
        /// </summary>
        DocumentLookup Find(StoredInvoice document, bool byOrderNumber);

        /// <summary>
        /// Stores a newly obtained answer of the Agent.
        /// </summary>
        StoredInvoice Record(int id, DocumentAnswer answer);
    }

    /// <summary>
    /// What sending a document did.
    /// </summary>
    internal class SendResult
    {
        /// <summary>
        /// The stored document after the answer was recorded.
        /// </summary>
        public StoredInvoice Document { get; set; }

        /// <summary>
        /// The answer was found by Query document after the Agent reported a duplicate.
        /// </summary>
        public bool FoundByQuery { get; set; }
    }
}
