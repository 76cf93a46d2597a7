using System;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// Builds invoice requests from till cheques and decides which invoice kind a cheque becomes.
    /// </summary>
    internal interface IInvoiceRequestFactory
    {
        /// <summary>
        /// Which invoice a cheque becomes: sale, prepayment, final or refund.
        /// </summary>
        ChequeKind GetChequeKind(ChequeTask chequeTask);

        /// <summary>
        /// Whether the cheque's order has another prepayment than the cheque's own, and whether it
        /// is still in force or cancelled.
        /// </summary>
        OtherPrepayment FindOtherPrepayment(ChequeTask chequeTask);

        /// <summary>
        /// A sale invoice; the buyer is required.
        /// </summary>
        CreateInvoiceRequest CreateSale(ChequeTask chequeTask, InvoiceBuyerData buyer);

        /// <summary>
        /// A prepayment invoice, every line with the prepayment VAT code; the buyer is required.
        /// </summary>
        CreateInvoiceRequest CreatePrepayment(ChequeTask chequeTask, InvoiceBuyerData buyer);

        /// <summary>
        /// A final invoice over the whole order; the buyer may be null.
        /// </summary>
        CreateInvoiceRequest CreateFinal(ChequeTask chequeTask, InvoiceBuyerData buyer);

        /// <summary>
        /// Whether the cheque's payment maps to a single Agent payment method.
        /// </summary>
        PaymentCheck CheckPayment(ChequeTask chequeTask);

        /// <summary>
        /// The reversal (storno) of the invoice of the given order.
        /// </summary>
        ReverseInvoiceRequest CreateReverse(ChequeTask chequeTask, Guid orderId);

        /// <summary>
        /// A correction invoice of the given order, with the returned lines made negative.
        /// </summary>
        CreateInvoiceRequest CreateCorrection(ChequeTask chequeTask, Guid orderId);

        /// <summary>
        /// The external id of the order's invoice of the given kind: order id, dash, kind code.
        /// </summary>
        string GetExternalId(Guid orderId, InvoiceKind kind);
    }
}
