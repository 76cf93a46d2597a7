// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the exceptions the front knows.
namespace Resto.Front.Api.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown by a cheque task processor before the cheque: the payment stops, with the message.
    /// </summary>
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool showMessage)
            : base(message)
        {
            ShowMessage = showMessage;
        }

        protected PaymentActionFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ShowMessage = info.GetBoolean(nameof(ShowMessage));
        }

        /// <summary>
        /// Whether the front shows the message to the cashier.
        /// </summary>
        public bool ShowMessage { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ShowMessage), ShowMessage);
        }
    }

    /// <summary>
    /// A device or terminal of the front failed or is missing.
    /// </summary>
    [Serializable]
    public class DeviceException : Exception
    {
        public DeviceException(string message)
            : base(message)
        {
        }

        protected DeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// The plugin's settings are invalid; the plugin does not start.
    /// </summary>
    [Serializable]
    public class PluginSettingsException : Exception
    {
        public PluginSettingsException(string message)
            : base(message)
        {
        }

        protected PluginSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
