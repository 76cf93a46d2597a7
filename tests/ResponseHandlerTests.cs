/*
 * Feeds XmlResponseHandler canned Agent answers and checks what it makes of them. It also checks
 * ErrorHandler's classification of Agent error codes and HTTP failures. Answer puts a body and
 * headers on a real HttpResponseMessage, lets the handler read the headers, and returns them with
 * the raw body. Body expands the rows' short forms into full XML. ReadInvoice, ReadDocument and
 * ReadTaxpayer combine headers and body into an AgentResponse, which Read reduces to one tuple of
 * success, code, kind and text.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Text;

    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.ResponseHandler;

    using Xunit;

    /// <summary>
    /// The Agent's answers as XmlResponseHandler reads them, and the failure kinds of ErrorHandler.
    /// </summary>
    public class ResponseHandlerTests
    {
        /// <summary>A page of 500 characters, as a proxy or a server error would answer.</summary>
        private static readonly string Html = "<html><body>" + new string('x', 475) + "</body></html>";

        /// <summary>
        /// The handler uses the same serializer as the requests and an ErrorHandler like the one
        /// whose tables are tested below, so the rows' error kinds follow those tables.
        /// </summary>
        private readonly XmlResponseHandler _handler = new XmlResponseHandler(new AgentXmlSerializer(), new ErrorHandler());

        [Theory]
        // Invoices: the body first, the headers fill what it leaves empty.
        [InlineData("invoice", "valasz:<sikeres>true</sikeres><szamlaszam>E-1</szamlaszam><pdf>JVBERi0=</pdf>", "szlahu_szamlaszam=E-1", null, AgentErrorKind.None, "E-1 %PDF-")]
        [InlineData("invoice", "valasz:<sikeres>false</sikeres><hibakod>57</hibakod><hibauzenet>Hiányzó adat</hibauzenet>", "szlahu_error_code=3|szlahu_error=Rossz", 57, AgentErrorKind.InvalidRequest, "Hiányzó adat")]
        [InlineData("invoice", "valasz:<sikeres>false</sikeres><hibakod>x</hibakod><hibauzenet> </hibauzenet>", "szlahu_error_code=3|szlahu_error=Hib%C3%A1s+kulcs", 3, AgentErrorKind.Authorization, "Hibás kulcs")]
        [InlineData("invoice", null, "szlahu_szamlaszam=E-2|szlahu_bruttovegosszeg=1270", null, AgentErrorKind.None, "E-2")]
        [InlineData("invoice", "", "szlahu_szamlaszam=E-2|szlahu_error_code=6|szlahu_error=Van+m%C3%A1r", 6, AgentErrorKind.Duplicate, "Van már")]
        [InlineData("invoice", "html", "", null, AgentErrorKind.Unknown, "html")]
        // Documents: the szamla tree, or a failed xmlszamlavalasz.
        [InlineData("document", "szamla:<alap><szamlaszam>E-3</szamlaszam><kelt>2024-03-05</kelt></alap>", "", null, AgentErrorKind.None, "E-3")]
        [InlineData("document", "szamla:<alap><szamlaszam> </szamlaszam></alap>", "", null, AgentErrorKind.Unknown, "Unexpected")]
        [InlineData("document", "valasz:<sikeres>false</sikeres><hibakod>7</hibakod><hibauzenet>Nincs ilyen</hibauzenet>", "", 7, AgentErrorKind.NotFound, "Nincs ilyen")]
        [InlineData("document", "valasz:<sikeres>true</sikeres><szamlaszam>E-3</szamlaszam>", "", null, AgentErrorKind.Unknown, "Unexpected")]
        [InlineData("document", "html", "szlahu_error_code=1|szlahu_error=Karbantart%C3%A1s", 1, AgentErrorKind.Transient, "Karbantartás")]
        // Taxpayers: success is funcCode OK, exactly.
        [InlineData("taxpayer", "<c:funcCode>OK</c:funcCode>", "", null, AgentErrorKind.None, "Teszt Kft.")]
        [InlineData("taxpayer", "<c:funcCode>ERROR</c:funcCode><c:errorCode>INVALID</c:errorCode><c:message>Hibás adószám</c:message>", "", null, AgentErrorKind.Unknown, "Hibás adószám")]
        [InlineData("taxpayer", "<c:funcCode>ok</c:funcCode>", "", null, AgentErrorKind.Unknown, "funcCode ok")]
        public void Answer_is_read_from_the_body_and_the_headers(string call, string body, string headers,
            int? code, object kind, string text)
        {
            // In the invoice rows, a numeric hibakod and non-blank hibauzenet in the body win over
            // the headers (57 beats 3). A hibakod of x with a blank message falls back to header
            // code 3 and its decoded text. An empty or missing body leaves everything to the
            // headers, where code 6 is a duplicate even beside an invoice number.
            var (h, b) = Answer(Body(call, body), headers);

            // A document query succeeds only with a szamla tree whose invoice number is not blank.
            // A successful xmlszamlavalasz is still an unexpected answer there, and an HTML page
            // takes its error from the headers (code 1, transient). A taxpayer answer needs
            // funcCode exactly OK, so ok fails with the text funcCode ok.
            var (isSuccess, errorCode, errorKind, read) =
                call == "invoice" ? Read(_handler.ReadInvoice(h, b), x => x.InvoiceNumber + (x.Pdf == null ? "" : " " + Encoding.ASCII.GetString(x.Pdf)))
                : call == "document" ? Read(_handler.ReadDocument(h, b), x => x.Header.InvoiceNumber)
                : Read(_handler.ReadTaxpayer(h, b), x => x.TaxpayerData.Name);

            // A row succeeds exactly when its expected kind is None, so one tuple compares
            // success, code and kind together.
            Assert.Equal(((AgentErrorKind)kind == AgentErrorKind.None, code, (AgentErrorKind)kind), (isSuccess, errorCode, errorKind));
            if (text == "html")
                // An unreadable answer shows the start of the page: 200 characters and "...".
                Assert.Equal("Unexpected Agent answer: '" + Html.Substring(0, 200) + "...'", read);
            else if (text == "Unexpected")
                Assert.StartsWith("Unexpected Agent answer: '<", read);
            else
                Assert.Equal(text, read);
        }

        [Fact]
        public void Headers_are_trimmed_decoded_and_parsed_invariantly()
        {
            // Each value shows one header rule. ' 6 ' is trimmed to 6, '+' decodes to a space and
            // the blank text becomes null, and %2F decodes to '/'. 1000.5 parses with a dot, '1
            // 270' does not parse and gives null, and -1e3 reads as -1000. The percent-encoded
            // payment method decodes to its accented form.
            var (headers, _) = Answer(null, "szlahu_error_code= 6 |szlahu_error=+|szlahu_szamlaszam=E%2F2024-1" +
                "|szlahu_nettovegosszeg=1000.5|szlahu_bruttovegosszeg=1 270|szlahu_kintlevoseg=-1e3|szlahu_id=123|szlahu_fizetesmod=k%C3%A9szp%C3%A9nz");

            Assert.Equal((6, null, "E/2024-1", 1000.5, null, -1000.0, 123L, "készpénz"),
                (headers.ErrorCode, headers.Error, headers.InvoiceNumber, headers.NetTotal, headers.GrossTotal, headers.Outstanding,
                    headers.DocumentId, headers.PaymentMethod));
        }

        [Theory]
        [InlineData(1, AgentErrorKind.Transient)]
        [InlineData(3, AgentErrorKind.Authorization)]
        [InlineData(54, AgentErrorKind.Configuration)]
        [InlineData(7, AgentErrorKind.NotFound)]
        [InlineData(6, AgentErrorKind.Duplicate)]
        [InlineData(57, AgentErrorKind.InvalidRequest)]
        [InlineData(5, AgentErrorKind.Unknown)]
        public void Agent_error_code_is_classified_per_its_table(int code, object kind)
        {
            // Codes outside the table, such as 5, are classified Unknown rather than refused.
            Assert.Equal((AgentErrorKind)kind, new ErrorHandler().Classify(code));
        }

        [Theory]
        [InlineData(null, AgentErrorKind.Transient)]
        [InlineData(500, AgentErrorKind.Transient)]
        [InlineData(408, AgentErrorKind.Transient)]
        [InlineData(429, AgentErrorKind.Transient)]
        [InlineData(401, AgentErrorKind.Authorization)]
        [InlineData(403, AgentErrorKind.Authorization)]
        [InlineData(404, AgentErrorKind.Configuration)]
        [InlineData(400, AgentErrorKind.InvalidRequest)]
        [InlineData(302, AgentErrorKind.Unknown)]
        public void Http_failure_is_classified_per_its_table(int? status, object kind)
        {
            // A null status counts as transient, like 500, 408 and 429. 404 is a configuration
            // problem, 400 an invalid request, and a status outside the table such as 302 is
            // Unknown.
            Assert.Equal((AgentErrorKind)kind, new ErrorHandler().ClassifyHttpFailure((HttpStatusCode?)status));
        }

        /// <summary>
        /// The outcome of a reading: what the body says on success, the error message otherwise.
        /// </summary>
        private static (bool, int?, AgentErrorKind, string) Read<T>(AgentResponse<T> response, Func<T, string> read) where T : class
            => (response.IsSuccess, response.ErrorCode, response.ErrorKind, response.IsSuccess ? read(response.Body) : response.ErrorMessage);

        /// <summary>
        /// The headers ("name=value|...") and the body of an answer, read the way SzamlazzAPI
        /// reads them.
        /// </summary>
        private (AgentHeaders Headers, byte[] Body) Answer(string body, string headers)
        {
            _ = TestFront.Front;
            using (var response = new HttpResponseMessage(HttpStatusCode.OK))
            {
                if (body != null)
                    response.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
                // Pairs are split at the first '=' only and added without validation, so padded,
                // encoded or blank values reach the handler as written; an empty string adds no
                // header.
                foreach (var header in headers.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = header.Split(new[] { '=' }, 2);
                    response.Headers.TryAddWithoutValidation(pair[0], pair[1]);
                }

                // The body is read before the message is disposed; a null Content gives a null
                // body rather than an empty array.
                return (_handler.ReadHeaders(response), response.Content?.ReadAsByteArrayAsync().Result);
            }
        }

        /// <summary>
        /// The body of the answer from its short form: "html" is the page, "valasz:" an
        /// xmlszamlavalasz, "szamla:" a document, a taxpayer body its result.
        /// </summary>
        private static string Body(string call, string body)
        {
            // The HTML page is returned for every call, so each reader meets the same unreadable
            // answer.
            if (body == "html")
                return Html;
            // Both prefixes are seven characters long, so Substring(7) keeps only the inner XML,
            // which is wrapped in the answer type's root and default namespace.
            if (body != null && body.StartsWith("valasz:"))
                return "<xmlszamlavalasz xmlns=\"" + InvoiceResponseXml.Namespace + "\">" + body.Substring(7) + "</xmlszamlavalasz>";
            if (body != null && body.StartsWith("szamla:"))
                return "<szamla xmlns=\"" + DocumentXml.Namespace + "\">" + body.Substring(7) + "</szamla>";
            // Other invoice and document bodies, null and empty included, pass through unchanged.
            // A taxpayer body becomes the content of c:result, next to a valid taxpayer whose
            // fixed name the success row expects.
            return call != "taxpayer" ? body
                : "<QueryTaxpayerResponse xmlns=\"" + TaxpayerResponseXml.Namespace + "\" xmlns:c=\"" + TaxpayerResponseXml.CommonNamespace +
                  "\"><c:result>" + body + "</c:result><taxpayerValidity>true</taxpayerValidity>" +
                  "<taxpayerData><taxpayerName>Teszt Kft.</taxpayerName></taxpayerData></QueryTaxpayerResponse>";
        }
    }
}
