// Stand-in of the Számlázz.hu Agent, the invoicing server that the plugin calls over HTTP and that cannot be
// reached here. It serves, at the prefix it is given, the actions the plugin's SzamlazzAPI posts (a
// multipart/form-data upload whose one part, named after the action, holds the request XML), keeps the issued
// documents in memory while it runs and hands out a JSESSIONID session cookie.
// Error codes it answers (szlahu_error_code / szlahu_error headers, and an unsuccessful answer XML where the
// action answers XML):
//   3  wrong or missing agent key
//   7  document not found (query by number / order number / external id, storno of an unknown number)
//   6  repeated external id (szamlaKulsoAzon already issued; the Agent's documentation names no code for it)
//   57 request rejected: XML unreadable or missing what the action needs
// A body it cannot read at all (not multipart, no known action part) gets HTTP 400.
namespace SzamlazzAgent
{
    using System.Globalization;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>The Agent stand-in: an HttpListener serving the Agent actions at one prefix.</summary>
    public class AgentServer : IDisposable
    {
        private const string InvoiceAction = "action-xmlagentxmlfile";
        private const string ReverseAction = "action-szamla_agent_st";
        private const string QueryAction = "action-szamla_agent_xml";
        private const string TaxpayerAction = "action-szamla_agent_taxpayer";
        private const string SessionCookie = "JSESSIONID";
        private const string InvoiceAnswer = "xmlszamlavalasz";
        private const string DefaultPrefix = "E";

        private static readonly string[] Actions = {InvoiceAction, ReverseAction, QueryAction, TaxpayerAction};
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _agentKey;
        private readonly Dictionary<string, string[]> _taxpayers;
        /// <summary>
        /// Documents, counters and sessions live only in this object's memory, so numbers start
        /// again from 1 for each prefix and year whenever a new server starts, and nothing issued
        /// outlives it. The Számlázz.hu Agent instead keeps issued documents and their numbering on
        /// its own servers.
        /// </summary>
        private readonly List<AgentDocument> _documents = new List<AgentDocument>();
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private long _lastId = 1000;
        private Thread _thread;

        /// <param name="prefix">The HttpListener prefix, e.g. http://127.0.0.1:8080/.</param>
        /// <param name="agentKey">The only agent key it accepts.</param>
        /// <param name="taxpayersFile">A taxpayers.tsv of its own; null takes the one it ships.</param>
        public AgentServer(string prefix, string agentKey, string taxpayersFile = null)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _agentKey = agentKey;
            _listener.Prefixes.Add(Prefix);
            var lines = taxpayersFile != null
                ? File.ReadAllLines(taxpayersFile, Encoding.UTF8)
                : new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SzamlazzAgent.taxpayers.tsv"), Encoding.UTF8)
                    .ReadToEnd().Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
            // columns: torzsszam, afakod, megyekod, nev, rovidnev, irsz, telepules, kozterulet, jelleg, hazszam
            _taxpayers = lines.Skip(1).Select(l => l.TrimEnd('\r').Split('\t')).Where(c => c.Length >= 10)
                .ToDictionary(c => c[0]);
        }

