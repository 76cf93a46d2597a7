namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager
{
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
    }
}
