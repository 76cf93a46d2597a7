using System;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    /// <summary>
    /// A bizonylatok tárolása közben fellépő hiba.
    /// </summary>
    internal class InvoiceStorageException : Exception
    {
        /// <summary>
        /// Létrehozza a kivételt.
        /// </summary>
        /// <param name="message">A hiba szövege.</param>
        /// <param name="innerException">A kiváltó kivétel.</param>
        public InvoiceStorageException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
