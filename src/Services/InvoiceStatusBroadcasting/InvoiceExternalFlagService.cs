/*
 * Hooks the before-cheque notification. For each order whose invoice details can be read, it adds
 * the external data entry External_HU_Invoice with the value 1, using the default credentials.
 * StartAsync subscribes, and StopAsync disposes the subscription, after which the handler no
 * longer runs.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceStatusBroadcasting
{
    using System;
    using System.Reactive.Disposables;
    using System.Threading;
    using System.Threading.Tasks;
    using Data.Common;
    using Data.Security;
    using Data.Payments;
    using Data.Orders;
    using Extensions;
    using InvoiceData;
    using Microsoft.Extensions.Hosting;
    using Resto.Front.Api.Extensions;
    using UI;

    /// <summary>
    /// Before a cheque is printed, marks the orders for which the plugin holds invoice details
    /// with the external data External_HU_Invoice = 1.
    /// </summary>
    internal class InvoiceExternalFlagService : IHostedService
    {
        private const string Key = "External_HU_Invoice";

        private readonly IInvoiceDataManager _invoiceDataManager;

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public InvoiceExternalFlagService(IInvoiceDataManager invoiceDataManager)
        {
            _invoiceDataManager = invoiceDataManager;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Item1 of the notification arguments supplies the order id, and Item3 the operation
            // service that loads the order and writes the flag.
            _subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(args =>
                AddFlag(args.Item1.Id, args.Item3)));

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // A disposed CompositeDisposable disposes anything added later at once, so a
            // StartAsync after StopAsync subscribes and is unsubscribed straight away.
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        private void AddFlag(Guid orderId, IOperationService operationService)
        {
            try
            {
                // Flag only the orders which the plugin holds invoice details for.
                if (_invoiceDataManager.TryGet(orderId) is null)
                    return;

                var order = operationService.GetOrderById(orderId);
                var externalData = new ExternalDataItem("1", true);

                operationService.AddOrderExternalData(Key, externalData, order, GetCredentials());
            }
            catch (Exception ex)
            {
                // A failure in reading the details, loading the order or writing the flag is
                // logged and not rethrown to the notification.
                PluginContext.Log.DebugError("External invoice flag not set", ex);
            }
        }

        private static ICredentials GetCredentials()
        {
            return PluginContext.Operations.GetDefaultCredentials();
        }
    }
}
