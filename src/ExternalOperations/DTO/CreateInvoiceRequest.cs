/*
 * Holds what creating an invoice needs: the kind, the order and its number, the date and payment
 * method, a comment, the buyer and the gross-priced lines. For a correction invoice it also holds
 * the invoice being corrected.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// Creating an invoice of an order.
    /// </summary>
    internal class CreateInvoiceRequest : BaseOperationData
    {
        public InvoiceKind Kind { get; set; }

        public Guid OrderId { get; set; }

        public string OrderNumber { get; set; }

        public DateTime Date { get; set; }

        public string PaymentMethod { get; set; }

        public string Comment { get; set; }

        public InvoiceBuyerData Buyer { get; set; }

        /// <summary>
        /// Starts as an empty list, so a request built without lines, or deserialized from JSON
        /// that lacks them, has no lines rather than null.
        /// </summary>
        public List<InvoiceLineData> Lines { get; set; } = new List<InvoiceLineData>();

        /// <summary>The invoice a correction invoice corrects.</summary>
        public int? CorrectedInvoiceId { get; set; }

        public string ExternalId { get; set; }
    }

    /// <summary>
    /// The buyer named on the invoice.
    /// </summary>
    internal class InvoiceBuyerData
    {
        public ClientType ClientType { get; set; }

        /// <summary>
        /// Properties marked PersonalData are masked when serialized through
        /// PersonalDataContractResolver. The first character and the last two stay, and a value of
        /// three characters or fewer becomes stars. ClientType, Country and SendEmail are left
        /// readable.
        /// </summary>
        [Attributes.PersonalData]
        public string Name { get; set; }

        public string Country { get; set; }

        [Attributes.PersonalData]
        public string Zip { get; set; }

        [Attributes.PersonalData]
        public string City { get; set; }

        [Attributes.PersonalData]
        public string Address { get; set; }

        [Attributes.PersonalData]
        public string Email { get; set; }

        public bool SendEmail { get; set; }

        [Attributes.PersonalData]
        public string TaxNumber { get; set; }

        [Attributes.PersonalData]
        public string EuTaxNumber { get; set; }
    }

    /// <summary>
    /// One line of an invoice, priced by its gross amount.
    /// </summary>
    internal class InvoiceLineData
    {
        public string Name { get; set; }

        public string Code { get; set; }

        public decimal Quantity { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// The line is priced gross. DocumentLineData adds the net unit price and the net, VAT and
        /// gross amounts beside this one.
        /// </summary>
        public decimal GrossAmount { get; set; }

        public string VatCode { get; set; }
    }
}
