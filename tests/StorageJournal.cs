namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Linq;

    using Microsoft.Extensions.DependencyInjection;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;

    /// <summary>
    /// The invoice journal as the plugin builds it on the main terminal, and documents for it. Every
    /// test of the process shares one database: a test uses orders, numbers and days of its own.
    /// </summary>
    internal static class StorageJournal
    {
        /// <summary>The day the documents are dated unless a test says otherwise.</summary>
        public static readonly DateTime Day = new DateTime(2020, 6, 15);

        /// <summary>
        /// The main terminal's services of AddSzamlazzInfrastructure with the clock DIContainer
        /// registers (or the test's own).
        /// </summary>
        public static ServiceProvider Services(IClock clock = null)
        {
            _ = TestFront.Front;
            var services = new ServiceCollection();
            services.AddSzamlazzInfrastructure();
            services.AddSingleton<IClock>(clock ?? new SystemClock());
            return services.BuildServiceProvider();
        }

        public static IInvoiceStorage Storage(IClock clock = null) =>
            Services(clock).GetRequiredService<IInvoiceStorage>();

        /// <summary>A number no other document of the process has.</summary>
        public static string NewNumber(string prefix = "E-TST") =>
            prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public static InvoiceLine Line(string name, decimal quantity, decimal gross, string vatCode = "27", string code = null) =>
            new InvoiceLine { Name = name, Code = code, Quantity = quantity, Unit = "db", GrossAmount = gross, VatCode = vatCode };

        /// <summary>A document of a new order number, by default one pizza to a Hungarian buyer.</summary>
        public static InvoiceDocument Document(InvoiceKind kind, DateTime? date = null, string buyer = "Kovács János", params InvoiceLine[] lines) =>
            new InvoiceDocument
            {
                Kind = kind,
                OrderNumber = NewNumber("R"),
                Date = date ?? Day,
                PaymentMethod = "készpénz",
                Buyer = new BuyerDetails { ClientType = ClientType.HungarianTaxNumber, Name = buyer, Zip = "1111", City = "Budapest", TaxNumber = "12345676-1-23" },
                Lines = lines.Length > 0 ? lines.ToList() : new[] { Line("Pizza", 1, 1270) }.ToList()
            };

        /// <summary>Stores a pending document of the order.</summary>
        public static StoredInvoice Add(this IInvoiceStorage storage, Guid orderId, InvoiceKind kind, DateTime? date = null,
            int? related = null, int[] prepayments = null, params InvoiceLine[] lines) =>
            storage.AddPendingInvoice(orderId, Document(kind, date, lines: lines), related, prepayments);

        /// <summary>An attempt answered by the Agent with the number.</summary>
        public static StoredInvoice Issue(this IInvoiceStorage storage, int id, string number = null)
        {
            storage.BeginAttempt(id);
            return storage.RecordAnswer(id, new DocumentAnswer { IsSuccess = true, InvoiceNumber = number ?? NewNumber(), DocumentId = 1 });
        }

        /// <summary>An attempt answered by the Agent with an error.</summary>
        public static StoredInvoice Fail(this IInvoiceStorage storage, int id)
        {
            storage.BeginAttempt(id);
            return storage.RecordAnswer(id, new DocumentAnswer { ErrorCode = 57, ErrorMessage = "Hibás adat", ErrorKind = AgentErrorKind.InvalidRequest });
        }

        /// <summary>A clock that stands still until the test moves it.</summary>
        internal sealed class FixedClock : IClock
        {
            public DateTime Now => UtcNow.ToLocalTime();

            public DateTime UtcNow { get; set; }
        }
    }
}
