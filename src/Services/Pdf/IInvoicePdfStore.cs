using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Pdf
{
    /// <summary>
    /// Keeps the PDF of an issued invoice.
    /// </summary>
    internal interface IInvoicePdfStore
    {
        /// <summary>
        /// Saves the PDF and records its path on the document. Throws only for a null document.
        /// </summary>
        void Save(StoredInvoice document, byte[] pdf);
    }
}
