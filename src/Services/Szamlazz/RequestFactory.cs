/*
 * Turns the plugin's invoice documents and plain arguments into the request objects of the agent,
 * one public method per request kind. Each method checks its input first and throws an
 * ArgumentException before anything is built. It then copies the agent key and other switches from
 * the settings service, whose properties are read at build time and not stored here. Text values
 * pass through TrimToNull or Required, dates lose their time of day, and line amounts go through
 * InvoiceLineCalculator and ToWire into double fields. The factory keeps no state of its own
 * beyond the settings reference, so its methods may be called in any order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>Builds the agent requests from the documents of the plugin and its settings.</summary>
    internal class RequestFactory : IRequestFactory
    {
        private const int ResponseVersion = 2;
        private const string Currency = "HUF";
        /// <summary>
        /// Unit written for a line when TrimToNull of the line's own unit gives null.
        /// </summary>
        private const string DefaultUnit = "db";
        private const string ReverseType = "SS";

        /// <summary>The well known format of a Hungarian tax registry number: eight digits.</summary>
        private static readonly Regex TaxRegistryNumber = new Regex(@"^[0-9]{8}\z");

        private readonly ISettingsService _settings;

        public RequestFactory(ISettingsService settings)
        {
            // Only the reference is kept, so every request reads the settings anew when it is
            // built.
            _settings = settings;
        }

        /// <inheritdoc />
        public InvoiceXml CreateInvoice(InvoiceDocument document)
        {
            // The checks run in this order, so a null document fails before its buyer or lines are
            // touched. Only a Correction is required to carry a related invoice number here.
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            if (document.Buyer == null)
                throw new ArgumentException("The invoice has no buyer", nameof(document));
            if (document.Lines == null || document.Lines.Count == 0)
                throw new ArgumentException("The invoice has no lines", nameof(document));
            if (document.Kind == InvoiceKind.Correction && document.RelatedInvoiceNumber.TrimToNull() == null)
                throw new ArgumentException("A corrective invoice needs the number of the corrected invoice", nameof(document));

            // The header, the buyer and the items are built inside the initializer, so a throw
            // from CreateHeader, such as one for an unknown kind, returns nothing. The items keep
            // the order of document.Lines.
            return new InvoiceXml
            {
                Settings = new InvoiceSettings
                {
                    AgentKey = _settings.AgentKey,
                    ElectronicInvoice = _settings.ElectronicInvoice,
                    DownloadPdf = _settings.SavePdf,
                    ResponseVersion = ResponseVersion,
                    ExternalId = document.ExternalId.TrimToNull()
                },
                Header = CreateHeader(document),
                Seller = new InvoiceSeller
                {
                    Bank = _settings.Bank.TrimToNull(),
                    BankAccount = _settings.BankAccount.TrimToNull()
                },
                Buyer = CreateBuyer(document.Buyer),
                Items = document.Lines.Select(CreateItem).ToList()
            };
        }

        /// <inheritdoc />
        public ReverseInvoiceXml CreateReverse(string invoiceNumber, DateTime date, string externalId)
        {
            // The trimmed number, not the raw argument, is what goes into the header.
            var number = invoiceNumber.TrimToNull()
                         ?? throw new ArgumentException("The number of the reversed invoice is empty", nameof(invoiceNumber));

            // Only the date part of date is sent, and the header type is always ReverseType.
            return new ReverseInvoiceXml
            {
                Settings = new ReverseSettings
                {
                    AgentKey = _settings.AgentKey,
                    ElectronicInvoice = _settings.ElectronicInvoice,
                    DownloadPdf = _settings.SavePdf,
                    ResponseVersion = ResponseVersion,
                    ExternalId = externalId.TrimToNull()
                },
                Header = new ReverseHeader
                {
                    InvoiceNumber = number,
                    IssueDate = date.Date,
                    Type = ReverseType
                }
            };
        }

        /// <inheritdoc />
        public DeleteProFormaXml CreateProFormaDelete(string invoiceNumber, string orderNumber)
        {
            var number = invoiceNumber.TrimToNull();
            var order = orderNumber.TrimToNull();
            // Comparing the two null tests throws both when neither value is given and when both
            // are. "A1" with null passes, while null with null fails, and so does "A1" with "B2".
            // The value that is not given stays null in the header.
            if ((number == null) == (order == null))
                throw new ArgumentException("Give either the pro forma invoice number or the order number");

            return new DeleteProFormaXml
            {
                Settings = new AgentKeySettings {AgentKey = _settings.AgentKey},
                Header = new DeleteProFormaHeader
                {
                    InvoiceNumber = number,
                    OrderNumber = order
                }
            };
        }

        /// <inheritdoc />
        public TaxpayerQueryXml CreateTaxpayerQuery(string taxNumber)
        {
            // Only the part before the first hyphen is checked and sent: "12345678-1-42" yields
            // "12345678", while "1234567" fails the pattern. A null or blank input leaves
            // registryNumber null and also throws.
            var registryNumber = taxNumber.TrimToNull()?.Split('-')[0];
            if (registryNumber == null || !TaxRegistryNumber.IsMatch(registryNumber))
                throw new ArgumentException($"'{taxNumber}' is not a Hungarian tax number", nameof(taxNumber));

            return new TaxpayerQueryXml
            {
                Settings = new AgentKeySettings {AgentKey = _settings.AgentKey},
                TaxRegistryNumber = registryNumber
            };
        }

        /// <inheritdoc />
        public DocumentQueryXml CreateDocumentQuery(string invoiceNumber, string orderNumber, string externalId)
        {
            // Each key keeps its position after trimming, so key[0], key[1] and key[2] stay the
            // invoice number, the order number and the external id.
            var key = new[] {invoiceNumber, orderNumber, externalId}
                .Select(i => i.TrimToNull())
                .ToArray();
            // Exactly one key must survive trimming, so giving none, two or three of them throws.
            if (key.Count(i => i != null) != 1)
                throw new ArgumentException(
                    "Give exactly one of the invoice number, the order number and the external id");

            // A missing invoice number becomes an empty string, while a missing order number or
            // external id stays null.
            return new DocumentQueryXml
            {
                AgentKey = _settings.AgentKey,
                InvoiceNumber = key[0] ?? string.Empty,
                OrderNumber = key[1],
                ExternalId = key[2]
            };
        }

        /// <summary>The header of the invoice; issue, fulfillment and due date are all the day of the document.</summary>
        private InvoiceHeader CreateHeader(InvoiceDocument document)
        {
            // The time of day is dropped: a document stamped 14:30 gives midnight of that day for
            // all three dates.
            var issueDate = document.Date.Date;
            // Paid is true for every kind, and the comment, the order number and the prefix are
            // null when TrimToNull gives null.
            var header = new InvoiceHeader
            {
                IssueDate = issueDate,
                FulfillmentDate = issueDate,
                DueDate = issueDate,
                PaymentMethod = Required(document.PaymentMethod),
                Currency = Currency,
                Language = _settings.InvoiceLang,
                Comment = document.Comment.TrimToNull(),
                OrderNumber = document.OrderNumber.TrimToNull(),
                InvoiceNumberPrefix = _settings.InvoiceNumberPrefix.TrimToNull(),
                Paid = true
            };

            // The kind only adds flags on top of the common header. Sale adds nothing, while Final
            // and Correction copy RelatedInvoiceNumber into different fields. A kind not listed
            // throws ArgumentOutOfRangeException, which reaches the caller of CreateInvoice.
            switch (document.Kind)
            {
                case InvoiceKind.Sale:
                    break;
                case InvoiceKind.Prepayment:
                    header.Prepayment = true;
                    break;
                case InvoiceKind.Final:
                    header.Final = true;
                    header.PrepaymentInvoiceNumber = document.RelatedInvoiceNumber.TrimToNull();
                    break;
                case InvoiceKind.Correction:
                    header.Corrective = true;
                    header.CorrectedInvoiceNumber = document.RelatedInvoiceNumber.TrimToNull();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(document), document.Kind, "Unknown invoice kind");
            }

            return header;
        }

        /// <summary>
        /// Name, Zip, City and Address go through Required, so they are never null but may be
        /// empty. Country, email and both tax numbers stay null when TrimToNull gives null.
        /// </summary>
        private static InvoiceBuyer CreateBuyer(BuyerDetails buyer)
        {
            var email = buyer.Email.TrimToNull();
            return new InvoiceBuyer
            {
                Name = Required(buyer.Name),
                Country = buyer.Country.TrimToNull(),
                Zip = Required(buyer.Zip),
                City = Required(buyer.City),
                Address = Required(buyer.Address),
                Email = email,
                // Without an address there is nowhere to send the invoice to.
                SendEmail = email != null ? buyer.SendEmail : (bool?)null,

                ClientType = buyer.ClientType,
                TaxNumber = buyer.TaxNumber.TrimToNull(),
                EuTaxNumber = buyer.EuTaxNumber.TrimToNull()
            };
        }

        private static InvoiceItem CreateItem(InvoiceLine line)
        {
            // The net, VAT and gross amounts and the net unit price all come from the calculator,
            // given the line's quantity, gross amount and VAT code. Only the quantity is sent as
            // given.
            var amounts = InvoiceLineCalculator.Calculate(line.Quantity, line.GrossAmount, line.VatCode);
            return new InvoiceItem
            {
                Name = Required(line.Name),
                Code = line.Code.TrimToNull(),
                Quantity = ToWire(line.Quantity),
                Unit = line.Unit.TrimToNull() ?? DefaultUnit,
                NetUnitPrice = ToWire(amounts.NetUnitPrice),
                VatCode = Required(line.VatCode),
                NetAmount = ToWire(amounts.Net),
                VatAmount = ToWire(amounts.Vat),
                GrossAmount = ToWire(amounts.Gross)
            };
        }

        private static string Required(string value)
        {
            // Maps null to an empty string and otherwise trims, so " Main St " gives "Main St". It
            // never rejects a value.
            return value?.Trim() ?? string.Empty;
        }

        private static double ToWire(decimal value)
        {
            // Every decimal zero, whatever its scale or sign, such as 0.00m, is written as plain
            // 0d. Other values are cast to double, so digits beyond double precision can be lost.
            return value == 0 ? 0d : (double)value;
        }
    }
}
