using System;
using System.IO;
using System.Text;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Pdf
{
    /// <summary>
    /// Writes the invoice PDF the Agent answer carried into the folder the PdfFolder setting points at and
    /// records where it landed in the invoice document store.
    /// </summary>
    internal class InvoicePdfStore : IInvoicePdfStore
    {
        /// <summary>
        /// Internal so that other code can build the same file name as FileName does.
        /// </summary>
        internal const string Extension = ".pdf";

        // Characters a file name cannot hold are replaced in the invoice number the PDF is named after.
        private const char Replacement = '_';

        /// <summary>
        /// This set includes the path separators, so a number such as "E-X/12" becomes "E-X_12.pdf"
        /// and the file stays inside PdfFolder. Two numbers that differ only in such characters map
        /// to one file: "A/1" and "A:1" both become "A_1.pdf".
        /// </summary>
        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();
        private readonly ISettingsService _settings;
        private readonly IInvoiceStorage _storage;

        public InvoicePdfStore(ISettingsService settings, IInvoiceStorage storage)
        {
            _settings = settings;
            _storage = storage;
        }

        /// <summary>
        /// Apart from a null document, Save never throws; every failure is logged and swallowed.
        /// The path is recorded in storage first and only then copied onto the in-memory document,
        /// so PdfPath is set only after SetPdfPath succeeded.
        /// </summary>
        public void Save(StoredInvoice document, byte[] pdf)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            try
            {
                var path = Write(document, pdf);
                if (path == null)
                {
                    return;
                }

                _storage.SetPdfPath(document.Id, path);
                document.PdfPath = path;

                // pdf.Length is safe here because Write returns a path only for a non-empty array.
                PluginContext.Log.DebugInfo($"Document {document.Id}: the PDF is saved", new { Path = path, Bytes = pdf.Length });
            }
            catch (Exception exception)
            {
                PluginContext.Log.DebugError($"Document {document.Id} ({document.InvoiceNumber ?? "-"}): the PDF was not saved", exception);
            }
        }

        private string Write(StoredInvoice document, byte[] pdf)
        {
            // A disabled SavePdf setting or a null or empty PDF is a silent no-op, and nothing is
            // logged.
            if (!_settings.SavePdf || pdf == null || pdf.Length == 0)
            {
                return null;
            }

            // Only the document that actually owns the Számlázz.hu number keeps the PDF, a failed attempt did not
            // create a printable invoice at all.
            if (!document.IsIssued && document.Status != DocumentStatus.Duplicate)
            {
                return null;
            }

            var invoiceNumber = document.InvoiceNumber.TrimToNull();
            if (invoiceNumber == null)
            {
                PluginContext.Log.DebugWarn($"Document {document.Id}: the answer carries a PDF but no invoice number, the PDF is dropped", null);
                return null;
            }

            var directory = _settings.PdfFolder;
            var path = Path.Combine(directory, FileName(invoiceNumber));

            // a long pdf folder would otherwise surface as a database error instead of a readable message
            if (path.Length > 260)
            {
                throw new PathTooLongException($"'{path}' is longer than the 260 characters the PdfPath column holds: shorten the PdfFolder setting");
            }

            // CreateDirectory does nothing if the folder exists and creates any missing parent
            // folders.
            Directory.CreateDirectory(directory);
            // An existing file with the same name is overwritten, so saving the same invoice
            // number again replaces the earlier PDF.
            File.WriteAllBytes(path, pdf);
            return path;
        }

        internal static string FileName(string invoiceNumber)
        {
            var name = new StringBuilder(invoiceNumber.Length + Extension.Length);
            foreach (var character in invoiceNumber)
            {
                name.Append(Array.IndexOf(InvalidChars, character) < 0 ? character : Replacement);
            }

            return name.Append(Extension).ToString();
        }
    }
}
