using System;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// Shows <see cref="InvoiceDataView"/> as a modal window.
    /// </summary>
    internal sealed class InvoiceDataViewer : IInvoiceDataViewer
    {
        private readonly IInvoiceExternalOperationsSubscriptions _operations;

        /// <param name="operations">The operations the window checks the tax number through.</param>
        public InvoiceDataViewer(IInvoiceExternalOperationsSubscriptions operations)
        {
            _operations = operations;
        }

        /// <summary>
        /// The window is shown on its own; the view manager is not needed for it, the caller shows
        /// its popups when the window fails.
        /// </summary>
        public InvoiceDataEditResult EditInvoiceData(IViewManager viewManager, Guid orderId, InvoiceBuyerData buyer)
        {
            var result = WindowCalls.ShowDialog(() =>
            {
                var window = new InvoiceDataView(_operations, buyer);
                window.ShowDialog();
                return window.Result;
            });

            PluginContext.Log.DebugInfo($"Order {orderId}: invoice details {result.Outcome}");
            return result;
        }
    }
}
