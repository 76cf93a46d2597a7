/*
 * Adds an invoice-details button to both the order edit screen and the payment screen. Clicking
 * either one opens the details window for that order, pre-filled with any saved buyer, then saves
 * a new record or removes the stored one depending on the window's outcome. The payment-screen
 * button is a toggle whose checked state mirrors whether saved details exist for the order. It is
 * refreshed on every payment screen update and after each payment-screen click. All registrations
 * share one CompositeDisposable released at stop, and StartAsync must run first because it records
 * the button id that refreshes target.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Buttons;

using System;
using Microsoft.Extensions.Hosting;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resources;
using Extensions;
using InvoiceData;
using UI;

/// <summary>
/// Buttons: invoice details.
/// </summary>
internal class InvoiceDataButton : IHostedService
{
    private readonly IInvoiceDataManager _invoiceDataManager;
    private readonly IInvoiceDataViewer _viewer;
    private readonly CompositeDisposable _subscriptions = [];
    /// <summary>
    /// Last checked state pushed to the payment-screen button. It starts false, which is also the
    /// state the button is created with.
    /// </summary>
    private bool _isChecked;
    /// <summary>
    /// Returned by the payment-screen registration and used by UpdateButtonState to address the
    /// same button.
    /// </summary>
    private Guid _paymentScreenButtonId;

    /// <param name="invoiceDataManager">Reads and saves the confirmed details.</param>
    /// <param name="viewer">Opens the invoice details window.</param>
    public InvoiceDataButton(IInvoiceDataManager invoiceDataManager, IInvoiceDataViewer viewer)
    {
        _invoiceDataManager = invoiceDataManager;
        _viewer = viewer;
    }

    /// <summary>
    /// Starts the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(
            Language.InvoiceDataButtonCaption,
            OnOrderClick));

        (_paymentScreenButtonId, IDisposable subscription) = PluginContext.Operations.AddButtonToPaymentScreen(
            Language.InvoiceDataButtonCaption,
            _isChecked,
            true,
            OnPaymentClick);
        _subscriptions.Add(subscription);

        _subscriptions.Add(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(x =>
        {
            // Item1 carries the order currently shown on the payment screen.
            UpdateButtonState(x.Item1.OrderId);
        }));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _subscriptions.Dispose();

        return Task.CompletedTask;
    }

    private void OnOrderClick((IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
    {
        EditInvoiceData(tuple.Order, tuple.ViewManager);
    }

    private void OnPaymentClick((IOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid ButtonId, string ButtonGroupName, bool IsChecked, string ButtonGroupValue) PaymentScreenButtonUpdateContext) tuple)
    {
        EditInvoiceData(tuple.Order, tuple.ViewManager);
        // Re-reads the stored details so the toggle shows the result of the save or clear that
        // just happened.
        UpdateButtonState(tuple.Order.Id);
    }

    /// <summary>
    /// Opens the invoice details window for an order, pre-filling the saved details.
    /// </summary>
    private void EditInvoiceData(IOrder order, IViewManager viewManager)
    {
        try
        {
            var existing = _invoiceDataManager.TryGet(order.Id);

            var result = _viewer.EditInvoiceData(viewManager, order.Id, existing?.Buyer);

            // Any other outcome leaves the stored record untouched.
            switch (result.Outcome)
            {
                case InvoiceDataEditOutcome.Saved:
                    // The record is rebuilt from the window's buyer and the order id only.
                    _invoiceDataManager.Save(new OrderInvoiceData
                    {
                        OrderId = order.Id,
                        Buyer = result.Buyer
                    });
                    break;
                case InvoiceDataEditOutcome.Cleared:
                    _invoiceDataManager.Remove(order.Id);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in lookup, window or storage is logged and reported as a popup instead
            // of propagating into the terminal's click handler.
            PluginContext.Log.DebugError($"The invoice details of order {order?.Id} failed", ex);
            ShowError(viewManager);
        }
    }

    /// <summary>
    /// Updates the payment screen button to show whether the order has saved details.
    /// </summary>
    private void UpdateButtonState(Guid orderId)
    {
        try
        {
            var isChecked = _invoiceDataManager.TryGet(orderId) is not null;
            // One cached flag serves every order, so it tracks the last pushed state rather than a
            // per-order state. For example, if order A has details, true is pushed; moving to
            // order B without details differs, so false is pushed.
            if (isChecked == _isChecked)
            {
                return;
            }

            _isChecked = isChecked;

            PluginContext.Operations.UpdatePaymentScreenButtonState(
                _paymentScreenButtonId,
                null,
                isChecked);
        }
        catch (Exception ex)
        {
            // Swallowed so a failing lookup cannot break the PaymentScreenUpdated subscription.
            PluginContext.Log.DebugError("Couldn't update the invoice details button", ex);
        }
    }

    private static void ShowError(IViewManager viewManager)
    {
        try
        {
            // Guarded separately so a failing popup is only logged and never escapes the caller's
            // catch block.
            viewManager?.ShowErrorPopup(Language.InvoiceDataWindowFailed);
        }
        catch (Exception e)
        {
            PluginContext.Log.DebugError("Couldn't show the error", e);
        }
    }
}
