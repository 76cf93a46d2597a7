/*
 * Drives the plugin through a HostRun, with one fact per job of the plugin. Each test starts the
 * host on a main and a second terminal, sends text commands through Run and compares the lines the
 * terminals print. No state is shared between tests: each creates its own HostRun in a using
 * declaration, which is disposed when the test ends. The usual order is Start, then Order to
 * create orders and Details to give one buyer details, then cheque commands such as pay, prepay,
 * close, refund or return. Journal, Document and StoredDetails then read back what the plugin
 * stored.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

    using Xunit;

    /// <summary>
    /// The jobs of the plugin as the POS starts them: the plugin class in the host stand-in (FrontHost) on a
    /// main and a second terminal, one host per test.
    /// </summary>
    public partial class HostTests
    {
        /// <summary>
        /// Cheque payment in the command syntax: one Cash payment of 5580, the sum the printed
        /// cheques of these orders show.
        /// </summary>
        private const string Cash = "Cash=5580";
        /// <summary>
        /// Two payment types making up the same 5580 (1000 + 4580); on an order with details the
        /// plugin refuses such a mixed payment, which the block, flag and dispose checks rely on.
        /// </summary>
        private const string Mixed = "Cash=1000 card:Card=4580";

        /// <summary>Job 1.</summary>
        [Fact]
        public void Start_checks_the_settings_encrypts_the_key_follows_the_culture_and_dispose_unregisters()
        {
            using var run = new HostRun();

            // Three wrong values must be rejected together in one PluginSettingsException, whose
            // message has one line per problem naming its setting in single quotes.
            var refused = Assert.Throws<PluginSettingsException>(() =>
                run.Start(("Url", ""), ("InvoiceLang", "xx"), ("InvoiceRetentionDays", "5000")));
            // The setting names are taken from the quotes and sorted, so the check does not depend
            // on the order in which the settings are validated.
            var problems = refused.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "InvoiceLang", "InvoiceRetentionDays", "Url" },
                problems.Select(p => Regex.Match(p, "'(\\w+)'").Groups[1].Value).OrderBy(n => n));

            // The host writes the settings into the plugin's config: the wrong ones are set right again.
            Assert.Equal(new[] { "[main] started", "[second] started" },
                run.Start(("InvoiceLang", "hu"), ("InvoiceRetentionDays", "31")).Where(l => l.EndsWith("started")));
            // Both the plugin's own config and the copy under the main terminal's data folder must
            // hold the Agent key only in protected form: it unprotects to the key, and the plain
            // key text never appears in the file.
            foreach (var config in new[] { run.PluginPath, Path.Combine(run.DataFolder, "main", "configs", HostRun.PluginFile) })
            {
                var stored = AgentKeyConfig.Read(config + ".config");
                Assert.True(AgentKeyProtector.TryUnprotect(stored, out var key), $"{config}: {stored}");
                Assert.Equal(HostRun.AgentKey, key);
                Assert.DoesNotContain(HostRun.AgentKey, File.ReadAllText(config + ".config"));
            }

            // The Agent takes the key the plugin decrypts.
            var taxpayer = run.Call<QueryTaxpayerResponse>("QueryTaxpayer", new QueryTaxpayerRequest { TaxNumber = "12345676" });
            // A valid answer to the taxpayer query shows that the key the plugin unprotected was
            // accepted by the Agent.
            Assert.True(taxpayer.IsSuccess && taxpayer.IsValid == true, taxpayer.ErrorMessage);

            // The plugin thread follows the culture the terminal sets: a single name fills both
            // printed values, and "terminal" with two names gives each value its own.
            Assert.Equal(new[] { "[main] plugin thread culture hu-HU / hu-HU" }, run.Run("culture hu-HU"));
            Assert.Equal(new[] { "[main] plugin thread culture de-DE / en-US" }, run.Run("culture terminal de-DE en-US"));

            // Order 1 with details gives live handlers to compare with after Dispose: the payment
            // screen shows one button and the mixed payment is refused.
            var order = run.Order(1);
            run.Details(order);
            Assert.Single(run.Run("screen 1"));
            Assert.Contains("[main] refused: ", run.Run($"pay 1 {Mixed}")[0]);

            // The plugin class's Dispose, its terminals kept so that what it left registered shows.
            Assert.Empty(run.Run("dispose"));
            // After dispose the screen shows no button, the GetInvoices operation is no longer
            // registered, and the same mixed payment now prints because nothing blocks it.
            Assert.Empty(run.Run("screen 1"));
            Assert.Contains("No operation SzamlazzInvoicePlugin.GetInvoices is registered",
                Assert.Single(run.Run("call GetInvoices {}")));
            Assert.Equal(new[] { "[main] sale cheque of order 1 printed, sum 5580" }, run.Run($"pay 1 {Mixed}"));
            // A culture change after Dispose no longer reaches the plugin thread, which keeps the
            // culture it had before.
            Assert.Equal(new[] { "[main] plugin thread culture de-DE / en-US" }, run.Run("culture fr-FR"));
        }

        /// <summary>Job 2, and the status window's button of job 9.</summary>
        [Fact]
        public void Payment_screen_button_shows_whether_the_order_has_details()
        {
            using var run = new HostRun();
            run.Start();
            var order = run.Order(1);
            run.Order(2);
            // Builds the exact line the host prints for the plugin's payment-screen button, with
            // its checked state.
            string Button(bool isChecked) => $"[main] payment button \"{Language.InvoiceDataButtonCaption}\" checked={isChecked}";

            // The checked state belongs to each order: order 1 becomes checked after Details,
            // order 2 stays unchecked, and going back to order 1 shows it checked again, so
            // nothing carries over from the last screen.
            Assert.Equal(new[] { Button(false) }, run.Run("screen 1"));
            run.Details(order);
            Assert.Equal(new[] { Button(true) }, run.Run("screen 1"));
            Assert.Equal(new[] { Button(false) }, run.Run("screen 2"));
            Assert.Equal(new[] { Button(true) }, run.Run("screen 1"));

            // Mono has no WPF: a window that can't open ends in the plugin's popup, and the host goes on.
            Assert.Equal($"[main] popup ERROR {Language.InvoiceDataWindowFailed}",
                run.Run($"press order 1 \"{Language.InvoiceDataButtonCaption}\"").Last());
            // Each failed window ends in its own error popup; Last is used because the popup is
            // the final line the press produces.
            Assert.Equal($"[main] popup ERROR {Language.StatusWindowFailed}",
                run.Run($"press menu \"{Language.StatusButtonCaption}\"").Last());
            // Removing the order's data entry, which is keyed by the order id, takes the details
            // away, so the button is unchecked again.
            run.Run($"data Szamlazz_{order}");
            Assert.Equal(new[] { Button(false) }, run.Run("screen 1"));
        }

        /// <summary>Job 3.</summary>
        [Fact]
        public void Paid_order_with_details_is_invoiced_and_its_details_removed_one_without_is_not()
        {
            using var run = new HostRun();
            run.Start();
            var order = run.Order(1);
            run.Order(2);
            run.Details(order);

            // Both orders are paid 5580 in cash and both cheques print, but only order 1 has
            // details, so the journal holds a single invoice.
            Assert.Equal(new[] { "[main] sale cheque of order 1 printed, sum 5580" }, run.Run($"pay 1 {Cash}"));
            Assert.Equal(new[] { "[main] sale cheque of order 2 printed, sum 5580" }, run.Run($"pay 2 {Cash}"));

            var invoice = Assert.Single(run.Journal());
            // The invoice carries the order's id and number, the buyer name given by Details, the
            // cheque's gross total and the mapped payment method, and it has a PDF.
            Assert.Equal((DocumentKind.Sale, DocumentStatus.Success, order, "1", "Kovács János", 5580m, "készpénz", true),
                (invoice.Kind, invoice.Status, invoice.OrderId, invoice.OrderNumber, invoice.BuyerName, invoice.GrossTotal,
                    invoice.PaymentMethod, invoice.HasPdf));
            Assert.NotNull(invoice.InvoiceNumber);
            // Once the sale invoice is issued, the order's stored details are deleted.
            Assert.Null(run.StoredDetails(order));
        }

        /// <summary>Jobs 4 and 5.</summary>
        [Fact]
        public void Prepayment_then_closing_cheque_gives_a_final_invoice_deducting_it()
        {
            using var run = new HostRun();
            run.Start();
            var order = run.Order(1);
            run.Details(order);

            // A prepayment cheque is invoiced as a Prepayment document of 2000, and the details
            // stay stored because the order is not closed yet.
            Assert.Equal(new[] { "[main] prepayment cheque of order 1 printed, sum 2000" }, run.Run("prepay 1 Cash=2000"));
            var prepayment = Assert.Single(run.Journal());
            Assert.Equal((DocumentKind.Prepayment, DocumentStatus.Success, 2000m), (prepayment.Kind, prepayment.Status, prepayment.GrossTotal));
            Assert.NotNull(run.StoredDetails(order));

            // Closing with the remaining 3580 (5580 − 2000) gives a Final invoice of 3580 for the
            // same buyer.
            Assert.Equal(new[] { "[main] closing cheque of order 1 printed, sum 3580" }, run.Run("close 1 Cash=3580"));
            var final = run.Journal().Single(d => d.Kind == DocumentKind.Final);
            Assert.Equal((DocumentStatus.Success, 3580m, "Kovács János"), (final.Status, final.GrossTotal, final.BuyerName));
            var details = run.Document(final.Id);
            // The final invoice lists the full order lines, 5080 + 500 = 5580, followed by a
            // deduction line of −2000, so its lines add up to 3580.
            Assert.Equal(new[] { ("Pizza", 5080m), ("Cola", 500m), (PrepaymentDeduction.LineName, -2000m) },
                details.Lines.Select(l => (l.Name, l.GrossAmount)));
            // The deduction line's code is the prepayment invoice's number, and the prepayment
            // document records the id of the final invoice that settled it.
            Assert.Equal(prepayment.InvoiceNumber, details.Lines.Last().Code);
            Assert.Equal(final.Id, details.OrderDocuments.Single(d => d.Id == prepayment.Id).FinalInvoiceId);
            Assert.Null(run.StoredDetails(order));
        }

        /// <summary>Job 6.</summary>
        [Fact]
        public void Full_refund_reverses_the_invoice_and_a_product_return_corrects_it()
        {
            using var run = new HostRun();
            run.Start();
            var refunded = run.Order(1);
            var returned = run.Order(2);
            run.Details(refunded);
            run.Details(returned);
            run.Run($"pay 1 {Cash}");
            run.Run($"pay 2 {Cash}");

            // A full refund of order 1 gives a Reverse document of −5580 linked to the sale, and
            // the sale becomes Cancelled and points back at the Reverse document.
            Assert.Equal(new[] { "[main] refund cheque of order 1 printed, sum 5580" }, run.Run($"refund 1 {Cash}"));
            // Returning one Pizza of 2540 at 27% VAT gives a Correction of −2540 linked to order
            // 2's sale, and that sale becomes Corrected.
            Assert.Equal(new[] { "[main] return cheque of order 2 printed, sum 2540" }, run.Run("return 2 Pizza 1x2540 vat 27 by Cash=2540"));

            var journal = run.Journal();
            var sale = journal.Single(d => d.OrderId == refunded && d.Kind == DocumentKind.Sale);
            var reverse = journal.Single(d => d.OrderId == refunded && d.Kind == DocumentKind.Reverse);
            Assert.Equal((DocumentStatus.Success, sale.Id, -5580m), (reverse.Status, reverse.RelatedInvoiceId, reverse.GrossTotal));
            Assert.Equal((DocumentStatus.Cancelled, reverse.Id), (sale.Status, sale.CancelledById));

            var corrected = journal.Single(d => d.OrderId == returned && d.Kind == DocumentKind.Sale);
            var correction = journal.Single(d => d.Kind == DocumentKind.Correction);
            Assert.Equal((DocumentStatus.Success, corrected.Id, -2540m), (correction.Status, correction.RelatedInvoiceId, correction.GrossTotal));
            Assert.Equal(DocumentStatus.Corrected, corrected.Status);
            // Two sales, one reverse and one correction: nothing else was written to the journal.
            Assert.Equal(4, journal.Count);
        }

        /// <summary>Job 7.</summary>
        [Fact]
        public void Payment_block_stops_a_second_prepayment_and_a_mixed_payment_with_the_cashiers_text()
        {
            using var run = new HostRun();
            run.Start();
            run.Details(run.Order(1));
            run.Details(run.Order(2));
            run.Order(3);

            // Order 1 gets a first prepayment so that the next one on the same order is the
            // second.
            run.Run("prepay 1 Cash=2000");
            // The refusal text reaches the cashier, and the cheque is not printed.
            Assert.Equal(new[] { "[main] refused: " + Language.SecondPrepaymentNotAllowed, "[main] prepayment cheque of order 1 not printed" },
                run.Run("prepay 1 Cash=500"));
            // The mixed-payment refusal is the reason line, followed by the line asking the
            // cashier to change the payment or clear the details.
            Assert.Equal(new[]
                {
                    "[main] refused: " + Language.MixedPaymentNotSupported + Environment.NewLine + Language.InvoiceChangePaymentOrClearDetails,
                    "[main] sale cheque of order 2 not printed"
                },
                run.Run($"pay 2 {Mixed}"));
            // Without details nothing is invoiced, so nothing stops the cheque.
            Assert.Equal(new[] { "[main] sale cheque of order 3 printed, sum 5580" }, run.Run($"pay 3 {Mixed}"));
            // Only the first prepayment was invoiced; the refused cheques and the order without
            // details left nothing in the journal.
            Assert.Equal(DocumentKind.Prepayment, Assert.Single(run.Journal()).Kind);
        }

        /// <summary>Job 12.</summary>
        [Fact]
        public void External_flag_is_set_on_an_order_with_details_before_its_cheque()
        {
            using var run = new HostRun();
            run.Start();
            run.Details(run.Order(1));
            run.Order(2);
            // Before any cheque, an order with details carries no external data.
            Assert.Equal(new[] { "[main] no external data" }, run.Run("external 1"));

            // The cheque is refused before printing; the flag is there already.
            Assert.Contains("[main] sale cheque of order 1 not printed", run.Run($"pay 1 {Mixed}"));
            // The flag is present although the cheque was refused, so it is set before the payment
            // is checked; its value is 1 and it is public.
            Assert.Equal(new[] { "[main] external External_HU_Invoice = 1 (public)" }, run.Run("external 1"));

            run.Run($"pay 2 {Cash}");
            // Order 2 has no details, so paying it sets no flag.
            Assert.Equal(new[] { "[main] no external data" }, run.Run("external 2"));
        }

        /// <summary>Job 13.</summary>
        [Fact]
        public void Cheque_on_the_second_terminal_is_invoiced_through_the_main_one()
        {
            using var run = new HostRun();
            run.Start();
            var order = run.Order(1);
            run.Details(order);

            // The "at second" prefix sends the command to the second terminal, which prints the
            // cheque.
            Assert.Equal(new[] { "[second] sale cheque of order 1 printed, sum 5580" }, run.Run($"at second pay 1 {Cash}"));

            var invoice = Assert.Single(run.Journal());
            Assert.Equal((DocumentKind.Sale, DocumentStatus.Success, order, 5580m), (invoice.Kind, invoice.Status, invoice.OrderId, invoice.GrossTotal));
            // StoredDetails is read on the second terminal with the same prefix, and the details
            // are gone there as well.
            Assert.Null(run.StoredDetails(order, "at second "));
        }
    }
}
