// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the front's notifications.
namespace Resto.Front.Api
{
    using System;
    using System.Globalization;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.UI;

    /// <summary>
    /// What the front tells its plugins.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// The terminal's culture and UI culture changed; both null means "read the host terminal
        /// settings".
        /// </summary>
        IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged { get; }

        /// <summary>
        /// The payment screen of an order was shown or changed.
        /// </summary>
        IObservable<(IPaymentScreenState State, IViewManager ViewManager)> PaymentScreenUpdated { get; }

        /// <summary>
        /// A cheque of the order is about to be printed.
        /// </summary>
        IObservable<(IOrder Order, IViewManager ViewManager, IOperationService OperationService)> BeforeDoCheque { get; }
    }
}
