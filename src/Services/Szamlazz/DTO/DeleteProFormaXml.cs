using System.Xml.Serialization;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Szamla Agent request that deletes a pro forma invoice: namespace xmlszamladbkdel, root xmlszamladbkdel.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "xmlszamladbkdel")]
    public class DeleteProFormaXml
    {
        /// <summary>
        /// XML namespace of the request.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamladbkdel";

        /// <summary>
        /// Carries the agent key only.
        /// </summary>
        [XmlElement("beallitasok")]
        public AgentKeySettings Settings { get; set; }

        /// <summary>
        /// XmlSerializer leaves out a null szamlaszam or rendelesszam, so only the fields that are
        /// set are sent.
        /// </summary>
        [XmlElement("fejlec")]
        public DeleteProFormaHeader Header { get; set; }
    }

    public class DeleteProFormaHeader
    {
        /// <summary>
        /// Number of the pro forma invoice to delete.
        /// </summary>
        [XmlElement("szamlaszam")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Order number of the pro forma invoice to delete.
        /// </summary>
        [XmlElement("rendelesszam")]
        public string OrderNumber { get; set; }
    }
}
