namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// What kind of failure an Agent call ended in (see <see cref="IErrorHandler"/>). Stored as a
    /// number in the journal, so the values of the members must never change.
    /// </summary>
    internal enum AgentErrorKind
    {
        /// <summary>No error.</summary>
        None = 0,

        /// <summary>An error the plugin does not know.</summary>
        Unknown = 1,

        /// <summary>A temporary failure or no answer at all: trying again later may succeed.</summary>
        Transient = 2,

        /// <summary>The agent key is wrong or missing.</summary>
        Authorization = 3,

        /// <summary>The settings (of the account or the plugin) refuse the request.</summary>
        Configuration = 4,

        /// <summary>The external id was already issued.</summary>
        Duplicate = 5,

        /// <summary>The document asked for is not found.</summary>
        NotFound = 6,

        /// <summary>The request was rejected as unreadable or incomplete.</summary>
        InvalidRequest = 7
    }
}
