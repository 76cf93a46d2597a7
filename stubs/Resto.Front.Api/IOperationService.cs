// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the operations the front offers.
namespace Resto.Front.Api
{
    using System;
    using System.Collections.Generic;

    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.UI;

    /// <summary>
    /// The operations of the front. Every registration returns the handle that undoes it when
    /// disposed.
    /// </summary>
    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();

        /// <summary>
        /// The terminal the plugin runs on.
        /// </summary>
        ITerminal GetHostTerminal();

        /// <summary>
        /// The group of the host terminal, with its main terminal.
        /// </summary>
        ITerminalsGroup GetHostTerminalsGroup();

        ICredentials GetDefaultCredentials();

        /// <summary>
        /// The order, or null when the front knows none with that id.
        /// </summary>
        IOrder TryGetOrderById(Guid orderId);

        /// <summary>
        /// The product, or null when the front knows none with that id.
        /// </summary>
        IProduct TryGetProductById(Guid productId);

        /// <summary>
        /// Adds the external data under the key to the order, or replaces it.
        /// </summary>
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials);

        /// <summary>
        /// The plugin's custom data under the key, or null.
        /// </summary>
        string TryGetCustomData(string key);

        void AddOrUpdateCustomData(string key, string value);

        /// <summary>
        /// False when there was nothing under the key.
        /// </summary>
        bool TryRemoveCustomData(string key);

        IReadOnlyDictionary<string, string> GetAllCustomData();

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);

        /// <summary>
        /// Registers an operation that plugins of the group call by plugin and operation name;
        /// the callback answers the request's bytes with the response's bytes.
        /// </summary>
        IDisposable RegisterExternalOperation(string pluginName, string operationName,
            Func<(byte[] data, string operationName, int timeoutSec, Guid callerTerminalId), byte[]> callback);

        /// <summary>
        /// Runs the operation registered under the plugin and operation name on the terminal and
        /// returns its answer. <paramref name="licenseModuleId"/> is the licence module of the plugin
        /// called (the one on its plugin class's PluginLicenseModuleId attribute); the stand-in checks
        /// no licence.
        /// </summary>
        byte[] CallExternalOperation(int licenseModuleId, string pluginName, string operationName, byte[] data,
            ITerminal terminal);

        IDisposable AddButtonToPluginsMenu(string caption,
            Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback);

        IDisposable AddButtonToOrderEditScreen(string caption,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback);

        /// <summary>
        /// Returns the id of the new button, which <see cref="UpdatePaymentScreenButtonState"/> takes.
        /// </summary>
        (Guid ButtonId, IDisposable Subscription) AddButtonToPaymentScreen(string caption, bool isChecked,
            bool isCheckable,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager,
                (Guid ButtonId, string ButtonGroupName, bool IsChecked, string ButtonGroupValue) PaymentScreenButtonUpdateContext)> callback);

        /// <summary>
        /// A null caption keeps the button's caption.
        /// </summary>
        void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool isChecked);
    }
}
