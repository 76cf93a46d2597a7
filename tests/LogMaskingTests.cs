/*
 * Checks the masking applied wherever the plugin writes to the front's log: PersonalDataMask on
 * single values, the JSON rendering of logged objects, the settings logged when the settings
 * service is built, and the log form of Agent XML. Because TestFront.Front is shared, each log
 * test notes the number of log lines before acting and reads only the lines added after that.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Linq;
    using System.Text;

    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

    using Xunit;

    /// <summary>
    /// What reaches the front's log: personal data masked, the Agent key never shown, while the
    /// data exchanged keeps its values.
    /// </summary>
    public class LogMaskingTests
    {
        /// <summary>
        /// Null stays null, a three-character value is masked whole, and "1234" keeps its first
        /// character and its last two, giving "1***34".
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("Bud", "***")]
        [InlineData("1234", "1***34")]
        public void Personal_value_keeps_its_first_and_last_two_characters(string value, string masked)
        {
            Assert.Equal(masked, PersonalDataMask.Apply(value));
        }

        [Fact]
        public void Logged_objects_mask_personal_data_and_leave_out_the_key()
        {
            var front = TestFront.Front;
            var request = new CreateInvoiceRequest { Buyer = TestData.Buyer(), Lines = { new InvoiceLineData { Name = "Pizza" } } };
            var agent = new RequestFactory(TestData.Service()).CreateInvoice(TestData.Document());
            var mark = front.Log.Lines.Count;

            // One object nests the invoice request, an Agent request built from the settings, and
            // a document, so masking has to reach nested properties.
            PluginContext.Log.DebugInfo("Request", new { Request = request, Agent = agent, Document = new DocumentDetails { BuyerName = "Kovács János" } });

            var line = front.Log.Lines.Skip(mark).Single();
            // Buyer names and the tax number are masked, while the client type and the product
            // name keep their values.
            Assert.Contains("\"Name\": \"K***os\"", line);
            Assert.Contains("\"Name\": \"K***t.\"", line);
            Assert.Contains("\"TaxNumber\": \"1***23\"", line);
            Assert.Contains("\"BuyerName\": \"K***os\"", line);
            Assert.Contains("\"ClientType\": \"HungarianTaxNumber\"", line);
            Assert.Contains("\"Name\": \"Pizza\"", line);
            Assert.DoesNotContain("Kovács", line);
            // Casting the request to bytes gives the data actually sent, and it still holds the
            // unmasked buyer name.
            Assert.DoesNotContain(TestData.AgentKey, line);
            // What goes to the main terminal keeps the values.
            Assert.Contains("Kovács János", Encoding.UTF8.GetString((byte[])request));
        }

        [Fact]
        public void Settings_are_logged_with_the_key_masked()
        {
            var front = TestFront.Front;
            var mark = front.Log.Lines.Count;

            // Building the settings service is what writes the settings to the log.
            TestData.Service();

            var logged = string.Join("\n", front.Log.Lines.Skip(mark));
            Assert.Contains("\"AgentKey\": \"***\"", logged);
            Assert.Contains("\"InvoiceLang\": \"hu\"", logged);
            Assert.DoesNotContain(TestData.AgentKey, logged);
        }

        [Fact]
        public void Agent_xml_in_the_log_masks_the_key_and_the_buyer()
        {
            // The Agent request is serialized to XML, and that XML is then turned into its log
            // form.
            var xml = new AgentXmlSerializer().Serialize(new RequestFactory(TestData.Service()).CreateInvoice(TestData.Document()));

            var logged = xml.ToLogString();

            Assert.Contains("<szamlaagentkulcs>***</szamlaagentkulcs>", logged);
            Assert.Contains("<nev>K***t.</nev>", logged);
            Assert.Contains("<cim>F***1.</cim>", logged);
            Assert.Contains("<adoszam>1***23</adoszam>", logged);
            Assert.Contains("<orszag>HU</orszag>", logged);
            Assert.Contains("<adoalany>1</adoalany>", logged);
            Assert.Contains("<megnevezes>Pizza</megnevezes>", logged);
            Assert.DoesNotContain(TestData.AgentKey, logged);
            // Bytes that do not parse as XML are not echoed: the log gets a marker and none of
            // their content.
            var unreadable = Encoding.UTF8.GetBytes("<vevo><nev>Kovács").ToLogString();
            Assert.StartsWith("<unreadable XML: ", unreadable);
            Assert.DoesNotContain("Kovács", unreadable);
        }
    }
}
