/*
 * Ties plugin lifetime resources to a CompositeDisposable: the DI container is added so that
 * disposing the set also disposes it, and host culture changes are applied to the current and
 * default thread cultures. Unsubscribe disposes everything added, including the container.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    using System;
    using System.Globalization;
    using System.Reactive.Disposables;
    
    using Resto.Front.Api.Data.Organization;
    
    internal static class SubscriptionExtension
    {
        /// <summary>
        /// Captured when the class is first used, so PluginContext must already be initialized by
        /// then.
        /// </summary>
        private static readonly IOperationService operationService = PluginContext.Operations;
        private static readonly INotificationService notificationService = PluginContext.Notifications;

        internal static void Subscribe(this CompositeDisposable subscriptions)
        {
            subscriptions.Add(DIContainer.Instance);
            subscriptions.Add(notificationService.CurrentCultureChanged.Subscribe(xc => ReinitializeCultureSubscribe(xc.Item1, xc.Item2)));
        }

        private static void ReinitializeCultureSubscribe(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // When both cultures are null the host terminal settings supply them.
            if (culture == null && uiCulture == null)
            {
                IHostTerminalSettings newSettings = operationService.GetHostTerminalSettings();
                culture = newSettings.Culture;
                uiCulture = newSettings.UICulture;
            }

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            // Setting the default thread cultures as well makes threads that never set their own
            // culture follow the host change too.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        internal static void Unsubscribe(this CompositeDisposable subscriptions)
        {
            subscriptions.Dispose();
        }
    }
}
