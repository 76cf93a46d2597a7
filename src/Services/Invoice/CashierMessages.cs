using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// The texts the cashier reads on screen about invoices, built from the agent's error kind, code and message.
    /// </summary>
    internal static class CashierMessages
    {
        /// <summary>The popup when the agent rejected the invoice or could not be reached.</summary>
        public static string InvoiceNotIssued(AgentErrorKind kind, int? errorCode, string errorMessage)
        {
            // Join drops a null second part, so each non-null piece takes its own line in this
            // order: title, reason, retry hint, agent text. With AgentErrorKind.None, only the
            // title remains.
            var message = Join(Language.InvoiceNotIssued, Reason(kind));
            if (kind == AgentErrorKind.Transient)
            {
                message = Join(message, Language.InvoiceRetryLater);
            }

            // AgentText is null unless both the code and the message are present, and in that case
            // the line is simply dropped.
            return Join(message, AgentText(errorCode, errorMessage));
        }

        /// <summary>A payment the invoice cannot go out with, what to do about it is on the second line.</summary>
        public static string PaymentNotSupported(PaymentCheck check)
        {
            // Returns null for any problem other than Mixed or NotMapped.
            switch (check.Problem)
            {
                case PaymentProblem.Mixed:
                    return Join(Language.MixedPaymentNotSupported, Language.InvoiceChangePaymentOrClearDetails);
                case PaymentProblem.NotMapped:
                    return Join(string.Format(Language.PaymentTypeNotSupported, check.PaymentTypeName), Language.InvoiceChangePaymentOrClearDetails);
                default:
                    return null;
            }
        }

        /// <summary>The message when the taxpayer lookup failed.</summary>
        public static string TaxpayerCheckFailed(AgentErrorKind kind, int? errorCode, string errorMessage)
        {
            return Join(Join(Language.TaxpayerCheckFailed, Reason(kind)), AgentText(errorCode, errorMessage));
        }

        /// <summary>What the cashier can do about a failure, or null when the agent has nothing to say about one.</summary>
        public static string Reason(AgentErrorKind kind)
        {
            // Any kind not listed here, including ones added to the enum later, gets the generic
            // rejected text. Authorization and Configuration share the settings text.
            switch (kind)
            {
                case AgentErrorKind.None:
                    return null;
                case AgentErrorKind.Transient:
                    return Language.ReasonTransient;
                case AgentErrorKind.Authorization:
                case AgentErrorKind.Configuration:
                    return Language.ReasonSettings;
                case AgentErrorKind.Duplicate:
                    return Language.ReasonDuplicate;
                default:
                    return Language.ReasonRejected;
            }
        }

        /// <summary>The agent's error message with its code, or null when either is missing.</summary>
        public static string AgentText(object errorCode, string errorMessage)
        {
            // Unlike ErrorDetails, this needs both the code and the message; a blank message
            // counts as missing.
            var message = errorMessage.TrimToNull();
            if (message == null || errorCode == null)
            {
                return null;
            }

            return string.Format(Language.AgentErrorWithCode, errorCode, message);
        }

        public static string ErrorDetails(object errorCode, string errorMessage)
        {
            var message = errorMessage.TrimToNull();
            if (message == null)
            {
                return null;
            }

            // Without a code, the message is still shown, but as a technical error.
            return errorCode == null
                ? string.Format(Language.TechnicalError, message)
                : string.Format(Language.AgentErrorWithCode, errorCode, message);
        }

        public static string ErrorWithReason(AgentErrorKind kind, object errorCode, string errorMessage)
        {
            var reason = Reason(kind);
            var details = ErrorDetails(errorCode, errorMessage);

            // Both reason and details can be null, and then so is the result. The reason is
            // checked here because Join with a null first part would start the text with a line
            // break.
            return reason != null ? Join(reason, details) : details;
        }

        private static string Join(string first, string second)
        {
            // The first part is never checked. A null first part with a non-null second gives a
            // leading newline, so callers pass a non-null first part.
            return second != null ? first + System.Environment.NewLine + second : first;
        }
    }
}
