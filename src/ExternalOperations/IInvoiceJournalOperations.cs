using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// Reads of the invoice journal on the main terminal, behind the external operations of the
    /// same names.
    /// </summary>
    internal interface IInvoiceJournalOperations
    {
        /// <summary>The documents of a period, optionally filtered by a search text.</summary>
        GetInvoicesResponse GetInvoices(GetInvoicesRequest request);

        /// <summary>A document with its lines and the other documents of its order.</summary>
        GetInvoiceResponse GetInvoice(GetInvoiceRequest request);
    }
}
