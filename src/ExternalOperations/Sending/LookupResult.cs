namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending
{
    /// <summary>
    /// How looking a document up at the Agent went.
    /// </summary>
    internal enum LookupResult
    {
        /// <summary>The Agent holds no matching document.</summary>
        NotFound,

        /// <summary>The Agent holds the document; the answer carries its number.</summary>
        Found,

        /// <summary>The lookup itself failed; the answer carries the error.</summary>
        Failed
    }
}