        /// <summary>The address it listens at, ending in a slash.</summary>
        public string Prefix { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) {IsBackground = true, Name = "SzamlazzAgent"};
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _thread?.Join(TimeSpan.FromSeconds(5));
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        /// <summary>Answers the requests one by one, on this one thread, until the listener stops.</summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                try
                {
                    var upload = ReadUpload(context.Request);
                    var answer = upload == null
                        ? new Answer {Status = 400, Text = "Not an Agent request: a multipart/form-data body with an action part is expected"}
                        : Dispatch(upload.Value.Action, upload.Value.Xml);
                    Console.WriteLine($"{upload?.Action ?? "-"}: {answer.Status} {answer.Log}");
                    Write(context, answer);
                }
                catch (Exception e)
                {
                    // one failed request must not end the server
                    Console.Error.WriteLine(e);
                    context.Response.Abort();
                }
            }
        }

        /// <summary>The first part named after a known action, from a multipart/form-data body.</summary>
        private static (string Action, byte[] Xml)? ReadUpload(HttpListenerRequest request)
        {
            var boundary = Regex.Match(request.ContentType ?? "", @"^multipart/form-data\s*;.*boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!boundary.Success)
                return null;

            // Latin-1 keeps every byte as one char, so the part's bytes come back unchanged
            string body;
            using (var reader = new StreamReader(request.InputStream, Latin1))
                body = reader.ReadToEnd();

            foreach (var part in body.Split(new[] {"--" + boundary.Groups[1].Value}, StringSplitOptions.None).Skip(1))
            {
                var headersEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headersEnd < 0)
                    continue;
                var name = Regex.Match(part.Substring(0, headersEnd), @"\bname=""?([^"";\r\n]*)", RegexOptions.IgnoreCase).Groups[1].Value;
                if (!Actions.Contains(name))
                    continue;
                var content = part.Substring(headersEnd + 4);
                // the line break before the next boundary belongs to the boundary
                if (content.EndsWith("\r\n", StringComparison.Ordinal))
                    content = content.Substring(0, content.Length - 2);
                return (name, Latin1.GetBytes(content));
            }

            return null;
        }

        private Answer Dispatch(string action, byte[] xml)
        {
            XElement root;
            try
            {
                root = XDocument.Load(new MemoryStream(xml)).Root;
            }
            catch (XmlException)
            {
                root = null;
            }

            switch (action)
            {
                case InvoiceAction: return Issue(root);
                case ReverseAction: return Reverse(root);
                case QueryAction: return Query(root);
                default: return Taxpayer(root);
            }
        }

        /// <summary>xmlszamla: issues a sale, prepayment, final or corrective invoice.</summary>
        private Answer Issue(XElement root)
        {
            if (!Is(root, "xmlszamla"))
                return Error(57, "The request is not a readable xmlszamla", null);
            var settings = Child(root, "beallitasok");
            var form = Text(settings, "valaszVerzio") == "2" ? InvoiceAnswer : null;
            if (Text(settings, "szamlaagentkulcs") != _agentKey)
                return Error(3, "Login failed: wrong agent key", form);

            var header = Child(root, "fejlec");
            var buyer = Child(root, "vevo");
            var items = Child(root, "tetelek")?.Elements(root.Name.Namespace + "tetel").ToList() ?? new List<XElement>();
            var missing = new List<string>();
            string Need(XElement parent, string name)
            {
                var value = Text(parent, name);
                if (value == null)
                    missing.Add($"{parent?.Name.LocalName ?? "?"}/{name}");
                return value;
            }
            decimal NeedAmount(XElement parent, string name)
                => decimal.TryParse(Need(parent, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0m;

            var document = new AgentDocument
            {
                Date = Date(header, "keltDatum") ?? DateTime.Today,
                PaymentMethod = Need(header, "fizmod"),
                Currency = Need(header, "penznem"),
                OrderNumber = Text(header, "rendelesSzam"),
                Paid = Text(header, "fizetve") == "true",
                ExternalId = Text(settings, "szamlaKulsoAzon"),
                BuyerName = Need(buyer, "nev"),
                BuyerZip = Need(buyer, "irsz"),
                BuyerCity = Need(buyer, "telepules"),
                BuyerAddress = Need(buyer, "cim"),
                BuyerTaxNumber = Text(buyer, "adoszam"),
                Items = items.Select(i => new AgentItem
                {
                    Name = Need(i, "megnevezes"),
                    Quantity = NeedAmount(i, "mennyiseg"),
                    Unit = Need(i, "mennyisegiEgyseg"),
                    NetUnitPrice = NeedAmount(i, "nettoEgysegar"),
                    VatCode = Need(i, "afakulcs"),
                    Net = NeedAmount(i, "nettoErtek"),
                    Vat = NeedAmount(i, "afaErtek"),
                    Gross = NeedAmount(i, "bruttoErtek")
                }).ToList()
            };
            if (items.Count == 0)
                missing.Add("tetelek/tetel");

            // the kind comes from the header's flags; at most one of them may be set
            var kinds = new[]
            {
                (Flag: "elolegszamla", Type: "ES", Related: (string)null),
                (Flag: "vegszamla", Type: "VS", Related: "elolegSzamlaszam"),
                (Flag: "helyesbitoszamla", Type: "HS", Related: "helyesbitettSzamlaszam")
            }.Where(k => Text(header, k.Flag) == "true").ToList();
            if (kinds.Count > 1)
                return Error(57, "More than one invoice kind in fejlec: " + string.Join(", ", kinds.Select(k => k.Flag)), form);
            document.Type = kinds.Count == 0 ? "SZ" : kinds[0].Type;
            if (kinds.Count == 1 && kinds[0].Related != null)
                document.Related = document.Type == "HS" ? Need(header, kinds[0].Related) : Text(header, kinds[0].Related);

            if (missing.Count > 0)
                return Error(57, "Missing from the invoice: " + string.Join(", ", missing), form);
            if (document.ExternalId != null && _documents.Any(d => d.ExternalId == document.ExternalId))
                return Error(6, $"An invoice with external id {document.ExternalId} was already issued", form);

            Register(document, Text(header, "szamlaszamElotag") ?? DefaultPrefix);
            return Issued(document, form, Text(settings, "szamlaLetoltes") == "true");
        }

        /// <summary>xmlszamlast: reverses an issued invoice with a storno document of its own number.</summary>
        private Answer Reverse(XElement root)
        {
            if (!Is(root, "xmlszamlast"))
                return Error(57, "The request is not a readable xmlszamlast", null);
            var settings = Child(root, "beallitasok");
            var form = Text(settings, "valaszVerzio") == "2" ? InvoiceAnswer : null;
            if (Text(settings, "szamlaagentkulcs") != _agentKey)
                return Error(3, "Login failed: wrong agent key", form);

            var header = Child(root, "fejlec");
            var number = Text(header, "szamlaszam");
            if (number == null)
                return Error(57, "Missing from the storno: fejlec/szamlaszam", form);
            var reversed = _documents.FirstOrDefault(d => d.Number == number);
            if (reversed == null)
                return Error(7, $"No invoice with number {number}", form);
            var externalId = Text(settings, "szamlaKulsoAzon");
            if (externalId != null && _documents.Any(d => d.ExternalId == externalId))
                return Error(6, $"A document with external id {externalId} was already issued", form);

            var storno = new AgentDocument
            {
                Type = "SS",
                Related = reversed.Number,
                Date = Date(header, "keltDatum") ?? DateTime.Today,
                PaymentMethod = reversed.PaymentMethod,
                Currency = reversed.Currency,
                OrderNumber = reversed.OrderNumber,
                Paid = true,
                ExternalId = externalId,
                BuyerName = reversed.BuyerName,
                BuyerZip = reversed.BuyerZip,
                BuyerCity = reversed.BuyerCity,
                BuyerAddress = reversed.BuyerAddress,
                BuyerTaxNumber = reversed.BuyerTaxNumber,
                Items = reversed.Items.Select(i => new AgentItem
                {
                    Name = i.Name, Quantity = -i.Quantity, Unit = i.Unit, NetUnitPrice = i.NetUnitPrice,
                    VatCode = i.VatCode, Net = -i.Net, Vat = -i.Vat, Gross = -i.Gross
                }).ToList()
            };
            Register(storno, reversed.NumberPrefix);
            return Issued(storno, form, Text(settings, "szamlaLetoltes") == "true");
        }

        /// <summary>xmlszamlaxml: the szamla tree of a document found by number, order number or external id.</summary>
        private Answer Query(XElement root)
        {
            if (!Is(root, "xmlszamlaxml"))
                return Error(57, "The request is not a readable xmlszamlaxml", InvoiceAnswer);
            if (Text(root, "szamlaagentkulcs") != _agentKey)
                return Error(3, "Login failed: wrong agent key", InvoiceAnswer);

            var number = Text(root, "szamlaszam");
            var order = Text(root, "rendelesSzam");
            var externalId = Text(root, "szamlaKulsoAzon");
            if (number == null && order == null && externalId == null)
                return Error(57, "Give szamlaszam, rendelesSzam or szamlaKulsoAzon", InvoiceAnswer);
            // by order number the latest document of the order answers
            var document = number != null ? _documents.FirstOrDefault(d => d.Number == number)
                : order != null ? _documents.LastOrDefault(d => d.OrderNumber == order)
                : _documents.FirstOrDefault(d => d.ExternalId == externalId);
            if (document == null)
                return Error(7, $"No document with {(number != null ? "number " + number : order != null ? "order number " + order : "external id " + externalId)}", InvoiceAnswer);

            return new Answer
            {
                ContentType = "application/xml; charset=UTF-8",
                Body = Xml(document.ToXml(Text(root, "pdf") == "true")),
                Log = "found " + document.Number
            };
        }

        /// <summary>xmltaxpayer: the NAV answer on a taxpayer of the data file, invalid for any other.</summary>
        private Answer Taxpayer(XElement root)
        {
            if (!Is(root, "xmltaxpayer"))
                return Error(57, "The request is not a readable xmltaxpayer", null);
            if (Text(Child(root, "beallitasok"), "szamlaagentkulcs") != _agentKey)
                return Error(3, "Login failed: wrong agent key", null);
            var registryNumber = Text(root, "torzsszam");
            if (registryNumber == null || !Regex.IsMatch(registryNumber, @"^[0-9]{8}\z"))
                return Error(57, "torzsszam must be eight digits", null);

            XNamespace api = "http://schemas.nav.gov.hu/OSA/3.0/api";
            XNamespace common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
            XNamespace @base = "http://schemas.nav.gov.hu/OSA/3.0/base";
            // Validity comes only from the local taxpayers table, and funcCode is always OK, even
            // for an unknown number. Incorporation is always ORGANIZATION for a known taxpayer.
            // The real Agent passes this query on to the NAV online invoice system and returns
            // what NAV answers.
            var known = _taxpayers.TryGetValue(registryNumber, out var t);
            var answer = new XElement(api + "QueryTaxpayerResponse",
                new XAttribute(XNamespace.Xmlns + "common", common), new XAttribute(XNamespace.Xmlns + "base", @base),
                new XElement(common + "result", new XElement(common + "funcCode", "OK")),
                new XElement(api + "infoDate", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
                new XElement(api + "taxpayerValidity", known ? "true" : "false"),
                known
                    ? new XElement(api + "taxpayerData",
                        new XElement(api + "taxpayerName", t[3]),
                        new XElement(api + "taxpayerShortName", t[4]),
                        new XElement(api + "taxNumberDetail",
                            new XElement(@base + "taxpayerId", t[0]),
                            new XElement(@base + "vatCode", t[1]),
                            new XElement(@base + "countyCode", t[2])),
                        new XElement(api + "incorporation", "ORGANIZATION"),
                        new XElement(api + "taxpayerAddressList",
                            new XElement(api + "taxpayerAddressItem",
                                new XElement(api + "taxpayerAddressType", "HQ"),
                                new XElement(api + "taxpayerAddress",
                                    new XElement(@base + "countryCode", "HU"),
                                    new XElement(@base + "postalCode", t[5]),
                                    new XElement(@base + "city", t[6]),
                                    new XElement(@base + "streetName", t[7]),
                                    new XElement(@base + "publicPlaceCategory", t[8]),
                                    new XElement(@base + "number", t[9])))))
                    : null);
            return new Answer {ContentType = "application/xml; charset=UTF-8", Body = Xml(answer), Log = $"taxpayer {registryNumber} valid: {known}"};
        }

        /// <summary>Gives the document its id and its number, the next of its prefix and year.</summary>
        private void Register(AgentDocument document, string prefix)
        {
            var key = $"{prefix}-{document.Date.Year}";
            _counters.TryGetValue(key, out var last);
            _counters[key] = last + 1;
            document.NumberPrefix = prefix;
            document.Number = $"{key}-{last + 1}";
            document.Id = ++_lastId;
            _documents.Add(document);
        }

        /// <summary>The answer on an issued document: the szlahu_* headers, and the XML, the PDF or a line of text.</summary>
        private Answer Issued(AgentDocument document, string form, bool withPdf)
        {
            var answer = new Answer {Log = "issued " + document.Number};
            answer.Headers.Add(("szlahu_id", document.Id.ToString(CultureInfo.InvariantCulture)));
            answer.Headers.Add(("szlahu_szamlaszam", WebUtility.UrlEncode(document.Number)));
            answer.Headers.Add(("szlahu_nettovegosszeg", XmlConvert.ToString(document.Net)));
            answer.Headers.Add(("szlahu_bruttovegosszeg", XmlConvert.ToString(document.Gross)));
            answer.Headers.Add(("szlahu_kintlevoseg", XmlConvert.ToString(document.Outstanding)));
            answer.Headers.Add(("szlahu_vevoifiokurl", WebUtility.UrlEncode(BuyerAccountUrl(document))));
            answer.Headers.Add(("szlahu_fizetesmod", WebUtility.UrlEncode(document.PaymentMethod)));

            if (form == InvoiceAnswer)
            {
                XNamespace ns = "http://www.szamlazz.hu/" + InvoiceAnswer;
                answer.ContentType = "application/xml; charset=UTF-8";
                answer.Body = Xml(new XElement(ns + InvoiceAnswer,
                    new XElement(ns + "sikeres", "true"),
                    new XElement(ns + "szamlaszam", document.Number),
                    new XElement(ns + "szamlanetto", XmlConvert.ToString(document.Net)),
                    new XElement(ns + "szamlabrutto", XmlConvert.ToString(document.Gross)),
                    new XElement(ns + "kintlevoseg", XmlConvert.ToString(document.Outstanding)),
                    new XElement(ns + "vevoifiokurl", BuyerAccountUrl(document)),
                    withPdf ? new XElement(ns + "pdf", Convert.ToBase64String(document.ToPdf())) : null));
            }
            else if (withPdf)
            {
                answer.ContentType = "application/pdf";
                answer.Body = document.ToPdf();
            }
            else
                answer.Text = "xmlagentresponse=DONE;" + document.Number;

            return answer;
        }

        private string BuyerAccountUrl(AgentDocument document) => $"{Prefix}szamla/?vevoifiok={document.Id}";

        /// <summary>An error as the Agent gives it: the headers, and the failed answer XML of the action or a line of text.</summary>
        private static Answer Error(int code, string message, string form)
        {
            var answer = new Answer {Log = $"error {code}: {message}"};
            answer.Headers.Add(("szlahu_error_code", code.ToString(CultureInfo.InvariantCulture)));
            answer.Headers.Add(("szlahu_error", WebUtility.UrlEncode(message)));
            if (form == null)
            {
                answer.Text = message;
                return answer;
            }

            XNamespace ns = "http://www.szamlazz.hu/" + form;
            answer.ContentType = "application/xml; charset=UTF-8";
            answer.Body = Xml(new XElement(ns + form,
                new XElement(ns + "sikeres", "false"),
                new XElement(ns + "hibakod", code),
                new XElement(ns + "hibauzenet", message)));
            return answer;
        }

        /// <summary>Sends the answer; a request without a session of this server gets a new one.</summary>
        private void Write(HttpListenerContext context, Answer answer)
        {
            var response = context.Response;
            var session = context.Request.Cookies[SessionCookie]?.Value;
            if (session == null || !_sessions.Contains(session))
            {
                session = Guid.NewGuid().ToString("N").ToUpperInvariant();
                _sessions.Add(session);
                response.AppendHeader("Set-Cookie", $"{SessionCookie}={session}; Path=/; HttpOnly");
            }

            response.StatusCode = answer.Status;
            foreach (var (name, value) in answer.Headers)
                response.AppendHeader(name, value);
            var body = answer.Body ?? Encoding.UTF8.GetBytes(answer.Text ?? "");
            response.ContentType = answer.Body != null ? answer.ContentType : "text/plain; charset=UTF-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static bool Is(XElement root, string name) => root != null && root.Name == XName.Get(name, "http://www.szamlazz.hu/" + name);

        /// <summary>A child in its parent's namespace, as the plugin's serializer writes them.</summary>
        private static XElement Child(XElement parent, string name) => parent?.Element(parent.Name.Namespace + name);

        /// <summary>The trimmed text of a child; null when missing or blank.</summary>
        private static string Text(XElement parent, string name)
        {
            var value = Child(parent, name)?.Value.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static DateTime? Date(XElement parent, string name)
            => DateTime.TryParseExact(Text(parent, name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : (DateTime?)null;

        internal static byte[] Xml(XElement root)
        {
            using var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings {Encoding = new UTF8Encoding(false), Indent = true}))
                new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(writer);
            return stream.ToArray();
        }

        /// <summary>What is sent back for one request.</summary>
        private class Answer
        {
            public int Status { get; set; } = 200;
            public List<(string Name, string Value)> Headers { get; } = new List<(string Name, string Value)>();
            public string ContentType { get; set; }
            public byte[] Body { get; set; }
            public string Text { get; set; }
            public string Log { get; set; }
        }
    }
}
