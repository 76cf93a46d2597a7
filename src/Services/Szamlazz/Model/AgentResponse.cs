/*
 * Wraps every result of the response handler in one shape: Success sets IsSuccess with headers and
 * body, while Failure leaves IsSuccess false and carries an error kind, an optional code and a
 * message, and may still attach the parsed body.
 */
using System.Net;
using Newtonsoft.Json;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model
{
    /// <summary>
    /// The result of an Agent request: the headers and, when it could be read, the body.
    /// </summary>
    internal class AgentResponse<TBody> where TBody : class
    {
        public bool IsSuccess { get; set; }

        public int? ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public AgentErrorKind ErrorKind { get; set; }

        /// <summary>
        /// Neither factory sets this, so it stays null unless a caller assigns it.
        /// </summary>
        public HttpStatusCode? HttpStatus { get; set; }

        public AgentHeaders Headers { get; set; }

        /// <summary>
        /// Not written to JSON
        /// </summary>
        [JsonIgnore]
        public TBody Body { get; set; }

        public static AgentResponse<TBody> Success(AgentHeaders headers, TBody body)
            => new AgentResponse<TBody>
            {
                IsSuccess = true,
                Headers = headers,
                Body = body
            };

        /// <summary>
        /// A null errorCode is allowed; the handler then passes AgentErrorKind.Unknown.
        /// </summary>
        public static AgentResponse<TBody> Failure(AgentErrorKind kind, int? errorCode, string errorMessage,
            AgentHeaders headers = null, TBody body = null)
            => new AgentResponse<TBody>
            {
                ErrorKind = kind,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                Headers = headers,
                Body = body
            };
    }
}
