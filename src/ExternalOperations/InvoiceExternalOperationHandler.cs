/*
 * Exposes six plugin operations to other terminals as byte-array external operations. StartAsync
 * registers each one under the plugin's name, and StopAsync disposes all the registration handles
 * collected in one shared composite. Every call goes through one generic executor, which
 * deserializes the request, invokes the matching document, journal or taxpayer method, and wraps
 * the result or any exception in a common success/error envelope serialized back to bytes.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// Hosted service, which sets up the invoice external operations.
    /// This service is activated/deactivated by the DI container.
    /// </summary>
    internal class InvoiceExternalOperationHandler : IHostedService
    {
        private readonly IInvoiceExternalOperations _documents;
        private readonly IInvoiceJournalOperations _journal;
        private readonly ITaxpayerOperations _taxpayer;
        /// <summary>
        /// Holds the handle from each registration. Once the composite is disposed, Rx disposes
        /// anything added later immediately, so registering again after StopAsync would not keep
        /// the operations alive.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public InvoiceExternalOperationHandler(
            IInvoiceExternalOperations documents,
            IInvoiceJournalOperations journal,
            ITaxpayerOperations taxpayer)
        {
            _documents = documents;
            _journal = journal;
            _taxpayer = taxpayer;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            RegisterOperations();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        private void RegisterOperations()
        {
            _subscriptions.Add(RegisterOperation<QueryTaxpayerRequest, QueryTaxpayerResponse>("QueryTaxpayer", _taxpayer.QueryTaxpayer));
            _subscriptions.Add(RegisterOperation<CreateInvoiceRequest, DocumentResponse>("CreateInvoice", _documents.CreateInvoice));
            _subscriptions.Add(RegisterOperation<ReverseInvoiceRequest, DocumentResponse>("ReverseInvoice", _documents.ReverseInvoice));
            _subscriptions.Add(RegisterOperation<RetryInvoiceRequest, DocumentResponse>("RetryInvoice", _documents.RetryInvoice));
            _subscriptions.Add(RegisterOperation<GetInvoicesRequest, GetInvoicesResponse>("GetInvoices", _journal.GetInvoices));
            _subscriptions.Add(RegisterOperation<GetInvoiceRequest, GetInvoiceResponse>("GetInvoice", _journal.GetInvoice));
        }

        /// <summary>
        /// The operation name is the string callers use to invoke it. The lambda closes over the
        /// typed callback, so one executor serves every request/response pair.
        /// </summary>
        private IDisposable RegisterOperation<TRequest, TResult>(string operationName, Func<TRequest, TResult> callback)
            where TRequest : BaseOperationData
            where TResult : BaseOperationData
        {
            return PluginContext.Operations.RegisterExternalOperation(
                SettingsService.PluginName,
                operationName,
                p => Execute(p, callback));
        }

        private byte[] Execute<TRequest, TResult>(
            (byte[] data, string operationName, int timeoutSec, Guid callerTerminalId) callbackArgs,
            Func<TRequest, TResult> operation)
            where TRequest : BaseOperationData
            where TResult : BaseOperationData
        {
            PluginContext.Log.StartMethod();
            var response = new CommonResponse<TResult>();
            try
            {
                // Both null data and bytes that deserialize to null end in the ArgumentException
                // below, which the catch turns into a failure response instead of letting it
                // propagate.
                TRequest request = callbackArgs.data?.FromBytes<TRequest>();
                if (request == null)
                {
                    throw new ArgumentException("The request is empty or unreadable");
                }

                PluginContext.Log.DebugInfo(
                    $"Received message from {callbackArgs.callerTerminalId}",
                    request);
                // If the operation throws, the success flag is skipped and the error is reported
                // through the catch below.
                response.Response = operation.Invoke(request);
                response.IsSuccess = true;
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError(
                    $"External operation failed (caller terminal {callbackArgs.callerTerminalId})",
                    e);
                response.IsSuccess = false;
                // Callers receive only the exception type and message, for example
                // "ArgumentException: The request is empty or unreadable"; the full exception
                // object is passed to the log.
                response.Error = e.GetType().Name + ": " + e.Message;
            }

            PluginContext.Log.DebugInfo("Response message", response.LogView());
            PluginContext.Log.FinishMethod();
            // Logging and the byte conversion sit outside the try, so a failure here escapes to
            // the caller instead of becoming an error envelope.
            return (byte[])response;
        }
    }
}
