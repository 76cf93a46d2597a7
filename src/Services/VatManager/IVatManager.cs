namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager
{
    using Resto.Front.Api.Data.Common;

    /// <summary>
    /// Gives the Agent VAT code of an invoice line.
    /// </summary>
    internal interface IVatManager
    {
        /// <summary>
        /// The code of every line of a prepayment invoice (the PrepaymentVat setting).
        /// </summary>
        string PrepaymentVatCode { get; }

        /// <summary>
        /// The code of the line's VAT rate as the Vats setting maps it, or the DefaultVat setting
        /// when the rate is unknown or not mapped. The product, which may be null, only names the
        /// line in the log.
        /// </summary>
        string GetVatCode(IProduct product, decimal? vatPercent);
    }
}
