using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Buttons;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceStatusBroadcasting;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.PaymentTypeManager;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;
using Resto.Front.Api.SzamlazzInvocePlugin.UI;

namespace Resto.Front.Api.SzamlazzInvocePlugin
{
    /// <summary>
    /// The composition root: the host that holds every service of the plugin. It is built and
    /// started when <see cref="Instance"/> is first touched, and stopped when that is disposed.
    /// </summary>
    internal sealed class DIContainer : IDisposable
    {
        private static readonly object Sync = new object();
        private static DIContainer _instance;

        private readonly IHost _host;
        private bool _disposed;

        private DIContainer(IHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The running container. The first touch builds and starts the host on the calling
        /// thread, so an invalid configuration (PluginSettingsException) or a service that fails
        /// to start reaches the caller; a later touch tries again.
        /// </summary>
        internal static IDisposable Instance
        {
            get
            {
                lock (Sync)
                {
                    return _instance ??= Start();
                }
            }
        }

        private static DIContainer Start()
        {
            var host = new HostBuilder()
                .ConfigureServices(services =>
                {
                    // The POS owns the process: no console or process-exit hooks of the default
                    // lifetime. No logging provider is added either; the plugin logs through
                    // PluginContext.Log.
                    services.AddSingleton<IHostLifetime, PluginLifetime>();
                    AddPluginServices(services);
                })
                .Build();

            try
            {
                // The settings are read and checked first, so an invalid configuration stops the
                // start before any hosted service registers itself in the POS.
                host.Services.GetRequiredService<ISettingsService>();
                host.Start();
            }
            catch
            {
                // The services already started are stopped again. A failure of the stop is
                // dropped, so the caller sees the reason the start failed.
                try
                {
                    Stop(host);
                }
                catch
                {
                }

                throw;
            }

            return new DIContainer(host);
        }

        /// <summary>
        /// Registers every service. Hosted services start in the order of registration, after
        /// those of AddSzamlazzInfrastructure.
        /// </summary>
        internal static void AddPluginServices(IServiceCollection services)
        {
            services.AddSzamlazzInfrastructure();

            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IClock, SystemClock>();
            services.AddSingleton<IVatManager, VatManager>();
            services.AddSingleton<IPaymentTypeManager, PaymentTypeManager>();

            // One instance serves both the buyer details and their cleanup.
            services.AddSingleton<InvoiceDataManager>();
            services.AddSingleton<IInvoiceDataManager>(provider => provider.GetRequiredService<InvoiceDataManager>());
            services.AddSingleton<IInvoiceDataCleanup>(provider => provider.GetRequiredService<InvoiceDataManager>());

            services.AddSingleton<IItemFactory<IEnumerable<IOrderModifierItem>>, ModifierPositionFactory>();
            services.AddSingleton<IItemFactory<IOrderProductItem>, OrderProductPositionFactory>();
            services.AddSingleton<IItemFactory<IOrderCompoundItem>, CompoundPositionFactory>();
            services.AddSingleton<IItemFactory<IOrderServiceItem>, ServicePositionFactory>();
            services.AddSingleton<IInvoiceLinesFactory, InvoiceLinesFactory>();
            services.AddSingleton<IInvoiceRequestFactory, InvoiceRequestFactory>();

            services.AddSingleton<IInvoiceStatusViewer, InvoiceStatusViewer>();
            services.AddSingleton<IInvoiceDataViewer, InvoiceDataViewer>();

            services.AddHostedService<SzamlazzChequeTaskProcessor>();
            services.AddHostedService<InvoiceDataButton>();
            services.AddHostedService<StatusButton>();
            services.AddHostedService<InvoiceExternalFlagService>();
        }

        /// <summary>
        /// Stops the hosted services, waiting for them, then disposes the services.
        /// </summary>
        public void Dispose()
        {
            lock (Sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                if (_instance == this)
                    _instance = null;
            }

            Stop(_host);
        }

        private static void Stop(IHost host)
        {
            try
            {
                host.StopAsync().GetAwaiter().GetResult();
            }
            finally
            {
                host.Dispose();
            }
        }

        /// <summary>
        /// A lifetime that waits for nothing: the host starts and stops only when told to.
        /// </summary>
        private sealed class PluginLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
