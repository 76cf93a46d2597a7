/*
 * Tests InvoiceRequestFactory on orders registered in the in-memory front that TestFront.Front
 * shares. Each Cheque call adds a new order there and returns a ChequeTask that points at it.
 * GetChequeKind, FindOtherPrepayment and CheckPayment are tested on their own, and CreateSale,
 * CreatePrepayment, CreateCorrection and CreateFinal are tested on the lines and header they
 * build. Theories pass enum values as object and cast them back inside the test.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.InMemory;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

    using Xunit;

    /// <summary>
    /// What a cheque of an order registered in the front becomes: its kind, its payment and its
    /// invoice request.
    /// </summary>
    public class InvoiceRequestFactoryTests
    {
        /// <summary>
        /// The fixed operation time every cheque carries, so the request date can be compared
        /// exactly.
        /// </summary>
        private static readonly DateTime OperationTime = new DateTime(2024, 3, 5, 12, 30, 0);

        /// <summary>
        /// One factory per test instance; xUnit creates a new instance of the class for each test
        /// case.
        /// </summary>
        private readonly InvoiceRequestFactory _factory = Factory();

        /// <summary>
        /// The factory with the collaborators DIContainer gives it. Settings: 27% and 5% mapped,
        /// any other rate 27, prepayments "27"; Cash and Card payments mapped.
        /// </summary>
        internal static InvoiceRequestFactory Factory()
        {
            var settings = TestData.Service(("Vats", new[] { "27% - 27", "5% - 5" }), ("DefaultVat", "27"), ("PrepaymentVat", "27"));
            var vats = new VatManager(settings);
            var modifiers = new ModifierPositionFactory(vats);
            return new InvoiceRequestFactory(vats, new PaymentTypeManager(settings), new SystemClock(),
                new InvoiceLinesFactory(new CompoundPositionFactory(modifiers, vats), new OrderProductPositionFactory(modifiers, vats),
                    new ServicePositionFactory(vats)));
        }

        /// <summary>
        /// A cheque of a new order registered in the front. Order payments: "Ksum:Status|...", K is P
        /// (prepayment), O (the cheque's own prepayment) or N (other); cheque payments: "Name:sum|...".
        /// </summary>
        internal static ChequeTask Cheque(string orderPayments = "", decimal orderSum = 10000m, string cash = "Cash:1000",
            string card = "")
        {
            // Each order payment "Ksum:Status" is parsed: the first letter marks a prepayment
            // unless it is N, the characters up to ':' give the sum, and the rest names a
            // PaymentStatus. For example, "P4000:Finished" gives a prepayment of 4000 with status
            // Finished.
            var payments = Split(orderPayments).Select(p => new PaymentItem
            {
                IsPrepay = p[0] != 'N',
                Sum = decimal.Parse(p.Substring(1, p.IndexOf(':') - 1)),
                Status = (PaymentStatus)Enum.Parse(typeof(PaymentStatus), p.Substring(p.IndexOf(':') + 1))
            }).ToList();
            // The order's ResultSum is the whole order total, unlike the cheque's own ResultSum of
            // 1000 set below.
            var order = new Order { ResultSum = orderSum, Payments = payments };
            TestFront.Front.Operations.AddOrder(order);

            // PrepaymentIds lists only the O payments, the ones this cheque pays itself; Zip pairs
            // each code with the PaymentItem parsed from it to reach that item's Id.
            return new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = 42,
                OperationTime = OperationTime,
                ResultSum = 1000m,
                PrepaymentIds = Split(orderPayments).Zip(payments, (p, payment) => (p, payment))
                    .Where(x => x.p[0] == 'O').Select(x => x.payment.Id).ToList(),
                CashPayments = Payments(cash),
                CardPayments = Payments(card)
            };
        }

        /// <summary>
        /// For example, a 6000 cheque on a 10000 order with a Finished 4000 prepayment is Final,
        /// while a Rolledback one leaves it a Sale. A 4000 cheque beside a New 4000 prepayment is
        /// that prepayment, but it is Final when the order total is also 4000.
        /// </summary>
        [Theory]
        [InlineData(true, "FromPrepayment", "", 0, 1000, 10000, ChequeKind.Refund)]
        [InlineData(false, "FromPrepayment|FromPrepayment", "", 0, 1000, 10000, ChequeKind.Sale)] // paid in full in advance
        [InlineData(false, "None", "O1000:New", 0, 1000, 10000, ChequeKind.Prepayment)]
        [InlineData(false, "None|FromPrepaymentNotAccounted", "", 0, 1000, 10000, ChequeKind.Prepayment)]
        [InlineData(false, "None", "", 4000, 6000, 10000, ChequeKind.Final)]
        [InlineData(false, "None", "P4000:Rolledback", 0, 6000, 10000, ChequeKind.Sale)]
        [InlineData(false, "None", "P4000:Finished", 0, 6000, 10000, ChequeKind.Final)]
        [InlineData(false, "None", "P4000:New", 0, 4000, 10000, ChequeKind.Prepayment)] // the cheque is the prepayment itself
        [InlineData(false, "None", "P4000:Finished", 0, 4000, 4000, ChequeKind.Final)] // ...unless it pays the whole order
        public void Cheque_kind_follows_the_cheque_and_the_order_prepayments(bool refund, string transfers, string orderPayments,
            int prepaymentSum, int chequeSum, int orderSum, object expected)
        {
            var cheque = Cheque(orderPayments, orderSum);
            cheque.IsRefund = refund;
            cheque.PrepaymentSum = prepaymentSum;
            cheque.ResultSum = chequeSum;
            // Each transfer name becomes one sale of that ChequeTransferType; the kind depends on
            // these sales, on the order's payments and on the sums set above.
            cheque.Sales = Split(transfers).Select(t => new ChequeSale { TransferType = (ChequeTransferType)Enum.Parse(typeof(ChequeTransferType), t) }).ToList();

            Assert.Equal((ChequeKind)expected, _factory.GetChequeKind(cheque));
        }

        /// <summary>
        /// Only other prepayments count: O is the cheque's own and N is no prepayment. A New one
        /// counts as none, a Finished one gives Active even beside a Rolledback one, and Rolledback
        /// with WaitingForRollback gives Cancelled.
        /// </summary>
        [Theory]
        [InlineData("", OtherPrepayment.None)]
        [InlineData("O5000:Finished|N5000:Finished|P5000:New", OtherPrepayment.None)]
        [InlineData("O5000:New|P5000:Finished", OtherPrepayment.Active)]
        [InlineData("P5000:Rolledback|P5000:Finished", OtherPrepayment.Active)]
        [InlineData("P5000:Rolledback|P5000:WaitingForRollback", OtherPrepayment.Cancelled)]
        public void Other_prepayment_of_the_order_is_found_in_force_or_cancelled(string orderPayments, object expected)
        {
            Assert.Equal((OtherPrepayment)expected, _factory.FindOtherPrepayment(Cheque(orderPayments)));
        }

        /// <summary>
        /// A payment maps when exactly one type has a non-zero sum. Any two of cash, card, credit
        /// and consideration are Mixed, a credit alone is NoPayment, and an unmapped type is
        /// reported under its own name.
        /// </summary>
        [Theory]
        [InlineData("Cash:1000", "", 0, 0, PaymentProblem.None, "készpénz")]
        [InlineData("Cash:500|Cash:500", "Card:0", 0, 0, PaymentProblem.None, "készpénz")] // one type; a zero sum does not count
        [InlineData("Cash:500", "Card:500", 0, 0, PaymentProblem.Mixed, null)]
        [InlineData("Cash:500", "", 500, 0, PaymentProblem.Mixed, null)]
        [InlineData("", "Card:500", 0, 500, PaymentProblem.Mixed, null)]
        [InlineData("", "", 500, 0, PaymentProblem.NoPayment, null)]
        [InlineData("", "Voucher:1000", 0, 0, PaymentProblem.NotMapped, "Voucher")]
        public void Payment_maps_to_one_Agent_method_or_names_its_problem(string cash, string card, int credit, int consideration,
            object problem, string method)
        {
            var cheque = Cheque(cash: cash, card: card);
            cheque.CreditSum = credit;
            cheque.ConsiderationSum = consideration;

            var check = _factory.CheckPayment(cheque);

            // A mapped payment yields the Agent method and an unmapped one its type name, so one
            // value checks both; Mixed and NoPayment yield neither.
            Assert.Equal(((PaymentProblem)problem, method), (check.Problem, check.PaymentMethod ?? check.PaymentTypeName));
        }

        /// <summary>
        /// Sale and prepayment requests keep the cheque's signs and have their own external id
        /// suffix, while a correction negates quantities and sums; the prepayment puts every line
        /// at the PrepaymentVat of 27.
        /// </summary>
        [Theory]
        [InlineData(InvoiceKind.Sale, "-SZ", "5", "27", 1)]
        [InlineData(InvoiceKind.Prepayment, "-ES", "27", "27", 1)]
        [InlineData(InvoiceKind.Correction, null, "5", "27", -1)]
        public void Invoice_lines_come_from_the_cheque_sales(object invoiceKind, string externalIdSuffix, string vat1, string vat2, int sign)
        {
            var kind = (InvoiceKind)invoiceKind;
            // The product number is padded with spaces, and the expected code P-1 shows that it is
            // trimmed.
            var product = new Product { Name = "Pizza", Number = " P-1 ", MeasuringUnit = new MeasuringUnit { Name = "adag" } };
            TestFront.Front.Operations.AddProduct(product);
            var cheque = Cheque();
            cheque.Sales = new List<ChequeSale>
            {
                // No sum: price × quantity − discount + increase; code and unit from the product.
                new ChequeSale { Name = "Pizza", ProductId = product.Id, Amount = 2, Price = 1000, DiscountSum = 300, IncreaseSum = 100, Vat = 5 },
                // No quantity: one; an unmapped rate: the default.
                new ChequeSale { Name = "Cola", Code = "C-1", Sum = 500, Vat = 18, MeasuringUnit = new MeasuringUnit { Name = "üveg" } },
                new ChequeSale { Name = "Nothing", Amount = 0 }
            };
            var buyer = TestData.Buyer();
            var pastOrderId = Guid.NewGuid();

            var request = kind == InvoiceKind.Sale ? _factory.CreateSale(cheque, buyer)
                : kind == InvoiceKind.Prepayment ? _factory.CreatePrepayment(cheque, buyer)
                : _factory.CreateCorrection(cheque, pastOrderId);

            // Pizza: 2 × 1000 − 300 + 100 = 1800 at 5%; Cola: 500 at the default 27 because 18 is
            // not mapped; the zero-quantity line without a sum is left out.
            Assert.Equal(new[] { $"Pizza P-1 {2 * sign} adag {1800 * sign} {vat1}", $"Cola C-1 {sign} üveg {500 * sign} {vat2}" },
                request.Lines.Select(l => $"{l.Name} {l.Code} {l.Quantity:0.##} {l.Unit} {l.GrossAmount:0.##} {l.VatCode}"));
            // Every request is dated by the cheque's OperationTime.
            Assert.Equal((kind, OperationTime), (request.Kind, request.Date));
            // A correction is of the past order, with no id, buyer or payment method of its own.
            Assert.Equal(kind == InvoiceKind.Correction ? $"{pastOrderId} - - - -" : $"{cheque.OrderId} {cheque.OrderId:N}{externalIdSuffix} 42 készpénz HU",
                $"{request.OrderId} {request.ExternalId ?? "-"} {request.OrderNumber ?? "-"} {request.PaymentMethod ?? "-"} {request.Buyer?.Country ?? "-"}");
        }

        [Fact]
        public void Lines_that_cannot_be_invoiced_throw()
        {
            // A line with a sum but no quantity.
            var cheque = Cheque();
            // Unlike the empty line above, which is dropped, a line with a sum but zero quantity
            // makes CreateSale throw.
            cheque.Sales = new List<ChequeSale> { new ChequeSale { Name = "Pizza", Amount = 0, Sum = 1000 } };
            Assert.Throws<InvalidOperationException>(() => _factory.CreateSale(cheque, TestData.Buyer()));

            // The final invoice of an order the front does not know.
            cheque.OrderId = Guid.NewGuid();
            // CreateFinal looks the order up in the front; a new Guid matches no order, so it
            // throws.
            Assert.Throws<InvalidOperationException>(() => _factory.CreateFinal(cheque, TestData.Buyer()));
        }

        /// <summary>
        /// Empty parts are dropped, so an empty string gives no items.
        /// </summary>
        private static string[] Split(string values) => values.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each "Name:sum" becomes one ChequePayment; a part without ':' fails on the second index.
        /// </summary>
        private static List<ChequePayment> Payments(string payments) => Split(payments)
            .Select(p => new ChequePayment { Name = p.Split(':')[0], Sum = decimal.Parse(p.Split(':')[1]) })
            .ToList();
    }
}
