using System.Collections.Specialized;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg
{
    /// <summary>
    /// The plugin's settings as the services read them. The values are checked when the
    /// implementation is created.
    /// </summary>
    internal interface ISettingsService
    {
        /// <summary>
        /// The decrypted Agent key, trimmed and lowercased. Null on terminals other than the main one.
        /// </summary>
        string AgentKey { get; }

        /// <summary>
        /// The address of the Számlázz Agent.
        /// </summary>
        string Url { get; }

        bool ElectronicInvoice { get; }

        string Bank { get; }

        string BankAccount { get; }

        /// <summary>
        /// The language of the invoices, one of the Agent's language codes.
        /// </summary>
        string InvoiceLang { get; }

        string InvoiceNumberPrefix { get; }

        /// <summary>
        /// Lines "name - Agent VAT code".
        /// </summary>
        StringCollection Vats { get; }

        /// <summary>
        /// The Agent VAT code of a line whose rate is not in <see cref="Vats"/>.
        /// </summary>
        string DefaultVat { get; }

        /// <summary>
        /// The Agent VAT code of every line of a prepayment invoice.
        /// </summary>
        string PrepaymentVat { get; }

        /// <summary>
        /// Lines "payment type name - Agent payment method".
        /// </summary>
        StringCollection PaymentTypes { get; }

        bool SavePdf { get; }

        /// <summary>
        /// The full path of the folder the PDFs are saved into.
        /// </summary>
        string PdfFolder { get; }

        /// <summary>
        /// Days the finished journal orders and the buyer details are kept; 0 turns the cleanup off.
        /// </summary>
        int InvoiceRetentionDays { get; }
    }
}
