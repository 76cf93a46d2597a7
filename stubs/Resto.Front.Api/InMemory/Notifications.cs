// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): notifications a host raises.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Globalization;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.UI;

    public sealed class Notifications : INotificationService
    {
        private readonly Subject<(CultureInfo Culture, CultureInfo UICulture)> _currentCultureChanged =
            new Subject<(CultureInfo Culture, CultureInfo UICulture)>();
        private readonly Subject<(IPaymentScreenState State, IViewManager ViewManager)> _paymentScreenUpdated =
            new Subject<(IPaymentScreenState State, IViewManager ViewManager)>();
        private readonly Subject<(IOrder Order, IViewManager ViewManager, IOperationService OperationService)> _beforeDoCheque =
            new Subject<(IOrder Order, IViewManager ViewManager, IOperationService OperationService)>();

        public IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged => _currentCultureChanged.AsObservable();

        public IObservable<(IPaymentScreenState State, IViewManager ViewManager)> PaymentScreenUpdated => _paymentScreenUpdated.AsObservable();

        public IObservable<(IOrder Order, IViewManager ViewManager, IOperationService OperationService)> BeforeDoCheque => _beforeDoCheque.AsObservable();

        public void RaiseCurrentCultureChanged(CultureInfo culture, CultureInfo uiCulture) =>
            _currentCultureChanged.OnNext((culture, uiCulture));

        public void RaisePaymentScreenUpdated(Guid orderId, IViewManager viewManager) =>
            _paymentScreenUpdated.OnNext((new PaymentScreenState { OrderId = orderId }, viewManager));

        public void RaiseBeforeDoCheque(IOrder order, IViewManager viewManager, IOperationService operationService) =>
            _beforeDoCheque.OnNext((order, viewManager, operationService));
    }
}
