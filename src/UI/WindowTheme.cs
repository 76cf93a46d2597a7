using System.Windows.Media;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// The colours the windows show the result of an operation in.
    /// </summary>
    internal static class WindowTheme
    {
        /// <summary>
        /// The predefined brushes are frozen, so windows on different threads can share them.
        /// </summary>
        public static readonly Brush Success = Brushes.DarkGreen;

        public static readonly Brush Failure = Brushes.Red;
    }
}
