namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Writes the Agent's requests and reads its answers as UTF-8 XML.
    /// </summary>
    internal interface IAgentXmlSerializer
    {
        /// <summary>The XML of the value, in the namespace of its XmlRoot.</summary>
        byte[] Serialize<T>(T value);

        /// <summary>Reads the XML; throws InvalidOperationException or XmlException when it is not a T.</summary>
        T Deserialize<T>(byte[] xml);
    }
}
