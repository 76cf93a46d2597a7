namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// The outcome of a manual retry, with the text shown after it.
    /// </summary>
    internal sealed class RetryReport
    {
        public RetryReport(RetryOutcome outcome, string message)
        {
            Outcome = outcome;
            Message = message;
        }

        public RetryOutcome Outcome { get; }

        /// <summary>
        /// The text to show the cashier, with the invoice number filled in where there is one.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Relies on the declaration order of RetryOutcome: every outcome declared up to
        /// AlreadyExisted counts as success.
        /// </summary>
        public bool IsSuccess => Outcome <= RetryOutcome.AlreadyExisted;
    }
}
