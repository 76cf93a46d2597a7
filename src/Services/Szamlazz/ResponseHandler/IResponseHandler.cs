using System.Net.Http;

using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.ResponseHandler
{
    /// <summary>
    /// Reads the answers of the Agent: the headers, then the body of each kind of call.
    /// </summary>
    internal interface IResponseHandler
    {
        /// <summary>The szlahu_ headers of the answer.</summary>
        AgentHeaders ReadHeaders(HttpResponseMessage response);

        /// <summary>The answer to an invoice or a reversal.</summary>
        AgentResponse<InvoiceResponseXml> ReadInvoice(AgentHeaders headers, byte[] body);

        /// <summary>The answer to a pro forma deletion.</summary>
        AgentResponse<DeleteProFormaResponseXml> ReadProFormaDelete(AgentHeaders headers, byte[] body);

        /// <summary>The answer to a taxpayer lookup.</summary>
        AgentResponse<TaxpayerResponseXml> ReadTaxpayer(AgentHeaders headers, byte[] body);

        /// <summary>The answer to a document query.</summary>
        AgentResponse<DocumentXml> ReadDocument(AgentHeaders headers, byte[] body);
    }
}
