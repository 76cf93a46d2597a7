/*
 * Runs the plugin's invoice, journal and taxpayer operations, taken from the plugin's own service
 * container, against an AgentServer on a free loopback port. Each test instance starts its own
 * AgentServer and builds a provider whose settings point at it, with its own number prefix, PDF
 * folder, order id and order number. Everything started goes into a list that is disposed in
 * reverse order. Results are checked in the response, in the journal and at the Agent by a query
 * by number. Some tests change the Url setting between calls so that the Agent cannot be reached
 * or its answer is lost.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Properties;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    using SzamlazzAgent;

    using Xunit;

    /// <summary>
    /// The external operations of the main terminal as DIContainer joins them, against the Agent
    /// stand-in on this machine and the journal on the MariaDB stand-in of SQL Server Compact.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The only key the AgentServer accepts; with any other key it answers error 3, which the
        /// wrong-key case of the cashier test relies on.
        /// </summary>
        private const string Key = "agent-test-key";
        /// <summary>
        /// The payment method of every request, compared with the stored document in the sale test.
        /// </summary>
        private const string Cash = "készpénz";

        /// <summary>
        /// Everything the test starts, in start order, so that Dispose can release it in reverse.
        /// </summary>
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        private readonly AgentServer _agent;
        private readonly Settings _settings;
        private readonly ServiceProvider _plugin;

        // Each test gets its own number prefix: the journal of the test process is shared and a
        // number stored twice would count as a duplicate.
        private readonly string _prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        /// <summary>
        /// A folder for each test; the sale test reads the saved PDF back from it under the invoice
        /// number.
        /// </summary>
        private readonly string _pdfFolder = Path.Combine(TestFront.Folder, "pdf-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One order for each test: corrections and reversals find their documents by this id, and
        /// Request builds it into the external id.
        /// </summary>
        private readonly Guid _orderId = Guid.NewGuid();
        /// <summary>
        /// A random order number, so that different tests are unlikely to share one; the retry test
        /// queries the Agent by it.
        /// </summary>
        private readonly string _orderNumber = new Random().Next(1000, 999999).ToString();

        public AgentTests()
        {
            // The value is discarded; the property is read only so that whatever its getter does
            // runs before the Agent and the plugin start.
            _ = TestFront.Front;
            // A fresh AgentServer for each test, so its counters start again and the first number
            // of the test's prefix ends in -1.
            _agent = Own(new AgentServer(Address(), Key));
            _agent.Start();
            (_plugin, _settings) = Plugin(Key);
        }

        public void Dispose()
        {
            // Reverse order: what was started last, such as a proxy or a second provider, is
            // released before the Agent it talks to.
            foreach (var owned in Enumerable.Reverse(_owned))
                owned.Dispose();
        }

        [Fact]
        public void Sale_is_issued_stored_with_its_pdf_and_not_issued_again_for_the_same_request()
        {
            // Two pizzas for 2000 gross in all and one Cola for 500, so the invoice comes to 2500
            // gross.
            var request = Sale(("Pizza", 2m, 2000m), ("Cola", 1m, 500m));

            var response = Operations.CreateInvoice(request);

            // AgentServer numbers documents as prefix-year-counter, with one counter for each
            // prefix and year, so the first document here is e.g. TAB12CD-year-1.
            var number = $"{_prefix}-{DateTime.Today.Year}-1";
            Assert.True(response.IsSuccess, response.ErrorMessage);
            Assert.False(response.AlreadyExisted || response.FoundByQuery);
            Assert.Equal(number, response.InvoiceNumber);
            var document = response.Document;
            Assert.Equal((DocumentKind.Sale, DocumentStatus.Success, number, 1, true),
                (document.Kind, document.Status, document.InvoiceNumber, document.Attempts, document.HasPdf));
            Assert.Equal((request.ExternalId, _orderNumber, Cash, "Kovács János"),
                (document.ExternalId, document.OrderNumber, document.PaymentMethod, document.BuyerName));
            Assert.Equal((2500m, 2500m), (document.GrossTotal, document.NetTotal + document.VatTotal));
            // The VAT share of the 2500 gross is checked only within a range, so rounding by line
            // and rounding by invoice both pass.
            Assert.True(document.VatTotal > 500m && document.VatTotal < 540m);

            var pdf = File.ReadAllBytes(Path.Combine(_pdfFolder, number + ".pdf"));
            // A PDF file starts with the bytes %PDF, so the first four bytes show that a PDF was
            // saved and not some other answer.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

            var stored = Journal.GetInvoice(new GetInvoiceRequest { Id = document.Id }).Document;
            Assert.Equal((number, DocumentStatus.Success), (stored.InvoiceNumber, stored.Status));
            Assert.Equal(new[] { "Pizza", "Cola" }, stored.Lines.Select(l => l.Name));
            var issued = AtAgent(number);
            // SZ is the type AgentServer gives an invoice when none of the prepayment, final or
            // correction flags is set.
            Assert.Equal(("SZ", _orderNumber, 2500d), (issued.Header.Type, issued.Header.OrderNumber, issued.Totals.Total.Gross));

            // The same request again (the cheque processed twice) answers the stored invoice.
            var again = Operations.CreateInvoice(Sale(("Pizza", 2m, 2000m), ("Cola", 1m, 500m)));
            // Request gives the same order and kind the same external id, so the repeat is
            // expected to match the stored document, with the same Id and an attempt count still
            // at 1.
            Assert.True(again.IsSuccess && again.AlreadyExisted);
            Assert.Equal((document.Id, number, 1), (again.Document.Id, again.InvoiceNumber, again.Document.Attempts));
        }

        [Fact]
        public void Final_invoice_deducts_the_prepayment()
        {
            // The prepayment and the final invoice get external ids ending in ES and VS, so the
            // two do not collide.
            var prepayment = Operations.CreateInvoice(Request(InvoiceKind.Prepayment, "ES", ("Előleg", 1m, 4000m)));
            Assert.True(prepayment.IsSuccess, prepayment.ErrorMessage);

            // The lines come to 6000 + 4000 = 10000 gross; minus the 4000 prepayment, the final
            // invoice comes to 6000.
            var final = Operations.CreateInvoice(Request(InvoiceKind.Final, "VS", ("Pizza", 2m, 6000m), ("Cola", 2m, 4000m)));

            Assert.True(final.IsSuccess, final.ErrorMessage);
            Assert.Equal((DocumentKind.Final, 6000m, prepayment.InvoiceNumber),
                (final.Document.Kind, final.Document.GrossTotal, final.Document.RelatedInvoiceNumber));
            var issued = AtAgent(final.InvoiceNumber);
            Assert.Equal(("VS", prepayment.InvoiceNumber, 6000d),
                (issued.Header.Type, issued.Header.ReferencedInvoiceNumber, issued.Totals.Total.Gross));
            // At the Agent the deducted prepayment is a line of its own, with quantity -1 and
            // gross -4000.
            Assert.Contains(issued.Items, i => i.GrossAmount == -4000d && i.Quantity == -1d);
            // The prepayment in the journal is expected to point at the final invoice that used
            // it.
            Assert.Equal(final.Document.Id,
                Journal.GetInvoice(new GetInvoiceRequest { Id = prepayment.Document.Id }).Document.FinalInvoiceId);
        }

        [Fact]
        public void Corrections_take_back_exactly_what_remains_of_the_sale()
        {
            var sale = Operations.CreateInvoice(Sale(("Pizza", 2m, 2000m), ("Cola", 1m, 500m)));
            Assert.True(sale.IsSuccess, sale.ErrorMessage);

            // Both pizzas come back, at a price rounded otherwise: the line is set to what remains.
            var correction = Operations.CreateInvoice(new CreateInvoiceRequest
            {
                Kind = InvoiceKind.Correction,
                OrderId = _orderId,
                Date = DateTime.Today,
                Lines = Lines(("Pizza", -2m, -1980m))
            });

            Assert.True(correction.IsSuccess, correction.ErrorMessage);
            // -2000 is the sale's whole Pizza line, not the -1980 that was asked for.
            Assert.Equal((DocumentKind.Correction, -2000m, sale.InvoiceNumber),
                (correction.Document.Kind, correction.Document.GrossTotal, correction.Document.RelatedInvoiceNumber));
            var issued = AtAgent(correction.InvoiceNumber);
            Assert.Equal(("HS", sale.InvoiceNumber, -2000d),
                (issued.Header.Type, issued.Header.ReferencedInvoiceNumber, issued.Totals.Total.Gross));

            // The full return of a corrected sale corrects the rest instead of reversing it.
            var rest = Operations.ReverseInvoice(new ReverseInvoiceRequest { OrderId = _orderId, Date = DateTime.Today });

            Assert.True(rest.IsSuccess, rest.ErrorMessage);
            // Of the 2500 sale, 2000 was already corrected, so what remains is the 500 Cola line,
            // issued as HS and not as SS.
            Assert.Equal((DocumentKind.Correction, -500m), (rest.Document.Kind, rest.Document.GrossTotal));
            Assert.Equal(("HS", -500d), (AtAgent(rest.InvoiceNumber).Header.Type, AtAgent(rest.InvoiceNumber).Totals.Total.Gross));
            Assert.Equal(DocumentStatus.Corrected, Journal.GetInvoice(new GetInvoiceRequest { Id = sale.Document.Id }).Document.Status);
            // Once nothing is left of the sale, a second full return of the order is expected to
            // do nothing.
            Assert.True(Operations.ReverseInvoice(new ReverseInvoiceRequest { OrderId = _orderId, Date = DateTime.Today }).NothingToDo);
        }

        [Fact]
        public void Full_return_of_a_prepayment_corrected_to_zero_issues_nothing()
        {
            var prepayment = Operations.CreateInvoice(Request(InvoiceKind.Prepayment, "ES", ("Előleg", 1m, 4000m)));
            var correction = Request(InvoiceKind.Correction, "HS", ("Előleg", -1m, -4000m));
            // The correction is tied to the prepayment by its journal id; -4000 against 4000
            // leaves nothing to return.
            correction.CorrectedInvoiceId = prepayment.Document.Id;
            Assert.True(Operations.CreateInvoice(correction).IsSuccess);

            var rest = Operations.ReverseInvoice(new ReverseInvoiceRequest { OrderId = _orderId, Date = DateTime.Today });

            Assert.True(rest.NothingToDo);
        }

        [Fact]
        public void Reversal_cancels_the_sale()
        {
            var sale = Operations.CreateInvoice(Sale(("Pizza", 2m, 2000m)));
            Assert.True(sale.IsSuccess, sale.ErrorMessage);

            // The sale has no correction, so the full return of the order is expected to be a
            // storno and not a correction.
            var reversal = Operations.ReverseInvoice(new ReverseInvoiceRequest { OrderId = _orderId, Date = DateTime.Today });

            Assert.True(reversal.IsSuccess, reversal.ErrorMessage);
            Assert.Equal((DocumentKind.Reverse, DocumentStatus.Success, sale.InvoiceNumber, -2000m),
                (reversal.Document.Kind, reversal.Document.Status, reversal.Document.RelatedInvoiceNumber, reversal.Document.GrossTotal));
            // The storno is a document of its own; AgentServer registers it under the sale's
            // prefix with the next number.
            Assert.NotEqual(sale.InvoiceNumber, reversal.InvoiceNumber);
            var issued = AtAgent(reversal.InvoiceNumber);
            // AgentServer builds the storno from the reversed document with every quantity and
            // amount negated, so 2000 gross becomes -2000.
            Assert.Equal(("SS", sale.InvoiceNumber, -2000d),
                (issued.Header.Type, issued.Header.ReferencedInvoiceNumber, issued.Totals.Total.Gross));
            var reversed = Journal.GetInvoice(new GetInvoiceRequest { Id = sale.Document.Id }).Document;
            Assert.Equal((DocumentStatus.Cancelled, reversal.Document.Id), (reversed.Status, reversed.CancelledById));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Retry_after_an_unknown_outcome_looks_the_invoice_up_at_the_Agent_first(bool issued)
        {
            // Either the Agent issues the invoice but its answer never reaches the plugin, or the
            // request never reaches the Agent.
            _settings["Url"] = issued ? Own(LosingProxy(Address(), _agent.Prefix)).Prefixes.Single() : Address();
            var first = Operations.CreateInvoice(Sale(("Pizza", 2m, 2000m)));
            // Without an error code of the Agent the outcome is unknown (under Mono the dropped
            // connection reads as an empty answer).
            Assert.False(first.IsSuccess);
            // Neither case is expected to carry an Agent error code, and one attempt is counted.
            Assert.Equal((DocumentStatus.Error, (int?)null, 1), (first.Document.Status, first.ErrorCode, first.Document.Attempts));

            // The retry goes straight to the Agent.
            _settings["Url"] = _agent.Prefix;
            var retry = Operations.RetryInvoice(new RetryInvoiceRequest { Id = first.Document.Id });

            // Found, the invoice is recorded; not found (the Agent answers 7), it is sent again.
            var number = $"{_prefix}-{DateTime.Today.Year}-1";
            Assert.True(retry.IsSuccess && retry.FoundByQuery == issued, retry.ErrorMessage);
            // Found, the invoice keeps one attempt; sent again, it counts two. In both cases the
            // number is the first of the prefix, because the Agent has issued only one document.
            Assert.Equal((number, DocumentStatus.Success, issued ? 1 : 2), (retry.InvoiceNumber, retry.Document.Status, retry.Document.Attempts));
            // The order's latest document at the Agent is still the first one.
            var latest = Api.QueryDocument(Get<IRequestFactory>().CreateDocumentQuery(null, _orderNumber, null));
            Assert.Equal(number, latest.Body.Header.InvoiceNumber);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Repeated_external_id_at_the_Agent_is_looked_up(bool sameInvoice)
        {
            // The Agent already holds an invoice of this external id, the journal has none.
            var request = Sale(("Pizza", 2m, 2000m));
            // Issued straight through ISzamlazzAPI, without the journal, under the request's
            // external id. With sameInvoice false the line is 1500 instead of 2000, so the held
            // invoice differs from the request.
            var held = new InvoiceDocument
            {
                Kind = InvoiceKind.Sale,
                ExternalId = request.ExternalId,
                OrderNumber = _orderNumber,
                Date = DateTime.Today,
                PaymentMethod = Cash,
                Buyer = request.Buyer.ToBuyer(),
                Lines = Lines(("Pizza", 2m, sameInvoice ? 2000m : 1500m)).ToLines()
            };
            var issued = Api.GenerateInvoice(Get<IRequestFactory>().CreateInvoice(held));
            Assert.True(issued.IsSuccess, issued.ErrorMessage);

            // AgentServer refuses this external id with error 6, because it already holds a
            // document with it.
            var response = Operations.CreateInvoice(request);

            if (sameInvoice)
            {
                // With matching content, the held invoice is expected to be taken over through a
                // lookup.
                Assert.True(response.IsSuccess && response.FoundByQuery, response.ErrorMessage);
                Assert.Equal((issued.Body.InvoiceNumber, DocumentStatus.Success),
                    (response.InvoiceNumber, response.Document.Status));
            }
            else
            {
                // Another invoice holds the id: the Agent's refusal is kept for a person to look at.
                Assert.False(response.IsSuccess || response.FoundByQuery);
                Assert.Equal((DocumentStatus.Error, AgentErrorKind.Duplicate, (int?)6, (string)null),
                    (response.Document.Status, response.ErrorKind, response.ErrorCode, response.InvoiceNumber));
            }

            // In both cases only one attempt is expected.
            Assert.Equal(1, response.Document.Attempts);
        }

        [Theory]
        [InlineData("12345676-2-41", "Példakert Vendéglátó Korlátolt Felelősségű Társaság", "12345676-2-41", "1051", "Minta utca 12.")]
        [InlineData("11111111-1-11", null, null, null, null)]
        public void Taxpayer_is_answered_by_the_Agent(string taxNumber, string name, string formatted, string zip, string address)
        {
            // AgentServer looks the taxpayer up by its eight-digit torzsszam; for one it does not
            // list it answers taxpayerValidity false with no taxpayerData, and the second row
            // expects that as null fields.
            var response = Get<ITaxpayerOperations>().QueryTaxpayer(new QueryTaxpayerRequest { TaxNumber = taxNumber });

            Assert.True(response.IsSuccess, response.ErrorMessage);
            Assert.Equal(name != null, response.IsValid);
            Assert.Equal((name, formatted, zip, address), (response.Name, response.TaxNumber, response.PostalCode, response.Address));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Cashier_is_told_why_the_invoice_was_not_issued(bool wrongKey)
        {
            // A wrong key needs a provider of its own, which Plugin also owns; otherwise the Url
            // is set to a free port so that the call cannot connect.
            var (plugin, settings) = wrongKey ? Plugin("other-key") : (_plugin, _settings);
            if (!wrongKey)
                settings["Url"] = Address();

            var response = plugin.GetRequiredService<IInvoiceExternalOperations>().CreateInvoice(Sale(("Pizza", 2m, 2000m)));

            Assert.False(response.IsSuccess);
            Assert.Equal(DocumentStatus.Error, response.Document.Status);
            // Error 3 is expected to be reported as a settings problem with its code and message;
            // a failed connection counts as transient and the cashier is told to retry later.
            var expected = wrongKey
                ? new[] { Language.InvoiceNotIssued, Language.ReasonSettings, string.Format(Language.AgentErrorWithCode, 3, "Login failed: wrong agent key") }
                : new[] { Language.InvoiceNotIssued, Language.ReasonTransient, Language.InvoiceRetryLater };
            // The message is split on Environment.NewLine to compare it line by line.
            Assert.Equal(expected, CashierMessages.InvoiceNotIssued(response.ErrorKind, response.ErrorCode, response.ErrorMessage)
                .Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        private IInvoiceExternalOperations Operations => Get<IInvoiceExternalOperations>();

        private IInvoiceJournalOperations Journal => Get<IInvoiceJournalOperations>();

        private ISzamlazzAPI Api => Get<ISzamlazzAPI>();

        private T Get<T>() => _plugin.GetRequiredService<T>();

        /// <summary>The document as the Agent holds it.</summary>
        private DocumentXml AtAgent(string number)
        {
            // Queries by number only; the test fails if the Agent answers an error, such as 7 for
            // an unknown number.
            var answer = Api.QueryDocument(Get<IRequestFactory>().CreateDocumentQuery(number, null, null));
            Assert.True(answer.IsSuccess, answer.ErrorMessage);
            return answer.Body;
        }

        /// <summary>
        /// The plugin's services of the main terminal, on settings of this test that it may change
        /// (the Url is read at each call).
        /// </summary>
        private (ServiceProvider, Settings) Plugin(string agentKey)
        {
            var settings = new Settings();
            settings["Url"] = _agent.Prefix;
            settings["AgentKey"] = agentKey;
            settings["InvoiceNumberPrefix"] = _prefix;
            settings["PdfFolder"] = _pdfFolder;
            var services = new ServiceCollection();
            DIContainer.AddPluginServices(services);
            // Replaces the ISettingsService that AddPluginServices registers with one over this
            // test's settings, as the main terminal.
            services.Replace(ServiceDescriptor.Singleton<ISettingsService>(new SettingsService(settings, isMainTerminal: true)));
            // Owned, so the provider and its singletons are disposed with the test.
            return (Own(services.BuildServiceProvider()), settings);
        }

        /// <summary>A request as InvoiceRequestFactory builds it from the order's cheque.</summary>
        private CreateInvoiceRequest Request(InvoiceKind kind, string kindCode, params (string Name, decimal Quantity, decimal Gross)[] lines)
            => new CreateInvoiceRequest
            {
                Kind = kind,
                OrderId = _orderId,
                OrderNumber = _orderNumber,
                Date = DateTime.Today,
                PaymentMethod = Cash,
                Buyer = new InvoiceBuyerData
                {
                    ClientType = ClientType.HungarianTaxNumber,
                    Name = "Kovács János",
                    Country = "HU",
                    Zip = "1111",
                    City = "Budapest",
                    Address = "Fő utca 1.",
                    TaxNumber = "12345676-2-41"
                },
                Lines = Lines(lines),
                ExternalId = $"{_orderId:N}-{kindCode}"
            };

        /// <summary>
        /// Request builds the external id from the order id and the kind code, so two sales of one
        /// order share an id, while prepayment (ES), final (VS) and correction (HS) requests get
        /// ids of their own.
        /// </summary>
        private CreateInvoiceRequest Sale(params (string Name, decimal Quantity, decimal Gross)[] lines)
            => Request(InvoiceKind.Sale, "SZ", lines);

        /// <summary>
        /// Every line gets VAT code 27; the tuple's gross is the line's total, not a unit price, as
        /// the 2 × Pizza for 2000 plus Cola for 500 = 2500 of the sale test shows.
        /// </summary>
        private static List<InvoiceLineData> Lines(params (string Name, decimal Quantity, decimal Gross)[] lines)
            => lines.Select(l => new InvoiceLineData { Name = l.Name, Quantity = l.Quantity, GrossAmount = l.Gross, VatCode = "27" }).ToList();

        /// <summary>
        /// Records its argument and returns it, so a disposable can be owned where it is created.
        /// </summary>
        private T Own<T>(T owned) where T : IDisposable
        {
            _owned.Add(owned);
            return owned;
        }

        /// <summary>An address on this machine where nothing listens yet.</summary>
        private static string Address()
        {
            // Port 0 lets the system pick a free port; the probe is stopped at once, so the port
            // is left for whoever binds it next, or for no one in the unreachable cases.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Passes the first request on to the Agent and drops the connection instead of its answer.
        /// </summary>
        private static HttpListener LosingProxy(string prefix, string agentUrl)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Not awaited: one request is served in the background while the listener is returned
            // at once.
            Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var content = new ByteArrayContent(body.ToArray());
                // The Content-Type is passed on unchanged because it carries the multipart
                // boundary that AgentServer needs to find the action part.
                content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                using (var client = new HttpClient())
                    (await client.PostAsync(agentUrl, content)).Dispose();
                // Aborting instead of answering drops the connection, so the plugin gets no
                // outcome.
                context.Response.Abort();
            });
            return listener;
        }
    }
}
