using System.Net;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Classifies the Agent's error codes and the HTTP failures of its calls.
    /// </summary>
    internal class ErrorHandler : IErrorHandler
    {
        /// <summary>
        /// The codes of the Agent's documentation: 1 maintenance; 3 login failed (a wrong key), 136
        /// login refused by the account's subscription; 54 e-invoice not permitted, 55 its signature
        /// failed; 7 the queried invoice number, order number or external id not found; 53 missing
        /// XML, 57 unreadable XML. 6, a repeated external id (szamlaKulsoAzon), is not a documented
        /// code: the documentation names none for it. Any other code is Unknown.
        /// </summary>
        public AgentErrorKind Classify(int agentErrorCode)
        {
            switch (agentErrorCode)
            {
                case 1:
                    return AgentErrorKind.Transient;
                case 3:
                case 136:
                    return AgentErrorKind.Authorization;
                case 54:
                case 55:
                    return AgentErrorKind.Configuration;
                case 7:
                    return AgentErrorKind.NotFound;
                case 6:
                    return AgentErrorKind.Duplicate;
                case 53:
                case 57:
                    return AgentErrorKind.InvalidRequest;
                default:
                    return AgentErrorKind.Unknown;
            }
        }

        /// <summary>
        /// No answer (timeout, refused connection), 5xx, 408 and 429 are worth trying again;
        /// 401/403 is the key, 404 a wrong Url, any other 4xx a rejected request.
        /// </summary>
        public AgentErrorKind ClassifyHttpFailure(HttpStatusCode? status)
        {
            if (status == null)
                return AgentErrorKind.Transient;

            var code = (int)status.Value;
            if (code >= 500 && code <= 599 || code == 408 || code == 429)
                return AgentErrorKind.Transient;
            if (code == 401 || code == 403)
                return AgentErrorKind.Authorization;
            if (code == 404)
                return AgentErrorKind.Configuration;
            if (code >= 400 && code <= 499)
                return AgentErrorKind.InvalidRequest;

            return AgentErrorKind.Unknown;
        }
    }
}
