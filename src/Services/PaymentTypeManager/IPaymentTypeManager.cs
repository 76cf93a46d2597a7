namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager
{
    using Resto.Front.Api.Data.Device.Tasks;

    /// <summary>
    /// Maps the till's payment type names to the Agent's payment methods, as the PaymentTypes
    /// setting lists them.
    /// </summary>
    internal interface IPaymentTypeManager
    {
        /// <summary>
        /// false for a null or unmapped name.
        /// </summary>
        bool TryGetPaymentMethod(string paymentTypeName, out string paymentMethod);

        /// <summary>
        /// Throws InvalidOperationException for a null or unmapped name.
        /// </summary>
        string GetPaymentMethod(string paymentTypeName);

        /// <summary>
        /// The payment method of the payment's type name; throws like the name overload.
        /// </summary>
        string GetPaymentMethod(ChequePayment chequePayment);
    }
}
