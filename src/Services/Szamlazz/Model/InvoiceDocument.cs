using System;
using System.Collections.Generic;
using Resto.Front.Api.SzamlazzInvocePlugin.Attributes;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model
{
    /// <summary>
    /// The data of an invoice gathered from an order.
    /// </summary>
    internal class InvoiceDocument
    {
        // Which request is sent is decided by this, what is given is taken from the other fields.
        public InvoiceKind Kind { get; set; }

        /// <summary>
        /// The external ID of the document
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// The fields below are plain carriers. Nothing here checks them.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// An unset date keeps default(DateTime).
        /// </summary>
        public DateTime Date { get; set; }

        public string PaymentMethod { get; set; }

        public string RelatedInvoiceNumber { get; set; }

        public string Comment { get; set; }

        public BuyerDetails Buyer { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is null only if a caller sets it to null.
        /// </summary>
        public List<InvoiceLine> Lines { get; set; } = new List<InvoiceLine>();
    }

    internal class BuyerDetails
    {
        public ClientType ClientType { get; set; }

        [PersonalData]
        public string Name { get; set; }

        public string Country { get; set; }

        [PersonalData]
        public string Zip { get; set; }

        [PersonalData]
        public string City { get; set; }

        [PersonalData]
        public string Address { get; set; }

        [PersonalData]
        public string Email { get; set; }

        /// <summary>
        /// Independent of Email; nothing here requires an address to be present when this is true.
        /// </summary>
        public bool SendEmail { get; set; }

        /// <summary>
        /// HU Adószám
        /// </summary>
        [PersonalData]
        public string TaxNumber { get; set; }

        /// <summary>
        /// EU Adószám
        /// </summary>
        [PersonalData]
        public string EuTaxNumber { get; set; }
    }

    internal class InvoiceLine
    {
        public string Name { get; set; }

        /// <summary>
        /// The product code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// These are decimal here, while the amounts read back from a DocumentXml are double, so
        /// comparing the two may differ in the last digits.
        /// </summary>
        public decimal Quantity { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// Gross amount of the whole line, VAT included
        /// </summary>
        public decimal GrossAmount { get; set; }

        /// <summary>
        /// The Agent code of the VAT rate
        /// </summary>
        public string VatCode { get; set; }
    }
}
