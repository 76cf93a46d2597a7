// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the front's operations, kept in memory.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reactive.Disposables;

    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.UI;

    /// <summary>
    /// The operations of one terminal: orders, products and custom data of its AppDomain, the cheque
    /// task processors it drives, and the terminal group (with its external operations) through the
    /// shared <see cref="TerminalGroupBroker"/>. The buttons are in the other part of the class.
    /// </summary>
    public sealed partial class Operations : IOperationService
    {
        private readonly TerminalGroupBroker _broker;
        private readonly ConcurrentDictionary<Guid, IOrder> _orders = new ConcurrentDictionary<Guid, IOrder>();
        private readonly ConcurrentDictionary<Guid, IProduct> _products = new ConcurrentDictionary<Guid, IProduct>();
        private readonly ConcurrentDictionary<string, string> _customData = new ConcurrentDictionary<string, string>();
        private readonly List<IChequeTaskProcessor> _processors = new List<IChequeTaskProcessor>();

        public Operations(TerminalGroupBroker broker, Guid hostTerminalId)
        {
            _broker = broker ?? throw new ArgumentNullException(nameof(broker));
            HostTerminalId = hostTerminalId;
        }

        public Guid HostTerminalId { get; }

        public IHostTerminalSettings HostTerminalSettings { get; set; } = new HostTerminalSettings
        {
            Culture = CultureInfo.CurrentCulture,
            UICulture = CultureInfo.CurrentUICulture
        };

        public ICredentials DefaultCredentials { get; set; } = new Credentials();

        /// <summary>
        /// The cash register the cheque tasks are driven on.
        /// </summary>
        public ICashRegisterInfo CashRegister { get; set; } = new CashRegisterInfo();

        /// <summary>
        /// Adds the order, or replaces the one with the same id.
        /// </summary>
        public void AddOrder(IOrder order) => _orders[order.Id] = order;

        public void AddProduct(IProduct product) => _products[product.Id] = product;

        public IHostTerminalSettings GetHostTerminalSettings() => HostTerminalSettings;

        public ITerminal GetHostTerminal() => new Terminal { Id = HostTerminalId, Name = _broker.GetTerminalName(HostTerminalId) };

        public ITerminalsGroup GetHostTerminalsGroup()
        {
            var terminals = _broker.TerminalIds
                .Select(id => (ITerminal)new Terminal { Id = id, Name = _broker.GetTerminalName(id) })
                .ToList();
            var mainId = _broker.MainTerminalId;
            return new TerminalsGroup
            {
                MainTerminal = terminals.FirstOrDefault(t => t.Id == mainId),
                Terminals = terminals
            };
        }

        public ICredentials GetDefaultCredentials() => DefaultCredentials;

        public IOrder TryGetOrderById(Guid orderId) => _orders.TryGetValue(orderId, out var order) ? order : null;

        public IProduct TryGetProductById(Guid productId) => _products.TryGetValue(productId, out var product) ? product : null;

        /// <summary>
        /// Kept in <see cref="Order.ExternalData"/> of the registered order.
        /// </summary>
        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            if (!(TryGetOrderById(order.Id) is Order stored))
                throw new InvalidOperationException($"Order {order.Id} is not an order of this terminal");

            lock (stored.ExternalData)
            {
                stored.ExternalData[key] = data;
            }
        }

        public string TryGetCustomData(string key) => _customData.TryGetValue(key, out var value) ? value : null;

        public void AddOrUpdateCustomData(string key, string value) => _customData[key] = value;

        public bool TryRemoveCustomData(string key) => _customData.TryRemove(key, out _);

        public IReadOnlyDictionary<string, string> GetAllCustomData() => new Dictionary<string, string>(_customData);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            lock (_processors) _processors.Add(processor);
            return Disposable.Create(() =>
            {
                lock (_processors) _processors.Remove(processor);
            });
        }

        /// <summary>
        /// Runs every registered processor's BeforeDoChequeAction; what one throws (a
        /// PaymentActionFailedException stops the cheque) goes to the caller.
        /// </summary>
        public void BeforeDoCheque(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            foreach (var processor in Processors())
            {
                processor.BeforeDoChequeAction(chequeTask, CashRegister, chequeExtensions, viewManager);
            }
        }

        /// <summary>
        /// Runs every registered processor's AfterDoChequeAction.
        /// </summary>
        public void AfterDoCheque(ChequeTask chequeTask, PostResult result, IViewManager viewManager)
        {
            foreach (var processor in Processors())
            {
                processor.AfterDoChequeAction(chequeTask, result, CashRegister, this, viewManager);
            }
        }

        public IReadOnlyList<IChequeTaskProcessor> Processors()
        {
            lock (_processors) return _processors.ToArray();
        }

        public IDisposable RegisterExternalOperation(string pluginName, string operationName,
            Func<(byte[] data, string operationName, int timeoutSec, Guid callerTerminalId), byte[]> callback)
        {
            var target = new ExternalOperationTarget(callback);
            _broker.RegisterOperation(HostTerminalId, pluginName, operationName, target);
            return Disposable.Create(() => _broker.UnregisterOperation(HostTerminalId, pluginName, operationName, target));
        }

        public byte[] CallExternalOperation(int licenseModuleId, string pluginName, string operationName, byte[] data,
            ITerminal terminal)
        {
            if (terminal == null)
                throw new ArgumentNullException(nameof(terminal));

            return _broker.Call(HostTerminalId, terminal.Id, pluginName, operationName, data);
        }
    }
}
