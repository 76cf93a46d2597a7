using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending;

/// <summary>
/// Outcome of checking whether a document's outcome can be read back at Szamlázz: the
/// answer, when the document is (or once was) with the agent, and how the check went.
/// </summary>
internal class DocumentLookup
{
    /// <summary>
    /// How the lookup went, kept apart from Answer, whose null only means there is no answer of
    /// record.
    /// </summary>
    public LookupResult Result { get; set; }

    /// <summary>
    /// The answer of record, or <c>null</c> when the document has none.
    /// </summary>
    public DocumentAnswer Answer { get; set; }
}
