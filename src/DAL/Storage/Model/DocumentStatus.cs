namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// The state of a stored document, computed from its record (InvoiceRecordMapping.Status),
    /// never stored.
    /// </summary>
    internal enum DocumentStatus
    {
        /// <summary>Not answered yet: not sent, or the outcome of the last attempt is unknown.</summary>
        Pending,

        /// <summary>Issued by the Agent.</summary>
        Success,

        /// <summary>The last attempt failed.</summary>
        Error,

        /// <summary>Issued, and corrected by a corrective invoice since.</summary>
        Corrected,

        /// <summary>Issued, and reversed or deleted since.</summary>
        Cancelled,

        /// <summary>The Agent answered with the number of another stored document.</summary>
        Duplicate,

        /// <summary>Sent and accepted; counts as a success in the answers (nothing sets it yet).</summary>
        Sent,

        /// <summary>Synchronised with the Agent; counts as a success in the answers (nothing sets it yet).</summary>
        Synced
    }
}
