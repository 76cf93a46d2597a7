/*
 * Forwards invoice and taxpayer requests from this terminal to the main terminal of the host
 * group, using the front API's external-operation call, and hands back the host's parsed reply.
 * Each public method is a one-line wrapper around the generic Send and uses nameof on the
 * interface member as the operation name, so the name sent always matches that member's name. Send
 * logs the request, converts it to bytes, makes the call and deserializes the reply into
 * CommonResponse of the matching response type. The destination terminal is resolved once, in the
 * constructor, and reused for every call.
 */
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;

/// <summary>
/// Invokes external operations on the host machine (terminal marked as main).
/// </summary>
internal class InvoiceExternalOperationsSubscriptions : IInvoiceExternalOperationsSubscriptions
{
    private readonly ITerminal _destinationTerminal;

    public InvoiceExternalOperationsSubscriptions()
    {
        // When the host group has no main terminal, construction throws a DeviceException with a
        // localized message, so no instance exists without a destination.
        _destinationTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal
                               ?? throw new DeviceException(Language.MainTerminalNotFound);
    }

    /// <summary>
    /// Dispatches the request to the host and parses the reply back into the wire envelope.
    /// </summary>
    private CommonResponse<TResponse> Send<TRequest, TResponse>(string operationName, TRequest request)
        where TRequest : BaseOperationData
        where TResponse : BaseOperationData
    {
        PluginContext.Log.StartMethod();

        PluginContext.Log.DebugInfo("External operation request", request);

        // The request is converted with an explicit cast to byte[], which relies on a conversion
        // available for BaseOperationData; the numeric first argument is passed through unchanged
        // on every call.
        var reply = PluginContext.Operations.CallExternalOperation(
            21125801,
            SettingsService.PluginName,
            operationName,
            (byte[])request,
            _destinationTerminal);

        var parsed = reply.FromBytes<CommonResponse<TResponse>>();

        // The null-conditional lets a null parse result be logged without throwing; that null is
        // then returned to the caller as is.
        PluginContext.Log.DebugInfo("External operation response", parsed?.LogView());

        PluginContext.Log.FinishMethod();
        
        return parsed;
    }
    
    /// <summary>
    /// Every wrapper below follows this pattern, pairing one request type with its response type.
    /// </summary>
    public CommonResponse<QueryTaxpayerResponse> QueryTaxpayer(QueryTaxpayerRequest request)
        => Send<QueryTaxpayerRequest, QueryTaxpayerResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.QueryTaxpayer), request);

    public CommonResponse<DocumentResponse> CreateInvoice(CreateInvoiceRequest request)
        => Send<CreateInvoiceRequest, DocumentResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.CreateInvoice), request);

    public CommonResponse<DocumentResponse> ReverseInvoice(ReverseInvoiceRequest request)
        => Send<ReverseInvoiceRequest, DocumentResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.ReverseInvoice), request);

    public CommonResponse<DocumentResponse> RetryInvoice(RetryInvoiceRequest request)
        => Send<RetryInvoiceRequest, DocumentResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.RetryInvoice), request);

    public CommonResponse<GetInvoicesResponse> GetInvoices(GetInvoicesRequest request)
        => Send<GetInvoicesRequest, GetInvoicesResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.GetInvoices), request);

    public CommonResponse<GetInvoiceResponse> GetInvoice(GetInvoiceRequest request)
        => Send<GetInvoiceRequest, GetInvoiceResponse>(
            nameof(IInvoiceExternalOperationsSubscriptions.GetInvoice), request);
}
