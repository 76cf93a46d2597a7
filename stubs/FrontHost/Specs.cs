// Part of the stand-in of the POS host program (FrontHost): what the host hands to a terminal's AppDomain.
namespace FrontHost
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A product of the menu, the same (id, article number, unit) on every terminal.
    /// </summary>
    [Serializable]
    public sealed class ProductSpec
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Code { get; set; }

        public string Unit { get; set; }
    }

    /// <summary>
    /// An item of an order or a cheque line: Kind is product, service, compound, component or modifier.
    /// Sum is the item's own sum (without its modifiers).
    /// </summary>
    [Serializable]
    public sealed class ItemSpec
    {
        public string Kind { get; set; }

        /// <summary>
        /// Null for a line of no product (a prepayment's line).
        /// </summary>
        public ProductSpec Product { get; set; }

        public string Name { get; set; }

        public decimal Amount { get; set; }

        public decimal Price { get; set; }

        public decimal Sum { get; set; }

        public decimal? Vat { get; set; }

        public bool Deleted { get; set; }

        /// <summary>
        /// The modifiers; of a compound, its common modifiers.
        /// </summary>
        public List<ItemSpec> Modifiers { get; set; } = new List<ItemSpec>();

        /// <summary>
        /// The one or two components of a compound.
        /// </summary>
        public List<ItemSpec> Components { get; set; } = new List<ItemSpec>();
    }

    /// <summary>
    /// A payment of a cheque by a named payment type.
    /// </summary>
    [Serializable]
    public sealed class PaymentSpec
    {
        public string Name { get; set; }

        public decimal Sum { get; set; }

        public bool Card { get; set; }
    }

    /// <summary>
    /// A cheque the host prints on a terminal: Kind is sale, prepayment, closing, refund or return.
    /// </summary>
    [Serializable]
    public sealed class ChequeSpec
    {
        public string Kind { get; set; }

        public Guid OrderId { get; set; }

        public int OrderNumber { get; set; }

        public decimal ResultSum { get; set; }

        public decimal PrepaymentSum { get; set; }

        /// <summary>
        /// The prepayment a prepayment cheque makes.
        /// </summary>
        public Guid? PrepaymentId { get; set; }

        public bool IsRefund { get; set; }

        public bool IsProductRefund { get; set; }

        public bool IsCancellation { get; set; }

        /// <summary>
        /// The order a product return returns the items of.
        /// </summary>
        public Guid? PastOrderId { get; set; }

        public int? PastOrderNumber { get; set; }

        public List<ItemSpec> Lines { get; set; } = new List<ItemSpec>();

        public List<PaymentSpec> Payments { get; set; } = new List<PaymentSpec>();

        /// <summary>
        /// The same cheque, cancelled.
        /// </summary>
        public ChequeSpec Cancellation()
        {
            var copy = (ChequeSpec)MemberwiseClone();
            copy.IsCancellation = true;
            return copy;
        }
    }
}
