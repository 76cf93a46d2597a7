using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// What the cashier did in the invoice details window.
    /// </summary>
    internal enum InvoiceDataEditOutcome
    {
        /// <summary>
        /// Closed without saving or clearing: the stored details stay as they are.
        /// </summary>
        Cancelled,

        /// <summary>
        /// The details were checked and are to be stored.
        /// </summary>
        Saved,

        /// <summary>
        /// The order's details are to be removed.
        /// </summary>
        Cleared
    }

    /// <summary>
    /// The outcome of the invoice details window, with the buyer to store when it was saved.
    /// </summary>
    internal sealed class InvoiceDataEditResult
    {
        public InvoiceDataEditResult(InvoiceDataEditOutcome outcome, InvoiceBuyerData buyer)
        {
            Outcome = outcome;
            Buyer = buyer;
        }

        public InvoiceDataEditOutcome Outcome { get; }

        /// <summary>
        /// Normalized and valid when Saved; null otherwise.
        /// </summary>
        public InvoiceBuyerData Buyer { get; }
    }
}
