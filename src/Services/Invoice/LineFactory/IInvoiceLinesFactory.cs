using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    /// <summary>
    /// Builds the invoice lines of a whole order.
    /// </summary>
    internal interface IInvoiceLinesFactory
    {
        /// <summary>
        /// The lines of every item of the order, in the order of the items.
        /// </summary>
        IEnumerable<InvoiceLineData> GetPositionLines(IOrder order);
    }
}
