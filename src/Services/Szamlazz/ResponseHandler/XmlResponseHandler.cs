/*
 * Turns an agent HTTP response into an AgentResponse in two steps: ReadHeaders parses the response
 * headers into AgentHeaders, and one of the Read methods then takes those headers together with
 * the raw body bytes. Each Read method tries the body first; a readable answer there decides
 * success or failure, and the headers only fill in a missing code or message. After that comes an
 * error in the headers, and last an Unreadable failure that quotes the start of the body. Failures
 * that have a code are classified through the injected IErrorHandler, and the headers are
 * dereferenced on failure paths, so pass the result of ReadHeaders rather than null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.ResponseHandler
{
    // Reads an agent answer. The headers and the body are parsed apart:
    // a malformed body must not hide a usable answer in the headers, and vice versa.
    // Anything that is neither is passed along as an Unknown failure instead of being thrown.
    internal class XmlResponseHandler : IResponseHandler
    {
        /// <summary>
        /// Compared exactly with the taxpayer funcCode; any other value, a different letter case or
        /// a missing result element is a failure.
        /// </summary>
        private const string TaxpayerOk = "OK";
        // far enough into an error page to find the reason
        private const int SnippetLength = 200;

        private readonly IAgentXmlSerializer _serializer;
        private readonly IErrorHandler _errorHandler;

        public XmlResponseHandler(IAgentXmlSerializer serializer, IErrorHandler errorHandler)
        {
            _serializer = serializer;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// Only response.Headers is searched, so a value sent among the content headers is not
        /// found; a header sent more than once contributes only its first value.
        /// </summary>
        public AgentHeaders ReadHeaders(HttpResponseMessage response)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));

            string Get(string name)
                => response.Headers.TryGetValues(name, out var values)
                    ? values.FirstOrDefault().TrimToNull()
                    : null;

            // Each parse returns null instead of throwing, so a malformed header is treated as
            // absent; for example, a szlahu_id of 12a gives DocumentId null.
            return new AgentHeaders
            {
                ErrorCode = ParseCode(Get(AgentHeaders.Names.ErrorCode)),
                Error = Decode(Get(AgentHeaders.Names.Error)),
                InvoiceNumber = Decode(Get(AgentHeaders.Names.InvoiceNumber)),
                DocumentId = long.TryParse(Get(AgentHeaders.Names.DocumentId), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var id) ? (long?)id : null,
                NetTotal = ParseAmount(Get(AgentHeaders.Names.NetTotal)),
                GrossTotal = ParseAmount(Get(AgentHeaders.Names.GrossTotal)),
                Outstanding = ParseAmount(Get(AgentHeaders.Names.Outstanding)),
                BuyerAccountUrl = Decode(Get(AgentHeaders.Names.BuyerAccountUrl)),
                PaymentMethod = Decode(Get(AgentHeaders.Names.PaymentMethod))
            };
        }

        public AgentResponse<InvoiceResponseXml> ReadInvoice(AgentHeaders headers, byte[] body)
        {
            // A body that deserializes wins over the headers; the headers only supply a code the
            // body lacks or replace a blank message.
            if (TryRead<InvoiceResponseXml>(body, out var answer))
            {
                if (answer.Success)
                    return AgentResponse<InvoiceResponseXml>.Success(headers, answer);

                // ErrorCode is text in this answer. With hibakod 57 in the body and 3 in the
                // headers, the failure carries 57; with a non-numeric hibakod it carries 3.
                var code = ParseCode(answer.ErrorCode);
                return Failure<InvoiceResponseXml>(code ?? headers.ErrorCode,
                    answer.ErrorMessage.TrimToNull() ?? headers.Error, headers, answer);
            }

            if (headers.HasError)
                return Failure<InvoiceResponseXml>(headers.ErrorCode, headers.Error, headers);

            // no readable answer body, but the headers carry the invoice data
            if (headers.InvoiceNumber != null)
            {
                // A success built from the headers alone carries no PDF and no error fields.
                return AgentResponse<InvoiceResponseXml>.Success(headers, new InvoiceResponseXml
                {
                    Success = true,
                    InvoiceNumber = headers.InvoiceNumber,
                    NetTotal = headers.NetTotal,
                    GrossTotal = headers.GrossTotal,
                    Outstanding = headers.Outstanding,
                    BuyerAccountUrl = headers.BuyerAccountUrl
                });
            }

            return Unreadable<InvoiceResponseXml>(headers, body);
        }

        /// <summary>
        /// Unlike ReadInvoice, there is no header-only success here: with no readable body and no
        /// header error, the result is Unreadable.
        /// </summary>
        public AgentResponse<DeleteProFormaResponseXml> ReadProFormaDelete(AgentHeaders headers, byte[] body)
        {
            if (TryRead<DeleteProFormaResponseXml>(body, out var answer))
            {
                if (answer.Success)
                    return AgentResponse<DeleteProFormaResponseXml>.Success(headers, answer);

                var code = answer.ErrorCode;
                return Failure<DeleteProFormaResponseXml>(code ?? headers.ErrorCode,
                    answer.ErrorMessage.TrimToNull() ?? headers.Error, headers, answer);
            }

            if (headers.HasError)
                return Failure<DeleteProFormaResponseXml>(headers.ErrorCode, headers.Error, headers);

            return Unreadable<DeleteProFormaResponseXml>(headers, body);
        }

        // success is funcCode OK
        public AgentResponse<TaxpayerResponseXml> ReadTaxpayer(AgentHeaders headers, byte[] body)
        {
            if (TryRead<TaxpayerResponseXml>(body, out var answer))
            {
                // A missing result element makes Result null, which fails this comparison.
                if (answer.Result?.FuncCode == TaxpayerOk)
                    return AgentResponse<TaxpayerResponseXml>.Success(headers, answer);

                // the message is optional, so funcCode is the fallback reason
                var reason = answer.Result?.Message.TrimToNull() ?? headers.Error ?? $"funcCode {answer.Result?.FuncCode}";
                var code = ParseCode(answer.Result?.ErrorCode);
                return Failure<TaxpayerResponseXml>(code ?? headers.ErrorCode, reason, headers, answer);
            }

            if (headers.HasError)
                return Failure<TaxpayerResponseXml>(headers.ErrorCode, headers.Error, headers);

            return Unreadable<TaxpayerResponseXml>(headers, body);
        }

        // The invoice itself comes as the szamla tree, a failure answer as xmlszamlavalasz,
        // anything else - an HTML error page - is unreadable.
        public AgentResponse<DocumentXml> ReadDocument(AgentHeaders headers, byte[] body)
        {
            // the root is checked first, so that the two answer kinds are not mistaken for each other
            if (RootIs(body, "szamla", DocumentXml.Namespace)
                && TryRead<DocumentXml>(body, out var document) && document.Header?.InvoiceNumber.TrimToNull() != null)
            {
                // Success needs all three checks to pass: the szamla root, a deserialized tree and
                // a non-blank invoice number.
                return AgentResponse<DocumentXml>.Success(headers, document);
            }

            // Only a failure answer is used here; an xmlszamlavalasz that reports success falls
            // through to the header check and, if there is no header error, to Unreadable.
            if (RootIs(body, "xmlszamlavalasz", InvoiceResponseXml.Namespace)
                && TryRead<InvoiceResponseXml>(body, out var answer) && !answer.Success)
            {
                var code = ParseCode(answer.ErrorCode);
                // No body is attached to this failure, since the parsed answer is not a
                // DocumentXml.
                return Failure<DocumentXml>(code ?? headers.ErrorCode,
                    answer.ErrorMessage.TrimToNull() ?? headers.Error, headers);
            }

            if (headers.HasError)
                return Failure<DocumentXml>(headers.ErrorCode, headers.Error, headers);

            return Unreadable<DocumentXml>(headers, body);
        }

        // Compares the local name and the namespace of the root element
        private static bool RootIs(byte[] body, string name, string ns)
        {
            if (body == null || body.Length == 0)
                return false;

            try
            {
                // MoveToContent skips the declaration, comments and whitespace and stops at the
                // root start tag, so the rest of the body is not parsed here; TryRead finds any
                // later malformation.
                using (var reader = XmlReader.Create(new MemoryStream(body), RootReaderSettings))
                    return reader.MoveToContent() == XmlNodeType.Element
                        && reader.LocalName == name && reader.NamespaceURI == ns;
            }
            catch (XmlException)
            {
                // A malformed prologue, or a body that is not XML, yields false rather than an
                // exception.
                return false;
            }
        }

        // a failure without an error code is Unknown
        private AgentResponse<T> Failure<T>(int? errorCode, string message, AgentHeaders headers, T body = null)
            where T : class
        {
            // Without a code the error handler is not consulted, and the kind is Unknown.
            var kind = errorCode.HasValue ? _errorHandler.Classify(errorCode.Value) : AgentErrorKind.Unknown;
            return AgentResponse<T>.Failure(kind, errorCode, message, headers, body);
        }

        private static AgentResponse<T> Unreadable<T>(AgentHeaders headers, byte[] body) where T : class
        {
            // The bytes are decoded as UTF-8, whatever charset the answer declares.
            var text = body == null ? string.Empty : Encoding.UTF8.GetString(body);
            // A 500-character HTML page is cut to its first 200 characters plus "..."; a null body
            // gives an empty quote.
            if (text.Length > SnippetLength)
                text = text.Substring(0, SnippetLength) + "...";

            return AgentResponse<T>.Failure(AgentErrorKind.Unknown, null, $"Unexpected Agent answer: '{text}'", headers);
        }

        // A DTD is never needed and would only offer an entity expansion a hostile answer could lean on
        private static readonly XmlReaderSettings RootReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        // the body may be a plain sentence, too
        private bool TryRead<T>(byte[] body, out T result) where T : class
        {
            result = null;
            if (body == null || body.Length == 0)
                return false;

            try
            {
                result = _serializer.Deserialize<T>(body);
                return result != null;
            }
            catch (Exception e) when (e is InvalidOperationException || e is XmlException)
            {
                // Only InvalidOperationException and XmlException are caught and logged, with the
                // innermost message; any other exception reaches the caller.
                PluginContext.Log.DebugWarn($"The answer is not {typeof(T).Name}: {e.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// UrlDecode turns %20 and + into spaces, so a header value a%20b is read as a b.
        /// </summary>
        private static string Decode(string value)
            => value == null ? null : WebUtility.UrlDecode(value).TrimToNull();

        /// <summary>
        /// The value is trimmed first, so 12 with surrounding spaces gives 12, while null, empty or
        /// abc give null.
        /// </summary>
        private static int? ParseCode(string value)
            => int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
                ? (int?)code
                : null;

        /// <summary>
        /// Float style with the invariant culture accepts 1234.5 and 1.2e3 but rejects 1,234.5 and
        /// 1234,5, because thousands separators are not allowed and the decimal mark must be a dot.
        /// </summary>
        private static double? ParseAmount(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                ? (double?)amount
                : null;
    }
}
