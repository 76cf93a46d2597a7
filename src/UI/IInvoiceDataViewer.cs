using System;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// Opens the invoice details window of an order.
    /// </summary>
    internal interface IInvoiceDataViewer
    {
        /// <summary>
        /// Shows the window filled with <paramref name="buyer"/> (null: nothing saved yet) and
        /// returns, when it is closed, what the cashier chose.
        /// </summary>
        InvoiceDataEditResult EditInvoiceData(IViewManager viewManager, Guid orderId, InvoiceBuyerData buyer);
    }
}
