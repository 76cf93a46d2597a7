/*
 * Holds the agent values that ReadHeaders takes from the HTTP response headers, already parsed:
 * codes and the id as numbers, amounts as doubles in the invariant culture, and texts URL-decoded;
 * any missing or unparsable value is null.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model
{
    /// <summary>
    /// HTTP Response Headers: the structured part of an Agent answer.
    /// </summary>
    internal class AgentHeaders
    {
        public int? ErrorCode { get; set; }
        public string Error { get; set; }
        public string InvoiceNumber { get; set; }
        public double? NetTotal { get; set; }
        public double? GrossTotal { get; set; }
        public double? Outstanding { get; set; }
        public string BuyerAccountUrl { get; set; }

        /// <summary>
        /// The payment method given in the headers
        /// </summary>
        public string PaymentMethod { get; set; }
        
        public long? DocumentId { get; set; }
        
        /// <summary>
        /// True when a numeric error code or an error text arrived; a code header that does not
        /// parse as an integer, on its own, leaves this false.
        /// </summary>
        public bool HasError => ErrorCode.HasValue || Error != null;

        /// <summary>
        /// The header names that ReadHeaders looks up.
        /// </summary>
        internal static class Names
        {
            public const string ErrorCode = "szlahu_error_code";
            public const string Error = "szlahu_error";
            public const string InvoiceNumber = "szlahu_szamlaszam";
            public const string NetTotal = "szlahu_nettovegosszeg";
            public const string GrossTotal = "szlahu_bruttovegosszeg";
            public const string Outstanding = "szlahu_kintlevoseg";
            public const string BuyerAccountUrl = "szlahu_vevoifiokurl";
            public const string PaymentMethod = "szlahu_fizetesmod";
            public const string DocumentId = "szlahu_id";
        }
    }
}
