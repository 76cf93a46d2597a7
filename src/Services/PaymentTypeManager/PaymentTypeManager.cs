/*
 * Resolves a cashier payment type name to the payment method text the invoice header carries. The
 * name-to-method table is read once from the PaymentTypes setting in the constructor, so later
 * changes to that setting do not reach an existing instance.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager
{
    internal class PaymentTypeManager : IPaymentTypeManager
    {
        private readonly Dictionary<string, string> _paymentTypes;

        public PaymentTypeManager(ISettingsService settingsService)
        {
            _paymentTypes = settingsService.PaymentTypes.ParseSettingsDefines();
        }

        public bool TryGetPaymentMethod(string paymentTypeName, out string paymentMethod)
        {
            paymentMethod = null;
            // The null check comes first because Dictionary.TryGetValue throws on a null key, so a
            // missing name gives false instead of an exception.
            return paymentTypeName != null && _paymentTypes.TryGetValue(paymentTypeName, out paymentMethod);
        }

        public string GetPaymentMethod(string paymentTypeName)
        {
            if (TryGetPaymentMethod(paymentTypeName, out string result))
            {
                return result;
            }

            // An unmapped or null name ends here, and the message names the setting to extend.
            throw new InvalidOperationException($"Payment type '{paymentTypeName}' is not in the PaymentTypes setting");
        }

        public string GetPaymentMethod(ChequePayment chequePayment)
        {
            return GetPaymentMethod(chequePayment?.Name);
        }
    }
}
