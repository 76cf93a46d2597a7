/*
 * Issues szamlazz.hu invoices for the cheques the front prints, working as a cheque task processor
 * that is registered while the host runs. BeforeDoChequeAction records the past order of the
 * cheque and may block the payment by throwing. AfterDoChequeAction takes that record back, skips
 * failed or cancelled cheques, and then either fixes an earlier invoice for a refund (correction
 * or reversal) or builds and sends a new invoice request. Every answer passes through Answered
 * before kind-specific handling. Failures are logged and shown to the cashier as popups instead of
 * being thrown, so _pastOrders is the only state carried from the Before call to the After call of
 * the same cheque.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
using Resto.Front.Api.UI;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;

namespace Resto.Front.Api.SzamlazzInvocePlugin
{
    /// <summary>
    /// Acts as both an IHostedService and an IChequeTaskProcessor, so the host's start and stop
    /// calls control when the cheque callbacks are registered.
    /// </summary>
    internal class SzamlazzChequeTaskProcessor : IChequeTaskProcessor, IHostedService
    {
        /// <summary>
        /// How a return is handled: the szamlazz.hu operation and the words used to log it.
        /// </summary>
        private sealed class Return
        {
            public Return(string operation, string verb, string done)
            {
                Operation = operation;
                Verb = verb;
                Done = done;
            }

            /// <summary>
            /// Used as the call name in the TryCall and Answered log lines, and as the label for
            /// the refused-answer log.
            /// </summary>
            public string Operation { get; }
            /// <summary>
            /// Fills the "nothing to ..." log line when szamlazz.hu has nothing to do.
            /// </summary>
            public string Verb { get; }
            /// <summary>
            /// Fills both the failure text "the invoice was not ..." and the success log line.
            /// </summary>
            public string Done { get; }
        }

        /// <summary>
        /// The method name of the szamlazz.hu call.
        /// </summary>
        private const string CreateInvoiceCall = "CreateInvoice";

        /// <summary>
        /// Correcting the invoice of a returned order.
        /// </summary>
        private static readonly Return Correction = new Return(CreateInvoiceCall, "correct", "corrected");

        /// <summary>
        /// Reversing the invoice of a fully returned order.
        /// </summary>
        private static readonly Return Reversal = new Return("ReverseInvoice", "reverse", "reversed");

        private readonly IInvoiceDataManager _invoiceDataManager;
        private readonly IInvoiceRequestFactory _requestFactory;
        private readonly IInvoiceExternalOperationsSubscriptions _operations;
        /// <summary>
        /// Built from the same three dependencies as this processor, and checked only in
        /// BeforeDoChequeAction.
        /// </summary>
        private readonly PaymentBlock _paymentBlock;

        public SzamlazzChequeTaskProcessor(
            IInvoiceDataManager invoiceDataManager,
            IInvoiceRequestFactory requestFactory,
            IInvoiceExternalOperationsSubscriptions operations)
        {
            _invoiceDataManager = invoiceDataManager;
            _requestFactory = requestFactory;
            _operations = operations;
            _paymentBlock = new PaymentBlock(invoiceDataManager, requestFactory, operations);
        }

        public bool IsPrimary => false;

        /// <summary>
        /// Holds the registration made in StartAsync. Once a CompositeDisposable is disposed, it
        /// disposes anything added later at once, so calling StartAsync after StopAsync on this
        /// instance leaves no lasting registration.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The returned disposable is kept so that StopAsync can release the registration.
            _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(this));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The past orders remembered in BeforeDoChequeAction and taken back in AfterDoChequeAction.
        /// </summary>
        private readonly PastOrders _pastOrders = new PastOrders();

        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            ChequeTaskLog.Before(chequeTask, chequeExtensions);

            // A failure to remember is only logged so that it cannot stop the cheque. The later
            // Take then has nothing to give back, and a refund with no past order is handled as a
            // full reversal.
            try
            {
                _pastOrders.Remember(chequeTask, chequeExtensions);
            }
            catch (Exception exception)
            {
                PluginContext.Log.DebugError($"Order {chequeTask?.OrderId}: couldn't remember the past order", exception);
            }

            // Runs after the past order is remembered, so the record exists even for a blocked
            // cheque. A non-null message is thrown, not returned in the result.
            var blockMessage = _paymentBlock.Find(chequeTask);
            if (blockMessage != null)
            {
                throw new PaymentActionFailedException(blockMessage, true);
            }

            return new BeforeDoChequeActionResult();
        }

        /// <summary>
        /// Every exception below is caught here, logged and turned into a popup, so the caller
        /// never sees an invoice failure. A NotImplementedException from any depth is reported as
        /// an unsupported document kind rather than as a failed invoice.
        /// </summary>
        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.StartMethod();

                ChequeTaskLog.After(chequeTask, result);

                // Take runs before any check of success or cancellation, so the remembered entry
                // is used up on every After call, even when no invoice follows.
                var pastOrderId = _pastOrders.Take(chequeTask);
                ProcessCheque(chequeTask, pastOrderId, result, viewManager);
            }
            catch (NotImplementedException exception)
            {
                PluginContext.Log.DebugError($"Order {chequeTask?.OrderId}: no invoice, the document kind is not supported", exception);
                Show(viewManager, Language.DocumentKindNotSupported);
            }
            catch (Exception exception)
            {
                PluginContext.Log.DebugError($"Order {chequeTask?.OrderId}: the invoice failed", exception);
                Show(viewManager, Language.InvoiceNotIssued);
            }
            finally
            {
                PluginContext.Log.FinishMethod();
            }
        }

        private void ProcessCheque(ChequeTask chequeTask, Guid? pastOrderId, PostResult result, IViewManager viewManager)
        {
            // A null result counts as a failure. Cancelled cheques never produce or fix an
            // invoice.
            if (result?.Success != true || chequeTask.IsCancellation)
            {
                PluginContext.Log.DebugInfo(
                    $"Order {chequeTask.OrderId}: no invoice, success {result?.Success}, cancellation {chequeTask.IsCancellation}");
                return;
            }

            var kind = _requestFactory.GetChequeKind(chequeTask);
            PluginContext.Log.DebugInfo($"Order {chequeTask.OrderId}: {kind} cheque");

            // Refunds bypass CreateRequest and the buyer check, because they act on the invoice of
            // an earlier order.
            if (kind == ChequeKind.Refund)
            {
                ProcessRefund(chequeTask, pastOrderId, viewManager);
                return;
            }

            var request = CreateRequest(chequeTask, kind);
            // A null request is possible only for a Prepayment or Sale cheque whose order has no
            // stored buyer. CreateRequest has already logged it, so nothing is shown to the
            // cashier.
            if (request == null)
            {
                return;
            }

            if (!TryCall(() => _operations.CreateInvoice(request), chequeTask.OrderId, CreateInvoiceCall, viewManager, out var response))
            {
                return;
            }

            // Handling follows request.Kind, the kind the factory put on the request, and not the
            // ChequeKind chosen above.
            HandleResponse(chequeTask.OrderId, request.Kind, response, viewManager);
        }

        private CreateInvoiceRequest CreateRequest(ChequeTask chequeTask, ChequeKind kind)
        {
            // TryGet may find no stored data for the order, and then buyer is null.
            var buyer = _invoiceDataManager.TryGet(chequeTask.OrderId)?.Buyer;

            // A final invoice is requested even without buyer details, and the null buyer is
            // passed on to the factory.
            if (kind == ChequeKind.Final)
            {
                return _requestFactory.CreateFinal(chequeTask, buyer);
            }

            if (buyer == null)
            {
                PluginContext.Log.DebugInfo($"Order {chequeTask.OrderId} has no invoice details");
                return null;
            }

            // Every kind that reaches this point other than Prepayment, including any kind added
            // later, is built as a sale.
            return kind == ChequeKind.Prepayment
                ? _requestFactory.CreatePrepayment(chequeTask, buyer)
                : _requestFactory.CreateSale(chequeTask, buyer);
        }

        /// <summary>
        /// Fixes the invoice of a refund: when the order of the check was itself returned, its invoice
        /// is corrected, otherwise the whole order was returned and its invoice is reversed.
        /// </summary>
        private void ProcessRefund(ChequeTask chequeTask, Guid? pastOrderId, IViewManager viewManager)
        {
            // The original order id is worked out from the cheque and the remembered id, but only
            // whether pastOrderId has a value chooses between correction and reversal.
            var orderId = PastOrders.OriginalOrderId(chequeTask, pastOrderId);

            if (pastOrderId.HasValue)
            {
                CorrectReturned(chequeTask, orderId, viewManager);
            }
            else
            {
                ReverseReturned(chequeTask, orderId, viewManager);
            }
        }

        /// <summary>
        /// The products of the cheque were returned: the invoice is corrected.
        /// </summary>
        private void CorrectReturned(ChequeTask chequeTask, Guid orderId, IViewManager viewManager)
        {
            PluginContext.Log.DebugInfo(
                $"Order {chequeTask.OrderId}: product return of order {orderId}, correcting its invoice");

            var request = _requestFactory.CreateCorrection(chequeTask, orderId);
            // A correction with no lines is skipped before any call, so szamlazz.hu is never asked
            // to correct nothing.
            if (request.Lines.Count == 0)
            {
                PluginContext.Log.DebugInfo(
                    $"Order {orderId}: the product return has no lines, nothing to correct");
                return;
            }

            if (!TryCall(() => _operations.CreateInvoice(request), orderId, Correction.Operation, viewManager, out var response))
            {
                return;
            }

            HandleReturnResponse(orderId, Correction, response, viewManager);
        }

        /// <summary>
        /// The order of the cheque was returned entirely: its invoice is reversed.
        /// </summary>
        private void ReverseReturned(ChequeTask chequeTask, Guid orderId, IViewManager viewManager)
        {
            PluginContext.Log.DebugInfo(
                $"Order {chequeTask.OrderId}: full return of order {orderId}, reversing its invoice");

            var request = _requestFactory.CreateReverse(chequeTask, orderId);
            // Reversal uses its own ReverseInvoice operation, while correction reuses
            // CreateInvoice. Both end in HandleReturnResponse with their own Return wording.
            if (!TryCall(() => _operations.ReverseInvoice(request), orderId, Reversal.Operation, viewManager, out var response))
            {
                return;
            }

            HandleReturnResponse(orderId, Reversal, response, viewManager);
        }

        /// <summary>
        /// Only the call itself is guarded here: any exception becomes a logged error plus the
        /// InvoiceNoAnswer popup, with a null response and false. Callers must return on false,
        /// because the response is not set.
        /// </summary>
        private static bool TryCall(
            Func<CommonResponse<DocumentResponse>> call,
            Guid orderId,
            string operation,
            IViewManager viewManager,
            out CommonResponse<DocumentResponse> response)
        {
            try
            {
                response = call();
                return true;
            }
            catch (Exception exception)
            {
                PluginContext.Log.DebugError($"Order {orderId}: {operation} call failed", exception);
                Show(viewManager, Language.InvoiceNoAnswer);
                response = null;
                return false;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: no answer, nothing to do, failure, success. For
        /// example, a reversal that answers with IsSuccess false logs "the invoice was not
        /// reversed" and shows the szamlazz.hu reason.
        /// </summary>
        private static void HandleReturnResponse(
            Guid orderId,
            Return kind,
            CommonResponse<DocumentResponse> response,
            IViewManager viewManager)
        {
            var document = Answered(orderId, kind.Operation, response, viewManager);
            if (document == null)
            {
                return;
            }

            if (document.NothingToDo)
            {
                PluginContext.Log.DebugInfo($"Order {orderId}: nothing to {kind.Verb}");
                return;
            }

            if (!document.IsSuccess)
            {
                NotIssued(orderId, $"the invoice was not {kind.Done}", document, viewManager);
                return;
            }

            PluginContext.Log.DebugInfo($"Order {orderId}: invoice {kind.Done} by {document.Document?.Kind} {document.InvoiceNumber}");
        }

        /// <summary>
        /// Unlike the return path, NothingToDo returns here without logging. PrepaymentUnfinished
        /// is checked before IsSuccess, so that refusal gets its own error popup instead of the
        /// generic not-issued message.
        /// </summary>
        private void HandleResponse(
            Guid orderId,
            InvoiceKind kind,
            CommonResponse<DocumentResponse> response,
            IViewManager viewManager)
        {
            var document = Answered(orderId, CreateInvoiceCall, response, viewManager);
            if (document == null)
            {
                return;
            }

            if (document.NothingToDo)
            {
                return;
            }

            if (document.PrepaymentUnfinished)
            {
                PluginContext.Log.DebugWarn(
                    $"Order {orderId}: the final invoice was refused, a prepayment of the order is unfinished");
                Show(viewManager, Language.FinalPrepaymentUnfinished, asError: true);
                return;
            }

            if (!document.IsSuccess)
            {
                NotIssued(orderId, "the invoice was not issued", document, viewManager);
                return;
            }

            // Prepayment invoices keep the stored invoice data, so the buyer is still there when
            // the final invoice of the same order is requested.
            if (kind == InvoiceKind.Prepayment)
            {
                if (document.AlreadyExisted)
                {
                    PluginContext.Log.DebugWarn(
                        $"Order {orderId}: the prepayment invoice already existed, nothing was sent",
                        document);
                    Show(viewManager, string.Format(Language.PrepaymentAlreadyExists, document.InvoiceNumber), asError: true);
                    return;
                }

                PluginContext.Log.DebugInfo($"Order {orderId}: prepayment invoice {document.InvoiceNumber} issued");
                return;
            }

            // For non-prepayment kinds the stored data is removed before AlreadyExisted is
            // checked. It is therefore dropped both when a new invoice was issued and when an
            // existing one was found.
            _invoiceDataManager.Remove(orderId);

            if (document.AlreadyExisted)
            {
                PluginContext.Log.DebugWarn(
                    $"Order {orderId}: the invoice already existed, nothing was sent",
                    document);
                Show(viewManager, string.Format(Language.InvoiceAlreadyExists, document.InvoiceNumber), asError: true);
                return;
            }

            PluginContext.Log.DebugInfo($"Order {orderId}: invoice {document.InvoiceNumber} issued");
        }

        /// <summary>
        /// Checks that szamlazz.hu answered, or tells the cashier why.
        ///
        /// When there is no answer there is nothing to do, the cashier decides what follows.
        /// </summary>
        private static DocumentResponse Answered(
            Guid orderId,
            string operation,
            CommonResponse<DocumentResponse> response,
            IViewManager viewManager)
        {
            // Both a successful envelope and a non-null payload are required. A success with no
            // payload is treated like a missing answer.
            if (response?.IsSuccess == true && response.Response != null)
            {
                return response.Response;
            }

            PluginContext.Log.DebugError($"Order {orderId}: {operation} refused", response?.Error);
            // The refused popup is shown quietly, not as an error, so the cashier can decide what
            // follows.
            Show(viewManager, RefusedMessage(response), asError: false);
            return null;
        }

        /// <summary>
        /// The invoice was not issued.
        /// 
        /// The reason szamlazz.hu attached is carried into the cashier message instead of being written to
        /// the trace only.
        /// </summary>
        private static void NotIssued(Guid orderId, string what, DocumentResponse document, IViewManager viewManager)
        {
            PluginContext.Log.DebugWarn($"Order {orderId}: {what}", document);

            // The error kind, code and message from szamlazz.hu are passed to CashierMessages to
            // build the popup text.
            Show(viewManager, CashierMessages.InvoiceNotIssued(document.ErrorKind, document.ErrorCode, document.ErrorMessage));
        }

        /// <summary>
        /// Distinguishes "no answer" from "refused". For a null response, or IsSuccess true with a
        /// null payload, this gives InvoiceNoAnswer. Only IsSuccess false gives InvoiceRefused.
        /// </summary>
        private static string RefusedMessage(CommonResponse<DocumentResponse> response)
            => response == null || response.IsSuccess ? Language.InvoiceNoAnswer : Language.InvoiceRefused;

        /// <summary>
        /// The cashier is told about the invoice of this cheque, loudly or quietly.
        /// </summary>
        private static void Show(IViewManager viewManager, string message, bool asError = false)
        {
            // Show never throws: a missing view manager is only logged, and any popup failure is
            // caught and logged, so the catch blocks of AfterDoChequeAction can call it safely.
            try
            {
                if (viewManager == null)
                {
                    PluginContext.Log.DebugWarn($"No view manager to show: {message}");
                    return;
                }

                // Error popups are reserved for cases the cashier must act on: an unfinished
                // prepayment or an invoice that already exists. Everything else, including the
                // not-issued messages, uses the titled OK popup.
                if (asError)
                {
                    viewManager.ShowErrorPopup(message);
                }
                else
                {
                    viewManager.ShowOkPopup(Language.MessageTitle, message);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.DebugError($"Couldn't show the message '{message}'", exception);
            }
        }

        /// <summary>
        /// The other cash register callbacks do nothing. The FFD 1.1 correction check returns an
        /// empty result, so those operations carry on without any invoice work.
        /// </summary>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            return new BeforeDoChequeActionResult();
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
