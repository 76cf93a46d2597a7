/*
 * Registers the plugin's services in the DI container according to terminal role. Every terminal
 * gets the external-operation subscriptions, while only the main terminal of the host's terminal
 * group gets invoice storage, the Szamlazz HTTP client and its request, response and error
 * handling, the PDF store, document sending, journal and taxpayer operations, and the hosted
 * operation handler and cleanup services.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Extensions
{
    using System.Net.Http;

    using Microsoft.Extensions.DependencyInjection;

    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.Sending;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cleanup;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Pdf;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.ResponseHandler;

    internal static class SzamlazzInfrastructure
    {
        internal static bool IsMainTerminal()
        {
            var mainTerminalId = PluginContext.Operations.GetHostTerminal().Id;
            // When the group has no main terminal, the right side is null, the comparison is false
            // and the terminal is treated as not main.
            return mainTerminalId == PluginContext.Operations.GetHostTerminalsGroup().MainTerminal?.Id;
        }

        public static void AddSzamlazzInfrastructure(this IServiceCollection services)
        {
            services.AddSingleton<IInvoiceExternalOperationsSubscriptions, InvoiceExternalOperationsSubscriptions>();
            if (!IsMainTerminal())
            {
                return;
            }

            services.AddSingleton<IInvoiceStorage, InvoiceStorage>();
            // Resolves the same InvoiceStorage singleton, so cleanup and storage share one
            // instance and its state.
            services.AddSingleton<IInvoiceJournalCleanup>(provider => provider.GetRequiredService<IInvoiceStorage>());
            services.AddSingleton<ICookiesManager, CookiesManager>();
            services.AddSingleton<IAgentXmlSerializer, AgentXmlSerializer>();
            services.AddSingleton<IRequestFactory, RequestFactory>();
            services.AddSingleton<IErrorHandler, ErrorHandler>();
            services.AddSingleton<IResponseHandler, XmlResponseHandler>();
            // Typed HttpClient registration: the client timeout and primary message handler both
            // come from SzamlazzAPI's static members.
            services.AddHttpClient<ISzamlazzAPI, SzamlazzAPI>(client =>
                {
                    client.Timeout = SzamlazzAPI.Timeout;
                })
                .ConfigurePrimaryHttpMessageHandler(SzamlazzAPI.CreatePrimaryHandler);

            services.AddSingleton<IInvoicePdfStore, InvoicePdfStore>();

            services.AddSingleton<IDocumentSender, DocumentSender>();
            // Hosted services are started and stopped by the host, so the operation handler and
            // cleanup run only on the main terminal.
            services.AddHostedService<InvoiceExternalOperationHandler>();
            services.AddSingleton<IInvoiceExternalOperations, InvoiceExternalOperations>();
            services.AddSingleton<IInvoiceJournalOperations, InvoiceJournalOperations>();
            services.AddSingleton<ITaxpayerOperations, TaxpayerOperations>();

            services.AddHostedService<InvoiceCleanupService>();
        }
    }
}
