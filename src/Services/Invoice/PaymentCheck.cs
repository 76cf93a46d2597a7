/*
 * Carries the result of checking a cheque's payment: a problem kind and, depending on the case,
 * the mapped payment method or the unmapped payment type name, plus a description for the log.
 * Instances come only from the four static factories, since the constructor is private. Mapped is
 * the only case with no problem and no description.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// The result of checking a cheque's payment.
    /// </summary>
    sealed class PaymentCheck
    {
        private PaymentCheck(PaymentProblem problem, string paymentMethod, string paymentTypeName, string description)
        {
            Problem = problem;
            PaymentMethod = paymentMethod;
            PaymentTypeName = paymentTypeName;
            Description = description;
        }

        public PaymentProblem Problem { get; }

        /// <summary>
        /// The mapped payment method, only when Problem is <see cref="PaymentProblem.None"/>.
        /// </summary>
        public string PaymentMethod { get; }

        /// <summary>
        /// The unmapped payment name, only when Problem is <see cref="PaymentProblem.NotMapped"/>.
        /// </summary>
        public string PaymentTypeName { get; }

        public string Description { get; }

        public static PaymentCheck Mapped(string paymentMethod)
        {
            return new PaymentCheck(PaymentProblem.None, paymentMethod, null, null);
        }

        /// <summary>
        /// For example, types Cash and Card with credit 0 and consideration 1500.5 give "mixed
        /// payment (Cash, Card; credit 0, consideration 1500.5)".
        /// </summary>
        public static PaymentCheck Mixed(IEnumerable<string> paymentTypeNames, decimal creditSum, decimal considerationSum)
        {
            return new PaymentCheck(
                PaymentProblem.Mixed,
                null,
                null,
                $"mixed payment ({string.Join(", ", paymentTypeNames)}; credit {Sum(creditSum)}, consideration {Sum(considerationSum)})");
        }

        public static PaymentCheck NoPayment(decimal cashPayment, decimal creditSum, decimal considerationSum)
        {
            return new PaymentCheck(
                PaymentProblem.NoPayment,
                null,
                null,
                $"a cheque without named payments (cash {Sum(cashPayment)}, credit {Sum(creditSum)}, consideration {Sum(considerationSum)})");
        }

        /// <summary>
        /// The name is kept both in PaymentTypeName and in the description, so callers can show it
        /// without parsing the text.
        /// </summary>
        public static PaymentCheck NotMapped(string paymentTypeName)
        {
            return new PaymentCheck(
                PaymentProblem.NotMapped,
                null,
                paymentTypeName,
                $"payment type '{paymentTypeName}' is not in the PaymentTypes setting");
        }

        /// <summary>
        /// The invariant culture keeps the decimal point a dot whatever the terminal's culture, so
        /// 1500.5 never prints as 1500,5.
        /// </summary>
        private static string Sum(decimal sum)
        {
            return sum.ToString(CultureInfo.InvariantCulture);
        }
    }
}
