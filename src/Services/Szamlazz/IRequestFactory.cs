using System;

using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Builds the Agent requests. A request that could not be valid throws ArgumentException.
    /// </summary>
    internal interface IRequestFactory
    {
        /// <summary>The invoice request of the document.</summary>
        InvoiceXml CreateInvoice(InvoiceDocument document);

        /// <summary>The reversal of the invoice with the number.</summary>
        ReverseInvoiceXml CreateReverse(string invoiceNumber, DateTime date, string externalId);

        /// <summary>The lookup of a Hungarian tax number.</summary>
        TaxpayerQueryXml CreateTaxpayerQuery(string taxNumber);

        /// <summary>The query of an issued document, by exactly one of the three keys.</summary>
        DocumentQueryXml CreateDocumentQuery(string invoiceNumber, string orderNumber, string externalId);
    }
}
