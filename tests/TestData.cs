namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.Collections.Specialized;

    using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
    using Resto.Front.Api.SzamlazzInvocePlugin.Properties;
    using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    /// <summary>
    /// Values the tests share: the plugin's settings, its texts, a buyer and a document.
    /// </summary>
    internal static class TestData
    {
        public const string AgentKey = "test-agent-key";

        public static readonly DateTime Date = new DateTime(2024, 3, 5, 23, 40, 0);

        /// <summary>
        /// The settings at their defaults with a plain Agent key, then the changes; a string[]
        /// value gives the lines of a StringCollection.
        /// </summary>
        public static Settings Settings(params (string Name, object Value)[] changes)
        {
            var settings = new Settings();
            settings["AgentKey"] = AgentKey;
            settings["PaymentTypes"] = Lines("Cash - készpénz", "Card - bankkártya");
            foreach (var (name, value) in changes)
                settings[name] = value is string[] lines ? Lines(lines) : value;
            return settings;
        }

        /// <summary>
        /// The settings service of the main terminal, as the plugin reads it.
        /// </summary>
        public static SettingsService Service(params (string Name, object Value)[] changes)
        {
            _ = TestFront.Front;
            return new SettingsService(Settings(changes));
        }

        /// <summary>
        /// The plugin's text of the resource name, in the current UI language.
        /// </summary>
        public static string Text(string name) => Language.ResourceManager.GetString(name, Language.Culture);

        public static InvoiceBuyerData Buyer(ClientType clientType = ClientType.HungarianTaxNumber) => new InvoiceBuyerData
        {
            ClientType = clientType,
            Name = "Kovács János",
            Zip = "1111",
            City = "Budapest",
            Address = "Fő utca 1.",
            TaxNumber = "12345676-1-23"
        };

        /// <summary>
        /// A document for the Agent, its optional texts blank: a Hungarian company buying 3 pizzas
        /// for 1000 gross at 27%.
        /// </summary>
        public static InvoiceDocument Document(InvoiceKind kind = InvoiceKind.Sale)
        {
            var document = new InvoiceDocument
            {
                Kind = kind, ExternalId = " ext-1 ", OrderNumber = "42", Date = Date, PaymentMethod = " készpénz ",
                RelatedInvoiceNumber = "E-1", Comment = " ",
                Buyer = new BuyerDetails
                {
                    ClientType = ClientType.HungarianTaxNumber, Name = "Kovács Kft.", Country = "HU", Zip = "1111", City = "Budapest",
                    Address = "Fő utca 1.", SendEmail = true, TaxNumber = "12345676-1-23", EuTaxNumber = " "
                }
            };
            document.Lines.Add(new InvoiceLine { Name = "Pizza", Code = " ", Quantity = 3, GrossAmount = 1000m, VatCode = "27" });
            return document;
        }

        private static StringCollection Lines(params string[] lines)
        {
            var collection = new StringCollection();
            collection.AddRange(lines);
            return collection;
        }
    }
}
