namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Логирование чека.
    /// </summary>
    internal static class ChequeTaskLog
    {
        /// <summary>
        /// Заголовок лога.
        /// </summary>
        public const string Title = "ChequeTask dump";

        /// <summary>Вызывается перед выполнением действий с чеком - выводом на печать, на экран кассира и т.д.</summary>
        /// <param name="chequeTask">Задача с чеком. Возможно, задача будет выполняться несколько раз, в том числе и
        /// успешно.</param>
        /// <param name="chequeExtensions">Расширенные данные о чеке для специфических типов чеков. Значение null
        /// передается, когда чек не содержит специфических данных.</param>
        public static void Before(ChequeTask chequeTask, CashRegisterChequeExtensions? chequeExtensions)
        {
            // Without extensions both past-order fields are logged as null.
            Write("BeforeDoChequeAction", chequeTask, new
            {
                chequeExtensions?.PastOrderId,
                chequeExtensions?.PastOrderNumber
            });
        }

        /// <summary>Вызывается после выполнения действий с чеком - выводом на печать, на экран кассира и т.д.</summary>
        /// <param name="chequeTask">Задача с чеком. Возможно, задача будет выполняться несколько раз, в том числе и
        /// успешно.</param>
        /// <param name="result">Результат выполнения действия с чеком.</param>
        public static void After(ChequeTask chequeTask, PostResult result)
        {
            // A null result logs Success and Message as null instead of throwing.
            Write("AfterDoChequeAction", chequeTask, new
            {
                result?.Success,
                result?.Message
            });
        }

        /// <summary>
        /// Any exception from describing or logging the task ends here, so logging never interrupts
        /// the cheque action. The error message carries only the order id, which is empty when the
        /// task is null.
        /// </summary>
        private static void Write(string callback, ChequeTask chequeTask, object? arguments)
        {
            try
            {
                // The null-conditionals keep the header buildable when the task is null.
                PluginContext.Log.DebugInfo($"{Title} ({callback}), order {chequeTask?.OrderNumber} ({chequeTask?.OrderId})", new
                {
                    Arguments = arguments,
                    ChequeTask = Describe(chequeTask)
                });
            }
            catch (System.Exception ex)
            {
                PluginContext.Log.DebugError($"Order {chequeTask?.OrderId}: couldn't log the {nameof(ChequeTask)} in {callback}", ex);
            }
        }

        private static object? Describe(ChequeTask? chequeTask)
        {
            // A null task is logged as a null description rather than failing.
            if (chequeTask is null)
            {
                return null;
            }

            // ToList takes a snapshot of the sales at call time, inside the try block. Null
            // entries stay as null items, so the logged count matches the source.
            var sales = chequeTask.Sales?
                .Select(s => s is null
                    ? null
                    : new
                    {
                        s.Name,
                        s.Code,
                        s.Amount,
                        s.Price,
                        s.Sum,
                        s.DiscountSum,
                        s.IncreaseSum,
                        s.Vat,
                        s.TransferType,
                        s.ProductId,
                        MeasuringUnit = s.MeasuringUnit?.Name
                    })
                .ToList();

            return new
            {
                chequeTask.OrderId,
                chequeTask.OrderNumber,
                chequeTask.Id,
                chequeTask.OperationTime,
                chequeTask.IsRefund,
                chequeTask.IsProductRefund,
                chequeTask.IsCancellation,
                chequeTask.IsBuy,
                chequeTask.ResultSum,
                chequeTask.PrepaymentSum,
                chequeTask.RoundSum,
                chequeTask.CashPayment,
                chequeTask.CreditSum,
                chequeTask.ConsiderationSum,
                chequeTask.DiscountSum,
                chequeTask.IncreaseSum,
                chequeTask.PrepaymentIds,
                CashPayments = Payments(chequeTask.CashPayments),
                CardPayments = Payments(chequeTask.CardPayments),
                Sales = sales
            };
        }

        private static object? Payments(IEnumerable<ChequePayment>? payments)
        {
            // A missing collection is logged as null, not as an empty list, so "no collection" and
            // "no payments" can be told apart.
            if (payments is null)
            {
                return null;
            }

            // Null payments stay as null entries rather than being dropped, so the list length
            // equals the source length.
            return payments
                .Select(p => p is null
                    ? null
                    : new
                    {
                        p.Name,
                        p.Sum
                    })
                .ToList();
        }
    }
}
