namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// Why a cheque's payment gives no single Agent payment method.
    /// </summary>
    internal enum PaymentProblem
    {
        /// <summary>
        /// One payment type, mapped in the PaymentTypes setting.
        /// </summary>
        None,

        /// <summary>
        /// More than one payment type, or one with a credit or consideration sum.
        /// </summary>
        Mixed,

        NoPayment,

        /// <summary>
        /// The payment type is not in the PaymentTypes setting.
        /// </summary>
        NotMapped
    }
}
