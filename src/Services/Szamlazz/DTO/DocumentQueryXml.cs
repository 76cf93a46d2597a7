using System.Xml.Serialization;
using Newtonsoft.Json;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Szamla Agent query of an already issued invoice: namespace xmlszamlaxml, root xmlszamlaxml.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "xmlszamlaxml")]
    public class DocumentQueryXml
    {
        /// <summary>
        /// XML namespace of the query.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamlaxml";

        /// <summary>
        /// Szamla Agent key.
        /// </summary>
        [JsonIgnore]
        [XmlElement("szamlaagentkulcs")]
        public string AgentKey { get; set; }

        /// <summary>
        /// Order number of the invoice to query.
        /// </summary>
        [XmlElement("rendelesSzam")]
        public string OrderNumber { get; set; }

        /// <summary>
        /// A bool is always written, so "false" is sent when no PDF is wanted. szamlaszam below
        /// starts empty, so its element is always written too.
        /// </summary>
        [XmlElement("pdf")]
        public bool DownloadPdf { get; set; }

        /// <summary>
        /// Szamla Agent external identifier.
        /// </summary>
        [XmlElement("szamlaKulsoAzon")]
        public string ExternalId { get; set; }

        /// <summary>
        /// Number of the invoice to query.
        /// </summary>
        [XmlElement("szamlaszam")]
        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
