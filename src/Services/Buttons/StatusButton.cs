/*
 * Adds a plugins-menu entry that opens the invoice status window. The registration lives in a
 * CompositeDisposable released at stop. Errors from the window are logged and then shown to the
 * user as an error popup.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Buttons;

using Microsoft.Extensions.Hosting;
using System.Reactive.Disposables;
using Resto.Front.Api.UI;
using Resources;
using Extensions;
using UI;

/// <summary>
/// Buttons: status.
/// </summary>
internal class StatusButton : IHostedService
{
    private readonly IInvoiceStatusViewer _viewer;
    private readonly CompositeDisposable _subscriptions = [];

    /// <param name="viewer">Opens the invoice status window.</param>
    public StatusButton(IInvoiceStatusViewer viewer)
    {
        _viewer = viewer;
    }

    /// <summary>
    /// Starts the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
            Language.StatusButtonCaption,
            OnClick));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // A disposed CompositeDisposable disposes anything added later at once, so a second
        // StartAsync on this instance would not keep its button.
        _subscriptions.Dispose();

        return Task.CompletedTask;
    }

    internal void OnClick((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) callbackParams)
    {
        try
        {
            // Exceptions from the window are caught here so they never reach the menu callback's
            // caller.
            _viewer.Show(callbackParams.ViewManager);
        }
        catch (Exception e)
        {
            PluginContext.Log.DebugError("The status window failed", e);
            ShowError(callbackParams.ViewManager);
        }
    }

    private static void ShowError(IViewManager viewManager)
    {
        try
        {
            // With no view manager nothing is shown. A failing popup is only logged.
            viewManager?.ShowErrorPopup(Language.StatusWindowFailed);
        }
        catch (Exception e)
        {
            PluginContext.Log.DebugError("Couldn't show the error", e);
        }
    }
}
