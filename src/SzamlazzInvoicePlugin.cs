using System.Reactive.Disposables;

using Resto.Front.Api.Attributes;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Properties;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;

namespace Resto.Front.Api.SzamlazzInvocePlugin
{
    /// <summary>
    /// The plugin class the POS creates. The start encrypts a plain AgentKey in the config files
    /// before the settings are read, then subscribes, which starts DIContainer; an invalid
    /// configuration stops the start with the PluginSettingsException listing every problem.
    /// </summary>
    [PluginLicenseModuleId(SettingsService.ModuleId)]
    public sealed class SzamlazzInvoicePlugin : IFrontPlugin
    {
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public SzamlazzInvoicePlugin()
        {
            AgentKeyConfig.ProtectPlainKey(Settings.Default);
            _subscriptions.Subscribe();
        }

        /// <summary>
        /// Stops the hosted services and unregisters everything the plugin registered.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Unsubscribe();
        }
    }
}
