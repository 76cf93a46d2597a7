using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// A számlázz.hu válaszának az eredménye.
    /// </summary>
    /// <remarks>
    /// A számlát kiállító és a díjbekérőt visszavonó választ ugyanúgy ez jegyzi le.
    /// </remarks>
    internal class DocumentAnswer
    {
        /// <summary>Sikeres volt-e.</summary>
        public bool IsSuccess { get; set; }

        /// <summary>Az iratszám.</summary>
        public string InvoiceNumber { get; set; }

        /// <summary>A számlázz.hu azonosítója.</summary>
        public long? DocumentId { get; set; }

        /// <summary>A fennálló tartozás.</summary>
        public decimal? Outstanding { get; set; }

        /// <summary>A hibakód, ha nem sikerült.</summary>
        public int? ErrorCode { get; set; }

        /// <summary>A hiba szövege.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>A hiba típusa.</summary>
        public AgentErrorKind ErrorKind { get; set; }

        /// <summary>
        /// Létrehozza a választ kiállított bizonylatról.
        /// </summary>
        /// <param name="response">A számlázz.hu válasza.</param>
        /// <returns>A kiállítás eredménye.</returns>
        public static DocumentAnswer From(AgentResponse<InvoiceResponseXml> response)
        {
            var answer = FromAny(response);
            // The invoice number from the body wins. The header number is used when the body is
            // missing or its trimmed number is null.
            answer.InvoiceNumber = response.Body?.InvoiceNumber.TrimToNull() ?? answer.InvoiceNumber;
            // The body's outstanding amount is preferred and the headers are the fallback. The
            // explicit double to decimal cast throws OverflowException for NaN, infinity or
            // out-of-range values.
            double? outstanding = response.Body?.Outstanding ?? response.Headers?.Outstanding;
            answer.Outstanding = outstanding.HasValue ? (decimal) outstanding.Value : (decimal?) null;
            return answer;
        }

        /// <summary>
        /// Létrehozza a választ visszavont díjbekérőről.
        /// </summary>
        /// <param name="response">A számlázz.hu válasza.</param>
        /// <returns>A visszavonás eredménye.</returns>
        public static DocumentAnswer From(AgentResponse<DeleteProFormaResponseXml> response)
        {
            // Only the shared fields are read from a pro forma deletion, so Outstanding stays
            // null.
            return FromAny(response);
        }

        /// <summary>
        /// Létrehozza a választ.
        /// </summary>
        /// <typeparam name="TBody">A válasz törzse.</typeparam>
        /// <param name="response">A számlázz.hu válasza.</param>
        /// <returns>A kérés eredménye.</returns>
        private static DocumentAnswer FromAny<TBody>(AgentResponse<TBody> response) where TBody : class
        {
            // When the headers are missing, the invoice number and document Id stay null. The
            // success flag and error fields come from the response itself.
            return new DocumentAnswer
            {
                IsSuccess = response.IsSuccess,
                InvoiceNumber = response.Headers?.InvoiceNumber.TrimToNull(),
                DocumentId = response.Headers?.DocumentId,
                ErrorCode = response.ErrorCode,
                ErrorMessage = response.ErrorMessage,
                ErrorKind = response.ErrorKind
            };
        }
    }
}
