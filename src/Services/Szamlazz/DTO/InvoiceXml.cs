using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Invoice issue request: namespace http://www.szamlazz.hu/xmlszamla, root xmlszamla.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "xmlszamla")]
    public class InvoiceXml
    {
        /// <summary>
        /// XML namespace of the request.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamla";

        [XmlElement("beallitasok")]
        public InvoiceSettings Settings { get; set; }

        [XmlElement("fejlec")]
        public InvoiceHeader Header { get; set; }

        [XmlElement("vevo")]
        public InvoiceBuyer Buyer { get; set; }

        /// <summary>
        /// Starts as an empty object, so the elado element is always written, even when nothing is
        /// set in it.
        /// </summary>
        [XmlElement("elado")]
        public InvoiceSeller Seller { get; set; } = new InvoiceSeller();

        /// <summary>
        /// Starts as an empty list, so an empty tetelek element is written when there are no items.
        /// A null list would leave the element out.
        /// </summary>
        [XmlArray("tetelek")]
        [XmlArrayItem("tetel")]
        public List<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
    }

    /// <summary>
    /// xmlszamla.beallitasok: everything about how the document is delivered, none of it about its content.
    /// </summary>
    public class InvoiceSettings
    {
        /// <summary>
        /// JsonIgnore keeps the key out of JSON output, while it is still sent in the XML request.
        /// </summary>
        [JsonIgnore]
        [XmlElement("szamlaagentkulcs")]
        public string AgentKey { get; set; }

        /// <summary>
        /// Whether an e-invoice is issued.
        /// </summary>
        [XmlElement("eszamla")]
        public bool ElectronicInvoice { get; set; }

        /// <summary>
        /// Whether the answer carries the issued document.
        /// </summary>
        [XmlElement("szamlaLetoltes")]
        public bool DownloadPdf { get; set; }

        /// <summary>
        /// Number of the downloaded copies; written only when set.
        /// </summary>
        [XmlElement("szamlaLetoltesPld")]
        public int? DownloadCopies { get; set; }

        /// <summary>
        /// Version of the answer; written only when set.
        /// </summary>
        [XmlElement("valaszVerzio")]
        public int? ResponseVersion { get; set; }

        /// <summary>
        /// External ID of the invoice.
        /// </summary>
        [XmlElement("szamlaKulsoAzon")]
        public string ExternalId { get; set; }

        /// <summary>
        /// XmlSerializer calls these methods and leaves the element out while its value is null.
        /// </summary>
        public bool ShouldSerializeDownloadCopies() => DownloadCopies.HasValue;
        public bool ShouldSerializeResponseVersion() => ResponseVersion.HasValue;
    }
}
