// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the buttons plugins add, which a
// host presses.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.UI;

    public sealed partial class Operations
    {
        private readonly List<(string Caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> Callback)> _menuButtons =
            new List<(string Caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> Callback)>();
        private readonly List<(string Caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> Callback)> _orderEditButtons =
            new List<(string Caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> Callback)>();
        private readonly List<PaymentScreenButton> _paymentScreenButtons = new List<PaymentScreenButton>();

        /// <summary>
        /// The captions of the plugins menu buttons.
        /// </summary>
        public IReadOnlyList<string> PluginsMenuButtons
        {
            get { lock (_menuButtons) return _menuButtons.Select(b => b.Caption).ToArray(); }
        }

        public IReadOnlyList<string> OrderEditButtons
        {
            get { lock (_orderEditButtons) return _orderEditButtons.Select(b => b.Caption).ToArray(); }
        }

        public IReadOnlyList<PaymentScreenButton> PaymentScreenButtons
        {
            get { lock (_paymentScreenButtons) return _paymentScreenButtons.ToArray(); }
        }

        public IDisposable AddButtonToPluginsMenu(string caption,
            Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback)
        {
            return Add(_menuButtons, (caption, callback));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback)
        {
            return Add(_orderEditButtons, (caption, callback));
        }

        public (Guid ButtonId, IDisposable Subscription) AddButtonToPaymentScreen(string caption, bool isChecked,
            bool isCheckable,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager,
                (Guid ButtonId, string ButtonGroupName, bool IsChecked, string ButtonGroupValue) PaymentScreenButtonUpdateContext)> callback)
        {
            var button = new PaymentScreenButton(caption, isChecked, isCheckable, callback);
            return (button.Id, Add(_paymentScreenButtons, button));
        }

        public void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool isChecked)
        {
            var button = PaymentScreenButtons.FirstOrDefault(b => b.Id == buttonId)
                         ?? throw new InvalidOperationException($"No payment screen button {buttonId}");
            button.Caption = caption ?? button.Caption;
            button.IsChecked = isChecked;
        }

        /// <summary>
        /// Presses the plugins menu button with the caption (no receipt printer is given).
        /// </summary>
        public void PressPluginsMenuButton(string caption, IViewManager viewManager)
        {
            Find(_menuButtons, b => b.Caption == caption).Callback((viewManager, null));
        }

        public void PressOrderEditButton(string caption, IOrder order, IViewManager viewManager)
        {
            Find(_orderEditButtons, b => b.Caption == caption).Callback((order, this, viewManager));
        }

        public void PressPaymentScreenButton(string caption, IOrder order, IViewManager viewManager)
        {
            var button = Find(_paymentScreenButtons, b => b.Caption == caption);
            button.Callback((order, this, viewManager, (button.Id, null, button.IsChecked, null)));
        }

        private static IDisposable Add<T>(List<T> buttons, T button)
        {
            lock (buttons) buttons.Add(button);
            return Disposable.Create(() =>
            {
                lock (buttons) buttons.Remove(button);
            });
        }

        private static T Find<T>(List<T> buttons, Func<T, bool> match)
        {
            lock (buttons)
            {
                foreach (var button in buttons)
                {
                    if (match(button))
                        return button;
                }
            }

            throw new InvalidOperationException("No such button is registered");
        }
    }

    /// <summary>
    /// A button of the payment screen, as the plugin last set it.
    /// </summary>
    public sealed class PaymentScreenButton
    {
        internal PaymentScreenButton(string caption, bool isChecked, bool isCheckable,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager,
                (Guid ButtonId, string ButtonGroupName, bool IsChecked, string ButtonGroupValue) PaymentScreenButtonUpdateContext)> callback)
        {
            Caption = caption;
            IsChecked = isChecked;
            IsCheckable = isCheckable;
            Callback = callback;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Caption { get; internal set; }

        public bool IsChecked { get; internal set; }

        public bool IsCheckable { get; }

        internal Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager,
            (Guid ButtonId, string ButtonGroupName, bool IsChecked, string ButtonGroupValue) PaymentScreenButtonUpdateContext)> Callback { get; }
    }
}
