using System.Collections.Generic;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// Az eladási bizonylat aktuális maradéka a hozzá tartozó javítások után.
    /// </summary>
    internal class InvoiceRemainder
    {
        /// <summary>Az eladási bizonylat Id-je.</summary>
        public int InvoiceId { get; set; }

        /// <summary>Az eladási bizonylat sorszáma.</summary>
        public string InvoiceNumber { get; set; }

        /// <summary>A sorai.</summary>
        public List<RemainderLine> Lines { get; set; } = new List<RemainderLine>();

        /// <summary>Az ÁFA-kulcsonkénti bontása.</summary>
        public List<VatAmounts> VatTotals { get; set; } = new List<VatAmounts>();

        /// <summary>A nettó összege.</summary>
        public decimal NetTotal { get; set; }

        /// <summary>Az ÁFA összege.</summary>
        public decimal VatTotal { get; set; }

        /// <summary>A bruttó összege.</summary>
        public decimal GrossTotal { get; set; }

        /// <summary>A figyelembe vett javítások Id-jei.</summary>
        public List<int> CorrectionIds { get; set; } = new List<int>();

        /// <summary>Vannak-e függőben lévő vagy hibás javítások.</summary>
        public bool HasUnfinishedCorrections { get; set; }

        /// <summary>A maradék teljesen nulla-e.</summary>
        public bool IsZero { get; set; }
    }
}
