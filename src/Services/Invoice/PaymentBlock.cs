/*
 * Decides before a cheque goes on whether it must be stopped, returning a cashier message to stop
 * it or null to let it go on. Cancellations, refunds and orders without stored invoice data pass.
 * A prepayment is stopped when the order already has one, found first through the request factory
 * and then by searching the main terminal's invoices by the order's prepayment external id.
 * Otherwise the payment check decides, and every failure is logged and lets the cheque go on.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// Decides whether a cheque may go on and gives the text shown to the cashier when it may not.
    /// </summary>
    class PaymentBlock
    {
        private readonly IInvoiceDataManager _invoiceDataManager;
        private readonly IInvoiceRequestFactory _requestFactory;
        private readonly IInvoiceExternalOperationsSubscriptions _operations;

        public PaymentBlock(IInvoiceDataManager invoiceDataManager,
            IInvoiceRequestFactory requestFactory,
            IInvoiceExternalOperationsSubscriptions operations)
        {
            _invoiceDataManager = invoiceDataManager;
            _requestFactory = requestFactory;
            _operations = operations;
        }

        /// <summary>
        /// Returns null whenever the cheque may go on, including when any step throws, so an error
        /// here never stops a cheque.
        /// </summary>
        public string Find(ChequeTask chequeTask)
        {
            try
            {
                if (chequeTask == null || chequeTask.IsCancellation)
                {
                    return null;
                }

                var chequeKind = _requestFactory.GetChequeKind(chequeTask);
                if (chequeKind == ChequeKind.Refund)
                {
                    return null;
                }

                // Orders for which the data manager keeps no invoice data are not checked at all.
                if (_invoiceDataManager.TryGet(chequeTask.OrderId) == null)
                {
                    return null;
                }

                // Only a prepayment cheque looks for another prepayment; any other kind of cheque
                // skips that search and counts as None.
                var otherPrepayment = chequeKind == ChequeKind.Prepayment ? FindOtherPrepayment(chequeTask) : OtherPrepayment.None;
                if (otherPrepayment != OtherPrepayment.None)
                {
                    PluginContext.Log.DebugWarn(
                        $"Order {chequeTask.OrderId}: the cheque is stopped, the order already has a prepayment ({otherPrepayment})");
                    // An active earlier prepayment and a cancelled one get different messages.
                    return otherPrepayment == OtherPrepayment.Active
                        ? Language.SecondPrepaymentNotAllowed
                        : Language.PrepaymentAfterCancelledNotAllowed;
                }

                var check = _requestFactory.CheckPayment(chequeTask);
                // A null message lets the cheque go on; a non-null one is logged with the check's
                // description and returned.
                var message = CashierMessages.PaymentNotSupported(check);
                if (message != null)
                {
                    PluginContext.Log.DebugWarn(
                        $"Order {chequeTask.OrderId}: the cheque is stopped, {check.Description}");
                }
                return message;
            }
            catch (Exception error)
            {
                PluginContext.Log.DebugError(
                    $"Order {chequeTask?.OrderId}: couldn't check the payment before the cheque", error);
                return null;
            }
        }

        /// <summary>
        /// Prepayment state of the order: the one the request factory knows first, then the
        /// invoices stored on the main terminal.
        /// </summary>
        private OtherPrepayment FindOtherPrepayment(ChequeTask chequeTask)
        {
            var otherPrepayment = _requestFactory.FindOtherPrepayment(chequeTask);
            // The terminal search runs only when the request factory reports None.
            return otherPrepayment != OtherPrepayment.None ? otherPrepayment : FindStoredPrepayment(chequeTask.OrderId);
        }
        
        private OtherPrepayment FindStoredPrepayment(Guid orderId)
        {
            // An empty order id cannot match a stored invoice, so the search is skipped.
            if (orderId == Guid.Empty)
            {
                return OtherPrepayment.None;
            }

            var externalId = _requestFactory.GetExternalId(orderId, InvoiceKind.Prepayment);
            CommonResponse<GetInvoicesResponse> response;
            try
            {
                // The search spans the whole journal, from the earliest SQL DATETIME to the last
                // day that DateTime holds, so no date narrows it.
                response = _operations.GetInvoices(new GetInvoicesRequest
                {
                    From = JournalStart,
                    To = JournalEnd,
                    Search = externalId
                });
            }
            catch (Exception error)
            {
                PluginContext.Log.DebugError(
                    $"Order {orderId}: couldn't look for its prepayment invoice on the main terminal", error);
                // A failed search counts as no prepayment, so it does not stop the cheque.
                return OtherPrepayment.None;
            }

            if (response?.IsSuccess != true || response.Response?.Documents == null)
            {
                PluginContext.Log.DebugWarn(
                    $"Order {orderId}: couldn't look for its prepayment invoice on the main terminal", response?.Error);
                return OtherPrepayment.None;
            }

            // Only the invoices of this order.
            var documents = response.Response.Documents
                .Where(d => d.OrderId == orderId && d.ExternalId == externalId)
                .ToList();
            // The filter above keeps only documents whose order id and external id both match,
            // since the search text alone could match others; an empty result means no prepayment.
            if (documents.Count == 0)
            {
                return OtherPrepayment.None;
            }

            PluginContext.Log.DebugInfo(
                $"Order {orderId}: stored prepayment invoices",
                documents.Select(d => new { d.Id, d.InvoiceNumber, Status = d.Status.ToString() }));

            // Any document that is not cancelled makes the prepayment Active, and it is Cancelled
            // only when every matching document is cancelled. For example, one Cancelled document
            // and one Success document give Active.
            return documents.Any(d => d.Status != DAL.Storage.Model.DocumentStatus.Cancelled)
                ? OtherPrepayment.Active
                : OtherPrepayment.Cancelled;
        }

        /// <summary>
        /// DateTime.MinValue is out of the range of a SQL DATETIME.
        /// </summary>
        private static readonly DateTime JournalStart = SqlDateTime.MinValue.Value;

        /// <summary>
        /// Date drops the time part of DateTime.MaxValue, which gives midnight of its last day.
        /// </summary>
        private static readonly DateTime JournalEnd = DateTime.MaxValue.Date;
    }
}
