/*
 * Checks how BuyerValidator cleans and checks an invoice buyer: the Hungarian tax number alone,
 * Normalize on a whole InvoiceBuyerData per client type, and Validate run on what Normalize
 * returns. Expected errors are given as names of Language resources and turned into their text by
 * TestData.Text. Where a message carries a field label and a length, the test formats them the
 * same way. The tests therefore follow the resource texts rather than fixed strings.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

    using Xunit;

    /// <summary>
    /// The buyer's invoice details as the details window checks them before saving.
    /// </summary>
    public class BuyerValidatorTests
    {
        /// <summary>
        /// A constant, so that InlineData attributes can use it as a short name for the Hungarian
        /// client type.
        /// </summary>
        private const ClientType Hu = ClientType.HungarianTaxNumber;

        /// <summary>
        /// Each row gives a raw value, its expected normalized form (null when it cannot be
        /// recognised) and the resource name of the expected error (null when none). The first row
        /// shows spaces being dropped and hyphens set in the 8-1-2 grouping. The third row differs
        /// from a valid number only in its last digit of the first group and is reported as
        /// invalid, while the fourth is refused by its format.
        /// </summary>
        [Theory]
        [InlineData(" 12345676 1 23 ", "12345676-1-23", null)]
        [InlineData("10010000-2-41", "10010000-2-41", null)] // the check digit of a sum ending in 0 is 0
        [InlineData("12345675-1-23", null, nameof(Language.ErrorTaxNumberInvalid))]
        [InlineData("12345676-6-23", null, nameof(Language.ErrorTaxNumberFormat))]
        [InlineData(null, null, nameof(Language.ErrorTaxNumberFormat))]
        public void Hungarian_tax_number_gets_its_hyphens_and_its_check_digit_checked(string value, string normalized, string error)
        {
            Assert.Equal(normalized, BuyerValidator.NormalizeHungarianTaxNumber(value));
            // The error is asked for on the raw value, not on the normalized one, so the spaced
            // input of the first row must still pass without an error.
            Assert.Equal(error == null ? null : TestData.Text(error), BuyerValidator.HungarianTaxNumberError(value));
        }

        /// <summary>
        /// Rows show that a Hungarian client gets an 11-digit number hyphenated and its EU number
        /// upper-cased without the space. An unrecognised number is only trimmed. A non-EU company
        /// keeps its trimmed tax number and loses the EU number. A buyer with no tax number loses
        /// both.
        /// </summary>
        [Theory]
        [InlineData(Hu, "12345676123", "hu 12345678", "12345676-1-23", "HU12345678")]
        [InlineData(Hu, " 1234 ", " h1 ", "1234", "h1")] // unrecognised: kept for Validate
        [InlineData(ClientType.NonEuCompany, " 12345676123 ", "HU12345678", "12345676123", null)]
        [InlineData(ClientType.NoTaxNumber, "12345676123", "HU12345678", null, null)]
        public void Normalize_keeps_the_tax_numbers_the_client_type_allows(ClientType clientType, string taxNumber,
            string euTaxNumber, string expectedTaxNumber, string expectedEuTaxNumber)
        {
            // Every row uses the same untrimmed name, blank country and empty zip, so that the
            // second assertion checks the general cleaning independently of the client type.
            var buyer = BuyerValidator.Normalize(new InvoiceBuyerData
            {
                ClientType = clientType,
                Name = " Kovács Kft. ",
                Country = " ",
                Zip = "",
                SendEmail = true,
                TaxNumber = taxNumber,
                EuTaxNumber = euTaxNumber
            });

            Assert.Equal((expectedTaxNumber, expectedEuTaxNumber), (buyer.TaxNumber, buyer.EuTaxNumber));
            // A blank country becomes "HU", an empty zip becomes null and SendEmail passes through
            // unchanged.
            Assert.Equal(("Kovács Kft.", "HU", null, true), (buyer.Name, buyer.Country, buyer.Zip, buyer.SendEmail));
        }

        /// <summary>
        /// Each row names a property to set, its value and the expected error resource, plus a
        /// label resource and maximum length for messages that take them. A null field leaves the
        /// test buyer as it is, which must then validate with no error. The rows show the limits:
        /// 255 characters for the name, 100 for the country and 20 for a non-EU tax number.
        /// </summary>
        [Theory]
        [InlineData(Hu, null, null, null)]
        [InlineData(ClientType.NoTaxNumber, "TaxNumber", "anything", null)]
        [InlineData((ClientType)0, null, null, nameof(Language.ErrorClientTypeRequired))]
        [InlineData(Hu, "Name", " ", nameof(Language.ErrorFieldRequired), nameof(Language.BuyerNameLabel))]
        [InlineData(Hu, "Name", "#256", nameof(Language.ErrorFieldTooLong), nameof(Language.BuyerNameLabel), 255)]
        [InlineData(Hu, "Country", "#101", nameof(Language.ErrorFieldTooLong), nameof(Language.CountryLabel), 100)]
        [InlineData(Hu, "Zip", null, nameof(Language.ErrorFieldRequired), nameof(Language.ZipLabel))]
        [InlineData(Hu, "City", null, nameof(Language.ErrorFieldRequired), nameof(Language.CityLabel))]
        [InlineData(Hu, "Address", null, nameof(Language.ErrorFieldRequired), nameof(Language.AddressLabel))]
        [InlineData(Hu, "TaxNumber", null, nameof(Language.ErrorFieldRequired), nameof(Language.TaxNumberLabel))]
        [InlineData(Hu, "TaxNumber", "12345675123", nameof(Language.ErrorTaxNumberInvalid))]
        [InlineData(Hu, "EuTaxNumber", "HU1", nameof(Language.ErrorEuTaxNumberFormat))]
        [InlineData(ClientType.EuCompany, "EuTaxNumber", null, nameof(Language.ErrorFieldRequired), nameof(Language.EuTaxNumberLabel))]
        [InlineData(ClientType.EuCompany, "TaxNumber", "1234", nameof(Language.ErrorTaxNumberFormat))]
        [InlineData(ClientType.NonEuCompany, "TaxNumber", "#21", nameof(Language.ErrorFieldTooLong), nameof(Language.TaxNumberLabel), 20)]
        [InlineData(ClientType.NonEuCompany, "TaxNumber", "US-12 34", null)]
        [InlineData(Hu, "SendEmail", "True", nameof(Language.ErrorFieldRequired), nameof(Language.EmailLabel))]
        [InlineData(Hu, "Email", "a@b", nameof(Language.ErrorEmailFormat))]
        public void Validate_names_the_first_problem_of_the_normalized_buyer(ClientType clientType, string field, string value,
            string error, string label = null, int maxLength = 0)
        {
            // An EU company is only valid with an EU tax number, so one is set for it, and the
            // other types get none so that no EU rule applies.
            var buyer = TestData.Buyer(clientType);
            buyer.EuTaxNumber = clientType == ClientType.EuCompany ? "DE123456789" : null;
            if (field != null)
            {
                // The property is found by name through reflection; Convert.ChangeType turns a
                // text such as "True" into the bool that SendEmail needs.
                var property = typeof(InvoiceBuyerData).GetProperty(field);
                // "#n" stands for a text of n characters.
                property.SetValue(buyer, value?.StartsWith("#") == true ? new string('x', int.Parse(value.Substring(1)))
                    : value == null ? null : System.Convert.ChangeType(value, property.PropertyType));
            }

            // The message is the plain resource text, or that text formatted with the label text
            // and the maximum length.
            var expected = error == null ? null
                : label == null ? TestData.Text(error)
                : string.Format(TestData.Text(error), TestData.Text(label), maxLength);
            // Validate sees the normalized buyer, so a name of one space becomes empty and is
            // reported as required, and an 11-digit number is hyphenated before its check digit is
            // tested.
            Assert.Equal(expected, BuyerValidator.Validate(BuyerValidator.Normalize(buyer)));
        }
    }
}
