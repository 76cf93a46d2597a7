/*
 * Maps the szamla answer that ReadDocument deserializes when a query returns an issued invoice: a
 * header, a buyer, item lines, totals and an optional base64 PDF. ReadDocument accepts the tree
 * only when its root is szamla in this namespace and Header.InvoiceNumber is not blank, so a tree
 * without that number does not count as a document.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Resto.Front.Api.SzamlazzInvocePlugin.Attributes;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Szamla Agent answer of a query of an already issued document: namespace szamla, root szamla.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "szamla")]
    public class DocumentXml
    {
        /// <summary>
        /// XML namespace of the answer.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/szamla";

        [XmlElement("alap")]
        public DocumentHeader Header { get; set; }

        [XmlElement("vevo")]
        public DocumentBuyer Buyer { get; set; }

        /// <summary>
        /// Items sit under one tetelek wrapper element, each as a tetel child.
        /// </summary>
        [XmlArray("tetelek")]
        [XmlArrayItem("tetel")]
        public List<DocumentItem> Items { get; set; }

        [XmlElement("osszegek")]
        public DocumentTotals Totals { get; set; }

        /// <summary>
        /// XmlSerializer decodes the base64 text of pdf into bytes, and JsonIgnore keeps those
        /// bytes out of any JSON form of the answer.
        /// </summary>
        [JsonIgnore]
        [XmlElement("pdf", DataType = "base64Binary")]
        public byte[] Pdf { get; set; }
    }

    public class DocumentHeader
    {
        /// <summary>
        /// Nullable, so an answer without an id leaves it null instead of zero.
        /// </summary>
        [XmlElement("id")]
        public long? Id { get; set; }

        [XmlElement("szamlaszam")]
        public string InvoiceNumber { get; set; }

        [XmlElement("tipus")]
        public string Type { get; set; }

        [XmlElement("hivszamlaszam")]
        public string ReferencedInvoiceNumber { get; set; }

        /// <summary>
        /// Read as xs:date, so only the date part is carried; a missing kelt leaves the default
        /// DateTime.
        /// </summary>
        [XmlElement("kelt", DataType = "date")]
        public System.DateTime IssueDate { get; set; }

        [XmlElement("fizmod")]
        public string PaymentMethod { get; set; }

        [XmlElement("rendelesszam")]
        public string OrderNumber { get; set; }

        [XmlElement("devizanem")]
        public string Currency { get; set; }
    }

    public class DocumentBuyer
    {
        [PersonalData]
        [XmlElement("nev")]
        public string Name { get; set; }

        [PersonalData]
        [XmlElement("adoszam")]
        public string TaxNumber { get; set; }
    }

    public class DocumentItem
    {
        [XmlElement("nev")]
        public string Name { get; set; }

        [XmlElement("mennyiseg")]
        public double Quantity { get; set; }

        [XmlElement("nettoegysegar")]
        public double NetUnitPrice { get; set; }

        /// <summary>
        /// Kept as text, not as a number.
        /// </summary>
        [XmlElement("afakulcs")]
        public string VatCode { get; set; }

        [XmlElement("netto")]
        public double NetAmount { get; set; }

        [XmlElement("afa")]
        public double VatAmount { get; set; }

        [XmlElement("brutto")]
        public double GrossAmount { get; set; }
    }

    public class DocumentTotals
    {
        /// <summary>
        /// Only the totalossz element is mapped; it holds the net, VAT and gross sums as doubles.
        /// </summary>
        [XmlElement("totalossz")]
        public DocumentAmounts Total { get; set; }
    }

    public class DocumentAmounts
    {
        [XmlElement("netto")]
        public double Net { get; set; }

        [XmlElement("afa")]
        public double Vat { get; set; }

        [XmlElement("brutto")]
        public double Gross { get; set; }
    }
}
