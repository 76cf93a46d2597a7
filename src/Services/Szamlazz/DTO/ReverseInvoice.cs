/*
 * Describes the request for a reverse invoice as an XmlSerializer document rooted in its own
 * namespace. It is made of a settings block, a header, a seller part and a buyer part. Nullable
 * fields are left out when unset through ShouldSerialize methods, and the agent key is kept out of
 * JSON output.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>Storno számla generálása.</summary>
    [XmlRoot("xmlszamlast", Namespace = ReverseInvoiceXml.Namespace)]
    public class ReverseInvoiceXml
    {
        /// <summary>XML schema namespace: http://www.szamlazz.hu/xmlszamlast</summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamlast";

        /// <summary>
        /// Child elements without their own Namespace are written in the root's namespace.
        /// </summary>
        [XmlElement("beallitasok")]
        public ReverseSettings Settings { get; set; }

        [XmlElement("fejlec")]
        public ReverseHeader Header { get; set; }

        [XmlElement("elado")]
        public ReverseSeller Seller { get; set; }

        [XmlElement("vevo")]
        public ReverseBuyer Buyer { get; set; }
    }

    public class ReverseSettings
    {
        /// <summary>
        /// JsonIgnore keeps the agent key out of any Newtonsoft JSON made from this object, while
        /// the XML request still carries it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [XmlElement("szamlaagentkulcs")]
        public string AgentKey { get; set; }

        /// <summary>
        /// Both flags are plain bools, so they are always written and are false when never set.
        /// </summary>
        [XmlElement("eszamla")]
        public bool ElectronicInvoice { get; set; }

        [XmlElement("szamlaLetoltes")]
        public bool DownloadPdf { get; set; }

        /// <summary>
        /// Omitted when null, through ShouldSerializeResponseVersion.
        /// </summary>
        [XmlElement("valaszVerzio")]
        public int? ResponseVersion { get; set; }

        [XmlElement("szamlaKulsoAzon")]
        public string ExternalId { get; set; }

        public bool ShouldSerializeResponseVersion()
        {
            return ResponseVersion.HasValue;
        }
    }

    public class ReverseHeader
    {
        [XmlElement("szamlaszam")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Both dates are optional here and are written date-only when set. Unlike InvoiceHeader, a
        /// missing fulfillment date sends no element.
        /// </summary>
        [XmlElement("keltDatum", DataType = "date")]
        public DateTime? IssueDate { get; set; }

        [XmlElement("teljesitesDatum", DataType = "date")]
        public DateTime? FulfillmentDate { get; set; }

        [XmlElement("megjegyzes")]
        public string Comment { get; set; }

        [XmlElement("tipus")]
        public string Type { get; set; }

        [XmlElement("szamlaSablon")]
        public string Template { get; set; }

        // Ez itt hack, mert amennyiben a parameter nullabe-s, akkor külön kell ezt ideírni, hogy nehogy nullot küldjünk
        // Ez a .NET Xml parsolónak külön plusz config
        // https://stackoverflow.com/questions/599461/skip-generation-of-xml-elements-with-xmlserializer-for-nullable-types
        public bool ShouldSerializeIssueDate()
        {
            return IssueDate.HasValue;
        }

        public bool ShouldSerializeFulfillmentDate()
        {
            return FulfillmentDate.HasValue;
        }
    }

    public class ReverseSeller
    {
        [XmlElement("emailReplyto")]
        public string EmailReplyTo { get; set; }

        [XmlElement("emailTargy")]
        public string EmailSubject { get; set; }

        [XmlElement("emailSzoveg")]
        public string EmailText { get; set; }
    }

    public class ReverseBuyer
    {
        [Attributes.PersonalData]
        [XmlElement("email")]
        public string Email { get; set; }

        [Attributes.PersonalData]
        [XmlElement("adoszam")]
        public string TaxNumber { get; set; }

        [Attributes.PersonalData]
        [XmlElement("adoszamEU")]
        public string EuTaxNumber { get; set; }
    }
}
