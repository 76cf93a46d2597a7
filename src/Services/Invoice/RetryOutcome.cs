namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// What a manual retry of a document ended in. The order matters: every outcome up to
    /// AlreadyExisted counts as success (RetryReport.IsSuccess).
    /// </summary>
    internal enum RetryOutcome
    {
        Issued,

        /// <summary>
        /// The Agent already held the invoice and the query found it.
        /// </summary>
        FoundByQuery,

        /// <summary>
        /// The Agent reported the invoice as already issued.
        /// </summary>
        Duplicate,

        /// <summary>
        /// The document had been issued before the retry.
        /// </summary>
        AlreadyExisted,

        AgentError,

        /// <summary>
        /// The document may not be retried.
        /// </summary>
        Refused,

        NoAnswer
    }
}
