// Part of the stand-in of the POS host program (FrontHost): one terminal of the group, living in the AppDomain
// the host made for the plugin on that terminal.
namespace FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    using Resto.Front.Api;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.InMemory;

    /// <summary>
    /// Sets up the terminal's in-memory front (PluginContext of this AppDomain), creates the plugin and does
    /// what the host asks on this terminal. Only strings, Guids, numbers and the specs cross to the host:
    /// every method answers with the lines to print, and a failure of the plugin is one of those lines.
    /// </summary>
    public sealed class TerminalDomain : MarshalByRefObject
    {
        private MemoryFront _front;
        private IFrontPlugin _plugin;
        private TextWriter _log;
        private int _popupsTaken;

        private Operations Operations => _front.Operations;

        private MemoryViewManager ViewManager => _front.ViewManager;

        /// <summary>
        /// The argument of FrontHost's Main that creates this object in the terminal's AppDomain, and the name of
        /// the domain's data that holds it.
        /// </summary>
        public const string EntryArgument = "--terminal-domain";

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Sets up the front with the data-storage and configs folders under the terminal's folder and the
        /// log written to its plugin.log, then creates the one public IFrontPlugin class of the plugin. A
        /// start that throws reaches the host as a PluginSettingsException (as thrown) or an
        /// InvalidOperationException naming the exception (the plugin's own types can't cross).
        /// </summary>
        public void Start(TerminalGroupBroker broker, Guid terminalId, string terminalDir, string pluginPath)
        {
            _front = MemoryFront.Initialize(broker, terminalId, Path.Combine(terminalDir, "storage"),
                Path.Combine(terminalDir, "configs"));
            _log = TextWriter.Synchronized(new StreamWriter(Path.Combine(terminalDir, "plugin.log"), false,
                new UTF8Encoding(false)) { AutoFlush = true });
            _front.Log.Output = _log;

            try
            {
                var types = Assembly.LoadFrom(pluginPath).GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t))
                    .ToList();
                if (types.Count != 1)
                    throw new InvalidOperationException($"{pluginPath} has {types.Count} public IFrontPlugin classes, not one");

                _plugin = (IFrontPlugin)Activator.CreateInstance(types[0]);
            }
            catch (Exception exception)
            {
                var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
                _log.WriteLine("HOST the plugin did not start: " + error);
                throw error is PluginSettingsException
                    ? new PluginSettingsException(error.Message)
                    : new InvalidOperationException(error.GetType().Name + ": " + error.Message);
            }
        }

        public string[] AddProduct(ProductSpec spec) => Do(() => Operations.AddProduct(ToProduct(spec)));

        /// <summary>
        /// Registers the order, or replaces its items keeping its status, payments and external data.
        /// </summary>
        public string[] AddOrder(Guid orderId, decimal resultSum, List<ItemSpec> items) => Do(() =>
        {
            var old = Operations.TryGetOrderById(orderId) as Order;
            var order = new Order
            {
                Id = orderId,
                ResultSum = resultSum,
                Status = old?.Status ?? OrderStatus.New,
                Payments = old?.Payments ?? new List<IPaymentItem>(),
                Items = items.Select(ToRootItem).ToList()
            };
            if (old != null)
            {
                lock (old.ExternalData)
                {
                    foreach (var pair in old.ExternalData)
                        order.ExternalData[pair.Key] = pair.Value;
                }
            }

            Operations.AddOrder(order);
        });

        /// <summary>
        /// Adds the order's prepayment or sets its status; a null status removes it.
        /// </summary>
        public string[] SetPrepayment(Guid orderId, Guid paymentId, decimal sum, PaymentStatus? status) => Do(() =>
        {
            var order = GetOrder(orderId);
            var payments = order.Payments.Where(p => p.Id != paymentId).ToList();
            if (status.HasValue)
                payments.Add(new PaymentItem { Id = paymentId, Sum = sum, IsPrepay = true, Status = status.Value });
            order.Payments = payments;
        });

        public string[] SetStatus(Guid orderId, OrderStatus status) => Do(() => GetOrder(orderId).Status = status);

        /// <summary>
        /// Stores the custom data under the key; a null value removes it.
        /// </summary>
        public string[] SetCustomData(string key, string value) => Do(() =>
        {
            if (value == null)
                Operations.TryRemoveCustomData(key);
            else
                Operations.AddOrUpdateCustomData(key, value);
        });

        /// <summary>
        /// Prints the cheque as the front does: the BeforeDoCheque notification (for an order of the
        /// terminal), every processor's BeforeDoChequeAction (a PaymentActionFailedException stops the
        /// cheque), then AfterDoChequeAction with a successful result. False when the cheque stopped.
        /// </summary>
        public bool Cheque(ChequeSpec spec, out string[] lines)
        {
            var printed = false;
            lines = Do(output =>
            {
                var cash = spec.Payments.Where(p => !p.Card).ToList();
                var task = new ChequeTask
                {
                    Id = Guid.NewGuid(),
                    OrderId = spec.OrderId,
                    OrderNumber = spec.OrderNumber,
                    OperationTime = DateTime.Now,
                    IsRefund = spec.IsRefund,
                    IsProductRefund = spec.IsProductRefund,
                    IsCancellation = spec.IsCancellation,
                    ResultSum = spec.ResultSum,
                    PrepaymentSum = spec.PrepaymentSum,
                    CashPayment = cash.Sum(p => p.Sum),
                    CashPayments = cash.Select(ToPayment).ToList(),
                    CardPayments = spec.Payments.Where(p => p.Card).Select(ToPayment).ToList(),
                    PrepaymentIds = spec.PrepaymentId.HasValue ? new List<Guid> { spec.PrepaymentId.Value } : new List<Guid>(),
                    Sales = spec.Lines.SelectMany(line => ToSales(line, 1)).ToList()
                };
                var extensions = new CashRegisterChequeExtensions
                {
                    PastOrderId = spec.PastOrderId,
                    PastOrderNumber = spec.PastOrderNumber
                };
                var what = $"{spec.Kind}{(spec.IsCancellation ? " cancellation" : "")} cheque of order {spec.OrderNumber}";

                var order = Operations.TryGetOrderById(spec.OrderId);
                if (order != null)
                    _front.Notifications.RaiseBeforeDoCheque(order, ViewManager, Operations);

                try
                {
                    Operations.BeforeDoCheque(task, extensions, ViewManager);
                }
                catch (PaymentActionFailedException refusal)
                {
                    output.Add($"refused: {refusal.Message}");
                    output.Add($"{what} not printed");
                    return;
                }

                printed = true;
                Operations.AfterDoCheque(task, new PostResult { Success = true }, ViewManager);
                output.Add($"{what} printed, sum {Text(spec.ResultSum)}");
            });
            return printed;
        }

        /// <summary>
        /// Presses the plugin's button: where is menu (plugins menu), order (order-edit screen) or payment
        /// (payment screen).
        /// </summary>
        public string[] Press(string where, Guid orderId, string caption) => Do(output =>
        {
            try
            {
                switch (where)
                {
                    case "menu":
                        Operations.PressPluginsMenuButton(caption, ViewManager);
                        break;
                    case "order":
                        Operations.PressOrderEditButton(caption, GetOrder(orderId), ViewManager);
                        break;
                    default:
                        Operations.PressPaymentScreenButton(caption, GetOrder(orderId), ViewManager);
                        break;
                }
            }
            catch (InvalidOperationException) when (!Buttons(where).Contains(caption))
            {
                throw new InvalidOperationException(
                    $"no {where} button \"{caption}\"; there are: {string.Join(", ", Buttons(where).Select(c => "\"" + c + "\""))}");
            }

            output.Add($"pressed {where} button \"{caption}\"");
        });

        /// <summary>
        /// Raises PaymentScreenUpdated for the order and prints the payment screen's buttons.
        /// </summary>
        public string[] PaymentScreen(Guid orderId) => Do(output =>
        {
            _front.Notifications.RaisePaymentScreenUpdated(orderId, ViewManager);
            output.AddRange(Operations.PaymentScreenButtons.Select(b => $"payment button \"{b.Caption}\" checked={b.IsChecked}"));
        });

        /// <summary>
        /// Calls the operation on the group's main terminal, as a caller on this terminal.
        /// </summary>
        public string[] Call(string pluginName, string operationName, string json) => Do(output =>
        {
            var main = Operations.GetHostTerminalsGroup().MainTerminal
                       ?? throw new InvalidOperationException("the group has no main terminal");
            // A caller names the licence module of the plugin it calls, here the one the plugin class carries.
            var moduleId = _plugin?.GetType().GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId ?? 0;
            var reply = Operations.CallExternalOperation(moduleId, pluginName, operationName, Encoding.UTF8.GetBytes(json), main);
            output.Add("reply: " + (reply == null ? "(null)" : Encoding.UTF8.GetString(reply)));
        });

        /// <summary>
        /// Raises CurrentCultureChanged with the cultures, or, when toTerminal, sets them as the terminal's
        /// settings and raises it with none; prints the cultures a new thread of this AppDomain starts with.
        /// </summary>
        public string[] ChangeCulture(string culture, string uiCulture, bool toTerminal) => Do(output =>
        {
            var (c, ui) = (CultureInfo.GetCultureInfo(culture), CultureInfo.GetCultureInfo(uiCulture));
            if (toTerminal)
                Operations.HostTerminalSettings = new HostTerminalSettings { Culture = c, UICulture = ui };

            // Raised on a thread of its own: under Mono a new thread takes the cultures its creator set, so the
            // thread below must come from one whose cultures no handler set.
            Exception failure = null;
            var raising = new Thread(() =>
            {
                try
                {
                    _front.Notifications.RaiseCurrentCultureChanged(toTerminal ? null : c, toTerminal ? null : ui);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            });
            raising.Start();
            raising.Join();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();

            var seen = "";
            var thread = new Thread(() => seen = $"{Name(CultureInfo.CurrentCulture)} / {Name(CultureInfo.CurrentUICulture)}");
            thread.Start();
            thread.Join();
            output.Add("plugin thread culture " + seen);
        });

        /// <summary>
        /// Prints the custom data, all of it or under the key.
        /// </summary>
        public string[] CustomData(string key) => Do(output =>
        {
            var all = Operations.GetAllCustomData().Where(p => key == null || p.Key == key).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
            output.AddRange(all.Select(p => $"custom {p.Key} = {p.Value}"));
            if (all.Count == 0)
                output.Add(key == null ? "no custom data" : $"no custom data {key}");
        });

        /// <summary>
        /// Prints the order's external data.
        /// </summary>
        public string[] ExternalData(Guid orderId) => Do(output =>
        {
            var order = GetOrder(orderId);
            lock (order.ExternalData)
            {
                output.AddRange(order.ExternalData.Select(p => $"external {p.Key} = {p.Value.Value} ({(p.Value.IsPublic ? "public" : "private")})"));
            }

            if (output.Count == 0)
                output.Add("no external data");
        });

        /// <summary>
        /// The popups shown since the last call, as "OK title: text" or "ERROR text".
        /// </summary>
        public string[] TakePopups()
        {
            var popups = ViewManager?.Popups ?? new string[0];
            var taken = popups.Skip(_popupsTaken).Select(p => "popup " + p).ToArray();
            _popupsTaken = popups.Count;
            return taken;
        }

        /// <summary>
        /// Disposes the plugin, if not yet disposed; the front stays for the events after it.
        /// </summary>
        public string[] DisposePlugin()
        {
            var lines = _plugin == null ? new string[0] : Do(() => _plugin.Dispose());
            _plugin = null;
            return lines;
        }

        /// <summary>
        /// Disposes the plugin and closes the log file.
        /// </summary>
        public string[] Stop()
        {
            var lines = DisposePlugin();
            if (_front != null)
                _front.Log.Output = null;
            _log?.Dispose();
            return lines;
        }

        /// <summary>
        /// Runs the work; what it throws becomes the line "exception: Type: message" (the whole exception
        /// goes to the log file).
        /// </summary>
        private string[] Do(Action<List<string>> work)
        {
            var output = new List<string>();
            try
            {
                work(output);
            }
            catch (Exception exception)
            {
                var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
                _log?.WriteLine("HOST exception: " + error);
                output.Add($"exception: {error.GetType().Name}: {error.Message}");
            }

            return output.ToArray();
        }

        private string[] Do(Action work) => Do(_ => work());

        private Order GetOrder(Guid orderId) => Operations.TryGetOrderById(orderId) as Order
                                                ?? throw new InvalidOperationException($"order {orderId} is not registered");

        private IReadOnlyList<string> Buttons(string where) => where == "menu" ? Operations.PluginsMenuButtons
            : where == "order" ? Operations.OrderEditButtons
            : Operations.PaymentScreenButtons.Select(b => b.Caption).ToList();

        private Product ToProduct(ProductSpec spec)
        {
            if (spec == null)
                return null;

            var product = new Product
            {
                Id = spec.Id,
                Name = spec.Name,
                Number = spec.Code,
                MeasuringUnit = spec.Unit == null ? null : new MeasuringUnit { Name = spec.Unit }
            };
            Operations.AddProduct(product);
            return product;
        }

        private IOrderRootItem ToRootItem(ItemSpec item)
        {
            switch (item.Kind)
            {
                case "service":
                    return new OrderServiceItem { Service = ToProduct(item.Product), Price = item.Price, ResultSum = item.Sum, TaxPercent = item.Vat };
                case "compound":
                    return new OrderCompoundItem
                    {
                        Amount = item.Amount,
                        PrimaryComponent = ToComponent(item.Components[0]),
                        SecondaryComponent = item.Components.Count > 1 ? ToComponent(item.Components[1]) : null,
                        CommonModifiers = ToModifiers(item.Modifiers)
                    };
                default:
                    return new OrderProductItem
                    {
                        Product = ToProduct(item.Product),
                        Amount = item.Amount,
                        ResultSum = item.Sum,
                        TaxPercent = item.Vat,
                        AssignedModifiers = ToModifiers(item.Modifiers)
                    };
            }
        }

        private IOrderCompoundItemComponent ToComponent(ItemSpec item) => new OrderCompoundItemComponent
        {
            Product = ToProduct(item.Product),
            ResultSum = item.Sum,
            TaxPercent = item.Vat,
            Modifiers = ToModifiers(item.Modifiers)
        };

        private List<IOrderModifierItem> ToModifiers(List<ItemSpec> modifiers) => modifiers
            .Select(m => (IOrderModifierItem)new OrderModifierItem
            {
                Product = ToProduct(m.Product),
                Amount = m.Amount,
                ResultSum = m.Sum,
                TaxPercent = m.Vat,
                Deleted = m.Deleted
            })
            .ToList();

        /// <summary>
        /// The cheque lines of an item: the item, then its components and modifiers (deleted ones left out);
        /// a compound's components take its amount.
        /// </summary>
        private IEnumerable<ChequeSale> ToSales(ItemSpec item, decimal compoundAmount)
        {
            if (item.Deleted)
                yield break;

            if (item.Kind == "compound")
            {
                foreach (var sale in item.Components.Concat(item.Modifiers).SelectMany(c => ToSales(c, item.Amount)))
                    yield return sale;
                yield break;
            }

            var amount = item.Kind == "component" ? compoundAmount : item.Amount;
            yield return new ChequeSale
            {
                Name = item.Product?.Name ?? item.Name,
                Code = item.Product?.Code,
                Amount = amount,
                Price = item.Kind == "component" && amount != 0 ? item.Sum / amount : item.Price,
                Sum = item.Sum,
                Vat = item.Vat,
                ProductId = item.Product?.Id ?? Guid.Empty,
                MeasuringUnit = item.Product?.Unit == null ? null : new MeasuringUnit { Name = item.Product.Unit }
            };

            foreach (var sale in item.Modifiers.SelectMany(m => ToSales(m, compoundAmount)))
                yield return sale;
        }

        private static ChequePayment ToPayment(PaymentSpec payment) => new ChequePayment { Name = payment.Name, Sum = payment.Sum };

        private static string Name(CultureInfo culture) => culture.Name.Length == 0 ? "(invariant)" : culture.Name;

        private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
