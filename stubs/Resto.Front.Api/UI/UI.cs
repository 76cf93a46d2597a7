// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the front's screens.
namespace Resto.Front.Api.UI
{
    using System;

    /// <summary>
    /// Shows popups on the terminal's screen.
    /// </summary>
    public interface IViewManager
    {
        void ShowErrorPopup(string message);

        void ShowOkPopup(string title, string message);
    }

    /// <summary>
    /// The receipt printer of the terminal, given to the plugins menu buttons.
    /// </summary>
    public interface IReceiptPrinter
    {
    }

    /// <summary>
    /// What the payment screen shows.
    /// </summary>
    public interface IPaymentScreenState
    {
        Guid OrderId { get; }
    }
}
