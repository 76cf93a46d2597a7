// Part of the stand-in of the POS host program (FrontHost): the host itself, which starts the plugin on a group of
// two terminals and plays the host events to it. The events, one a line:
//
//   '#' starts a comment line; blank lines are skipped. Words are separated by spaces, "double quotes" keep spaces
//   in a word, ';' always ends a word. {order:N} anywhere in a line stands for the id of order N. An event may
//   start with `at main` or `at second`, the terminal it happens on (main when not given).
//
//   product NAME [code CODE] [unit UNIT]    the article number and unit of a product (products are made on
//                                           first use, without them), on both terminals
//   order N ITEM [; ITEM]...                registers order N on both terminals (again: replaces its items)
//     ITEM  NAME AxP [vat V] [MOD]...                  a product: amount A at unit price P, VAT percent V
//           service NAME AxP [vat V]                   a service item
//           compound A COMP [/ COMP] [common MOD...]   a compound item of amount A, of one or two components
//     COMP  NAME SUM [vat V] [MOD]...                  a component, SUM its sum for the whole item
//     MOD   + [deleted] NAME AxP [vat V]               a modifier
//   data KEY [JSON]                         stores the plugin's custom data KEY (the rest of the line, as is) on
//                                           both terminals, or on the `at` terminal; without JSON removes it
//   pay N PAY...                            a sale cheque of order N; PAY is NAME=SUM (a cash payment) or
//                                           card:NAME=SUM (a card payment); NAME may be "quoted"
//   prepay N PAY...                         a prepayment cheque of order N of the sum paid
//   close N PAY...                          the closing cheque after prepayments: the order less its prepayments
//   refund N [PAY...]                       refund of the whole order N
//   return N ITEM [; ITEM]... [by PAY...]   product return: a new order's refund of the items of order N
//   cancel N                                cancels the last cheque of order N
//   press menu CAPTION                      presses the plugin's button in the plugins menu,
//   press order N CAPTION                   on the order-edit screen of order N,
//   press payment N CAPTION                 on the payment screen of order N
//   screen N                                the payment screen of order N was updated: prints its buttons
//   call [PLUGIN.]OPERATION JSON            calls the external operation on the main terminal (plugin
//                                           SzamlazzInvoicePlugin when not given); prints the reply
//   culture CULTURE [UICULTURE]             raises CurrentCultureChanged; prints the culture a plugin thread sees
//   culture terminal CULTURE [UICULTURE]    sets the terminal's cultures and raises CurrentCultureChanged(null, null)
//   custom [KEY]                            prints the custom data (all of it, or under KEY)
//   external N                              prints the external data of order N
//   dispose                                 disposes the plugins but keeps their AppDomains, so that later events
//                                           show what the plugins left registered
//   stop                                    disposes the plugins, then unloads their AppDomains
//
// A cheque raises the BeforeDoCheque notification (for a registered order, so not for a return's new order), calls
// BeforeDoChequeAction (a PaymentActionFailedException is printed as "refused: text" and the cheque stops) and
// AfterDoChequeAction with a successful result. Every line printed on a terminal starts with [main] or [second];
// popups are printed as "popup OK title: text" or "popup ERROR text". Custom data and orders are kept per terminal
// (a `data` without `at` goes to both); an invoice removing the details on one terminal leaves the other's.
namespace FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.InMemory;

    /// <summary>
    /// Starts the plugin on two terminals (main and second), each in an AppDomain of its own whose base is the
    /// plugin's folder and whose configuration file is the plugin's .dll.config, sharing one terminal group; runs
    /// host events (see the top of this file) and returns the lines they print. An event written wrong throws
    /// FormatException; what the plugin throws is printed.
    /// </summary>
    public sealed class FrontHostRunner : IDisposable
    {
        private const string DefaultPluginName = "SzamlazzInvoicePlugin";

        private readonly TextWriter _output;
        private readonly List<(string Name, AppDomain Domain, TerminalDomain Terminal)> _terminals =
            new List<(string Name, AppDomain Domain, TerminalDomain Terminal)>();
        private readonly Dictionary<int, OrderState> _orders = new Dictionary<int, OrderState>();
        private readonly Dictionary<string, ProductSpec> _products = new Dictionary<string, ProductSpec>();
        private bool _stopped;

        /// <param name="output">Where the printed lines are written as well, if given.</param>
        public FrontHostRunner(TextWriter output = null)
        {
            _output = output;
        }

        /// <summary>
        /// Writes the settings into the plugin's .dll.config, then starts the plugin on the main terminal and on
        /// the second one. Per terminal, under dataDir/NAME: storage (the data-storage folder), configs and
        /// plugin.log. A start that throws is printed, what started is stopped, and the exception is thrown.
        /// </summary>
        public IReadOnlyList<string> Start(string pluginPath, string dataDir,
            IEnumerable<KeyValuePair<string, string>> settings = null)
        {
            pluginPath = Path.GetFullPath(pluginPath);
            if (!File.Exists(pluginPath))
                throw new FileNotFoundException("The plugin is not found", pluginPath);

            if (settings != null)
                WriteSettings(pluginPath + ".config", settings);

            var output = new List<string>();
            var broker = new TerminalGroupBroker();
            var terminals = new[] { ("main", Guid.NewGuid()), ("second", Guid.NewGuid()) };
            foreach (var (name, id) in terminals)
                broker.AddTerminal(id, name, name == "main");

            foreach (var (name, id) in terminals)
            {
                var terminalDir = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(dataDir), name)).FullName;
                var domain = AppDomain.CreateDomain("FrontHost " + name, null, new AppDomainSetup
                {
                    ApplicationName = "FrontHost " + name,
                    ApplicationBase = Path.GetDirectoryName(pluginPath),
                    ConfigurationFile = pluginPath + ".config"
                });
                var terminal = Enter(domain, pluginPath, terminalDir);
                _terminals.Add((name, domain, terminal));
                Print(output, $"[{name}] log: {Path.Combine(terminalDir, "plugin.log")}");
                try
                {
                    terminal.Start(broker, id, terminalDir, pluginPath);
                }
                catch (Exception exception)
                {
                    Print(output, $"[{name}] start failed: {(exception is InvalidOperationException ? "" : exception.GetType().Name + ": ")}{exception.Message}");
                    Dispose();
                    throw;
                }

                Print(output, $"[{name}] started");
            }

            return output;
        }

        /// <summary>
        /// Runs one event line and returns the lines it printed (popups included).
        /// </summary>
        public IReadOnlyList<string> Run(string eventLine)
        {
            var output = new List<string>();
            var line = (eventLine ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                return output;
            if (_stopped || _terminals.Count == 0)
                throw new InvalidOperationException("The plugins are not running");

            line = Regex.Replace(line, @"\{order:(\d+)\}", m => Order(m.Groups[1].Value).Id.ToString());
            var words = Words(line);
            var at = 0;
            string only = null;
            if (words.Count > 1 && Is(words[0], "at"))
            {
                only = words[1].Text;
                if (_terminals.All(t => t.Name != only))
                    throw new FormatException($"No terminal {only}: there are main and second");
                at = 2;
            }

            var target = _terminals.First(t => t.Name == (only ?? "main"));
            var args = new Cursor(words, at + 1);
            switch (words.Count > at ? words[at].Text.ToLowerInvariant() : "")
            {
                case "product":
                    Product(args);
                    ForAll(output, t => t.AddProduct(_products[words[at + 1].Text]));
                    break;
                case "order":
                    var order = Order(args);
                    ForAll(output, t => t.AddOrder(order.Id, order.Total, order.Items));
                    Print(output, $"order {order.Number} = {order.Id}, sum {Text(order.Total)}");
                    break;
                case "data":
                    var key = args.Next("a key").Text;
                    var json = args.AtEnd ? null : line.Substring(args.Peek.Start);
                    foreach (var t in _terminals.Where(t => only == null || t.Name == only))
                        Print(output, t.Name, t.Terminal.SetCustomData(key, json));
                    break;
                case "pay":
                case "prepay":
                case "close":
                case "refund":
                case "return":
                case "cancel":
                    Cheque(output, target, words[at].Text.ToLowerInvariant(), args);
                    break;
                case "press":
                    var where = args.Next("menu, order or payment").Text;
                    if (where != "menu" && where != "order" && where != "payment")
                        throw new FormatException("press menu, press order N or press payment N");
                    var pressed = where == "menu" ? Guid.Empty : Order(args.Next("an order number").Text).Id;
                    Print(output, target.Name, target.Terminal.Press(where, pressed, Rest(args, "a caption")));
                    break;
                case "screen":
                    Print(output, target.Name, target.Terminal.PaymentScreen(Order(args.Next("an order number").Text).Id));
                    break;
                case "call":
                    var operation = args.Next("an operation").Text;
                    var dot = operation.LastIndexOf('.');
                    Print(output, target.Name, target.Terminal.Call(dot < 0 ? DefaultPluginName : operation.Substring(0, dot),
                        operation.Substring(dot + 1), args.AtEnd ? "" : line.Substring(args.Peek.Start)));
                    break;
                case "culture":
                    var toTerminal = args.Accept("terminal");
                    var culture = args.Next("a culture").Text;
                    var uiCulture = args.AtEnd ? culture : args.Next("").Text;
                    Print(output, target.Name, target.Terminal.ChangeCulture(culture, uiCulture, toTerminal));
                    break;
                case "custom":
                    Print(output, target.Name, target.Terminal.CustomData(args.AtEnd ? null : Rest(args, "")));
                    break;
                case "external":
                    Print(output, target.Name, target.Terminal.ExternalData(Order(args.Next("an order number").Text).Id));
                    break;
                case "dispose":
                    foreach (var t in Enumerable.Reverse(_terminals))
                        Print(output, t.Name, t.Terminal.DisposePlugin());
                    break;
                case "stop":
                    Stop(output);
                    return output;
                default:
                    throw new FormatException($"Unknown event: {line}");
            }

            foreach (var t in _terminals)
                Print(output, t.Name, t.Terminal.TakePopups());
            return output;
        }

        /// <summary>
        /// Stops the plugins, if running.
        /// </summary>
        public void Dispose()
        {
            Stop(new List<string>());
        }

        /// <summary>
        /// Writes settings into the applicationSettings section of a .dll.config, as an installer would: a
        /// setting kept as Xml (a StringCollection) takes "a|b|c" as its strings.
        /// </summary>
        public static void WriteSettings(string configPath, IEnumerable<KeyValuePair<string, string>> settings)
        {
            var document = XDocument.Load(configPath);
            var section = document.Root?.Element("applicationSettings")?.Elements().FirstOrDefault()
                          ?? throw new InvalidOperationException($"{configPath} has no applicationSettings section");
            foreach (var pair in settings)
            {
                var setting = section.Elements("setting").FirstOrDefault(s => (string)s.Attribute("name") == pair.Key);
                if (setting == null)
                {
                    setting = new XElement("setting", new XAttribute("name", pair.Key), new XAttribute("serializeAs", "String"));
                    section.Add(setting);
                }

                XNamespace xsd = "http://www.w3.org/2001/XMLSchema", xsi = "http://www.w3.org/2001/XMLSchema-instance";
                var value = (string)setting.Attribute("serializeAs") == "Xml"
                    ? new XElement("value", new XElement("ArrayOfString",
                        new XAttribute(XNamespace.Xmlns + "xsd", xsd), new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                        (pair.Value ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new XElement("string", s))))
                    : new XElement("value", pair.Value ?? "");
                setting.Elements("value").Remove();
                setting.Add(value);
            }

            document.Save(configPath);
        }

        /// <summary>
        /// Creates the terminal's object in the domain through FrontHost's Main, run there so that the domain has
        /// an entry assembly: Mono's settings provider reads "entry assembly location.config", not the domain's
        /// configuration file. The entry is a copy of FrontHost under the plugin's file name in the terminal's
        /// entry folder, beside (under Mono) a link to the plugin's .dll.config.
        /// </summary>
        private static TerminalDomain Enter(AppDomain domain, string pluginPath, string terminalDir)
        {
            var entry = Path.Combine(Directory.CreateDirectory(Path.Combine(terminalDir, "entry")).FullName, Path.GetFileName(pluginPath));
            File.Copy(typeof(TerminalDomain).Assembly.Location, entry, true);
            if (Type.GetType("Mono.Runtime") != null)
            {
                File.Delete(entry + ".config");
                if (symlink(pluginPath + ".config", entry + ".config") != 0)
                    throw new IOException($"Couldn't link {entry}.config to the plugin's config (errno {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})");
            }

            // The folder FrontHost was built into (a test runner may run a shadow copy of it elsewhere).
            var hostFolder = Path.GetDirectoryName(new Uri(typeof(TerminalDomain).Assembly.CodeBase).LocalPath);
            domain.ExecuteAssembly(entry, new[] { TerminalDomain.EntryArgument, hostFolder });
            return (TerminalDomain)domain.GetData(TerminalDomain.EntryArgument);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        private void Stop(List<string> output)
        {
            if (_stopped)
                return;

            _stopped = true;
            for (var i = _terminals.Count - 1; i >= 0; i--)
            {
                var t = _terminals[i];
                try
                {
                    Print(output, t.Name, t.Terminal.Stop());
                }
                catch (Exception exception)
                {
                    Print(output, $"[{t.Name}] stop failed: {exception.Message}");
                }
            }

            foreach (var t in _terminals)
            {
                try
                {
                    AppDomain.Unload(t.Domain);
                    Print(output, $"[{t.Name}] unloaded");
                }
                catch (Exception exception)
                {
                    Print(output, $"[{t.Name}] unload failed: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Prints the cheque on the target terminal and brings the order's state on both terminals after it.
        /// </summary>
        private void Cheque(List<string> output, (string Name, AppDomain Domain, TerminalDomain Terminal) target,
            string verb, Cursor args)
        {
            var order = Order(args.Next("an order number").Text);
            var spec = new ChequeSpec
            {
                Kind = verb == "pay" ? "sale" : verb == "prepay" ? "prepayment" : verb == "close" ? "closing" : verb,
                OrderId = order.Id,
                OrderNumber = order.Number
            };
            switch (verb)
            {
                case "cancel":
                    spec = (order.LastCheque ?? throw new FormatException($"Order {order.Number} has no cheque")).Cancellation();
                    break;
                case "prepay":
                    spec.PrepaymentId = Guid.NewGuid();
                    spec.Payments = Payments(args);
                    spec.ResultSum = spec.Payments.Sum(p => p.Sum);
                    spec.Lines.Add(new ItemSpec { Kind = "product", Name = "Prepayment", Amount = 1, Price = spec.ResultSum, Sum = spec.ResultSum });
                    break;
                case "return":
                    spec.Lines = Items(args, "by");
                    args.Accept("by");
                    spec.Payments = Payments(args);
                    spec.OrderId = Guid.NewGuid();
                    spec.IsRefund = spec.IsProductRefund = true;
                    spec.PastOrderId = order.Id;
                    spec.PastOrderNumber = order.Number;
                    spec.ResultSum = Total(spec.Lines);
                    break;
                default:
                    spec.Lines = order.Items;
                    spec.Payments = Payments(args);
                    spec.IsRefund = verb == "refund";
                    spec.PrepaymentSum = verb == "close" ? order.Prepayments.Where(p => p.Status == PaymentStatus.Finished).Sum(p => p.Sum) : 0;
                    spec.ResultSum = order.Total - spec.PrepaymentSum;
                    break;
            }

            if (spec.PrepaymentId is Guid newPrepayment && !spec.IsCancellation)
                ForAll(output, t => t.SetPrepayment(order.Id, newPrepayment, spec.ResultSum, PaymentStatus.New));

            var printed = target.Terminal.Cheque(spec, out var lines);
            Print(output, target.Name, lines);
            if (spec.IsCancellation && printed)
            {
                if (spec.PrepaymentId is Guid cancelled)
                {
                    order.Prepayments.Find(p => p.Id == cancelled).Status = PaymentStatus.Rolledback;
                    ForAll(output, t => t.SetPrepayment(order.Id, cancelled, spec.ResultSum, PaymentStatus.Rolledback));
                }
                else if (spec.Kind == "sale" || spec.Kind == "closing")
                {
                    ForAll(output, t => t.SetStatus(order.Id, OrderStatus.New));
                }
            }
            else if (spec.PrepaymentId is Guid prepayment)
            {
                if (printed)
                    order.Prepayments.Add(new Prepayment { Id = prepayment, Sum = spec.ResultSum, Status = PaymentStatus.Finished });
                ForAll(output, t => t.SetPrepayment(order.Id, prepayment, spec.ResultSum, printed ? PaymentStatus.Finished : (PaymentStatus?)null));
            }
            else if (printed && (spec.Kind == "sale" || spec.Kind == "closing"))
            {
                ForAll(output, t => t.SetStatus(order.Id, OrderStatus.Closed));
            }

            if (printed)
                order.LastCheque = spec;
        }

        private void Product(Cursor args)
        {
            var name = args.Next("a product name").Text;
            var product = ProductOf(name);
            while (!args.AtEnd)
            {
                if (args.Accept("code"))
                    product.Code = args.Next("a code").Text;
                else if (args.Accept("unit"))
                    product.Unit = args.Next("a unit").Text;
                else
                    throw new FormatException($"code or unit expected, not {args.Peek.Text}");
            }
        }

        private OrderState Order(Cursor args)
        {
            var number = Number(args.Next("an order number").Text);
            if (!_orders.TryGetValue(number, out var order))
                _orders[number] = order = new OrderState { Number = number, Id = Guid.NewGuid() };
            order.Items = Items(args, null);
            if (!args.AtEnd)
                throw new FormatException($"Unexpected {args.Peek.Text}");
            order.Total = Total(order.Items);
            return order;
        }

        private OrderState Order(string number) => _orders.TryGetValue(Number(number), out var order)
            ? order
            : throw new FormatException($"Order {number} is not registered");

        /// <summary>
        /// Items separated by ';', up to the stop word or the end.
        /// </summary>
        private List<ItemSpec> Items(Cursor args, string stop)
        {
            var items = new List<ItemSpec>();
            do
            {
                if (args.Accept("service"))
                    items.Add(Item("service", args.Next("a service name").Text, args, withModifiers: false));
                else if (args.Accept("compound"))
                {
                    var compound = new ItemSpec { Kind = "compound", Amount = Decimal(args.Next("an amount").Text) };
                    do
                    {
                        var component = new ItemSpec { Kind = "component", Product = ProductOf(args.Next("a component name").Text), Sum = Decimal(args.Next("a sum").Text) };
                        Vat(component, args);
                        component.Modifiers = Modifiers(args);
                        compound.Components.Add(component);
                    } while (compound.Components.Count < 2 && args.Accept("/"));

                    if (args.Accept("common"))
                        compound.Modifiers = Modifiers(args);
                    compound.Sum = compound.Components.Sum(c => c.Sum);
                    items.Add(compound);
                }
                else
                    items.Add(Item("product", args.Next("an item").Text, args, withModifiers: true));
            } while (args.Accept(";") && !args.AtEnd);

            if (!args.AtEnd && (stop == null || !args.Is(stop)))
                throw new FormatException($"Unexpected {args.Peek.Text}");
            return items;
        }

        private ItemSpec Item(string kind, string name, Cursor args, bool withModifiers)
        {
            var item = new ItemSpec { Kind = kind, Product = ProductOf(name) };
            var amountAndPrice = args.Next("AxP (amount x price)").Text.Split('x');
            if (amountAndPrice.Length != 2)
                throw new FormatException($"AxP (amount x price) expected, not {string.Join("x", amountAndPrice)}");
            item.Amount = Decimal(amountAndPrice[0]);
            item.Price = Decimal(amountAndPrice[1]);
            item.Sum = item.Amount * item.Price;
            Vat(item, args);
            if (withModifiers)
                item.Modifiers = Modifiers(args);
            return item;
        }

        private List<ItemSpec> Modifiers(Cursor args)
        {
            var modifiers = new List<ItemSpec>();
            while (args.Accept("+"))
            {
                var deleted = args.Accept("deleted");
                var modifier = Item("modifier", args.Next("a modifier name").Text, args, withModifiers: false);
                modifier.Deleted = deleted;
                modifiers.Add(modifier);
            }

            return modifiers;
        }

        private static void Vat(ItemSpec item, Cursor args)
        {
            if (args.Accept("vat"))
                item.Vat = Decimal(args.Next("a VAT percent").Text);
        }

        /// <summary>
        /// The sum of the items with their modifiers (deleted ones left out).
        /// </summary>
        private static decimal Total(IEnumerable<ItemSpec> items) =>
            items.Where(i => !i.Deleted).Sum(i => i.Sum + Total(i.Kind == "compound" ? i.Components.SelectMany(c => c.Modifiers) : Enumerable.Empty<ItemSpec>()) + Total(i.Modifiers));

        private static List<PaymentSpec> Payments(Cursor args)
        {
            var payments = new List<PaymentSpec>();
            while (!args.AtEnd)
            {
                var text = args.Next("").Text;
                var card = text.StartsWith("card:", StringComparison.Ordinal);
                var equals = text.LastIndexOf('=');
                if (equals < 0)
                    throw new FormatException($"NAME=SUM or card:NAME=SUM expected, not {text}");
                payments.Add(new PaymentSpec { Name = text.Substring(card ? 5 : 0, equals - (card ? 5 : 0)), Sum = Decimal(text.Substring(equals + 1)), Card = card });
            }

            return payments;
        }

        private ProductSpec ProductOf(string name)
        {
            if (!_products.TryGetValue(name, out var product))
                _products[name] = product = new ProductSpec { Name = name };
            return product;
        }

        private void ForAll(List<string> output, Func<TerminalDomain, string[]> action)
        {
            foreach (var t in _terminals)
                Print(output, t.Name, action(t.Terminal));
        }

        private void Print(List<string> output, string terminal, IEnumerable<string> lines)
        {
            foreach (var line in lines)
                Print(output, $"[{terminal}] {line}");
        }

        private void Print(List<string> output, string line)
        {
            output.Add(line);
            _output?.WriteLine(line);
        }

        private static string Rest(Cursor args, string what)
        {
            var words = new List<string>();
            while (!args.AtEnd)
                words.Add(args.Next(what).Text);
            return words.Count > 0 ? string.Join(" ", words) : throw new FormatException(what + " expected");
        }

        private static int Number(string text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new FormatException($"An order number expected, not {text}");

        private static decimal Decimal(string text) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new FormatException($"A number expected, not {text}");

        private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        private static bool Is(Word word, string keyword) => !word.Quoted && string.Equals(word.Text, keyword, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The words of the line: split at spaces (not within double quotes, which are dropped), ';' a word of
        /// its own.
        /// </summary>
        private static List<Word> Words(string line)
        {
            var words = new List<Word>();
            var i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                    continue;
                }

                var word = new Word { Start = i };
                if (line[i] == ';')
                {
                    word.Text = ";";
                    i++;
                }
                else
                {
                    var text = new System.Text.StringBuilder();
                    var quoted = false;
                    for (; i < line.Length && (quoted || (!char.IsWhiteSpace(line[i]) && line[i] != ';')); i++)
                    {
                        if (line[i] == '"')
                        {
                            quoted = !quoted;
                            word.Quoted = true;
                        }
                        else
                        {
                            text.Append(line[i]);
                        }
                    }

                    word.Text = text.ToString();
                }

                words.Add(word);
            }

            return words;
        }

        private sealed class Word
        {
            public string Text;
            public bool Quoted;
            public int Start;
        }

        /// <summary>
        /// Reads the words of an event one by one.
        /// </summary>
        private sealed class Cursor
        {
            private readonly List<Word> _words;
            private int _next;

            public Cursor(List<Word> words, int next)
            {
                _words = words;
                _next = next;
            }

            public bool AtEnd => _next >= _words.Count;

            public Word Peek => AtEnd ? null : _words[_next];

            public Word Next(string what) => AtEnd ? throw new FormatException(what + " expected") : _words[_next++];

            public bool Is(string keyword) => !AtEnd && FrontHostRunner.Is(_words[_next], keyword);

            /// <summary>
            /// Takes the keyword when it comes next.
            /// </summary>
            public bool Accept(string keyword)
            {
                if (!Is(keyword))
                    return false;
                _next++;
                return true;
            }
        }

        private sealed class OrderState
        {
            public int Number;
            public Guid Id;
            public List<ItemSpec> Items = new List<ItemSpec>();
            public decimal Total;
            public List<Prepayment> Prepayments = new List<Prepayment>();
            public ChequeSpec LastCheque;
        }

        private sealed class Prepayment
        {
            public Guid Id;
            public decimal Sum;
            public PaymentStatus Status;
        }
    }
}
