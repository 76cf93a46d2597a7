using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// Egy ÁFA-kulcshoz tartozó összegek.
    /// </summary>
    internal class VatAmounts
    {
        /// <summary>Az ÁFA-kulcs.</summary>
        public string VatCode { get; set; }

        /// <summary>A nettó összeg.</summary>
        public decimal Net { get; set; }

        /// <summary>Az ÁFA összege.</summary>
        public decimal Vat { get; set; }

        /// <summary>A bruttó összeg.</summary>
        public decimal Gross { get; set; }

        /// <summary>
        /// ÁFA-kulcsonként összesíti a sorokat.
        /// </summary>
        /// <param name="lines">Az összegzendők.</param>
        /// <returns>Az ÁFA-kulcsonkénti összesítés.</returns>
        internal static List<VatAmounts> Sum(IEnumerable<(string vatCode, decimal net, decimal vat, decimal gross)> lines)
        {
            // Groups come out in the order their VAT code first appears. Codes are compared with
            // ordinary string equality, so codes differing in case or spacing stay apart, and a
            // null code forms its own group. Empty input gives an empty list.
            return lines.GroupBy(l => l.vatCode)
                .Select(g => new VatAmounts
                {
                    VatCode = g.Key,
                    Net = g.Sum(l => l.net),
                    Vat = g.Sum(l => l.vat),
                    Gross = g.Sum(l => l.gross)
                })
                .ToList();
        }
    }
}
