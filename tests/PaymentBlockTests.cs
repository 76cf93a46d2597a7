/*
 * Runs PaymentBlock.Find on a cheque built from each row and checks the text that stops the
 * cheque, or null when it passes. Invoice details saved in an InvoiceDataManager decide whether
 * the order is checked at all. The order's earlier payments travel with the cheque. The main
 * terminal's journal answers a GetInvoices call only in rows that give a stored prepayment status.
 * The block gets the details, the request factory and a subscriptions object, and does all its
 * reading in the single Find call.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Collections.Generic;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;

    using Xunit;

    /// <summary>
    /// The check before the cheque: which cheques of orders with invoice details are stopped, and
    /// with what text for the cashier.
    /// </summary>
    public class PaymentBlockTests
    {
        /// <summary>
        /// Cancellations, refunds and orders without details pass whatever they hold. An earlier
        /// payment that finished, or a journal prepayment in Error, gives the second-prepayment
        /// text. A rolled-back payment, or a journal prepayment in Cancelled, gives the
        /// after-cancelled text. With no journal answer, the split cash and card row falls to the
        /// mixed-payment rule. A voucher is refused by its type, and a cheque with no payment
        /// passes.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, "O1000:New|P1000:Finished", null, "Cash:1000", null)] // cancellation
        [InlineData(false, true, true, "", null, "Cash:500|Card:500", null)] // refund
        [InlineData(false, false, false, "", null, "Cash:500|Card:500", null)] // no invoice details
        [InlineData(false, false, true, "O1000:New|P1000:Finished", null, "Cash:1000", nameof(Language.SecondPrepaymentNotAllowed))]
        [InlineData(false, false, true, "O1000:New|P1000:Rolledback", null, "Cash:1000", nameof(Language.PrepaymentAfterCancelledNotAllowed))]
        [InlineData(false, false, true, "O1000:New", "Error", "Cash:1000", nameof(Language.SecondPrepaymentNotAllowed))]
        [InlineData(false, false, true, "O1000:New", "Cancelled", "Cash:1000", nameof(Language.PrepaymentAfterCancelledNotAllowed))]
        [InlineData(false, false, true, "O1000:New", null, "Cash:500|Card:500", nameof(Language.MixedPaymentNotSupported))] // the journal did not answer
        [InlineData(false, false, true, "P4000:Finished", null, "Cash:1000", null)] // a final cheque may follow a prepayment
        [InlineData(false, false, true, "", null, "Voucher:1000", nameof(Language.PaymentTypeNotSupported))]
        [InlineData(false, false, true, "", null, "", null)] // no payment to check
        public void Cheque_of_an_order_with_invoice_details_is_stopped_with_the_reason(bool cancellation, bool refund, bool withDetails,
            string orderPayments, string storedPrepayment, string payments, string expected)
        {
            var front = TestFront.Front;
            // The row's strings become the order's earlier payments and the cheque's own payments.
            var cheque = InvoiceRequestFactoryTests.Cheque(orderPayments, cash: payments);
            cheque.IsCancellation = cancellation;
            cheque.IsRefund = refund;
            // Details are saved only in rows that want them; without them the block does not stop
            // the cheque.
            var details = new InvoiceDataManager(new SystemClock());
            if (withDetails)
                details.Save(new OrderInvoiceData { OrderId = cheque.OrderId, Buyer = TestData.Buyer() });
            var factory = InvoiceRequestFactoryTests.Factory();
            var block = new PaymentBlock(details, factory, new InvoiceExternalOperationsSubscriptions());

            // The text is assigned inside the using, so the journal registration is already
            // removed when the assertion runs and the next row starts without it.
            string text;
            // The main terminal's journal, when it answers: the order's prepayment invoice, the
            // order's sale and another order's prepayment.
            using (storedPrepayment == null ? null : front.Operations.RegisterExternalOperation("SzamlazzInvoicePlugin", "GetInvoices",
                       call => new CommonResponse<GetInvoicesResponse>
                       {
                           IsSuccess = true,
                           Response = new GetInvoicesResponse
                           {
                               Documents = new List<DocumentSummary>
                               {
                                   Stored(cheque.OrderId, "-ES", (DocumentStatus)Enum.Parse(typeof(DocumentStatus), storedPrepayment)),
                                   Stored(cheque.OrderId, "-SZ", DocumentStatus.Success),
                                   Stored(Guid.NewGuid(), "-ES", DocumentStatus.Success)
                               }
                           }
                       }))
            {
                text = block.Find(cheque);
            }

            // The mixed and unsupported-type texts are followed, on a new line, by the hint to
            // change the payment or clear the details. The unsupported-type text also gets the
            // payment type's name, here Voucher, as its format argument.
            var change = Environment.NewLine + TestData.Text(nameof(Language.InvoiceChangePaymentOrClearDetails));
            Assert.Equal(expected == null ? null
                : expected == nameof(Language.MixedPaymentNotSupported) ? TestData.Text(expected) + change
                : expected == nameof(Language.PaymentTypeNotSupported) ? string.Format(TestData.Text(expected), "Voucher") + change
                : TestData.Text(expected), text);
        }

        /// <summary>
        /// A journal entry for an order: its external id is the order id as 32 hex digits followed
        /// by the kind suffix, and its status is the one given.
        /// </summary>
        private static DocumentSummary Stored(Guid orderId, string kind, DocumentStatus status) =>
            new DocumentSummary { OrderId = orderId, ExternalId = orderId.ToString("N") + kind, Status = status };
    }
}
