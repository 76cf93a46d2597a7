namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using ExternalOperations.DTO;
    using Extensions;
    using Resources;
    using Szamlazz;

    /// <summary>
    /// Checks the invoice buyer of an order and brings the tax numbers to a canonical form.
    /// </summary>
    internal static class BuyerValidator
    {
        /// <summary>
        /// Normalize uses this country whenever the buyer's country is left blank.
        /// </summary>
        public const string DefaultCountry = "HU";

        public const ClientType DefaultClientType = ClientType.HungarianTaxNumber;

        /// <summary>
        /// Client types offered for the buyer.
        /// </summary>
        public static readonly IReadOnlyList<ClientType> ClientTypes = new[]
        {
            ClientType.HungarianTaxNumber,
            ClientType.EuCompany,
            ClientType.NonEuCompany,
            ClientType.NoTaxNumber
        };

        // 8 digits (the last one a control digit), a digit from 1 to 5 and 2 digits; hyphens optional.
        private static readonly Regex HungarianTaxNumberPattern =
            new Regex(@"^(\d{8})-?([1-5])-?(\d{2})$");

        // EU VAT number: 2-letter country code followed by 2 to 12 digits, capital letters, '+' or '*'.
        private static readonly Regex EuTaxNumberPattern =
            new Regex(@"^[A-Z]{2}[0-9A-Z+*]{2,12}$");

        private static readonly Regex EmailPattern =
            new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>
        /// Unknown values fall back to the enum name rather than to an empty text.
        /// </summary>
        public static string ClientTypeText(ClientType clientType)
        {
            switch (clientType)
            {
                case ClientType.HungarianTaxNumber: return Language.ClientTypeHungarianTaxNumber;
                case ClientType.EuCompany:          return Language.ClientTypeEuCompany;
                case ClientType.NonEuCompany:       return Language.ClientTypeNonEuCompany;
                case ClientType.NoTaxNumber:        return Language.ClientTypeNoTaxNumber;
                default:                            return clientType.ToString();
            }
        }

        /// <summary>
        /// Whether the client type allows a tax number.
        /// </summary>
        public static bool AllowsTaxNumber(ClientType clientType) => clientType != ClientType.NoTaxNumber;

        /// <summary>
        /// Whether the client type allows an EU VAT number. A non-EU legal person never has one.
        /// </summary>
        public static bool AllowsEuTaxNumber(ClientType clientType) =>
            clientType == ClientType.HungarianTaxNumber || clientType == ClientType.EuCompany;

        /// <summary>
        /// Adds the hyphens of the Hungarian tax number and verifies its control digit.
        /// Null if the value is not a 11-digit tax number with a correct control digit.
        ///
        /// The control digit is calculated from the first seven digits with the weights
        /// 9, 7, 3, 1, 9, 7 and 3: (10 - sum mod 10) mod 10.
        /// </summary>
        public static string NormalizeHungarianTaxNumber(string value)
        {
            // Spaces are dropped before matching, so "12345676 1 23" and "12345676-1-23" both
            // match.
            var match = HungarianTaxNumberPattern.Match(RemoveSpaces(value) ?? string.Empty);

            if (!match.Success)
                return null;

            // For 1234567x the sum is 9*1+7*2+3*3+1*4+9*5+7*6+3*7 = 144. That gives (10 - 4) mod
            // 10 = 6, so only 12345676 passes. The outer mod turns a sum ending in 0 into 0 rather
            // than 10.
            var digits = match.Groups[1].Value.Select(c => c - '0').ToArray();
            var weights = new[] {9, 7, 3, 1, 9, 7, 3};
            var sum = weights.Select((weight, i) => weight * digits[i]).Sum();
            var expected = (10 - sum % 10) % 10;

            if (expected != digits[7])
                return null;

            // The result always carries both hyphens, whatever the input had.
            return $"{match.Groups[1].Value}-{match.Groups[2].Value}-{match.Groups[3].Value}";
        }

        /// <summary>
        /// Error text of a Hungarian tax number, null if it is valid.
        /// </summary>
        public static string HungarianTaxNumberError(string value)
        {
            // The format is checked first, so a malformed number and a wrong control digit get
            // different messages.
            if (!HungarianTaxNumberPattern.IsMatch(RemoveSpaces(value) ?? string.Empty))
                return Language.ErrorTaxNumberFormat;
            if (NormalizeHungarianTaxNumber(value) is null)
                return Language.ErrorTaxNumberInvalid;

            return null;
        }

        /// <summary>
        /// Removes the spaces and writes the EU VAT number in capital letters.
        /// Null if the number does not fit the EU VAT number format.
        /// </summary>
        public static string NormalizeEuTaxNumber(string value)
        {
            // Lower case is accepted, e.g. "hu 12345678" becomes "HU12345678".
            var normalized = RemoveSpaces(value)?.ToUpperInvariant();

            if (normalized is null || !EuTaxNumberPattern.IsMatch(normalized))
                return null;

            return normalized;
        }

        /// <summary>
        /// Returns the buyer with trimmed fields and the tax numbers brought to their canonical form.
        /// An unrecognised tax number is left as it is.
        /// </summary>
        public static InvoiceBuyerData Normalize(InvoiceBuyerData buyer)
        {
            // NoTaxNumber drops the number entirely. A NonEuCompany number is only trimmed,
            // because it follows no Hungarian format. An unrecognised Hungarian number is kept as
            // typed so that Validate can report it.
            var taxNumber = AllowsTaxNumber(buyer.ClientType) ? buyer.TaxNumber.TrimToNull() : null;
            if (buyer.ClientType != ClientType.NonEuCompany && taxNumber is not null)
                taxNumber = NormalizeHungarianTaxNumber(taxNumber) ?? taxNumber;

            // Only HungarianTaxNumber and EuCompany keep an EU number; for other types it is
            // cleared.
            var euTaxNumber = AllowsEuTaxNumber(buyer.ClientType) ? buyer.EuTaxNumber.TrimToNull() : null;
            if (euTaxNumber is not null)
                euTaxNumber = NormalizeEuTaxNumber(euTaxNumber) ?? euTaxNumber;

            // Every text field that is blank becomes null, which Validate reads as missing.
            return new InvoiceBuyerData
            {
                ClientType = buyer.ClientType,
                Name = buyer.Name.TrimToNull(),
                Country = buyer.Country.TrimToNull() ?? DefaultCountry,
                Zip = buyer.Zip.TrimToNull(),
                City = buyer.City.TrimToNull(),
                Address = buyer.Address.TrimToNull(),
                Email = buyer.Email.TrimToNull(),
                SendEmail = buyer.SendEmail,
                TaxNumber = taxNumber,
                EuTaxNumber = euTaxNumber
            };
        }

        /// <summary>
        /// Error text of the buyer, null if the data allows issuing the invoice.
        ///
        /// Name, ZIP code, city and address are required; the tax numbers are checked by client type
        /// and the email is required if the invoice is to be mailed.
        /// </summary>
        public static string Validate(InvoiceBuyerData buyer)
        {
            // Validate expects a buyer that has passed Normalize. Required treats only null as
            // missing, so a whitespace-only field would pass unnormalised.
            if (!ClientTypes.Contains(buyer.ClientType))
                return Language.ErrorClientTypeRequired;

            // The first error in this order wins, so the user sees one message at a time.
            return Required(buyer.Name, Language.BuyerNameLabel, 255)
                ?? Optional(buyer.Country, Language.CountryLabel, 100)
                ?? Required(buyer.Zip, Language.ZipLabel, 20)
                ?? Required(buyer.City, Language.CityLabel, 100)
                ?? Required(buyer.Address, Language.AddressLabel, 255)
                ?? ValidateTaxNumbers(buyer)
                ?? ValidateEmail(buyer);
        }

        private static string ValidateTaxNumbers(InvoiceBuyerData buyer)
        {
            switch (buyer.ClientType)
            {
                // Here the Hungarian number is required. The EU number is optional but is checked
                // when present.
                case ClientType.HungarianTaxNumber:
                    if (buyer.TaxNumber is null)
                        return Required(null, Language.TaxNumberLabel, 20);
                    return HungarianTaxNumber(buyer.TaxNumber) ?? EuTaxNumber(buyer.EuTaxNumber);

                // Here the EU number is required. The Hungarian number is optional but must be
                // valid when present.
                case ClientType.EuCompany:
                    if (buyer.EuTaxNumber is null)
                        return Required(null, Language.EuTaxNumberLabel, 20);
                    return EuTaxNumber(buyer.EuTaxNumber) ?? HungarianTaxNumber(buyer.TaxNumber);

                // A foreign tax number is only limited to 20 characters; its format is not
                // checked.
                case ClientType.NonEuCompany:
                    return Optional(buyer.TaxNumber, Language.TaxNumberLabel, 20);

                // NoTaxNumber has nothing to check, since Normalize has cleared both numbers.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null means no error, because here the number is optional.
        /// </summary>
        private static string HungarianTaxNumber(string value) =>
            value is null ? null : HungarianTaxNumberError(value);

        private static string EuTaxNumber(string value) =>
            value is not null && NormalizeEuTaxNumber(value) is null
                ? Language.ErrorEuTaxNumberFormat
                : null;

        private static string ValidateEmail(InvoiceBuyerData buyer)
        {
            // Email is required only when the invoice is to be mailed.
            if (buyer.SendEmail && buyer.Email is null)
                return Required(null, Language.EmailLabel, 255);

            if (buyer.Email is not null && !EmailPattern.IsMatch(buyer.Email))
                return Language.ErrorEmailFormat;

            return Optional(buyer.Email, Language.EmailLabel, 255);
        }

        /// <summary>
        /// The max length matters only for a non-null value. Callers pass null just to get the
        /// "required" message.
        /// </summary>
        private static string Required(string value, string label, int maxLength)
        {
            if (value is null)
                return string.Format(Language.ErrorFieldRequired, label);

            return Optional(value, label, maxLength);
        }

        private static string Optional(string value, string label, int maxLength)
        {
            if (value is null || value.Length <= maxLength)
                return null;

            return string.Format(Language.ErrorFieldTooLong, label, maxLength);
        }

        /// <summary>
        /// Only ordinary spaces are removed, not tabs. A result that ends up empty becomes null.
        /// </summary>
        private static string RemoveSpaces(string value)
        {
            if (value is null)
                return null;

            return value.Replace(" ", string.Empty).TrimToNull();
        }
    }
}
