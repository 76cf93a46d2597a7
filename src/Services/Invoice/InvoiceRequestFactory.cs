/*
 * Turns a fiscal cheque task into requests for an external invoicing service. It classifies the
 * cheque as refund, sale, prepayment or final invoice. It builds lines from the cheque's sales, or
 * from the order's position lines for a final invoice, and maps the paid payment type to an
 * invoice payment method. It also derives a per-order, per-kind external id. Order and payment
 * state is read fresh through PluginContext.Operations on every call, so results follow the
 * order's current state; the class itself keeps only its injected services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

#nullable enable
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice
{
    /// <summary>
    /// Public entry points validate their arguments and then share the private Create path;
    /// correction and reverse requests are built separately and carry no external id or payment
    /// method.
    /// </summary>
    internal class InvoiceRequestFactory : IInvoiceRequestFactory
    {
        /// <summary>
        /// Supplies the per-line VAT code and the fixed VAT code that overrides every prepayment
        /// line.
        /// </summary>
        private readonly IVatManager _vatManager;
        /// <summary>
        /// Maps a cheque payment type name to an invoice payment method; names it does not know
        /// yield a NotMapped check.
        /// </summary>
        private readonly IPaymentTypeManager _paymentTypeManager;
        /// <summary>
        /// Fallback date source when the cheque carries no operation time.
        /// </summary>
        private readonly IClock _clock;
        /// <summary>
        /// Builds the position lines of a whole order; used only for final invoices.
        /// </summary>
        private readonly IInvoiceLinesFactory _invoiceLinesFactory;

        public InvoiceRequestFactory(IVatManager vatManager, IPaymentTypeManager paymentTypeManager, IClock clock,
            IInvoiceLinesFactory invoiceLinesFactory)
        {
            _vatManager = vatManager;
            _paymentTypeManager = paymentTypeManager;
            _clock = clock;
            _invoiceLinesFactory = invoiceLinesFactory;
        }

        /// <summary>
        /// Az adott fiscal cheque-hez megadja a számlázz.hu -s számla típusát, azaz melyik végpontra tudom majd meghívni.
        /// Lehet rendelés-előleg (pre-payment), vagy végszámla (final) vagy szimpla számla (sale)
        /// </summary>
        public ChequeKind GetChequeKind(ChequeTask chequeTask)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            //Ha visszatérítés, akkor nem érdekes a többi feltétel
            if (chequeTask.IsRefund)
                return ChequeKind.Refund;

            //Kifizetések alapján
            
            if (IsFullPrepayment(chequeTask))
                return ChequeKind.Sale;

            // Any own prepayment id, or any single sale moved to or from a prepayment, marks the
            // cheque as a prepayment.
            if (chequeTask.PrepaymentIds?.Count > 0 || chequeTask.Sales?.Any(IsPrepaymentSale) == true)
                return ChequeKind.Prepayment;
            
            // A cheque that consumes prepaid money closes the order with a final invoice.
            if (chequeTask.PrepaymentSum > 0)
                return ChequeKind.Final;
            
            // Rolled-back and rolling-back prepays are ignored; with none left, the cheque is an
            // ordinary sale.
            var ordersPrepayPayments = GetOrderPrepays(chequeTask.OrderId);
            if (ordersPrepayPayments.Count == 0)
                return ChequeKind.Sale;
            
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            // Example: order total 10000, one prepay of 3000. A cheque of 3000 matches the prepay
            // and not the order, so it is a Prepayment; a cheque of 10000 is Final. If the order
            // is not found, only the prepay match decides.
            if (!ordersPrepayPayments.Any(p => p.Sum == chequeTask.ResultSum) ||
                order?.ResultSum == chequeTask.ResultSum)
                return ChequeKind.Final;

            return ChequeKind.Prepayment;
        }

        /// <summary>
        /// Megvizsgálja hogy a teljes előfizetés volt-e. Ez akkor állapítható meg ha a sales tagok TransferType-ja
        /// FromPrepayment
        /// </summary>
        private static bool IsFullPrepayment(ChequeTask chequeTask)
        {
            var sales = chequeTask.Sales;
            if (sales == null || sales.Count == 0)
                return false;
            // All() would be true on an empty list, hence the explicit empty check above.
            return sales.All(s => s.TransferType == ChequeTransferType.FromPrepayment);
        }

        private static bool IsPrepaymentSale(ChequeSale sale)
        {
            return sale.TransferType == ChequeTransferType.FromPrepayment ||
                   sale.TransferType == ChequeTransferType.FromPrepaymentNotAccounted ||
                   sale.TransferType == ChequeTransferType.ReturnFromPrepayment;
        }

        /// <summary>
        /// Looks at prepays on the same order that this cheque does not own. Example: one
        /// Rolledback and one WaitingForRollback prepay gives Cancelled; any Finished one gives
        /// Active.
        /// </summary>
        public OtherPrepayment FindOtherPrepayment(ChequeTask chequeTask)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            // A null id list counts as owning no prepays.
            var own = chequeTask.PrepaymentIds ?? new List<Guid>();
            var otherPrepays = GetOrderPayments(chequeTask.OrderId)
                .Where(p => p.IsPrepay && !own.Contains(p.Id) &&
                            (p.Status == PaymentStatus.Finished || p.Status == PaymentStatus.WaitingForRollback ||
                             p.Status == PaymentStatus.Rolledback))
                .ToList();
            if (otherPrepays.Count == 0)
                return OtherPrepayment.None;

            PluginContext.Log.DebugInfo($@"Order {chequeTask.OrderId}: other prepay payments",
                otherPrepays.Select(p => new
                {
                    Id = p.Id,
                    Status = p.Status.ToString(),
                    Sum = p.Sum
                }));
            
            if (!otherPrepays.Any(p => p.Status == PaymentStatus.Finished))
                return OtherPrepayment.Cancelled;

            return OtherPrepayment.Active;
        }

        /// <summary>
        /// Unlike FindOtherPrepayment, this keeps prepays of every status except the two rollback
        /// ones.
        /// </summary>
        private static List<IPaymentItem> GetOrderPrepays(Guid orderId)
        {
            return GetOrderPayments(orderId)
                .Where(p => p.IsPrepay && p.Status != PaymentStatus.WaitingForRollback &&
                            p.Status != PaymentStatus.Rolledback).ToList();
        }

        private static IEnumerable<IPaymentItem> GetOrderPayments(Guid orderId)
        {
            // An empty order id or an order that cannot be found both yield no payments rather
            // than an error.
            if (orderId == Guid.Empty)
                return Array.Empty<IPaymentItem>();
            
            var payments = PluginContext.Operations.TryGetOrderById(orderId)?.Payments;
            return payments ?? Enumerable.Empty<IPaymentItem>();
        }

        public CreateInvoiceRequest CreateSale(ChequeTask chequeTask, InvoiceBuyerData? buyer)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            // Sale and prepayment invoices require a buyer; only CreateFinal accepts null.
            if (buyer == null)
                throw new ArgumentNullException(nameof(buyer));

            return Create(chequeTask, InvoiceKind.Sale, buyer);
        }

        public CreateInvoiceRequest CreatePrepayment(ChequeTask chequeTask, InvoiceBuyerData? buyer)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            if (buyer == null)
                throw new ArgumentNullException(nameof(buyer));

            var request = Create(chequeTask, InvoiceKind.Prepayment, buyer);

            // Overwrites the VAT codes that CreateLine chose per product, so every prepayment line
            // carries the prepayment code.
            foreach (var line in request.Lines)
            {
                line.VatCode = _vatManager.PrepaymentVatCode;
            }

            return request;
        }

        public CreateInvoiceRequest CreateFinal(ChequeTask chequeTask, InvoiceBuyerData? buyer)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            return Create(chequeTask, InvoiceKind.Final, buyer);
        }

        private CreateInvoiceRequest Create(ChequeTask chequeTask, InvoiceKind kind, InvoiceBuyerData? buyer)
        {
            // Final invoices list the whole order, while other kinds list only this cheque's
            // sales.
            var lines = kind == InvoiceKind.Final ? CreateFinalLines(chequeTask) : CreateLines(chequeTask);
            return new CreateInvoiceRequest
            {
                Kind = kind,
                OrderId = chequeTask.OrderId,
                OrderNumber = chequeTask.OrderNumber.ToString(CultureInfo.InvariantCulture),
                Date = GetDate(chequeTask),
                PaymentMethod = kind == InvoiceKind.Final ? GetFinalPaymentMethod(chequeTask, buyer) : GetPaymentMethod(CheckPayment(chequeTask)),
                Buyer = buyer == null ? null : WithDefaultCountry(buyer),
                Lines = lines,
                ExternalId = GetExternalId(chequeTask.OrderId, kind)
            };
        }

        private DateTime GetDate(ChequeTask chequeTask)
        {
            // An unset operation time (DateTime default) falls back to the injected clock.
            return chequeTask.OperationTime != default(DateTime) ? chequeTask.OperationTime : _clock.Now;
        }

        private List<InvoiceLineData> CreateLines(ChequeTask chequeTask)
        {
            // Sales that CreateLine rejects as empty (null) are dropped.
            var lines = (chequeTask.Sales ?? new List<ChequeSale>()).Select(CreateLine).Where(line => line != null)
                .ToList();
            var lineTotalSum = lines.Sum(line => line.GrossAmount);
            // A mismatch, e.g. from rounding, is only logged; the lines are still used as built.
            if (lineTotalSum != chequeTask.ResultSum)
            {
                PluginContext.Log.DebugWarn($@"The lines of order {chequeTask.OrderId} add up to {lineTotalSum}, the cheque to {chequeTask.ResultSum} (rounding {chequeTask.RoundSum}, prepayment {chequeTask.PrepaymentSum})");
            }

            return lines;
        }

        
        private List<InvoiceLineData> CreateFinalLines(ChequeTask chequeTask)
        {
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            if (order is null)
                throw new InvalidOperationException($"Order {chequeTask.OrderId} is not found: the lines of the final invoice cannot be built");
            
            // Position lines with both zero quantity and zero amount are dropped; a zero-quantity
            // line with a nonzero amount is kept.
            var lines = _invoiceLinesFactory.GetPositionLines(order)
            .Where(line => line.Quantity != 0 || line.GrossAmount != 0).ToList();
            var lineTotalSum = lines.Sum(line => line.GrossAmount);
            // The final invoice covers the whole order, so its lines are compared to cheque plus
            // prepayment. Example: cheque 7000 and prepayment 3000 should match lines totalling
            // 10000.
            var receiptTotalSum = chequeTask.ResultSum + chequeTask.PrepaymentSum;
            if (lineTotalSum != receiptTotalSum)
            {
                PluginContext.Log.DebugWarn($@"The lines of order {chequeTask.OrderId} add up to {lineTotalSum}, the cheque and the prepayment to {receiptTotalSum} (cheque {chequeTask.ResultSum}, rounding {chequeTask.RoundSum}, prepayment {chequeTask.PrepaymentSum})");
            }

            return lines;
        }

        
        private InvoiceLineData? CreateLine(ChequeSale sale)
        {
            // A missing amount counts as one unit.
            decimal quantity = sale.Amount ?? 1;
            // The ?? binds looser than the arithmetic, so a given Sum wins outright. Otherwise,
            // for example, price 1200 × 2 − discount 400 + increase 0 = 2000.
            decimal grossSum = 
                sale.Sum ?? (sale.Price ?? 0) * quantity - (sale.DiscountSum ?? 0) + (sale.IncreaseSum ?? 0);
            if (quantity == 0)
            {
                // A line with neither quantity nor sum is skipped; one with a sum but no quantity
                // cannot be invoiced and stops the whole request.
                if (grossSum == 0)
                {
                    PluginContext.Log.Warn($"This shouldn't apparently happen: {sale.Name} is missing everything");
                    return null;
                }

                throw new InvalidOperationException($@"Line '{sale.Name}' has no quantity but a sum of {grossSum}");
            }
            
            // No product lookup for an empty product id; the code and unit then come only from the
            // sale.
            var product = sale.ProductId == Guid.Empty ? null : PluginContext.Operations.TryGetProductById(sale.ProductId);
            return new InvoiceLineData()
            {
                Name = sale.Name,
                Code = sale.Code.TrimToNull() ?? product?.Number.TrimToNull(),
                Quantity = quantity,
                Unit = sale.MeasuringUnit?.Name.TrimToNull() ?? product?.MeasuringUnit?.Name.TrimToNull(),
                GrossAmount = grossSum,
                VatCode = _vatManager.GetVatCode(product, sale.Vat)
            };
        }

        public PaymentCheck CheckPayment(ChequeTask chequeTask)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            // Zero-sum payments are ignored, and payments are grouped by name, so two cash
            // payments under one name count as a single type.
            var paymentTypeNames = (chequeTask.CashPayments ?? new List<ChequePayment>())
                .Concat(chequeTask.CardPayments ?? new List<ChequePayment>()).Where(p => p != null && p.Sum != 0)
                .Select(p => p.Name)
                .Distinct().ToList();
            // Example: cash 5000 plus card 2000 under different names is Mixed, and so is a single
            // type alongside any credit or consideration sum.
            if ((paymentTypeNames.Count > 1) ||
                (paymentTypeNames.Count > 0 && (chequeTask.CreditSum != 0 || chequeTask.ConsiderationSum != 0)))
                return PaymentCheck.Mixed(paymentTypeNames, chequeTask.CreditSum, chequeTask.ConsiderationSum);

            // Nothing paid by cash or card; credit and consideration sums are passed on for the
            // description.
            if (paymentTypeNames.Count == 0)
                return PaymentCheck.NoPayment(chequeTask.CashPayment, chequeTask.CreditSum, chequeTask.ConsiderationSum);

            if (!_paymentTypeManager.TryGetPaymentMethod(paymentTypeNames[0], out var paymentMethod))
                return PaymentCheck.NotMapped(paymentTypeNames[0]);

            return PaymentCheck.Mapped(paymentMethod);
        }

        private static string? GetPaymentMethod(PaymentCheck check)
        {
            // Only a mapped single payment type yields a method; an unmapped type and every other
            // problem throw, so no invoice is made.
            switch (check.Problem)
            {
                case PaymentProblem.None:
                    return check.PaymentMethod;

                case PaymentProblem.NotMapped:
                    throw new InvalidOperationException("No invoice: " + check.Description);

                default:
                    throw new NotImplementedException("No invoice: " + check.Description + " is not supported yet");
            }
        }

        private string? GetFinalPaymentMethod(ChequeTask chequeTask, InvoiceBuyerData? buyer)
        {
            var check = CheckPayment(chequeTask);
            // && binds tighter than ||: a null method is returned for no payment at all, or for
            // any problem when there is no buyer. With a buyer, mixed or unmapped payments still
            // throw via GetPaymentMethod.
            if (check.Problem == PaymentProblem.NoPayment || check.Problem != PaymentProblem.None && buyer == null)
            {
                PluginContext.Log.DebugWarn($@"Order {chequeTask.OrderId}: the final invoice takes the payment method of the prepayment, {check.Description}");
                return null;
            }

            return GetPaymentMethod(check);
        }

        private static InvoiceBuyerData WithDefaultCountry(InvoiceBuyerData buyer)
        {
            if (buyer.Country.TrimToNull() == null)
                buyer.Country = BuyerValidator.DefaultCountry; //Kotelező mező, magyar szabályozás

            return buyer;
        }

        /// <summary>
        /// Only the order id and date are needed; the order id is passed separately from the
        /// cheque.
        /// </summary>
        public ReverseInvoiceRequest CreateReverse(ChequeTask chequeTask, Guid orderId)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            if (orderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(orderId));

            return new ReverseInvoiceRequest
            {
                OrderId = orderId,
                Date = GetDate(chequeTask)
            };
        }

        public CreateInvoiceRequest CreateCorrection(ChequeTask chequeTask, Guid orderId)
        {
            if (chequeTask == null)
                throw new ArgumentNullException(nameof(chequeTask));

            if (orderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(orderId));

            var lines = CreateLines(chequeTask);
            foreach (var line in lines)
            {
                // Forces every line negative whatever sign the cheque carried, e.g. 2 × 2000
                // becomes −2 × −2000.
                line.Quantity = -Math.Abs(line.Quantity);
                line.GrossAmount = -Math.Abs(line.GrossAmount);
            }

            // No external id is set: GetExternalId throws for the Correction kind.
            return new CreateInvoiceRequest
            {
                Kind = InvoiceKind.Correction,
                OrderId = orderId,
                Date = GetDate(chequeTask),
                Lines = lines
            };
        }

        /// <summary>
        /// Unique ID by which the invoice can be queried later or recalled in case of a connection outage: order id, dash, invoice kind.
        /// </summary>
        public string GetExternalId(Guid orderId, InvoiceKind kind)
        {
            if (orderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(orderId));

            string strKind;
            switch (kind)
            {
                case InvoiceKind.Sale:
                    strKind = "SZ";
                    break;

                case InvoiceKind.Prepayment:
                    strKind = "ES";
                    break;

                case InvoiceKind.Final:
                    strKind = "VS";
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind,
                        "Only sales, prepayments and final invoices have an external id");
            }

            // The N format prints the guid as 32 hex digits with no dashes, so the id is 35
            // characters, e.g. the 32 digits followed by -SZ; the same order and kind always give
            // the same id.
            var externalId = $"{orderId:N}-{strKind}";
            if (externalId.Length > 50)
                throw new InvalidOperationException($"External id {externalId} is longer than 50");

            return externalId;
        }
    }
}
