using Resto.Front.Api.SzamlazzInvocePlugin.Attributes;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// Asking Számlázz Agent for a taxpayer's data by its tax number.
    /// </summary>
    internal class QueryTaxpayerRequest : BaseOperationData
    {
        /// <summary>
        /// Masked in logs like the buyer's tax number.
        /// </summary>
        [PersonalData]
        public string TaxNumber { get; set; }
    }

    /// <summary>
    /// The answer of <see cref="QueryTaxpayerRequest"/>.
    /// </summary>
    internal class QueryTaxpayerResponse : BaseOperationData
    {
        /// <summary>
        /// Számlázz Agent answered. Says nothing about whether the tax number is valid.
        /// </summary>
        public bool IsSuccess { get; set; }

        public int? ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public AgentErrorKind ErrorKind { get; set; }

        /// <summary>
        /// Nullable, so a missing verdict is told apart from an invalid tax number.
        /// </summary>
        public bool? IsValid { get; set; }

        /// <summary>
        /// Marked fields are logged with only their first and last characters. Values of three
        /// characters or fewer become "***".
        /// </summary>
        [PersonalData]
        public string Name { get; set; }

        [PersonalData]
        public string TaxNumber { get; set; }

        /// <summary>
        /// Left readable, like the country in the XML masking.
        /// </summary>
        public string CountryCode { get; set; }

        [PersonalData]
        public string PostalCode { get; set; }

        [PersonalData]
        public string City { get; set; }

        [PersonalData]
        public string Address { get; set; }
    }
}
