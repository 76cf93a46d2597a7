/*
 * Builds each request with a RequestFactory over fixed settings, serialises it with
 * AgentXmlSerializer and compares the XML section by section. Xml checks the envelope every
 * request shares: no byte order mark, one default namespace and the expected root. Pairs then
 * flattens a section into name=value text in document order, so both the values and the element
 * order the Agent reads are pinned. The padded or blank settings show the factory trimming values
 * and dropping blank ones.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    using Xunit;

    /// <summary>
    /// The request XML the Agent gets: RequestFactory's requests written by AgentXmlSerializer.
    /// Elements are compared as "name=value" in their order, separated by '|'.
    /// </summary>
    public class RequestXmlTests
    {
        /// <summary>
        /// The beallitasok section every invoice and reversal starts with: the agent key, then the
        /// electronic-invoice and PDF-download flags matching the ElectronicInvoice and SavePdf
        /// settings, then answer version 2.
        /// </summary>
        private const string Settings = "szamlaagentkulcs=" + TestData.AgentKey + "|eszamla=true|szamlaLetoltes=false|valaszVerzio=2";

        /// <summary>
        /// The bank name is trimmed and is the only seller element, the blank account is left out,
        /// and the prefix goes out trimmed as szamlaszamElotag.
        /// </summary>
        private readonly RequestFactory _factory = new RequestFactory(TestData.Service(
            ("InvoiceLang", "en"), ("ElectronicInvoice", true), ("SavePdf", false), ("Bank", " OTP "),
            ("BankAccount", " "), ("InvoiceNumberPrefix", " ABC ")));

        /// <summary>
        /// The kind adds only its own flag and related number between rendelesSzam and
        /// szamlaszamElotag. A sale adds nothing, a prepayment its flag, a final invoice its flag
        /// with the prepayment invoice number, and a correction its flag with the corrected number.
        /// </summary>
        [Theory]
        [InlineData(InvoiceKind.Sale, " ", "")]
        [InlineData(InvoiceKind.Prepayment, "vevo@example.hu", "elolegszamla=true|")]
        [InlineData(InvoiceKind.Final, "vevo@example.hu", "vegszamla=true|elolegSzamlaszam=E-1|")]
        [InlineData(InvoiceKind.Correction, "vevo@example.hu", "helyesbitoszamla=true|helyesbitettSzamlaszam=E-1|")]
        public void Invoice_request_carries_the_document_as_the_Agent_reads_it(object kind, string email, string kindElements)
        {
            var document = TestData.Document((InvoiceKind)kind);
            document.Buyer.Email = email;

            var root = Xml(_factory.CreateInvoice(document), InvoiceXml.Namespace, "xmlszamla");

            Assert.Equal(Settings + "|szamlaKulsoAzon=ext-1", Pairs(root, "beallitasok"));
            // Issue, fulfilment and due date are the day of the document; a blank comment is left out.
            Assert.Equal("keltDatum=2024-03-05|teljesitesDatum=2024-03-05|fizetesiHataridoDatum=2024-03-05|fizmod=készpénz|" +
                         "penznem=HUF|szamlaNyelve=en|rendelesSzam=42|" + kindElements + "szamlaszamElotag=ABC|fizetve=true",
                Pairs(root, "fejlec"));
            Assert.Equal("bank=OTP", Pairs(root, "elado"));
            // Without an address there is no sendEmail either; the buyer type goes as its adoalany code.
            Assert.Equal("nev=Kovács Kft.|orszag=HU|irsz=1111|telepules=Budapest|cim=Fő utca 1.|" +
                         (email.Trim().Length == 0 ? "" : "email=" + email + "|sendEmail=true|") + "adoalany=1|adoszam=12345676-1-23",
                Pairs(root, "vevo"));
            // The line values follow from a gross 1000 at 27%: net 1000 / 1.27 = 787.4, VAT 1000 -
            // 787.4 = 212.6, and the unit net 787.4 / 3 = 262.4667.
            Assert.Equal("megnevezes=Pizza|mennyiseg=3|mennyisegiEgyseg=db|nettoEgysegar=262.4667|afakulcs=27|nettoErtek=787.4|" +
                         "afaErtek=212.6|bruttoErtek=1000", Pairs(Child(root, "tetelek"), "tetel"));
        }

        [Fact]
        public void Reversal_request_names_the_invoice_and_the_day()
        {
            // The number and external id are given padded and both go out trimmed; the reversal is
            // dated the day of TestData.Date, with type SS.
            var root = Xml(_factory.CreateReverse(" E-1 ", TestData.Date, " ext-R "), ReverseInvoiceXml.Namespace, "xmlszamlast");

            Assert.Equal(Settings + "|szamlaKulsoAzon=ext-R", Pairs(root, "beallitasok"));
            Assert.Equal("szamlaszam=E-1|keltDatum=2024-03-05|tipus=SS", Pairs(root, "fejlec"));
        }

        /// <summary>
        /// Only one key is sent besides pdf=false: the order number goes before pdf and the
        /// external id after it, while an empty szamlaszam closes every query.
        /// </summary>
        [Theory]
        [InlineData(null, " 42 ", " ", "rendelesSzam=42|pdf=false|szamlaszam=")] // szamlaszam is always written
        [InlineData("", null, "ext-1", "pdf=false|szamlaKulsoAzon=ext-1|szamlaszam=")]
        public void Document_query_sends_the_one_key_given(string invoiceNumber, string orderNumber, string externalId, string expected)
        {
            var root = Xml(_factory.CreateDocumentQuery(invoiceNumber, orderNumber, externalId), DocumentQueryXml.Namespace, "xmlszamlaxml");

            Assert.Equal("szamlaagentkulcs=" + TestData.AgentKey + "|" + expected, Pairs(root));
        }

        [Fact]
        public void Taxpayer_query_sends_the_registry_number_part_of_the_tax_number()
        {
            // Only the first, eight-digit part of the trimmed tax number is sent, as torzsszam.
            var taxpayer = Xml(_factory.CreateTaxpayerQuery(" 12345676-1-42 "), TaxpayerQueryXml.Namespace, "xmltaxpayer");
            Assert.Equal("szamlaagentkulcs=" + TestData.AgentKey, Pairs(taxpayer, "beallitasok"));
            Assert.Equal("12345676", Child(taxpayer, "torzsszam").Value);
        }

        [Fact]
        public void Request_that_could_not_be_valid_throws()
        {
            InvoiceDocument Invoice(InvoiceKind kind, BuyerDetails buyer, int lines) => new InvoiceDocument
            {
                Kind = kind,
                RelatedInvoiceNumber = " ",
                Buyer = buyer,
                Lines = Enumerable.Repeat(new InvoiceLine { Quantity = 1, GrossAmount = 1, VatCode = "27" }, lines).ToList()
            };

            // Each call is refused before any XML is built. That covers an invoice with no buyer,
            // no lines, or a correction with a blank related number. It also covers a reversal
            // with a blank number, a query with two keys or none, and a tax number whose registry
            // part is not all digits.
            Assert.Throws<ArgumentException>(() => _factory.CreateInvoice(Invoice(InvoiceKind.Sale, null, 1)));
            Assert.Throws<ArgumentException>(() => _factory.CreateInvoice(Invoice(InvoiceKind.Sale, new BuyerDetails(), 0)));
            Assert.Throws<ArgumentException>(() => _factory.CreateInvoice(Invoice(InvoiceKind.Correction, new BuyerDetails(), 1)));
            Assert.Throws<ArgumentException>(() => _factory.CreateReverse(" ", TestData.Date, "x"));
            Assert.Throws<ArgumentException>(() => _factory.CreateDocumentQuery("E-1", null, "ext-1"));
            Assert.Throws<ArgumentException>(() => _factory.CreateDocumentQuery(" ", "", null));
            Assert.Throws<ArgumentException>(() => _factory.CreateTaxpayerQuery("1234567x-1-42"));
        }

        /// <summary>
        /// The root of the request as the Agent receives it: UTF-8 without a byte order mark, every
        /// element in the request's namespace as the default one, no other namespace declared.
        /// </summary>
        private static XElement Xml<T>(T request, string ns, string rootName)
        {
            // The first byte must be '<', so no byte order mark or leading whitespace comes before
            // the markup.
            var bytes = new AgentXmlSerializer().Serialize(request);
            Assert.Equal((byte)'<', bytes[0]);

            var root = XDocument.Load(new MemoryStream(bytes)).Root;
            Assert.Equal(XName.Get(rootName, ns), root.Name);
            Assert.All(root.Descendants(), e => Assert.Equal(ns, e.Name.NamespaceName));
            // The root may carry exactly one namespace declaration, the default xmlns; a prefixed
            // declaration fails here.
            Assert.Equal(new[] { "xmlns" }, root.Attributes().Where(a => a.IsNamespaceDeclaration).Select(a => a.Name.LocalName));
            return root;
        }

        private static XElement Child(XElement parent, string name) => parent.Element(parent.Name.Namespace + name);

        /// <summary>
        /// The child elements of the element, or of its named child, as "name=value|...".
        /// </summary>
        private static string Pairs(XElement element, string child = null) =>
            string.Join("|", (child == null ? element : Child(element, child)).Elements().Select(e => e.Name.LocalName + "=" + e.Value));
    }
}
