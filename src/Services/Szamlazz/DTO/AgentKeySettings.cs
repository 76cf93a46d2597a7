using System.Xml.Serialization;
using Newtonsoft.Json;
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>
    /// Agent settings that carry only the agent key.
    /// </summary>
    public class AgentKeySettings
    {
        /// <summary>
        /// JsonIgnore keeps the key out of JSON output, while it is still written to the XML
        /// request.
        /// </summary>
        [JsonIgnore]
        [XmlElement("szamlaagentkulcs")]
        public string AgentKey { get; set; }
    }
}
