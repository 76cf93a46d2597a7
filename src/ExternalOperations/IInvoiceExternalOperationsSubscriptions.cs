using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// The external operations as any terminal calls them: each call goes to the main terminal and
    /// answers its envelope, with the result or the error. The member names are the operation
    /// names.
    /// </summary>
    internal interface IInvoiceExternalOperationsSubscriptions
    {
        /// <summary>See <see cref="ITaxpayerOperations.QueryTaxpayer"/>.</summary>
        CommonResponse<QueryTaxpayerResponse> QueryTaxpayer(QueryTaxpayerRequest request);

        /// <summary>See <see cref="IInvoiceExternalOperations.CreateInvoice"/>.</summary>
        CommonResponse<DocumentResponse> CreateInvoice(CreateInvoiceRequest request);

        /// <summary>See <see cref="IInvoiceExternalOperations.ReverseInvoice"/>.</summary>
        CommonResponse<DocumentResponse> ReverseInvoice(ReverseInvoiceRequest request);

        /// <summary>See <see cref="IInvoiceExternalOperations.RetryInvoice"/>.</summary>
        CommonResponse<DocumentResponse> RetryInvoice(RetryInvoiceRequest request);

        /// <summary>See <see cref="IInvoiceJournalOperations.GetInvoices"/>.</summary>
        CommonResponse<GetInvoicesResponse> GetInvoices(GetInvoicesRequest request);

        /// <summary>See <see cref="IInvoiceJournalOperations.GetInvoice"/>.</summary>
        CommonResponse<GetInvoiceResponse> GetInvoice(GetInvoiceRequest request);
    }
}
