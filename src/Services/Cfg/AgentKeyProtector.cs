using System;
using System.Security.Cryptography;
using System.Text;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg
{
    /// <summary>
    /// Protects the Számlázz.hu Agent key on disk with DPAPI in machine scope.
    /// </summary>
    internal static class AgentKeyProtector
    {
        /// <summary>
        /// Prefix that tells an encrypted value from a plain one.
        /// </summary>
        internal const string Marker = "dpapi:";

        /// <summary>
        /// Separates this plugin's protected data from other data protected on the machine.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Resto.Front.Api.SzamlazzInvocePlugin.AgentKey");

        /// <summary>
        /// Surrounding whitespace is ignored. The marker is compared case-sensitively, so "DPAPI:"
        /// counts as plain.
        /// </summary>
        internal static bool IsProtected(string value) =>
            value != null && value.Trim().StartsWith(Marker, StringComparison.Ordinal);

        internal static string Protect(string key)
        {
            // The key is trimmed before encryption. Callers check it is not blank first.
            var data = Encoding.UTF8.GetBytes(key.Trim());
            // LocalMachine scope lets any account on this computer decrypt the value. A value
            // copied to another computer cannot be decrypted there. Changing Entropy makes every
            // stored value unreadable.
            var bytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
            return Marker + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// false means the value is not encrypted or could not be decrypted.
        /// </summary>
        internal static bool TryUnprotect(string value, out string key)
        {
            key = null;
            if (!IsProtected(value))
                return false;

            try
            {
                // Bad Base64 throws FormatException. A value from another machine or with other
                // entropy throws CryptographicException. Both give false instead of an exception.
                var bytes = Convert.FromBase64String(value.Trim().Substring(Marker.Length));
                var data = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
                key = Encoding.UTF8.GetString(data);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
