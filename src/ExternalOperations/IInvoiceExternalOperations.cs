using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// Issuing, reversing and retrying documents on the main terminal, behind the external
    /// operations of the same names.
    /// </summary>
    internal interface IInvoiceExternalOperations
    {
        /// <summary>Issues a sale, prepayment, final or corrective invoice of an order.</summary>
        DocumentResponse CreateInvoice(CreateInvoiceRequest request);

        /// <summary>Reverses the active invoice of an order, or corrects what is left of it.</summary>
        DocumentResponse ReverseInvoice(ReverseInvoiceRequest request);

        /// <summary>Sends a pending or failed document again.</summary>
        DocumentResponse RetryInvoice(RetryInvoiceRequest request);
    }
}
