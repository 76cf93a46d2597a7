/*
 * Serializes operation data to indented JSON and converts it implicitly to UTF-8 bytes.
 * CommonResponse wraps a result with a success flag and error text. LogView lets each type choose
 * what it shows in the log.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// The data of an external operation, exchanged as UTF-8 JSON.
    /// </summary>
    internal abstract class BaseOperationData
    {
        /// <summary>
        /// Shared by every serialization. Reference loops are skipped instead of throwing. Enums
        /// are written by name, so renaming an enum member changes the JSON.
        /// </summary>
        private static readonly JsonSerializerSettings SerializeSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = new List<JsonConverter> { new StringEnumConverter() }
        };

        public static implicit operator byte[](BaseOperationData sourceData)
        {
            // sourceData must not be null, since ToJson is called on it.
            return System.Text.Encoding.UTF8.GetBytes(sourceData.ToJson());
        }

        internal string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, SerializeSettings);
        }

        /// <summary>
        /// By default the whole object is logged; subclasses override this to shrink or reshape
        /// what is logged.
        /// </summary>
        internal virtual object LogView() => this;
    }

    /// <summary>
    /// The answer of an external operation: its result or the error.
    /// </summary>
    internal class CommonResponse<TResponse> : BaseOperationData
        where TResponse : BaseOperationData
    {
        public bool IsSuccess { get; set; }

        public TResponse Response { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Nests the response's own LogView so that its reduced view also applies inside the
        /// wrapper. A null Response logs as null.
        /// </summary>
        internal override object LogView() => new
        {
            IsSuccess,
            Response = Response?.LogView(),
            Error
        };
    }
}
