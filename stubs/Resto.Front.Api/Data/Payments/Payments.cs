// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the payments of an order.
namespace Resto.Front.Api.Data.Payments
{
    using System;

    public enum PaymentStatus
    {
        New,
        Finished,
        WaitingForRollback,
        Rolledback
    }

    public interface IPaymentItem
    {
        Guid Id { get; }

        decimal Sum { get; }

        /// <summary>
        /// A prepayment, paid before the order's cheque.
        /// </summary>
        bool IsPrepay { get; }

        PaymentStatus Status { get; }
    }
}
