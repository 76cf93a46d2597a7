using System.Xml.Serialization;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Szamla Agent answer of the pro forma deletion:
    /// namespace xmlszamladbkdelvalasz, root xmlszamladbkdelvalasz.
    /// </summary>
    [XmlRoot(Namespace = Namespace, ElementName = "xmlszamladbkdelvalasz")]
    public class DeleteProFormaResponseXml
    {
        /// <summary>
        /// XML namespace of the answer.
        /// </summary>
        public const string Namespace = "http://www.szamlazz.hu/xmlszamladbkdelvalasz";

        /// <summary>
        /// A missing sikeres element reads as false, so the answer counts as a failure.
        /// </summary>
        [XmlElement("sikeres")]
        public bool Success { get; set; }

        /// <summary>
        /// Because this is an int?, a non-numeric hibakod makes the whole answer fail to
        /// deserialize, and the handler falls back to the headers.
        /// </summary>
        [XmlElement("hibakod")]
        public int? ErrorCode { get; set; }

        [XmlElement("hibauzenet")]
        public string ErrorMessage { get; set; }

        // hibakod is written only when set
        public bool ShouldSerializeErrorCode() => ErrorCode.HasValue;
    }
}
