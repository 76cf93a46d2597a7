/*
 * Builds SettingsService from test settings and checks how it resolves the PDF folder and the
 * agent key, and how its validation fails. TestData.Settings supplies the named values and
 * TestData.Service gives a service over them. A bad value makes the constructor throw
 * PluginSettingsException, whose message lists every problem, one per line.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.IO;

    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

    using Xunit;

    /// <summary>
    /// The settings as the plugin reads them at start: SettingsService and its Validate.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void Pdf_folder_lies_in_the_data_folder_and_the_retention_limits_are_inclusive()
        {
            // The folder name is trimmed and placed under the front's data folder, and a blank one
            // falls back to DefaultPdfFolder. Neither call throws for retention days of 3650 or 0,
            // so both ends of the range are allowed.
            var settings = TestData.Service(("PdfFolder", " Pdf "), ("InvoiceRetentionDays", 3650));

            Assert.Equal(Path.Combine(TestFront.Front.Integration.GetDataStorageDirectoryPath(), "Pdf"), settings.PdfFolder);
            Assert.Equal(Path.Combine(TestFront.Front.Integration.GetDataStorageDirectoryPath(), SettingsService.DefaultPdfFolder),
                TestData.Service(("PdfFolder", " "), ("InvoiceRetentionDays", 0)).PdfFolder);
        }

        [Theory]
        [InlineData(true, " Plain KEY ", "plain key")]
        [InlineData(true, "protect:Secret KEY", "secret key")]
        [InlineData(false, "Plain", null)] // only the main terminal reads the key
        public void Agent_key_is_read_on_the_main_terminal_only(bool isMainTerminal, string stored, string expected)
        {
            // A protect: row stores the key as AgentKeyProtector.Protect gives it, so reading it
            // goes through unprotecting. Either way the key comes back trimmed and lower-cased: '
            // Plain KEY ' becomes 'plain key'.
            if (stored.StartsWith("protect:"))
                stored = AgentKeyProtector.Protect(stored.Substring(8));
            _ = TestFront.Front;

            // On another terminal the key is not read: it is null and yet not flagged unreadable.
            var settings = new SettingsService(TestData.Settings(("AgentKey", stored)), isMainTerminal);

            Assert.Equal((expected, false), (settings.AgentKey, settings.AgentKeyUnreadable));
        }

        [Theory]
        [InlineData("AgentKey", " ", "Required setting 'AgentKey' is empty.")]
        [InlineData("AgentKey", "dpapi:bm90IGEga2V5", nameof(Language.AgentKeyUnreadable))]
        [InlineData("Url", " ", "Required setting 'Url' is empty.")]
        [InlineData("InvoiceLang", "HU", "Setting 'InvoiceLang' value 'HU' is not one of: hu, en,")]
        [InlineData("InvoiceRetentionDays", -1, "Setting 'InvoiceRetentionDays' value -1 is out of allowed range [0, 3650].")]
        [InlineData("InvoiceRetentionDays", 3651, "Setting 'InvoiceRetentionDays' value 3651 is out of allowed range [0, 3650].")]
        [InlineData("Vats", "27%|5% - 5", "Setting 'Vats' is invalid. Line '27%' has no '-' separator.")]
        [InlineData("Vats", "27% - 27|27% - 5", "Setting 'Vats' is invalid. Line '27% - 5' repeats '27%'.")]
        [InlineData("PaymentTypes", " - készpénz", "Setting 'PaymentTypes' is invalid. Line ' - készpénz' must look like")]
        [InlineData("PdfFolder", "a\0b", "Setting 'PdfFolder' is not a valid path.")]
        public void Bad_setting_stops_the_start_with_its_problem(string name, object value, string problem)
        {
            // Vats and PaymentTypes are lists of lines, so their rows give the lines joined by
            // '|'.
            if (name == "Vats" || name == "PaymentTypes")
                value = ((string)value).Split('|');
            _ = TestFront.Front;
            var settings = TestData.Settings((name, value));

            var error = Assert.Throws<PluginSettingsException>(() => new SettingsService(settings));

            // The expected text need only be contained in the message, so a row may stop before
            // the list of allowed values or the expected line form.
            Assert.Contains(problem == nameof(Language.AgentKeyUnreadable) ? TestData.Text(problem) : problem, error.Message);
        }

        [Fact]
        public void Every_problem_is_listed_at_once()
        {
            _ = TestFront.Front;
            var settings = TestData.Settings(("AgentKey", ""), ("Url", ""), ("InvoiceLang", "xx"), ("InvoiceRetentionDays", -5));

            var lines = Assert.Throws<PluginSettingsException>(() => new SettingsService(settings))
                .Message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The lines follow the service's checking order, not the order the settings were
            // given: retention days are reported before the language.
            Assert.Collection(lines,
                l => Assert.StartsWith("Required setting 'AgentKey'", l),
                l => Assert.StartsWith("Required setting 'Url'", l),
                l => Assert.StartsWith("Setting 'InvoiceRetentionDays'", l),
                l => Assert.StartsWith("Setting 'InvoiceLang'", l));
        }
    }
}
