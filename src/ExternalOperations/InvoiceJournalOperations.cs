/*
 * Answers invoice journal queries from local storage. The list query returns summaries for a date
 * range and search text. The single query returns one document's details, built together with the
 * stored documents of the same order.
 */
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using System;
using System.Linq;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;

/// <summary>
/// Database reads behind the <c>GetInvoices</c>/<c>GetInvoice</c> external operations.
/// </summary>
internal class InvoiceJournalOperations : IInvoiceJournalOperations
{
    private readonly IInvoiceStorage _storage;

    public InvoiceJournalOperations(IInvoiceStorage storage)
    {
        _storage = storage;
    }

    public GetInvoicesResponse GetInvoices(GetInvoicesRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Filtering by From, To and Search is left entirely to the storage.
        var invoices = _storage.Find(request.From, request.To, request.Search);
        return new GetInvoicesResponse
        {
            Documents = invoices.Select(d => d.ToSummary()).ToList()
        };
    }

    public GetInvoiceResponse GetInvoice(GetInvoiceRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // An unknown Id yields null here.
        var document = _storage.Get(request.Id);

        // When no document is found, Document stays null instead of throwing; otherwise the
        // documents stored under its OrderId are passed into ToDetails.
        return new GetInvoiceResponse
        {
            Document = document == null ? null : document.ToDetails(_storage.GetByOrder(document.OrderId))
        };
    }
}
