/*
 * Computes what remains of a sale document after its corrections. It starts from the sale's own
 * lines, then folds in each issued correction, taken in ascending Id order, whose RelatedInvoiceId
 * points at the sale or at a correction already folded in. Lines merge on an item key plus VAT
 * code, so quantities and amounts add up per item and rate. Totals and the per-VAT breakdown are
 * derived from the merged lines at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    /// <summary>
    /// Az eladási bizonylat aktuális maradékát számolja ki a hozzá tartozó javítások alapján.
    /// </summary>
    internal static class RemainderCalculator
    {
        /// <summary>
        /// Kiszámolja az eladási bizonylat maradékát.
        /// </summary>
        /// <param name="invoice">Az eladási bizonylat.</param>
        /// <param name="orderDocuments">A rendelés összes bizonylata, tételekkel.</param>
        /// <returns>A maradék.</returns>
        public static InvoiceRemainder Remainder(
            StoredInvoice invoice,
            IReadOnlyCollection<StoredInvoice> orderDocuments)
        {
            var remainder = new InvoiceRemainder
            {
                InvoiceId = invoice.Id,
                InvoiceNumber = invoice.InvoiceNumber
            };

            var lines = new List<RemainderLine>();
            Apply(lines, invoice.Lines);

            // Seeding with the sale's Id lets corrections chain: a correction of a correction
            // counts only if its target was applied first. For example, with sale 5, correction 8
            // related to 5 and correction 9 related to 8, both are applied; correction 7 related
            // to 9 is skipped because 9 is not yet posted when 7 is visited.
            var postedIds = new HashSet<int> {invoice.Id};
            var postedCorrections = orderDocuments
                .Where(d => d.Kind == DocumentKind.Correction)
                .OrderBy(d => d.Id);
            foreach (StoredInvoice correction in postedCorrections)
            {
                int? relatedId = correction.RelatedInvoiceId;
                // Corrections of other documents, or with no related Id, are skipped here.
                if (relatedId == null || !postedIds.Contains(relatedId.Value)) continue;

                if (correction.IsIssued)
                {
                    postedIds.Add(correction.Id);
                    remainder.CorrectionIds.Add(correction.Id);
                    Apply(lines, correction.Lines);
                }
                else if (correction.Status == DocumentStatus.Pending || correction.Status == DocumentStatus.Error)
                {
                    // Pending or failed corrections leave the amounts unchanged but flag the
                    // remainder. Other unissued statuses are ignored without a flag.
                    remainder.HasUnfinishedCorrections = true;
                }
            }

            remainder.Lines = lines;
            remainder.VatTotals = VatAmounts.Sum(
                lines.Select(l => (l.VatCode, l.Net, l.Vat, l.Gross)));
            remainder.NetTotal = lines.Sum(l => l.Net);
            remainder.VatTotal = lines.Sum(l => l.Vat);
            remainder.GrossTotal = lines.Sum(l => l.Gross);
            // An empty line list also counts as zero, because All is true for an empty sequence.
            remainder.IsZero = lines.All(l => l.Quantity == 0m && l.Gross == 0m);

            return remainder;
        }

        /// <summary>
        /// A sor azonosítója: a cikkszám, ha van, különben a név.
        /// </summary>
        /// <param name="code">A cikkszám.</param>
        /// <param name="name">A cikk neve.</param>
        /// <returns>A sor azonosítója.</returns>
        public static string LineKey(string code, string name)
        {
            string trimmedCode = code.TrimToNull();
            // The prefixes keep a code from matching a name with the same text. For example, code
            // " A1 " gives "code:A1", while a blank code with name "Soup" gives "name:Soup".
            return trimmedCode != null ? "code:" + trimmedCode : "name:" + name.TrimToNull();
        }

        /// <summary>
        /// Az iratsorokat a maradékba rakja.
        /// </summary>
        /// <param name="lines">A maradék sorai.</param>
        /// <param name="documentLines">Az iratsorok.</param>
        private static void Apply(List<RemainderLine> lines, IEnumerable<StoredInvoiceLine> documentLines)
        {
            foreach (StoredInvoiceLine line in documentLines)
            {
                string key = LineKey(line.Code, line.Name);
                // The same item under a different VAT code stays a separate line.
                RemainderLine existing = lines.FirstOrDefault(l => LineKey(l.Code, l.Name) == key &&
                                                                   l.VatCode == line.VatCode);
                if (existing == null)
                {
                    // Only the first line seen for a key sets Name, Unit and NetUnitPrice; later
                    // lines just add to the sums.
                    existing = new RemainderLine
                    {
                        Name = line.Name,
                        Code = line.Code,
                        Unit = line.Unit,
                        VatCode = line.VatCode,
                        NetUnitPrice = line.NetUnitPrice
                    };
                    lines.Add(existing);
                }

                // For example, a sale line of 2 at net 1000 plus a correction line of -1 at net
                // -500 leaves Quantity 1 and Net 500.
                existing.Quantity += line.Quantity;
                existing.Net += line.Net;
                existing.Vat += line.Vat;
                existing.Gross += line.Gross;
            }
        }
    }
}
