/*
 * Sends each agent request to the URL from the settings as one XML file in a multipart POST, and
 * turns the answer into an AgentResponse. Each public method fixes an agent function name and a
 * reader from the response handler, then hands both to Send. Send serializes the request, logs it
 * and blocks on SendAsync. SendAsync attaches the cookies kept by the cookies manager, stores the
 * cookies of the answer and lets the reader parse the headers and the body. An HTTP error without
 * an agent error code, and a transport failure, are classified by the error handler.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.ResponseHandler;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>The adapter: a multipart upload over HTTP with cookies kept manually.</summary>
    internal class SzamlazzAPI : ISzamlazzAPI
    {
        /// <summary>How long a single call may take before it is abandoned.</summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>Name of the single part of the upload.</summary>
        internal const string FileName = "request.xml";

        private readonly HttpClient _httpClient;
        private readonly ISettingsService _settings;
        private readonly IAgentXmlSerializer _serializer;
        /// <summary>
        /// Carries cookies across calls: it adds them to each request and takes the new ones from
        /// each answer.
        /// </summary>
        private readonly ICookiesManager _cookies;
        private readonly IResponseHandler _responseHandler;
        private readonly IErrorHandler _errorHandler;

        public SzamlazzAPI(
            HttpClient httpClient,
            ISettingsService settings,
            IAgentXmlSerializer serializer,
            ICookiesManager cookies,
            IResponseHandler responseHandler,
            IErrorHandler errorHandler)
        {
            _httpClient = httpClient;
            _settings = settings;
            _serializer = serializer;
            _cookies = cookies;
            _responseHandler = responseHandler;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// The handler does not keep cookies itself: they are carried by the cookies manager.
        /// </summary>
        internal static HttpMessageHandler CreatePrimaryHandler()
        {
            // With UseCookies off, the handler neither sends cookies from its own container nor
            // stores Set-Cookie headers, which leaves both to the cookies manager.
            return new HttpClientHandler {UseCookies = false};
        }

        /// <inheritdoc />
        public AgentResponse<InvoiceResponseXml> GenerateInvoice(InvoiceXml request)
        {
            return Send(
                "action-xmlagentxmlfile",
                request,
                (headers, body) => _responseHandler.ReadInvoice(headers, body));
        }

        /// <inheritdoc />
        public AgentResponse<InvoiceResponseXml> ReverseInvoice(ReverseInvoiceXml request)
        {
            // Reversing uses its own agent function but the same ReadInvoice reader as generating,
            // as both answer with an InvoiceResponseXml.
            return Send(
                "action-szamla_agent_st",
                request,
                (headers, body) => _responseHandler.ReadInvoice(headers, body));
        }

        /// <inheritdoc />
        public AgentResponse<DeleteProFormaResponseXml> DeleteProFormaInvoice(DeleteProFormaXml request)
        {
            return Send(
                "action-szamla_agent_dijbekero_torlese",
                request,
                (headers, body) => _responseHandler.ReadProFormaDelete(headers, body));
        }

        /// <inheritdoc />
        public AgentResponse<TaxpayerResponseXml> QueryTaxpayer(TaxpayerQueryXml request)
        {
            return Send(
                "action-szamla_agent_taxpayer",
                request,
                (headers, body) => _responseHandler.ReadTaxpayer(headers, body));
        }

        /// <inheritdoc />
        public AgentResponse<DocumentXml> QueryDocument(DocumentQueryXml request)
        {
            return Send(
                "action-szamla_agent_xml",
                request,
                (headers, body) => _responseHandler.ReadDocument(headers, body));
        }

        /// <summary>Serializes the request and runs the call to its end.</summary>
        private AgentResponse<TBody> Send<TRequest, TBody>(
            string functionName,
            TRequest request,
            Func<AgentHeaders, byte[], AgentResponse<TBody>> read)
            where TRequest : class
            where TBody : class
        {
            // StartMethod and FinishMethod bracket the call in the log. The request object is
            // logged before it is serialized.
            PluginContext.Log.StartMethod();
            PluginContext.Log.DebugInfo($"Agent request {functionName}", request);

            var xml = _serializer.Serialize(request);
            // GetResult blocks the caller. SendAsync uses ConfigureAwait(false), so its
            // continuations do not need the blocked thread's synchronization context, which would
            // otherwise deadlock. Exceptions other than the caught transport ones surface here
            // unwrapped.
            var response = SendAsync(functionName, xml, read).GetAwaiter().GetResult();

            // The serialized request is logged only when the agent rejected it.
            if (response.IsSuccess)
                PluginContext.Log.DebugInfo($"Agent call {functionName} succeeded", response);
            else
            {
                PluginContext.Log.DebugWarn($"Agent call {functionName} failed", response);
                if (response.ErrorKind == AgentErrorKind.InvalidRequest)
                    PluginContext.Log.DebugWarn("Rejected request:" + Environment.NewLine + xml.ToLogString());
            }

            PluginContext.Log.FinishMethod();
            return response;
        }

        /// <summary>
        /// Performs a single attempt.
        /// </summary>
        private async Task<AgentResponse<TBody>> SendAsync<TBody>(
            string functionName,
            byte[] xml,
            Func<AgentHeaders, byte[], AgentResponse<TBody>> read)
            where TBody : class
        {
            // Disposing the message also disposes the multipart content built from xml. The target
            // is _settings.Url, read on every call.
            using var message = new HttpRequestMessage(HttpMethod.Post, _settings.Url)
            {
                Content = CreateContent(functionName, xml)
            };

            try
            {
                // Cookies are added before sending and updated as soon as the answer arrives,
                // before the body is read, so the cookies of an error answer are kept too.
                _cookies.AddTo(message);
                using var response = await _httpClient.SendAsync(message).ConfigureAwait(false);

                _cookies.UpdateFrom(response);
                var headers = _responseHandler.ReadHeaders(response);
                // A response without content gives the reader a null body.
                var body = response.Content == null
                    ? null
                    : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var result = read(headers, body);
                // The reader's result stands whenever the reader succeeded or the HTTP status was
                // a success. For example, a 500 page that the reader cannot parse and that gives
                // no error code becomes a failure with the classified kind and the text "HTTP 500
                // Internal Server Error".
                if (!response.IsSuccessStatusCode && !result.IsSuccess)
                {
                    // An error page instead of an XML: the HTTP status holds the reason.
                    // An explicit code is left untouched, it may already classify the
                    // failure better.
                    if (result.ErrorCode == null)
                    {
                        var kind = _errorHandler.ClassifyHttpFailure(response.StatusCode);
                        result = AgentResponse<TBody>.Failure(
                            kind,
                            null,
                            $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                            headers);
                    }
                }

                // Set on every answered call, whatever the outcome. The catch path returns without
                // it.
                result.HttpStatus = response.StatusCode;
                return result;
            }
            catch (Exception exc) when (exc is HttpRequestException || exc is OperationCanceledException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException, which is an
                // OperationCanceledException, so a timeout and a lost connection both end here.
                // Any other exception propagates.
                PluginContext.Log.DebugError($"Agent call {functionName} got no answer", exc);
                var kind = _errorHandler.ClassifyHttpFailure(null);
                // The error handler gets a null status, as no answer arrived. A cancellation is
                // reported as "No answer in 30 s" from Timeout, and any other failure uses the
                // innermost exception's message.
                var reason = exc is OperationCanceledException
                    ? $"No answer in {Timeout.TotalSeconds:0} s"
                    : exc.GetBaseException().Message;
                return AgentResponse<TBody>.Failure(kind, null, reason);
            }
        }

        /// <summary>The multipart body of a call.</summary>
        internal static HttpContent CreateContent(string functionName, byte[] xml)
        {
            // The only part is the XML bytes, sent as text/xml.
            var part = new ByteArrayContent(xml);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
            // The quotes are written into the values, so an invoice call gets the header
            // form-data; name="action-xmlagentxmlfile"; filename="request.xml".
            part.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
            {
                Name = $"\"{functionName}\"",
                FileName = $"\"{FileName}\""
            };

            // The collection initializer calls Add, and MultipartFormDataContent picks its own
            // boundary.
            return new MultipartFormDataContent {part};
        }
    }
}
