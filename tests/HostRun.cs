namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;

    using FrontHost;

    using Newtonsoft.Json;

    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;

    using SzamlazzAgent;

    using Xunit;

    /// <summary>
    /// The plugin as the POS runs it: a copy of the built plugin in a temp folder, started by the host stand-in on
    /// a main and a second terminal with a fresh data folder, its settings pointing at an Agent stand-in on a free
    /// port of this machine. The journal goes to the MariaDB stand-in of SQL Server Compact (SQLCE_MARIADB).
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        /// <summary>Lower case: the plugin lowers the key it reads.</summary>
        public const string AgentKey = "host-test-key";

        public const string PluginFile = "Resto.Front.Api.SzamlazzInvocePlugin.dll";

        /// <summary>What the test output holds beside the plugin and its dependencies.</summary>
        private static readonly string[] NotOfThePlugin =
        {
            "xunit", "Microsoft.TestPlatform", "Microsoft.VisualStudio", "Presentation", "WindowsBase",
            "FrontHost", "SzamlazzAgent", "Resto.Front.Api.SzamlazzInvocePlugin.Tests"
        };

        private readonly AgentServer _agent;
        private FrontHostRunner _host;
        private int _starts;

        public HostRun()
        {
            var built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.GetDirectoryName(PluginPath));
            foreach (var file in Directory.GetFiles(built, "*.dll").Append(Path.Combine(built, PluginFile + ".config"))
                         .Where(f => !NotOfThePlugin.Any(Path.GetFileName(f).StartsWith)))
                File.Copy(file, Path.Combine(Path.GetDirectoryName(PluginPath), Path.GetFileName(file)));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _agent = new AgentServer($"http://127.0.0.1:{port}/", AgentKey);
            _agent.Start();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "szamlazz-host-" + Guid.NewGuid().ToString("N"));

        public string PluginPath => Path.Combine(Folder, "plugin", PluginFile);

        /// <summary>The data folder of the last start.</summary>
        public string DataFolder => Path.Combine(Folder, "data" + _starts);

        /// <summary>
        /// Starts the plugin on a new host and data folder, with the Agent's address and key, the payment types
        /// Cash and Card, and the changes.
        /// </summary>
        public IReadOnlyList<string> Start(params (string Name, string Value)[] changes)
        {
            _host?.Dispose();
            _host = new FrontHostRunner();
            _starts++;
            var settings = new Dictionary<string, string>
            {
                ["Url"] = _agent.Prefix,
                ["AgentKey"] = AgentKey,
                ["PaymentTypes"] = "Cash - készpénz|Card - bankkártya"
            };
            foreach (var (name, value) in changes)
                settings[name] = value;
            return _host.Start(PluginPath, DataFolder, settings);
        }

        public IReadOnlyList<string> Run(string eventLine) => _host.Run(eventLine);

        /// <summary>Registers order N (by default 2 pizzas and a cola, 5580) and gives its id.</summary>
        public Guid Order(int number, string items = "Pizza 2x2540 vat 27 ; Cola 1x500 vat 27") =>
            Guid.Parse(Regex.Match(Run($"order {number} {items}").Single(), @"= ([0-9a-f-]{36}),").Groups[1].Value);

        /// <summary>
        /// Stores the buyer's details of the order as the details window saves them (on both terminals, or on
        /// the one of the prefix "at second ").
        /// </summary>
        public void Details(Guid orderId, string at = "")
        {
            var data = new OrderInvoiceData { OrderId = orderId, SavedAt = DateTime.UtcNow, Buyer = TestData.Buyer() };
            Assert.Empty(Run($"{at}data {InvoiceDataManager.GetKey(orderId)} {OneLine(data.ToJson())}"));
        }

        /// <summary>The custom data line of the order's details on the terminal, or null.</summary>
        public string StoredDetails(Guid orderId, string at = "") =>
            Run($"{at}custom {InvoiceDataManager.GetKey(orderId)}").SingleOrDefault(l => l.Contains(" = "));

        /// <summary>Every document of the journal, newest first.</summary>
        public List<DocumentSummary> Journal() =>
            Call<GetInvoicesResponse>("GetInvoices", new GetInvoicesRequest { From = new DateTime(2000, 1, 1), To = new DateTime(2100, 1, 1) })
                .Documents;

        public DocumentDetails Document(int id) => Call<GetInvoiceResponse>("GetInvoice", new GetInvoiceRequest { Id = id }).Document;

        /// <summary>Calls the plugin's external operation on the main terminal; its answer must be a success.</summary>
        public T Call<T>(string operation, BaseOperationData request) where T : BaseOperationData
        {
            var lines = Run($"call {operation} {OneLine(request.ToJson())}");
            var reply = lines.FirstOrDefault(l => l.StartsWith("[main] reply: ", StringComparison.Ordinal))
                        ?? throw new InvalidOperationException(string.Join(Environment.NewLine, lines));
            var response = JsonConvert.DeserializeObject<CommonResponse<T>>(reply.Substring("[main] reply: ".Length));
            Assert.True(response.IsSuccess, response.Error);
            return response.Response;
        }

        public void Dispose()
        {
            _host?.Dispose();
            _agent.Dispose();
            try
            {
                Directory.Delete(Folder, recursive: true);
            }
            catch (Exception)
            {
                // Left behind in the temp folder.
            }
        }

        private static string OneLine(string json) => Regex.Replace(json, @"\r?\n\s*", "");
    }
}
