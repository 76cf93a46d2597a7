using System.Collections.Generic;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    /// <summary>
    /// Turns one kind of order item into invoice lines.
    /// </summary>
    internal interface IItemFactory<T>
    {
        IEnumerable<InvoiceLineData> FromOrderItem(T item);
    }
}
