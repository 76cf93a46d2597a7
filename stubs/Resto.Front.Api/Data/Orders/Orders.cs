// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): orders and their items.
namespace Resto.Front.Api.Data.Orders
{
    using System;
    using System.Collections.Generic;

    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Payments;

    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }

        OrderStatus Status { get; }

        /// <summary>
        /// The sum to pay for the whole order.
        /// </summary>
        decimal ResultSum { get; }

        IReadOnlyList<IOrderRootItem> Items { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    /// <summary>
    /// An item of the order itself: a product, a compound or a service.
    /// </summary>
    public interface IOrderRootItem
    {
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }

        decimal Amount { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }

        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    /// <summary>
    /// An item of one or two halves (components) with modifiers common to both.
    /// </summary>
    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }

        /// <summary>
        /// Null when the item has one component.
        /// </summary>
        IOrderCompoundItemComponent SecondaryComponent { get; }

        decimal Amount { get; }

        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }

        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }

        decimal Amount { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }

        bool Deleted { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }

        decimal Price { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }
    }

    /// <summary>
    /// A value that plugins attach to an order under a key.
    /// </summary>
    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }

        /// <summary>
        /// Whether other plugins and the front's exports see the value.
        /// </summary>
        public bool IsPublic { get; }
    }
}
