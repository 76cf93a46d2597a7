using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.SzamlazzInvocePlugin.Attributes;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    /// <summary>
    /// Makes an Agent XML fit for the log.
    /// </summary>
    internal static class AgentXmlExtension
    {
        private const string AgentKeyElement = "szamlaagentkulcs";
        private const string Mask = "***";

        /// <summary>
        /// The XML as sent, with the Agent key and the buyer's data masked.
        /// </summary>
        internal static string ToLogString(this byte[] xml)
        {
            // A null body is returned as null rather than failing the log call.
            if (xml == null)
            {
                return null;
            }

            try
            {
                // Malformed XML makes Load throw; the catch below logs only the parser message,
                // never the raw bytes.
                var document = XDocument.Load(new MemoryStream(xml));

                // Matching by local name masks the key whatever namespace the element carries.
                foreach (var key in document.Descendants()
                    .Where(e => e.Name.LocalName == AgentKeyElement))
                {
                    key.Value = Mask;
                }

                MaskBuyer(document);
                return document.ToString();
            }
            catch (Exception ex)
            {
                return "<unreadable XML: " + ex.Message + ">";
            }
        }

        private static void MaskBuyer(XDocument document)
        {
            const string buyerElement = "vevo";

            // Every simple buyer field is masked but the country, the taxpayer kind and sendEmail.
            var open = new[] {"orszag", "adoalany", "sendEmail"};

            foreach (var buyer in document.Descendants().Where(e => e.Name.LocalName == buyerElement))
            {
                // Only leaf children of a buyer element are masked. Nested elements are left as
                // they are. Country, taxpayer kind and sendEmail stay readable for diagnosis.
                foreach (var field in buyer.Elements().Where(e => !e.HasElements && !open.Contains(e.Name.LocalName)))
                {
                    field.Value = PersonalDataMask.Apply(field.Value);
                }
            }
        }
    }

    /// <summary>
    /// Restores a value from its UTF-8 JSON bytes.
    /// </summary>
    internal static class BytesExtension
    {
        internal static TResult FromBytes<TResult>(this byte[] bytes)
            where TResult : class
        {
            // UTF-8 matches the byte conversion in BaseOperationData.
            return System.Text.Encoding.UTF8.GetString(bytes).TryDeserialize<TResult>();
        }
    }

    /// <summary>
    /// Whether the order still belongs to the cash register.
    /// </summary>
    internal static class OrderExtension
    {
        internal static bool IsOpen(this Data.Orders.IOrder order)
        {
            // A null order, for example one TryGetOrderById did not find, counts as not open.
            return order != null &&
                order.Status != Data.Orders.OrderStatus.Closed &&
                order.Status != Data.Orders.OrderStatus.Deleted;
        }

        internal static bool IsOpenInFront(this Guid orderId)
        {
            return PluginContext.Operations.TryGetOrderById(orderId).IsOpen();
        }
    }

    /// <summary>
    /// Keeps personal data out of the log: only the first and the last characters of a value stay.
    /// </summary>
    internal static class PersonalDataMask
    {
        private const string Stars = "***";

        // A value this short is masked whole.
        private const int ShortLength = 3;
        private const int TailLength = 2;

        internal static string Apply(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // With one leading and two trailing characters kept, a three-character value would be
            // shown whole, so up to three characters become "***".
            if (value.Length <= ShortLength)
            {
                return Stars;
            }

            // Example: "Budapest" is logged as "B***st" and "1234" as "1***34".
            return value.Substring(0, 1) + Stars + value.Substring(value.Length - TailLength);
        }
    }

    /// <summary>
    /// Masks the string properties marked with <see cref="PersonalDataAttribute"/> when they are serialized.
    /// </summary>
    internal class PersonalDataContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(
            System.Reflection.MemberInfo member,
            Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // Only string properties are masked. Inherited attributes count as well.
            if (property.PropertyType == typeof(string) &&
                member.IsDefined(typeof(PersonalDataAttribute), true))
            {
                // Only reading is wrapped. Serialized output is masked, but deserialization sets
                // the value as received.
                property.ValueProvider = new MaskingValueProvider(property.ValueProvider);
            }

            return property;
        }

        private sealed class MaskingValueProvider : Newtonsoft.Json.Serialization.IValueProvider
        {
            private readonly Newtonsoft.Json.Serialization.IValueProvider _inner;

            public MaskingValueProvider(Newtonsoft.Json.Serialization.IValueProvider inner)
            {
                _inner = inner;
            }

            public object GetValue(object target)
            {
                return PersonalDataMask.Apply(_inner.GetValue(target) as string);
            }

            public void SetValue(object target, object value)
            {
                _inner.SetValue(target, value);
            }
        }
    }
}
