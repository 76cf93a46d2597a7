/*
 * Maps document kinds and statuses to their texts in the UI language, and turns the answer to a
 * retry request into a RetryReport that holds an outcome and the cashier's text. Enum values
 * without a text fall back to their names, and missing invoice numbers show as a dash.
 */
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// The texts shown for a document's kind and status and for the outcome of a retry,
    /// in the UI language.
    /// </summary>
    internal static class StatusMessages
    {
        /// <summary>
        /// Shown instead of a value that is not known.
        /// </summary>
        public const string Empty = "—";
        /// <summary>
        /// Values that have no text of their own print as the enum name, so a new kind still shows
        /// something instead of failing.
        /// </summary>
        public static string KindText(DocumentKind kind)
        {
            switch (kind)
            {
                case DocumentKind.Sale: return Language.DocumentKindSale;
                case DocumentKind.Prepayment: return Language.DocumentKindPrepayment;
                case DocumentKind.Final: return Language.DocumentKindFinal;
                case DocumentKind.Correction: return Language.DocumentKindCorrection;
                case DocumentKind.Reverse: return Language.DocumentKindReverse;
                case DocumentKind.ProFormaDelete: return Language.DocumentKindProFormaDelete;
                default: return kind.ToString();
            }
        }

        /// <summary>
        /// Uses the same fallback as KindText for statuses that have no text.
        /// </summary>
        public static string StatusText(DocumentStatus status)
        {
            switch (status)
            {
                case DocumentStatus.Pending: return Language.DocumentStatusPending;
                case DocumentStatus.Success: return Language.DocumentStatusSuccess;
                case DocumentStatus.Error: return Language.DocumentStatusError;
                case DocumentStatus.Corrected: return Language.DocumentStatusCorrected;
                case DocumentStatus.Cancelled: return Language.DocumentStatusCancelled;
                case DocumentStatus.Duplicate: return Language.DocumentStatusDuplicate;
                default: return status.ToString();
            }
        }

        /// <summary>
        /// Whether a retry may be offered for the document.
        /// </summary>
        public static bool CanRetry(DocumentSummary document)
        {
            // A null document is never retryable.
            return document != null && document.CanRetry;
        }

        /// <summary>
        /// The text for the answer to a retry. <c>error</c> is set when the request failed:
        /// then there is no answer to read.
        /// </summary>
        public static RetryReport Retried(CommonResponse<DocumentResponse> response, System.Exception error = null)
        {
            // The checks run in a fixed order and the first one that applies wins: no answer,
            // refusal, empty body, already existed, duplicate, found by query, issued, and
            // otherwise the agent's error. A document that both already existed and is a duplicate
            // is reported as already existed.
            if (error != null || response == null)
            {
                return new RetryReport(RetryOutcome.NoAnswer, Language.RetryNoAnswer);
            }

            if (!response.IsSuccess)
            {
                return new RetryReport(RetryOutcome.Refused, Language.RetryRefused);
            }

            var document = response.Response;
            // A successful response without a document body is treated like no answer at all.
            if (document == null)
            {
                return new RetryReport(RetryOutcome.NoAnswer, Language.RetryNoAnswer);
            }

            if (document.AlreadyExisted)
            {
                return new RetryReport(RetryOutcome.AlreadyExisted, Language.RetryAlreadyExisted);
            }

            if (document.IsDuplicate)
            {
                // For a duplicate, the original document's number is shown; if there is none, this
                // document's number is used, and then the dash.
                var number = OrEmpty(document.Original?.InvoiceNumber ?? document.InvoiceNumber);
                return new RetryReport(RetryOutcome.Duplicate, string.Format(Language.RetryDuplicate, number));
            }

            if (document.FoundByQuery)
            {
                return new RetryReport(RetryOutcome.FoundByQuery, string.Format(Language.RetryFoundByQuery, OrEmpty(document.InvoiceNumber)));
            }

            if (document.IsSuccess)
            {
                return new RetryReport(RetryOutcome.Issued, string.Format(Language.RetryIssued, OrEmpty(document.InvoiceNumber)));
            }

            // This is reached only when an answer exists but reports no success. The text is built
            // from the document's error kind, code and message.
            return new RetryReport(RetryOutcome.AgentError, CashierMessages.InvoiceNotIssued(document.ErrorKind, document.ErrorCode, document.ErrorMessage));
        }

        public static string OrEmpty(string value)
        {
            // A value that TrimToNull turns into null shows as Empty, the dash.
            return value.TrimToNull() ?? Empty;
        }
    }
}
