using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// The calls of the Számlázz.hu Agent. A call never throws for a failed or missing answer: the
    /// response tells what happened.
    /// </summary>
    internal interface ISzamlazzAPI
    {
        /// <summary>Issues an invoice.</summary>
        AgentResponse<InvoiceResponseXml> GenerateInvoice(InvoiceXml request);

        /// <summary>Reverses (storno) an invoice.</summary>
        AgentResponse<InvoiceResponseXml> ReverseInvoice(ReverseInvoiceXml request);

        /// <summary>Looks a taxpayer up by the tax number.</summary>
        AgentResponse<TaxpayerResponseXml> QueryTaxpayer(TaxpayerQueryXml request);

        /// <summary>Reads an issued document back.</summary>
        AgentResponse<DocumentXml> QueryDocument(DocumentQueryXml request);
    }
}
