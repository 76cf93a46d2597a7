// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the cheque tasks of a cash register.
namespace Resto.Front.Api.Data.Device.Tasks
{
    using System;
    using System.Collections.Generic;

    using Resto.Front.Api.Data.Common;

    /// <summary>
    /// A cheque the cash register is to print.
    /// </summary>
    public class ChequeTask
    {
        public Guid Id { get; set; }

        public Guid OrderId { get; set; }

        public int OrderNumber { get; set; }

        public DateTime OperationTime { get; set; }

        public bool IsRefund { get; set; }

        public bool IsProductRefund { get; set; }

        public bool IsCancellation { get; set; }

        public bool IsBuy { get; set; }

        /// <summary>
        /// The sum of the cheque.
        /// </summary>
        public decimal ResultSum { get; set; }

        /// <summary>
        /// The prepayments of the order this cheque settles.
        /// </summary>
        public decimal PrepaymentSum { get; set; }

        public decimal RoundSum { get; set; }

        public decimal CashPayment { get; set; }

        public decimal CreditSum { get; set; }

        public decimal ConsiderationSum { get; set; }

        public decimal DiscountSum { get; set; }

        public decimal IncreaseSum { get; set; }

        /// <summary>
        /// The prepayments this cheque makes.
        /// </summary>
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();

        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();

        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();

        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    /// <summary>
    /// A line of the cheque.
    /// </summary>
    public class ChequeSale
    {
        public string Name { get; set; }

        public string Code { get; set; }

        public decimal? Amount { get; set; }

        public decimal? Price { get; set; }

        public decimal? Sum { get; set; }

        public decimal? DiscountSum { get; set; }

        public decimal? IncreaseSum { get; set; }

        /// <summary>
        /// The VAT percent of the line.
        /// </summary>
        public decimal? Vat { get; set; }

        public ChequeTransferType TransferType { get; set; }

        public Guid ProductId { get; set; }

        public IMeasuringUnit MeasuringUnit { get; set; }
    }

    /// <summary>
    /// How a cheque line relates to the order's prepayments.
    /// </summary>
    public enum ChequeTransferType
    {
        None,
        FromPrepayment,
        FromPrepaymentNotAccounted,
        ReturnFromPrepayment
    }

    /// <summary>
    /// A payment of the cheque by a payment type.
    /// </summary>
    public class ChequePayment
    {
        /// <summary>
        /// The name of the payment type.
        /// </summary>
        public string Name { get; set; }

        public decimal Sum { get; set; }
    }

    /// <summary>
    /// A correction cheque of a payment order.
    /// </summary>
    public class Ffd11CorrectionTask
    {
    }
}
