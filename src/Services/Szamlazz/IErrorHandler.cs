using System.Net;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Tells what kind of failure an Agent error code or an HTTP failure is.
    /// </summary>
    internal interface IErrorHandler
    {
        /// <summary>The kind of the Agent's error code (szlahu_error_code).</summary>
        AgentErrorKind Classify(int agentErrorCode);

        /// <summary>The kind of a failed HTTP call; null status: no answer at all.</summary>
        AgentErrorKind ClassifyHttpFailure(HttpStatusCode? status);
    }
}
