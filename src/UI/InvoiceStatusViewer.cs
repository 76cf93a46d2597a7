using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// Shows <see cref="InvoiceStatusView"/> as a modal window.
    /// </summary>
    internal sealed class InvoiceStatusViewer : IInvoiceStatusViewer
    {
        private readonly IInvoiceExternalOperationsSubscriptions _operations;

        /// <param name="operations">The operations the window reads and retries the documents through.</param>
        public InvoiceStatusViewer(IInvoiceExternalOperationsSubscriptions operations)
        {
            _operations = operations;
        }

        /// <summary>
        /// The window is shown on its own; the view manager is not needed for it, the caller shows
        /// its popups when the window fails.
        /// </summary>
        public void Show(IViewManager viewManager)
        {
            WindowCalls.ShowDialog(() => new InvoiceStatusView(_operations).ShowDialog());
        }
    }
}
