namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager
{
    using System.Collections.Generic;
    using System.Globalization;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

    /// <summary>
    /// Maps VAT rates to Agent VAT codes through the Vats setting, lines "name - Agent code" such
    /// as "27% - 27" or "No Vat - TAM".
    /// </summary>
    internal class VatManager : IVatManager
    {
        /// <summary>
        /// The rate of each line whose name is a percentage ("27%" or "27"), with its Agent code,
        /// in the order of the setting. Lines named otherwise ("No Vat") match no rate.
        /// </summary>
        private readonly List<KeyValuePair<decimal, string>> _codesByRate = new List<KeyValuePair<decimal, string>>();
        private readonly string _defaultVatCode;

        public VatManager(ISettingsService settings)
        {
            // Parsed once here, like the payment types: a later change of the setting is seen only
            // by a new instance.
            foreach (var vat in settings.Vats.ParseSettingsDefines())
            {
                if (decimal.TryParse(vat.Key.TrimEnd('%').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate))
                    _codesByRate.Add(new KeyValuePair<decimal, string>(rate, vat.Value));
            }

            // DefaultVat and PrepaymentVat are Agent codes themselves, not names of Vats lines.
            _defaultVatCode = settings.DefaultVat?.Trim();
            PrepaymentVatCode = settings.PrepaymentVat?.Trim();
        }

        public string PrepaymentVatCode { get; }

        public string GetVatCode(IProduct product, decimal? vatPercent)
        {
            if (vatPercent.HasValue)
            {
                // Rates compare as numbers, so 27, 27.0 and the name "27%" are one rate. The first
                // matching line wins.
                foreach (var vat in _codesByRate)
                {
                    if (vat.Key == vatPercent.Value)
                        return vat.Value;
                }
            }

            PluginContext.Log.DebugWarn($"VAT rate {vatPercent?.ToString(CultureInfo.InvariantCulture) ?? "(none)"} of '{product?.Name}' is not in the Vats setting, DefaultVat {_defaultVatCode} is used");
            return _defaultVatCode;
        }
    }
}
