/*
 * Maps the xmlszamlavalasz answer to an invoice request. ReadInvoice deserializes it from the
 * body, or builds one from the response headers when the body cannot be read, and ReadDocument
 * reads it as the failure form of a document query.
 */
using System.Xml.Serialization;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Szamla Agent answer of an invoice request: namespace
    /// http://www.szamlazz.hu/xmlszamlavalasz, root xmlszamlavalasz.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "xmlszamlavalasz")]
    public class InvoiceResponseXml
    {
        /// <summary>
        /// XML namespace of the answer.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamlavalasz";

        [XmlElement("sikeres")]
        public bool Success { get; set; }

        /// <summary>
        /// Kept as text; the handler parses it with ParseCode, and a non-numeric value falls back
        /// to the header error code.
        /// </summary>
        [XmlElement("hibakod")]
        public string ErrorCode { get; set; }

        [XmlElement("hibauzenet")]
        public string ErrorMessage { get; set; }

        [XmlElement("szamlaszam")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Nullable so that a missing element stays null rather than zero.
        /// </summary>
        [XmlElement("szamlanetto")]
        public double? NetTotal { get; set; }

        [XmlElement("szamlabrutto")]
        public double? GrossTotal { get; set; }

        [XmlElement("kintlevoseg")]
        public double? Outstanding { get; set; }

        [XmlElement("vevoifiokurl")]
        public string BuyerAccountUrl { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [XmlElement("pdf", DataType = "base64Binary")]
        public byte[] Pdf { get; set; }

        // the totals are written only when set
        public bool ShouldSerializeNetTotal() => NetTotal.HasValue;
        public bool ShouldSerializeGrossTotal() => GrossTotal.HasValue;
        public bool ShouldSerializeOutstanding() => Outstanding.HasValue;
    }
}
