using Resto.Front.Api.UI;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// Opens the invoice status window.
    /// </summary>
    internal interface IInvoiceStatusViewer
    {
        /// <summary>
        /// Shows the window and returns when it is closed.
        /// </summary>
        void Show(IViewManager viewManager);
    }
}
