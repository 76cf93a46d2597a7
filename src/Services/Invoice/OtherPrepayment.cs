namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// Whether an order has a prepayment other than the cheque's own.
    /// </summary>
    internal enum OtherPrepayment
    {
        None,

        /// <summary>
        /// At least one other prepayment is in force.
        /// </summary>
        Active,

        /// <summary>
        /// Every other prepayment is rolled back or being rolled back.
        /// </summary>
        Cancelled
    }
}
