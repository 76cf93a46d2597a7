using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;

/// <summary>
/// Builds the prepayment deduction lines of an invoice, settled against the prepayment invoice.
/// Sign — minus — marks the deduction on the document.
/// </summary>
internal static class PrepaymentDeduction
{
    internal const string LineName = "Előleg";

    /// <summary>
    /// Negative lines per VAT rate of the prepayment. When the stored VAT of a rate matches the VAT
    /// re-derived from its gross, the rate's gross is deducted as one line; otherwise each non-zero
    /// prepayment line of that rate is deducted on its own.
    /// </summary>
    public static IEnumerable<InvoiceLine> Lines(StoredInvoice prepayment)
        => Parts(prepayment).Select(p => Line(prepayment, p.VatCode, p.Gross, sign: -1));

    private static IEnumerable<(string VatCode, decimal Gross)> Parts(StoredInvoice prepayment)
    {
        foreach (var rate in prepayment.VatTotals)
        {
            // The VAT is re-derived from the rate's gross at quantity 1. If it matches the stored
            // VAT, the rate total deducts as one line without rounding drift. If not, the original
            // lines are deducted one by one.
            var rederived = InvoiceLineCalculator.Calculate(1m, rate.Gross, rate.VatCode).Vat;
            if (rederived == rate.Vat)
            {
                yield return (rate.VatCode, rate.Gross);
            }
            else
            {
                // Zero-gross lines are skipped so no empty deduction lines appear.
                foreach (var line in prepayment.Lines.Where(l => l.VatCode == rate.VatCode && l.Gross != 0m))
                {
                    yield return (rate.VatCode, line.Gross);
                }
            }
        }
    }

    /// <summary>
    /// The sign goes on both quantity and gross. With sign -1, a gross of 5000 becomes quantity -1
    /// and gross -5000, so their ratio stays +5000.
    /// </summary>
    private static InvoiceLine Line(StoredInvoice prepayment, string vatCode, decimal gross, int sign)
    {
        return new InvoiceLine
        {
            Name = LineName,
            Code = prepayment.InvoiceNumber,
            Quantity = sign,
            GrossAmount = sign * gross,
            VatCode = vatCode
        };
    }
}
