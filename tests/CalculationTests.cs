/*
 * Checks the money arithmetic of invoice lines. InvoiceLineCalculator splits a gross into VAT, net
 * and net unit price. VatManager maps a VAT rate to a code from the settings. RemainderCalculator
 * folds the issued corrections of an invoice into what remains of it. PrepaymentDeduction turns a
 * prepayment invoice into negative lines for the final invoice. The helpers build stored lines
 * through the same calculator, so stored and re-derived amounts are compared on equal terms.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System.Linq;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

    using Xunit;

    /// <summary>
    /// The amounts of the invoice lines: VAT from the gross, VAT codes from the settings, the
    /// remainder of a corrected invoice and the deduction of a prepayment.
    /// </summary>
    public class CalculationTests
    {
        /// <summary>
        /// Traced for the first row: the VAT is 1.025 × 25 / 125 = 0.205, which rounds to 0.21, and
        /// the net is the gross less the VAT, 0.815. The third row gives 500 × 5 / 105 = 23.8095,
        /// so the VAT is 23.81 and the net 476.19, with the unit price 0 when the quantity is 0.
        /// The "TAM" code gives no VAT, so 1000 over 2 gives a unit price of 500.
        /// </summary>
        [Theory]
        [InlineData(1, 1.025, "25", 0.815, 0.21, 0.815)] // half away from zero, not to even
        [InlineData(2, 1000, "TAM", 1000, 0, 500)]
        [InlineData(0, 500, "5", 476.19, 23.81, 0)]
        public void Line_amounts_come_from_the_gross(double quantity, double gross, string vatCode,
            double net, double vat, double netUnitPrice)
        {
            // Attributes cannot hold decimal values, so the rows are doubles converted here.
            var amounts = InvoiceLineCalculator.Calculate((decimal)quantity, (decimal)gross, vatCode);

            Assert.Equal(((decimal)gross, (decimal)vat, (decimal)net, (decimal)netUnitPrice),
                (amounts.Gross, amounts.Vat, amounts.Net, amounts.NetUnitPrice));
        }

        /// <summary>
        /// The Vats entries read "label - code". The rate 27 gets the code of the first entry
        /// although a later one also reads 27 %. A rate not listed, or no rate at all, gets
        /// DefaultVat trimmed of its spaces.
        /// </summary>
        [Theory]
        [InlineData(27.0, "27")]
        [InlineData(18.0, "TAM")] // not in Vats: the default
        [InlineData(null, "TAM")]
        public void Vat_code_of_a_rate_follows_the_Vats_setting(double? percent, string expected)
        {
            var vats = new VatManager(TestData.Service(
                ("Vats", new[] { "27% - 27", "5 - 5", "No Vat - TAM", "27 % - 99" }), ("DefaultVat", " TAM "), ("PrepaymentVat", " 27 ")));

            Assert.Equal(expected, vats.GetVatCode(null, (decimal?)percent));
            // PrepaymentVat is likewise returned trimmed.
            Assert.Equal("27", vats.PrepaymentVatCode);
        }

        [Fact]
        public void Remainder_applies_the_issued_corrections_of_the_invoice_in_id_order()
        {
            // The sold invoice: 5 pizzas at 5000 under 27 and 2 colas at 1000 under 5.
            var invoice = Document(1, DocumentKind.Sale, DocumentStatus.Corrected, null,
                Line("A1", "Pizza", 5, 5000, "27"), Line(" ", "Cola", 2, 1000, "5"));
            var documents = new[]
            {
                // Listed out of order: 3 corrects 2, which is applied first.
                Document(3, DocumentKind.Correction, DocumentStatus.Success, 2, Line(null, "Cola", -1, -500, "5")),
                invoice,
                Document(2, DocumentKind.Correction, DocumentStatus.Corrected, 1, Line("A1", "Other name", -2, -2000, "27")),
                Document(4, DocumentKind.Correction, DocumentStatus.Success, 99, Line("A1", "Pizza", -1, -1000, "27")),
                Document(5, DocumentKind.Correction, DocumentStatus.Cancelled, 1, Line("A1", "Pizza", -1, -1000, "27")),
                Document(6, DocumentKind.Correction, DocumentStatus.Error, 1, Line("A1", "Pizza", -1, -1000, "27")),
                Document(7, DocumentKind.Correction, DocumentStatus.Success, 6, Line("A1", "Pizza", -1, -1000, "27")),
                Document(8, DocumentKind.Reverse, DocumentStatus.Success, 1, Line("A1", "Pizza", -5, -5000, "27")),
                // The same code under another rate is a line of its own.
                Document(9, DocumentKind.Correction, DocumentStatus.Success, 1, Line("A1", "Pizza", 1, 1000, "5"))
            };

            // Only documents 2, 3 and 9 count. Document 2 corrects the invoice, 3 corrects 2 and 9
            // corrects the invoice. Document 4 refers to an unrelated id, 5 is cancelled, 6 failed
            // and 7 corrects the failed one. Document 8 is a reverse, not a correction.
            var remainder = RemainderCalculator.Remainder(invoice, documents);

            Assert.Equal(new[] { 2, 3, 9 }, remainder.CorrectionIds);
            Assert.True(remainder.HasUnfinishedCorrections);
            Assert.False(remainder.IsZero);
            // Pizza under 27 is 5 − 2 = 3 at 5000 − 2000 = 3000, matched by its code, so its name
            // stays "Pizza" despite "Other name". Cola is 2 − 1 = 1 at 500, matched by name since
            // neither line has a usable code. The total is 3000 + 500 + 1000 = 4500.
            Assert.Equal(new[] { ("Pizza", "27", 3m, 3000m), ("Cola", "5", 1m, 500m), ("Pizza", "5", 1m, 1000m) },
                remainder.Lines.Select(l => (l.Name, l.VatCode, l.Quantity, l.Gross)));
            Assert.Equal(4500m, remainder.GrossTotal);
            Assert.Equal(remainder.Lines.Sum(l => l.Net), remainder.NetTotal);
            // VAT totals are grouped by code: 3000 under 27, and 500 + 1000 under 5.
            Assert.Equal(new[] { ("27", 3000m), ("5", 1500m) }, remainder.VatTotals.Select(v => (v.VatCode, v.Gross)));
        }

        [Theory]
        [InlineData(-2, -1000, true)]
        [InlineData(-2, -990, false)] // no quantity left, but a gross
        [InlineData(-1, -1000, false)] // a quantity left at no gross
        public void Remainder_is_zero_only_when_no_quantity_and_no_gross_is_left(int quantity, int gross, bool zero)
        {
            var invoice = Document(1, DocumentKind.Sale, DocumentStatus.Corrected, null, Line(null, "Cola", 2, 1000, "27"));
            // The correction names the line " Cola ", which still matches "Cola", so the name is
            // compared trimmed. The rows leave 0 and 0, then 0 and 10, then 1 and 0.
            var correction = Document(2, DocumentKind.Correction, DocumentStatus.Success, 1, Line(null, " Cola ", quantity, gross, "27"));

            Assert.Equal(zero, RemainderCalculator.Remainder(invoice, new[] { invoice, correction }).IsZero);
        }

        [Fact]
        public void Line_key_keeps_a_code_apart_from_a_name_of_the_same_text()
        {
            // A non-blank code is trimmed and gives a "code:" key; otherwise the trimmed name
            // gives a "name:" key. The prefixes keep a code and a name of the same text apart.
            Assert.Equal("code:A1", RemainderCalculator.LineKey(" A1 ", "Pizza"));
            Assert.Equal("name:Pizza", RemainderCalculator.LineKey(" ", " Pizza "));
            Assert.NotEqual(RemainderCalculator.LineKey("Cola", "Drink"), RemainderCalculator.LineKey(null, "Cola"));
        }

        [Fact]
        public void Prepayment_is_deducted_per_rate_or_per_line_where_the_rate_total_drifts()
        {
            // At 5%, 1000 gives 47.62 and 50 gives 2.38, which sum to 50.00, the same as 1050
            // gives.
            var prepayment = Document(1, DocumentKind.Prepayment, DocumentStatus.Success, null,
                // 0.11 + 0.11 stored, while 1.00 at 27% gives 0.21: deducted line by line.
                Line(null, "Előleg 1", 1, 0.50m, "27"), Line(null, "Előleg 2", 1, 0.50m, "27"), Line(null, "Üres", 1, 0, "27"),
                // 1000 + 50 at 5% gives the stored 50 again: one line.
                Line(null, "Előleg 3", 1, 1000, "5"), Line(null, "Előleg 4", 1, 50, "5"));
            // The invoice number becomes the code of every deduction line.
            prepayment.InvoiceNumber = "E-2024-7";

            var lines = PrepaymentDeduction.Lines(prepayment).ToList();

            // The zero-gross line yields no deduction, and the 27% lines come before the single 5%
            // line.
            Assert.Equal(new[] { ("27", -0.50m), ("27", -0.50m), ("5", -1050m) }, lines.Select(l => (l.VatCode, l.GrossAmount)));
            // Every deduction line is one negative unit under PrepaymentDeduction.LineName.
            Assert.All(lines, l => Assert.Equal((PrepaymentDeduction.LineName, "E-2024-7", -1m), (l.Name, l.Code, l.Quantity)));
            // The final invoice re-derives the VAT of the deduction: it takes back exactly the stored VAT.
            Assert.Equal(-prepayment.Lines.Sum(l => l.Vat),
                lines.Sum(l => InvoiceLineCalculator.Calculate(l.Quantity, l.GrossAmount, l.VatCode).Vat));
        }

        /// <summary>
        /// The related id is the document that a correction, reverse or other follow-up refers to.
        /// </summary>
        private static StoredInvoice Document(int id, DocumentKind kind, DocumentStatus status, int? relatedId,
            params StoredInvoiceLine[] lines) =>
            new StoredInvoice { Id = id, Kind = kind, Status = status, RelatedInvoiceId = relatedId, Lines = lines.ToList() };

        /// <summary>
        /// A line as the journal stores it, its amounts derived from the gross.
        /// </summary>
        private static StoredInvoiceLine Line(string code, string name, decimal quantity, decimal gross, string vatCode)
        {
            // The stored amounts come from the same calculation that the code under test uses
            // again on them.
            var amounts = InvoiceLineCalculator.Calculate(quantity, gross, vatCode);
            return new StoredInvoiceLine
            {
                Code = code, Name = name, Quantity = quantity, GrossAmount = gross, VatCode = vatCode,
                NetUnitPrice = amounts.NetUnitPrice, Net = amounts.Net, Vat = amounts.Vat, Gross = amounts.Gross
            };
        }
    }
}
