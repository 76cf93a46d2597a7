/*
 * Runs the scheduled clean-up once on the plugin's own service registrations, with a fixed clock
 * and a 30-day retention on the main terminal. Three orders get an issued sale invoice and saved
 * buyer details. Two are dated months back and one only 11 days before the run, and only the open
 * order is known to the front, with the status New. The old order that the front does not report
 * as open must lose both its invoice and its details, while the open and the recent ones keep
 * theirs.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Linq;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;
    using Microsoft.Extensions.Hosting;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.InMemory;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cleanup;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;

    using Xunit;

    /// <summary>
    /// Job 11, the scheduled clean-up: its first run comes 5 minutes after the start, so the run its timer makes
    /// is made here, on the services as DIContainer joins them on the main terminal of the test process.
    /// </summary>
    public partial class HostTests
    {
        [Fact]
        public void Cleanup_removes_a_finished_old_order_and_old_buyer_details_keeping_open_and_recent_ones()
        {
            var front = TestFront.Front;
            // Days of 1984/85, which no other test of the shared journal uses.
            var clock = new StorageJournal.FixedClock { UtcNow = new DateTime(1984, 12, 1, 12, 0, 0, DateTimeKind.Utc) };
            var services = new ServiceCollection();
            DIContainer.AddPluginServices(services);
            // The settings replace the registered ones: keep 30 days, and act as the main
            // terminal.
            services.Replace(ServiceDescriptor.Singleton<ISettingsService>(
                new SettingsService(TestData.Settings(("InvoiceRetentionDays", 30)), isMainTerminal: true)));
            // Storage, details and the clean-up all share this clock, so moving it below moves the
            // time they see.
            services.Replace(ServiceDescriptor.Singleton<IClock>(clock));
            using var plugin = services.BuildServiceProvider();
            var storage = plugin.GetRequiredService<IInvoiceStorage>();
            var details = plugin.GetRequiredService<IInvoiceDataManager>();

            var (closed, open, recent) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            front.Operations.AddOrder(new Order { Id = open, Status = OrderStatus.New });
            foreach (var order in new[] { closed, open, recent })
            {
                // The recent order falls 11 days before the run, and the other two about eight
                // months before.
                var day = order == recent ? new DateTime(1985, 1, 20) : new DateTime(1984, 6, 1);
                storage.Issue(storage.Add(order, InvoiceKind.Sale, day).Id);
                // The clock is moved to the order's day before saving, so the details carry that
                // day and not the start time.
                clock.UtcNow = day.AddHours(12);
                details.Save(new OrderInvoiceData { OrderId = order, Buyer = TestData.Buyer() });
            }

            // On the last day of January the retention limit lies at the start of the month,
            // between the old days and the recent one.
            clock.UtcNow = new DateTime(1985, 1, 31, 12, 0, 0, DateTimeKind.Utc);
            // The clean-up is picked from the hosted services and run directly, instead of waiting
            // for its timer.
            plugin.GetServices<IHostedService>().OfType<InvoiceCleanupService>().Single().Run();

            Assert.Empty(storage.GetByOrder(closed));
            Assert.Null(details.TryGet(closed));
            foreach (var kept in new[] { open, recent })
            {
                Assert.Single(storage.GetByOrder(kept));
                Assert.NotNull(details.TryGet(kept));
            }
        }
    }
}
