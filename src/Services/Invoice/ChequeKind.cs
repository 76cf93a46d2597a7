namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// What invoice a till cheque becomes.
    /// </summary>
    internal enum ChequeKind
    {
        Sale,
        Prepayment,

        /// <summary>
        /// The closing cheque of an order with prepayments, deducting them.
        /// </summary>
        Final,

        /// <summary>
        /// A return: the order's invoice is reversed or corrected.
        /// </summary>
        Refund
    }
}
