/*
 * String helpers: JSON deserialization that logs and then rethrows any failure, and trimming that
 * turns blank input into null.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    using Newtonsoft.Json;
    using System;

    internal static class StringExtension
    {
        internal static TResponse TryDeserialize<TResponse>(this string jsonString) where TResponse : class
        {
            try
            {
                return JsonConvert.DeserializeObject<TResponse>(jsonString);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("TryDeserialize :: " + ex.Message, ex);
                throw;
            }
        }

        internal static string TrimToNull(this string value)
        {
            // Whitespace-only or null input gives null; " abc " gives "abc".
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
