/*
 * Parses settings lines of the form "<name> - <value>" into a dictionary, skipping blank lines and
 * throwing PluginSettingsException for lines without a separator, with an empty name or value, or
 * with a repeated name.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using Resto.Front.Api.Exceptions;

    internal static class StringCollectionExtension
    {
        private const string Separator = " - ";

        public static Dictionary<string, string> ParseSettingsDefines(this StringCollection strings)
        {
            var result = new Dictionary<string, string>();
            // A null collection yields an empty dictionary, not an exception.
            if (strings == null)
            {
                return result;
            }

            foreach (var item in strings)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                // The spaced separator is preferred, with the first bare hyphen as a fallback:
                // "VAT-27" gives name "VAT" and value "27", and "A - B-C" gives "A" and "B-C".
                var separatorIndex = item.IndexOf(Separator);
                var separatorLength = Separator.Length;
                if (separatorIndex < 0)
                {
                    separatorIndex = item.IndexOf('-');
                    separatorLength = 1;
                }

                if (separatorIndex < 0)
                {
                    throw new PluginSettingsException($"Line '{item}' has no '{Separator.Trim()}' separator.");
                }

                var name = item.Substring(0, separatorIndex).Trim();
                var value = item.Substring(separatorIndex + separatorLength).Trim();
                if (name.Length == 0 || value.Length == 0)
                {
                    throw new PluginSettingsException($"Line '{item}' must look like '<name> - <value>'.");
                }

                // Names are compared with the dictionary's default comparer, which is
                // case-sensitive, so "Vat" and "VAT" count as different names.
                if (result.ContainsKey(name))
                {
                    throw new PluginSettingsException($"Line '{item}' repeats '{name}'.");
                }

                result.Add(name, value);
            }

            return result;
        }
    }
}
