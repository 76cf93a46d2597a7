/*
 * Exposes the values of the generated Settings through ISettingsService, normalising two of them.
 * AgentKey is decrypted when needed and lower-cased, and PdfFolder is resolved under the data
 * storage directory. The constructor reads the key only on the main terminal. It then passes this
 * fully set instance to Validate, and an invalid config throws PluginSettingsException with the
 * validator's description.
 */
using System;
using System.Collections.Specialized;
using System.IO;

using Resto.Front.Api.Exceptions;

using Resto.Front.Api.SzamlazzInvocePlugin.Attributes;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Properties;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg
{
    internal class SettingsService : ISettingsService
    {
        public SettingsService() : this(Settings.Default, SzamlazzInfrastructure.IsMainTerminal())
        {
        }

        internal SettingsService(Settings settings, bool isMainTerminal = true)
        {
            this._settings = settings;
            this.IsMainTerminal = isMainTerminal;
            // On other terminals AgentKey stays null and AgentKeyUnreadable stays false.
            if (isMainTerminal)
                this._agentKey = ReadAgentKey(settings.AgentKey, out this._agentKeyUnreadable);

            // Validation runs last because it reads the settings through this instance, which
            // needs the key fields assigned first.
            var validator = new Validate(this);
            if (!validator.IsValidConfig(out var description))
                throw new PluginSettingsException(description);
        }

        internal bool IsMainTerminal { get; }

        /// <summary>
        /// true when the stored key is encrypted but could not be decrypted on this computer.
        /// </summary>
        internal bool AgentKeyUnreadable => this._agentKeyUnreadable;

        //main param
        private readonly Settings _settings;
        private readonly string _agentKey;
        private readonly bool _agentKeyUnreadable;
        internal const int ModuleId = 21125801;
        internal const string PluginName = "SzamlazzInvoicePlugin";
        //default value
        internal const string DefaultPdfFolder = "Invoices";
        internal static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(7);

        [Sensitive]
        public string AgentKey => this._agentKey;

        [RequiredSetting]
        public string Url => this._settings.Url;
        public bool ElectronicInvoice => this._settings.ElectronicInvoice;
        public string Bank => this._settings.Bank;
        public string BankAccount => this._settings.BankAccount;

        [RequiredSetting]
        [AllowedValues("hu", "en", "de", "it", "ro", "sk", "hr", "fr", "es", "cz", "pl", "bg", "nl", "ru", "si")]
        public string InvoiceLang => this._settings.InvoiceLang;

        public string InvoiceNumberPrefix => this._settings.InvoiceNumberPrefix;

        [SettingsDefines]
        public StringCollection Vats => this._settings.Vats;

        [RequiredSetting]
        public string DefaultVat => this._settings.DefaultVat;

        [RequiredSetting]
        public string PrepaymentVat => this._settings.PrepaymentVat;

        [SettingsDefines]
        public StringCollection PaymentTypes => this._settings.PaymentTypes;

        public bool SavePdf => this._settings.SavePdf;

        [PathSetting]
        public string PdfFolder => Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(),
            string.IsNullOrWhiteSpace(this._settings.PdfFolder) ? DefaultPdfFolder : this._settings.PdfFolder.Trim());

        [NumericLimits(0, 3650)]
        public int InvoiceRetentionDays => this._settings.InvoiceRetentionDays;

        /// <summary>
        /// Blank input returns null with unreadable false. Plain " ABC " returns "abc". An
        /// encrypted value that decrypts is trimmed and lower-cased the same way. An encrypted
        /// value that cannot be decrypted on this machine returns null with unreadable true.
        /// </summary>
        private static string ReadAgentKey(string stored, out bool unreadable)
        {
            unreadable = false;

            if (string.IsNullOrWhiteSpace(stored))
                return null;

            if (!AgentKeyProtector.IsProtected(stored))
                return stored.Trim().ToLowerInvariant();

            if (AgentKeyProtector.TryUnprotect(stored, out var key))
                return key.Trim().ToLowerInvariant();

            unreadable = true;
            return null;
        }
    }
}
