// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): plain data a host or a test fills in.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.UI;

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Number { get; set; }

        public IMeasuringUnit MeasuringUnit { get; set; }
    }

    public class MeasuringUnit : IMeasuringUnit
    {
        public string Name { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public OrderStatus Status { get; set; }

        /// <summary>
        /// ResultSum is a plain value that a host or test sets itself. It is not worked out from
        /// Items or Payments here, unlike in the front, where the order's sum follows its items, so
        /// whoever fills in an Order must keep the two consistent.
        /// </summary>
        public decimal ResultSum { get; set; }

        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();

        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();

        /// <summary>
        /// The external data plugins added to the order, by key.
        /// </summary>
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public class OrderProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }

        public decimal Amount { get; set; }

        public decimal ResultSum { get; set; }

        public decimal? TaxPercent { get; set; }

        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderCompoundItem : IOrderCompoundItem
    {
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }

        public IOrderCompoundItemComponent SecondaryComponent { get; set; }

        public decimal Amount { get; set; }

        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }

        public decimal ResultSum { get; set; }

        public decimal? TaxPercent { get; set; }

        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }

        public decimal Amount { get; set; }

        public decimal ResultSum { get; set; }

        public decimal? TaxPercent { get; set; }

        public bool Deleted { get; set; }
    }

    public class OrderServiceItem : IOrderServiceItem
    {
        public IProduct Service { get; set; }

        public decimal Price { get; set; }

        public decimal ResultSum { get; set; }

        public decimal? TaxPercent { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public decimal Sum { get; set; }

        public bool IsPrepay { get; set; }

        public PaymentStatus Status { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public ITerminal MainTerminal { get; set; }

        public IReadOnlyList<ITerminal> Terminals { get; set; } = new List<ITerminal>();
    }

    public class HostTerminalSettings : IHostTerminalSettings
    {
        public CultureInfo Culture { get; set; }

        public CultureInfo UICulture { get; set; }
    }

    public class Credentials : ICredentials
    {
    }

    public class CashRegisterInfo : ICashRegisterInfo
    {
    }

    public class PaymentScreenState : IPaymentScreenState
    {
        public Guid OrderId { get; set; }
    }
}
