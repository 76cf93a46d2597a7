using System;
using System.Globalization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Derives the net and VAT amounts of an invoice line from its gross amount. The same gross,
    /// quantity and VAT code always give the same amounts, so what is stored, what is sent and
    /// what a deduction re-derives agree.
    /// </summary>
    internal static class InvoiceLineCalculator
    {
        /// <summary>The amounts are kept to the fillér, as they are shown: two decimals.</summary>
        private const int AmountDecimals = 2;

        /// <summary>The net unit price keeps the scale the journal stores (4).</summary>
        private const int UnitPriceDecimals = 4;

        /// <summary>
        /// The gross is kept as given; the VAT is gross × rate / (100 + rate) rounded half away
        /// from zero, so a negative line gives exactly the negated amounts of the positive one; the
        /// net is what is left. A numeric VAT code ("27", "5", "0") is the rate in percent; any
        /// other Agent code (exempt, reverse charge, outside the scope...) carries no VAT. For
        /// example 1270 at "27" gives VAT 270 and net 1000; 1000 at "27" gives VAT 212.60 and net
        /// 787.40.
        /// </summary>
        public static LineAmounts Calculate(decimal quantity, decimal grossAmount, string vatCode)
        {
            var rate = Rate(vatCode);
            var vat = rate == 0m
                ? 0m
                : Math.Round(grossAmount * rate / (100m + rate), AmountDecimals, MidpointRounding.AwayFromZero);
            var net = grossAmount - vat;

            return new LineAmounts
            {
                // A line without a quantity has no unit price to speak of.
                NetUnitPrice = quantity == 0m
                    ? 0m
                    : Math.Round(net / quantity, UnitPriceDecimals, MidpointRounding.AwayFromZero),
                Net = net,
                Vat = vat,
                Gross = grossAmount
            };
        }

        /// <summary>The percentage of a numeric VAT code, 0 for any other code.</summary>
        private static decimal Rate(string vatCode)
        {
            return decimal.TryParse(vatCode?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate)
                ? rate
                : 0m;
        }
    }

    /// <summary>
    /// The amounts of an invoice line: Net + Vat = Gross.
    /// </summary>
    internal class LineAmounts
    {
        /// <summary>The net unit price: the net amount divided by the quantity.</summary>
        public decimal NetUnitPrice { get; set; }

        /// <summary>The net amount of the line.</summary>
        public decimal Net { get; set; }

        /// <summary>The VAT amount of the line.</summary>
        public decimal Vat { get; set; }

        /// <summary>The gross amount of the line, as given.</summary>
        public decimal Gross { get; set; }
    }
}
