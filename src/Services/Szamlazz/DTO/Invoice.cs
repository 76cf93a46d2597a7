/*
 * Describes the header, seller, buyer and item parts of an outgoing invoice for XmlSerializer.
 * Each property becomes one child element under the name in its XmlElement attribute. A null
 * string is left out of the output without any extra code. A nullable value type is left out only
 * through its paired ShouldSerialize method. Non-nullable numbers, dates and flags are always
 * written, even when left at their defaults. None of these classes has an XmlRoot, so each is
 * written as the element named by the property that holds it.
 */
using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO
{
    public class InvoiceHeader
    {
        /// <summary>
        /// With DataType "date", only the calendar day is written in yyyy-MM-dd form, and the time
        /// of day is dropped.
        /// </summary>
        [XmlElement("keltDatum", DataType = "date")]
        public DateTime? IssueDate { get; set; }

        /// <summary>
        /// Not nullable, so this is always written, and a value never set goes out as 0001-01-01.
        /// The same holds for DueDate.
        /// </summary>
        [XmlElement("teljesitesDatum", DataType = "date")]
        public DateTime FulfillmentDate { get; set; }

        [XmlElement("fizetesiHataridoDatum", DataType = "date")]
        public DateTime DueDate { get; set; }

        [XmlElement("fizmod")]
        public string PaymentMethod { get; set; }

        [XmlElement("penznem")]
        public string Currency { get; set; }

        [XmlElement("szamlaNyelve")]
        public string Language { get; set; }

        [XmlElement("megjegyzes")]
        public string Comment { get; set; }

        [XmlElement("arfolyamBank")]
        public string ExchangeRateBank { get; set; }

        /// <summary>
        /// XmlSerializer writes doubles culture-invariantly, so the decimal separator is a dot
        /// whatever the till's regional settings are.
        /// </summary>
        [XmlElement("arfolyam")]
        public double? ExchangeRate { get; set; }

        [XmlElement("rendelesSzam")]
        public string OrderNumber { get; set; }

        [XmlElement("dijbekeroSzamlaszam")]
        public string ProFormaInvoiceNumber { get; set; }

        [XmlElement("elolegszamla")]
        public bool? Prepayment { get; set; }

        [XmlElement("vegszamla")]
        public bool? Final { get; set; }

        [XmlElement("elolegSzamlaszam")]
        public string PrepaymentInvoiceNumber { get; set; }

        [XmlElement("helyesbitoszamla")]
        public bool? Corrective { get; set; }

        [XmlElement("helyesbitettSzamlaszam")]
        public string CorrectedInvoiceNumber { get; set; }

        [XmlElement("dijbekero")]
        public bool? ProForma { get; set; }

        [XmlElement("szamlaszamElotag")]
        public string InvoiceNumberPrefix { get; set; }

        [XmlElement("fizetendoKorrekcio")]
        public double? PayableCorrection { get; set; }

        [XmlElement("fizetve")]
        public bool? Paid { get; set; }

        [XmlElement("eusAfa")]
        public bool? EuVat { get; set; }

        [XmlElement("szamlaSablon")]
        public string Template { get; set; }

        #region Optional Fields

        // Ez itt hack, mert amennyiben a parameter nullabe-s, akkor külön kell ezt ideírni, hogy nehogy nullot küldjünk
        // Ez a .NET Xml parsolónak külön plusz config
        // https://stackoverflow.com/questions/599461/skip-generation-of-xml-elements-with-xmlserializer-for-nullable-types

        public bool ShouldSerializeIssueDate()
        {
            // XmlSerializer calls each public ShouldSerialize method that matches a property name.
            // Returning false drops the element. Without the method, a null Nullable<T> would be
            // written as an empty element carrying xsi:nil="true".
            return IssueDate.HasValue;
        }

        public bool ShouldSerializeExchangeRate()
        {
            return ExchangeRate.HasValue;
        }
        public bool ShouldSerializePrepayment()
        {
            return Prepayment.HasValue;
        }

        public bool ShouldSerializeFinal()
        {
            return Final.HasValue;
        }

        public bool ShouldSerializeCorrective()
        {
            return Corrective.HasValue;
        }

        public bool ShouldSerializeProForma()
        {
            return ProForma.HasValue;
        }
        public bool ShouldSerializePayableCorrection()
        {
            return PayableCorrection.HasValue;
        }

        public bool ShouldSerializePaid()
        {
            return Paid.HasValue;
        }

        public bool ShouldSerializeEuVat()
        {
            return EuVat.HasValue;
        }
        #endregion
    }

    /// <summary>
    /// Every member is a string, so unset fields are simply omitted and no ShouldSerialize methods
    /// are needed.
    /// </summary>
    public class InvoiceSeller
    {
        [XmlElement("bank")]
        public string Bank { get; set; }

        [XmlElement("bankszamlaszam")]
        public string BankAccount { get; set; }

        [XmlElement("emailReplyto")]
        public string EmailReplyTo { get; set; }

        [XmlElement("emailTargy")]
        public string EmailSubject { get; set; }

        [XmlElement("emailSzoveg")]
        public string EmailText { get; set; }

        [XmlElement("alairoNeve")]
        public string SignatoryName { get; set; }
    }

    public class InvoiceBuyer
    {
        [Attributes.PersonalData]
        [XmlElement("nev")]
        public string Name { get; set; }

        [XmlElement("orszag")]
        public string Country { get; set; }

        [Attributes.PersonalData]
        [XmlElement("irsz")]
        public string Zip { get; set; }

        [Attributes.PersonalData]
        [XmlElement("telepules")]
        public string City { get; set; }

        [Attributes.PersonalData]
        [XmlElement("cim")]
        public string Address { get; set; }

        [Attributes.PersonalData]
        [XmlElement("email")]
        public string Email { get; set; }

        [XmlElement("sendEmail")]
        public bool? SendEmail { get; set; }

        /// <summary>
        /// An enum kept nullable so that an unknown client type sends no element at all, through
        /// ShouldSerializeClientType below.
        /// </summary>
        [XmlElement("adoalany")]
        public ClientType? ClientType { get; set; }

        [Attributes.PersonalData]
        [XmlElement("adoszam")]
        public string TaxNumber { get; set; }
        
        [Attributes.PersonalData]
        [XmlElement("adoszamEU")]
        public string EuTaxNumber { get; set; }

        [Attributes.PersonalData]
        [XmlElement("telefonszam")]
        public string Phone { get; set; }

        [Attributes.PersonalData]
        [XmlElement("megjegyzes")]
        public string Comment { get; set; }

        // Ez itt hack, mert amennyiben a parameter nullabe-s, akkor külön kell ezt ideírni, hogy nehogy nullot küldjünk
        // Ez a .NET Xml parsolónak külön plusz config
        // https://stackoverflow.com/questions/599461/skip-generation-of-xml-elements-with-xmlserializer-for-nullable-types
        public bool ShouldSerializeSendEmail()
        {
            // False leaves the element out. True or false are written as the lowercase words
            // "true" and "false".
            return SendEmail.HasValue;
        }

        public bool ShouldSerializeClientType()
        {
            return ClientType.HasValue;
        }
    }

    /// <summary>
    /// One invoice line. All amounts are non-nullable doubles, so each is always written and is 0
    /// when unset.
    /// </summary>
    public class InvoiceItem
    {
        [XmlElement("megnevezes")]
        public string Name { get; set; }

        [XmlElement("azonosito")]
        public string Code { get; set; }

        [XmlElement("mennyiseg")]
        public double Quantity { get; set; }

        [XmlElement("mennyisegiEgyseg")]
        public string Unit { get; set; }

        [XmlElement("nettoEgysegar")]
        public double NetUnitPrice { get; set; }

        [XmlElement("afakulcs")]
        public string VatCode { get; set; }

        /// <summary>
        /// The net, VAT and gross values are sent as given. Nothing in this class checks that net
        /// plus VAT equals gross, or that quantity times unit price equals net.
        /// </summary>
        [XmlElement("nettoErtek")]
        public double NetAmount { get; set; }

        [XmlElement("afaErtek")]
        public double VatAmount { get; set; }

        [XmlElement("bruttoErtek")]
        public double GrossAmount { get; set; }

        [XmlElement("megjegyzes")]
        public string Comment { get; set; }
    }
}
