/*
 * Sends a stored document to the Számlázz Agent and stores the answer along with any returned PDF.
 * A reversal is sent against its related invoice number. Sale, prepayment, final and correction
 * documents are generated as invoices, and any other kind is refused. An attempt is begun in
 * storage before each Agent call. When the Agent reports a duplicate, Query document searches by
 * external id and then by order number. A hit is accepted only if its type, date, order number,
 * gross total and number fit this document.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Pdf;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending
{
    /// <summary>
    /// Sends a stored document to the Számlázz Agent and records its answer.
    ///
    /// A document the Agent reports as a duplicate is looked up with <see cref="Find"/>.
    /// </summary>
    internal class DocumentSender : IDocumentSender
    {
        private readonly IServiceProvider _services;
        private readonly IRequestFactory _factory;
        private readonly IInvoiceStorage _storage;
        private readonly IInvoicePdfStore _pdf;

        public DocumentSender(
            IServiceProvider services,
            IRequestFactory factory,
            IInvoiceStorage storage,
            IInvoicePdfStore pdf)
        {
            _services = services;
            _factory = factory;
            _storage = storage;
            _pdf = pdf;
        }

        /// <summary>
        /// Resolved from the service provider on every access rather than held in a field.
        /// </summary>
        private ISzamlazzAPI Api => _services.GetRequiredService<ISzamlazzAPI>();

        public SendResult Send(int id)
        {
            // An unknown id throws before any attempt is begun or anything is sent.
            var document = _storage.Get(id)
                ?? throw new InvoiceStorageException($"Document {id} is not stored");

            if (document.Kind == DocumentKind.Reverse)
            {
                return SendReversal(document);
            }

            // Only kinds with an Agent type code are generated. The rest throw
            // NotSupportedException before any attempt is begun.
            if (TypeOf(document.Kind) == null)
            {
                throw new NotSupportedException(
                    $"{document.Kind} documents are not sent: a prepayment is cancelled by a reversal");
            }

            return SendInvoice(document);
        }

        private SendResult SendReversal(StoredInvoice document)
        {
            var request = _factory.CreateReverse(
                document.RelatedInvoiceNumber, document.Date, document.ExternalId);

            // The attempt is begun before the Agent call. Its return value is not used here,
            // unlike in SendInvoice.
            _storage.BeginAttempt(document.Id);

            var response = Api.ReverseInvoice(request);

            // The answer is stored whether or not the Agent succeeded. A PDF is passed only when
            // the response has a body.
            return new SendResult
            {
                Document = Store(document.Id, DocumentAnswer.From(response), response.Body?.Pdf)
            };
        }

        private SendResult SendInvoice(StoredInvoice document)
        {
            var request = _factory.CreateInvoice(document.ToDocument());

            // Find checks the found document against the stored state that BeginAttempt returns.
            var attempt = _storage.BeginAttempt(document.Id);

            var response = Api.GenerateInvoice(request);

            DocumentAnswer answer = null;
            // Only a duplicate error triggers the lookup. Any other failure, or a lookup that
            // fails or finds nothing, falls through and stores the Agent's own answer.
            if (!response.IsSuccess && response.ErrorKind == AgentErrorKind.Duplicate)
            {
                answer = FindAfterDuplicate(attempt, response.ErrorCode);
            }

            if (answer == null)
            {
                return new SendResult
                {
                    Document = Store(document.Id, DocumentAnswer.From(response), response.Body?.Pdf)
                };
            }

            // The Agent already holds the document: its number is used and nothing is filed a second time.
            return new SendResult
            {
                Document = Store(document.Id, answer, pdf: null),
                FoundByQuery = true
            };
        }

        private DocumentAnswer FindAfterDuplicate(StoredInvoice attempt, int? errorCode)
        {
            // Searches by external id, then by order number. A failed query is logged and treated
            // like not found, so the duplicate error itself is stored.
            var found = Find(attempt, byOrderNumber: true);

            if (found.Result == LookupResult.Failed)
            {
                PluginContext.Log.DebugWarn(
                    $"Document {attempt.Id}: Query document after error {errorCode} failed", found.Answer);
            }

            return found.Result == LookupResult.Found ? found.Answer : null;
        }

        /// <summary>
        /// The answer is stored first, and the PDF is saved against the document Record returns. If
        /// Record throws, no PDF is saved.
        /// </summary>
        private StoredInvoice Store(int id, DocumentAnswer answer, byte[] pdf)
        {
            var document = Record(id, answer);
            _pdf.Save(document, pdf);
            return document;
        }

        /// <summary>
        /// Asks the Agent for the document by the external id it was given and, when that finds
        /// nothing, by the order number.
        /// </summary>
        public DocumentLookup Find(StoredInvoice document, bool byOrderNumber)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Only invoice kinds can be queried, because Mismatch compares the found type with
            // TypeOf.
            if (TypeOf(document.Kind) == null)
            {
                throw new ArgumentException($"{document.Kind} is not an invoice", nameof(document));
            }

            var found = Query(document, _factory.CreateDocumentQuery(null, null, document.ExternalId),
                "external id");

            // The order-number query runs only when the external-id query found nothing, not when
            // it failed, and only when the order number has text.
            if (found.Result == LookupResult.NotFound && byOrderNumber &&
                document.OrderNumber.TrimToNull() != null)
            {
                found = Query(document,
                    _factory.CreateDocumentQuery(null, document.OrderNumber, null), "order number");
            }

            return found;
        }

        /// <summary>
        /// Stores the Agent's answer to the document.
        /// </summary>
        public StoredInvoice Record(int id, DocumentAnswer answer)
        {
            try
            {
                return _storage.RecordAnswer(id, answer);
            }
            catch (Exception exception)
            {
                // The answer was already given by the Agent: log it so that it is not lost with the exception.
                PluginContext.Log.DebugError(
                    $"The Agent answer to document {id} was not stored", answer);
                PluginContext.Log.DebugError("RecordAnswer failed", exception);

                // The message carries the answer's success flag, number and error code, with "-"
                // for a missing value, so the caller sees what the Agent said. The answer must not
                // be null here.
                throw new InvoiceStorageException(
                    $"The Agent answered document {id} (success: {answer.IsSuccess}, " +
                    $"number: {answer.InvoiceNumber ?? "-"}, error: {answer.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "-"}), " +
                    $"but the answer was not stored: {exception.Message}. The document stays " +
                    $"Pending; RetryInvoice checks it with Query document first.", exception);
            }
        }

        private DocumentLookup Query(
            StoredInvoice document,
            DocumentQueryXml query,
            string by)
        {
            var response = Api.QueryDocument(query);

            // A not-found error is an ordinary miss. Any other error returns Failed with the
            // Agent's code and kind, and the message is prefixed with "Query document: ".
            if (!response.IsSuccess)
            {
                if (response.ErrorKind == AgentErrorKind.NotFound)
                {
                    return new DocumentLookup { Result = LookupResult.NotFound };
                }

                return new DocumentLookup
                {
                    Result = LookupResult.Failed,
                    Answer = new DocumentAnswer
                    {
                        ErrorCode = response.ErrorCode,
                        ErrorMessage = "Query document: " + response.ErrorMessage,
                        ErrorKind = response.ErrorKind
                    }
                };
            }

            var answered = response.Body.Header;

            // A document that answers the query but fails the checks is logged and reported as
            // NotFound, so Find may go on to search by order number.
            var mismatch = Mismatch(document, response.Body);
            if (mismatch != null)
            {
                PluginContext.Log.DebugWarn(
                    $"Query document by {by} found {answered.InvoiceNumber}, which is not document {document.Id}: {mismatch}");

                return new DocumentLookup { Result = LookupResult.NotFound };
            }

            PluginContext.Log.DebugWarn(
                $"Document {document.Id} already exists in Számlázz (found by {by})",
                new { answered.InvoiceNumber, answered.Id, answered.Type });

            // The number is trimmed before it is stored, the same trimmed value that Mismatch
            // checked against storage.
            return new DocumentLookup
            {
                Result = LookupResult.Found,
                Answer = new DocumentAnswer
                {
                    IsSuccess = true,
                    InvoiceNumber = answered.InvoiceNumber.Trim(),
                    DocumentId = answered.Id
                }
            };
        }

        /// <summary>
        /// Query document finds a document by an identifier or by the order number, so a document
        /// of another type, date, order or total may answer it. Returns why the found document is
        /// not this one, or null when it is.
        /// </summary>
        private string Mismatch(StoredInvoice document, DocumentXml found)
        {
            var header = found.Header;

            // The found type must equal this kind's code; a kind with no code never matches.
            if (header.Type.TrimToNull() != TypeOf(document.Kind))
            {
                return "type " + header.Type;
            }

            // Dates are compared by day only, so different times on the same day match.
            if (header.IssueDate.Date != document.Date.Date)
            {
                return "date " + header.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            var orderNumber = document.OrderNumber.TrimToNull();
            // Skipped when the stored document has no order number.
            if (orderNumber != null && header.OrderNumber.TrimToNull() != orderNumber)
            {
                return "order number " + header.OrderNumber;
            }

            // A difference under 0.5 is the same sum, not another document
            var gross = found.Totals?.Total?.Gross;
            // Example: a stored gross of 1000.00 and a found gross of 1000.40 differ by 0.40 and
            // match. A found gross of 1000.50 differs by 0.50 and is rejected, as is a missing
            // total.
            if (gross == null || Math.Abs((decimal)gross.Value - document.GrossTotal) >= 0.5m)
            {
                return "gross total " + (gross?.ToString(CultureInfo.InvariantCulture) ?? "-");
            }

            // The number must not belong to another stored document
            var number = header.InvoiceNumber.Trim();

            // The storage result is narrowed to an exact number held by a different document. This
            // keeps one Agent document from being given to two stored ones.
            var settled = _storage.Find(header.IssueDate, header.IssueDate, number)
                .FirstOrDefault(d => d.Id != document.Id && d.InvoiceNumber == number);

            if (settled != null)
            {
                return $"the number belongs to document {settled.Id}";
            }

            return null;
        }

        /// <summary>
        /// Maps each invoice kind to the type code the Agent reports in the header. Null marks a
        /// kind that is not generated, which Send and Find refuse.
        /// </summary>
        private static string TypeOf(DocumentKind kind)
        {
            switch (kind)
            {
                case DocumentKind.Sale:
                    return "SZ";
                case DocumentKind.Prepayment:
                    return "ES";
                case DocumentKind.Final:
                    return "VS";
                case DocumentKind.Correction:
                    return "HS";
                default:
                    return null;
            }
        }
    }
}
