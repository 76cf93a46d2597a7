using System;
using System.Collections.Concurrent;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// The past order ids of refunded orders, remembered by the order id of the cheque
    /// and taken when that cheque is handled.
    /// </summary>
    class PastOrders
    {
        private readonly ConcurrentDictionary<Guid, Guid> _pastOrderIds = new ConcurrentDictionary<Guid, Guid>();

        /// <summary>
        /// Remembers the past order of the cheque, or forgets the one remembered for the same
        /// order when the cheque has none.
        /// </summary>
        public void Remember(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions)
        {
            // An empty order id cannot be matched by a later Take, so nothing is stored or
            // forgotten for it.
            if (chequeTask == null || chequeTask.OrderId == Guid.Empty)
            {
                return;
            }

            if (chequeExtensions?.PastOrderId is Guid pastOrderId && pastOrderId != Guid.Empty)
            {
                _pastOrderIds[chequeTask.OrderId] = pastOrderId;
                PluginContext.Log.DebugInfo(
                    $"Order {chequeTask.OrderId}: past order {pastOrderId} ({chequeExtensions.PastOrderNumber})");
            }
            else
            {
                // A later cheque of the same order without a past order drops the earlier link, so
                // a stale refund link is never used.
                _pastOrderIds.TryRemove(chequeTask.OrderId, out _);
            }
        }

        public Guid? Take(ChequeTask chequeTask)
        {
            if (chequeTask == null)
            {
                return null;
            }

            // Take removes the entry, so a second call for the same order returns null.
            return _pastOrderIds.TryRemove(chequeTask.OrderId, out var pastOrderId)
                ? pastOrderId
                : (Guid?)null;
        }

        /// <summary>
        /// Falls back to the cheque's own order when no past order was remembered.
        /// </summary>
        public static Guid OriginalOrderId(ChequeTask chequeTask, Guid? pastOrderId)
        {
            return pastOrderId ?? chequeTask.OrderId;
        }
    }
}
