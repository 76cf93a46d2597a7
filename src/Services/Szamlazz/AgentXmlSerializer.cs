using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// XmlSerializer over UTF-8. The requests are written with the namespace of their XmlRoot as
    /// the default namespace, and without the xsi/xsd declarations the serializer adds by itself.
    /// </summary>
    internal class AgentXmlSerializer : IAgentXmlSerializer
    {
        /// <summary>UTF-8 without a byte order mark: the declaration names the encoding.</summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// A DTD is never needed in an answer, so none is processed or fetched.
        /// </summary>
        private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        public byte[] Serialize<T>(T value)
        {
            // The root's namespace becomes the default one; a type without XmlRoot gets none, so
            // no prefixes are declared at all.
            var root = typeof(T).GetCustomAttribute<XmlRootAttribute>();
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, root?.Namespace ?? string.Empty);

            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Utf8, Indent = true }))
                    new XmlSerializer(typeof(T)).Serialize(writer, value, namespaces);

                return stream.ToArray();
            }
        }

        public T Deserialize<T>(byte[] xml)
        {
            // The reader takes the encoding from a byte order mark or the declaration, UTF-8 when
            // there is neither.
            using (var reader = XmlReader.Create(new MemoryStream(xml), ReaderSettings))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
