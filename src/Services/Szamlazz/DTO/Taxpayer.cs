/*
 * Holds the request and answer types for the taxpayer lookup. The request wraps the agent key
 * settings and the tax registry number under its own root namespace. The answer is read by
 * XmlSerializer from a document that mixes three namespaces: the root's namespace for most
 * elements, a common one for the result block, and a base one for tax number and address fields.
 * The element and child attributes state which namespace each name is matched in. A name in the
 * wrong namespace is not matched and leaves its property at null or its default.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    /// <summary>XML request of the Számlázz taxpayer-data query.</summary>
    [XmlRoot("xmltaxpayer", Namespace = TaxpayerQueryXml.Namespace)]
    public class TaxpayerQueryXml
    {
        /// <summary>XML schema namespace: http://www.szamlazz.hu/xmltaxpayer</summary>
        public const string Namespace = "http://www.szamlazz.hu/xmltaxpayer";

        /// <summary>
        /// The settings type is shared with other requests. Here it carries only what its own class
        /// declares.
        /// </summary>
        [XmlElement("beallitasok")]
        public AgentKeySettings Settings { get; set; }

        /// <summary>
        /// A null number leaves the element out of the request entirely.
        /// </summary>
        [Attributes.PersonalData]
        [XmlElement("torzsszam")]
        public string TaxRegistryNumber { get; set; }
    }

    /// <summary>XML answer of the Számlázz taxpayer-data query.</summary>
    [XmlRoot("QueryTaxpayerResponse", Namespace = TaxpayerResponseXml.Namespace)]
    public class TaxpayerResponseXml
    {
        /// <summary>XML schema namespace of the answer: http://schemas.nav.gov.hu/OSA/3.0/api</summary>
        public const string Namespace = "http://schemas.nav.gov.hu/OSA/3.0/api";

        /// <summary>XML schema namespace of the result block: http://schemas.nav.gov.hu/NTCA/1.0/common</summary>
        public const string CommonNamespace = "http://schemas.nav.gov.hu/NTCA/1.0/common";

        /// <summary>XML schema namespace of the taxNumberDetail block: http://schemas.nav.gov.hu/OSA/3.0/base</summary>
        public const string BaseNamespace = "http://schemas.nav.gov.hu/OSA/3.0/base";

        /// <summary>
        /// Both this element and its three children are looked up in CommonNamespace. A result
        /// block in the root namespace would leave Result null.
        /// </summary>
        [XmlElement("result", Namespace = TaxpayerResponseXml.CommonNamespace)]
        public TaxpayerResult Result { get; set; }

        /// <summary>
        /// Without DataType "date", this is handled as a full xs:dateTime value.
        /// </summary>
        [XmlElement("infoDate")]
        public DateTime? InfoDate { get; set; }

        /// <summary>
        /// Stays null when the answer carries no validity element, so null is different from false
        /// here.
        /// </summary>
        [XmlElement("taxpayerValidity")]
        public bool? TaxpayerValidity { get; set; }

        [XmlElement("taxpayerData")]
        public TaxpayerData TaxpayerData { get; set; }

        /// <summary>
        /// ShouldSerialize methods only affect writing. When an answer is read, a missing element
        /// simply leaves the nullable at null.
        /// </summary>
        public bool ShouldSerializeInfoDate()
        {
            return InfoDate.HasValue;
        }

        public bool ShouldSerializeTaxpayerValidity()
        {
            return TaxpayerValidity.HasValue;
        }
    }

    public class TaxpayerResult
    {
        [XmlElement("funcCode", Namespace = TaxpayerResponseXml.CommonNamespace)]
        public string FuncCode { get; set; }

        [XmlElement("errorCode", Namespace = TaxpayerResponseXml.CommonNamespace)]
        public string ErrorCode { get; set; }

        [XmlElement("message", Namespace = TaxpayerResponseXml.CommonNamespace)]
        public string Message { get; set; }
    }

    public class TaxpayerData
    {
        [XmlElement("taxpayerName")]
        public string Name { get; set; }

        [XmlElement("taxpayerShortName")]
        public string ShortName { get; set; }

        /// <summary>
        /// The taxNumberDetail wrapper is matched in the root namespace, but its children are
        /// matched in BaseNamespace.
        /// </summary>
        [XmlElement("taxNumberDetail")]
        public TaxNumberDetail TaxNumber { get; set; }

        [XmlElement("incorporation")]
        public string Incorporation { get; set; }

        /// <summary>
        /// Starts as an empty list, so a reader gets no null when the answer has no
        /// taxpayerAddressList. Items found are added to this list.
        /// </summary>
        [XmlArray("taxpayerAddressList")]
        [XmlArrayItem("taxpayerAddressItem")]
        public List<TaxpayerAddressItem> Addresses { get; set; } = new List<TaxpayerAddressItem>();
    }

    public class TaxNumberDetail
    {
        /// <summary>
        /// For example, taxpayerId must carry the base namespace. Written unqualified, it would not
        /// bind and would stay null.
        /// </summary>
        [XmlElement("taxpayerId", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string TaxpayerId { get; set; }

        [XmlElement("vatCode", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string VatCode { get; set; }

        [XmlElement("countyCode", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string CountyCode { get; set; }
    }

    public class TaxpayerAddressItem
    {
        [XmlElement("taxpayerAddressType")]
        public string Type { get; set; }

        /// <summary>
        /// The taxpayerAddress element itself is matched in the root namespace, while every field
        /// inside it is matched in BaseNamespace.
        /// </summary>
        [XmlElement("taxpayerAddress")]
        public TaxpayerAddress Address { get; set; }
    }

    public class TaxpayerAddress
    {
        /// <summary>
        /// All address fields are kept as strings exactly as received, including number, floor and
        /// door, so nothing is parsed or checked here.
        /// </summary>
        [XmlElement("countryCode", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string CountryCode { get; set; }

        [XmlElement("region", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Region { get; set; }

        [XmlElement("postalCode", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string PostalCode { get; set; }

        [XmlElement("city", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string City { get; set; }

        [XmlElement("streetName", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string StreetName { get; set; }

        [XmlElement("publicPlaceCategory", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string PublicPlaceCategory { get; set; }

        [XmlElement("number", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Number { get; set; }

        [XmlElement("building", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Building { get; set; }

        [XmlElement("staircase", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Staircase { get; set; }

        [XmlElement("floor", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Floor { get; set; }

        [XmlElement("door", Namespace = TaxpayerResponseXml.BaseNamespace)]
        public string Door { get; set; }
    }
}
