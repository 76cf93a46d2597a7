namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    using System.Net;

    /// <summary>
    /// Classifies the Agent's error codes and the HTTP failures of its calls.
    /// </summary>
    internal class ErrorHandler : IErrorHandler
    {
        /// <summary>
        /// 3: wrong or missing agent key; 4: the account's settings refuse the request; 5: document
        /// not found; 6: repeated external id; 7: unreadable or incomplete request; 8: temporary
        /// failure. Any other code is Unknown.
        /// </summary>
        public AgentErrorKind Classify(int agentErrorCode)
        {
            switch (agentErrorCode)
            {
                case 3:
                    return AgentErrorKind.Authorization;
                case 4:
                    return AgentErrorKind.Configuration;
                case 5:
                    return AgentErrorKind.NotFound;
                case 6:
                    return AgentErrorKind.Duplicate;
                case 7:
                    return AgentErrorKind.InvalidRequest;
                case 8:
                    return AgentErrorKind.Transient;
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
