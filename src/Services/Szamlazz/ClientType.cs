using System.Xml.Serialization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// The buyer's kind of taxpayer, written to the Agent as its adoalany code. The values are
    /// the codes themselves, so 0 (the default) is none of them: a buyer whose type was never
    /// chosen fails BuyerValidator.Validate. Stored as a number, the values must never change.
    /// </summary>
    public enum ClientType
    {
        /// <summary>A company with a Hungarian tax number.</summary>
        [XmlEnum("1")]
        HungarianTaxNumber = 1,

        /// <summary>A company of another EU country.</summary>
        [XmlEnum("6")]
        EuCompany = 6,

        /// <summary>A company outside the EU.</summary>
        [XmlEnum("5")]
        NonEuCompany = 5,

        /// <summary>A buyer without a tax number (a private person).</summary>
        [XmlEnum("7")]
        NoTaxNumber = 7
    }
}
