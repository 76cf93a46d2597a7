using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Texts = Resto.Front.Api.SzamlazzInvocePlugin.Resources.Language;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// The invoice details of an order: who the invoice is made out to.
    ///
    /// The cashier chooses the buyer's type and fills in the name, the address, the tax numbers and
    /// the e-mail; a Hungarian tax number can be checked in the taxpayer registry. Save keeps the
    /// details only when they allow an invoice, Clear removes them, Cancel changes nothing.
    /// </summary>
    internal sealed partial class InvoiceDataView : Window
    {
        private readonly IInvoiceExternalOperationsSubscriptions _operations;

        /// <summary>
        /// True while the tax number is being checked.
        /// </summary>
        private bool _busy;

        /// <param name="operations">The operations the tax number is checked through.</param>
        /// <param name="buyer">The saved details, or null when the order has none yet.</param>
        public InvoiceDataView(IInvoiceExternalOperationsSubscriptions operations, InvoiceBuyerData buyer)
        {
            InitializeComponent();

            _operations = operations;
            Title = Texts.InvoiceDataTitle;

            txtHeader.Text = Texts.InvoiceDataTitle;
            lblClientType.Text = Texts.ClientTypeLabel;
            lblName.Text = Texts.BuyerNameLabel;
            lblCountry.Text = Texts.CountryLabel;
            lblZip.Text = Texts.ZipLabel;
            lblCity.Text = Texts.CityLabel;
            lblAddress.Text = Texts.AddressLabel;
            lblTaxNumber.Text = Texts.TaxNumberLabel;
            lblEuTaxNumber.Text = Texts.EuTaxNumberLabel;
            lblEmail.Text = Texts.EmailLabel;
            chkSendEmail.Content = Texts.SendEmailLabel;
            btnCheckTaxNumber.Content = Texts.CheckTaxNumberButton;
            btnSave.Content = Texts.SaveButton;
            btnClear.Content = Texts.ClearButton;
            btnCancel.Content = Texts.CancelButton;

            cmbClientType.ItemsSource = BuyerValidator.ClientTypes
                .Select(t => new KeyValuePair<ClientType, string>(t, BuyerValidator.ClientTypeText(t)))
                .ToList();

            txtName.Text = buyer?.Name;
            // A new buyer starts in the country Normalize would give it.
            txtCountry.Text = buyer?.Country ?? BuyerValidator.DefaultCountry;
            txtZip.Text = buyer?.Zip;
            txtCity.Text = buyer?.City;
            txtAddress.Text = buyer?.Address;
            txtTaxNumber.Text = buyer?.TaxNumber;
            txtEuTaxNumber.Text = buyer?.EuTaxNumber;
            txtEmail.Text = buyer?.Email;
            chkSendEmail.IsChecked = buyer?.SendEmail == true;

            // A type that is not offered falls back to the default, so one is always selected.
            // Selecting raises ClientTypeChanged, which enables the fields of the type.
            cmbClientType.SelectedValue = buyer != null && BuyerValidator.ClientTypes.Contains(buyer.ClientType)
                ? buyer.ClientType
                : BuyerValidator.DefaultClientType;
        }

        /// <summary>
        /// What the cashier chose; closing the window any other way changes nothing.
        /// </summary>
        public InvoiceDataEditResult Result { get; private set; } = new InvoiceDataEditResult(InvoiceDataEditOutcome.Cancelled, null);

        /// <summary>
        /// One type is always selected after the constructor; the default stands in before that.
        /// </summary>
        private ClientType SelectedClientType =>
            cmbClientType.SelectedValue is ClientType clientType ? clientType : BuyerValidator.DefaultClientType;

        private void ClientTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// Enables the tax number fields the client type allows; the check and Save wait while a
        /// check is running, so its answer can still fill the form.
        /// </summary>
        private void UpdateControls()
        {
            var clientType = SelectedClientType;

            txtTaxNumber.IsEnabled = BuyerValidator.AllowsTaxNumber(clientType);
            txtEuTaxNumber.IsEnabled = BuyerValidator.AllowsEuTaxNumber(clientType);
            // Only a Hungarian tax number is in the registry; a non-EU company's number follows no
            // Hungarian format.
            btnCheckTaxNumber.IsEnabled = !_busy
                                          && clientType != ClientType.NonEuCompany
                                          && BuyerValidator.AllowsTaxNumber(clientType);
            btnSave.IsEnabled = !_busy;
        }

        /// <summary>
        /// A message under the fields. An empty message clears it.
        /// </summary>
        private void ShowMessage(string message, Brush brush)
        {
            txtMessage.Text = message ?? string.Empty;
            txtMessage.Foreground = brush;
        }

        private void CheckTaxNumberClick(object sender, RoutedEventArgs e)
        {
            // A number that is not a Hungarian tax number is not sent; the cashier sees why at once.
            var error = BuyerValidator.HungarianTaxNumberError(txtTaxNumber.Text);
            if (error != null)
            {
                ShowMessage(error, WindowTheme.Failure);
                return;
            }

            var taxNumber = BuyerValidator.NormalizeHungarianTaxNumber(txtTaxNumber.Text);
            txtTaxNumber.Text = taxNumber;

            ShowMessage(Texts.TaxpayerChecking, SystemColors.ControlTextBrush);
            _busy = true;
            UpdateControls();

            WindowCalls.Run(
                this,
                () => WindowCalls.TryCall(() => _operations.QueryTaxpayer(new QueryTaxpayerRequest { TaxNumber = taxNumber }), "check a tax number"),
                (QueryTaxpayerResponse taxpayer) =>
                {
                    _busy = false;
                    UpdateControls();
                    ShowTaxpayer(taxpayer);
                });
        }

        /// <summary>
        /// The verdict of the registry; a valid taxpayer's full tax number replaces the typed one, and its
        /// data fills the fields left blank.
        /// </summary>
        private void ShowTaxpayer(QueryTaxpayerResponse taxpayer)
        {
            // Nothing came back from the main terminal: there is only the title of the failure.
            if (taxpayer == null)
            {
                ShowMessage(CashierMessages.TaxpayerCheckFailed(AgentErrorKind.None, null, null), WindowTheme.Failure);
                return;
            }

            // An answer without a verdict is a failed check too, not an invalid number.
            if (!taxpayer.IsSuccess || taxpayer.IsValid == null)
            {
                ShowMessage(CashierMessages.TaxpayerCheckFailed(taxpayer.ErrorKind, taxpayer.ErrorCode, taxpayer.ErrorMessage), WindowTheme.Failure);
                return;
            }

            if (taxpayer.IsValid == false)
            {
                ShowMessage(Texts.TaxpayerInvalid, WindowTheme.Failure);
                return;
            }

            // The registry's full tax number replaces the typed one; the other fields keep what the
            // cashier typed.
            if (taxpayer.TaxNumber != null)
            {
                txtTaxNumber.Text = taxpayer.TaxNumber;
            }

            FillBlank(txtName, taxpayer.Name);
            FillBlank(txtCountry, taxpayer.CountryCode);
            FillBlank(txtZip, taxpayer.PostalCode);
            FillBlank(txtCity, taxpayer.City);
            FillBlank(txtAddress, taxpayer.Address);
            ShowMessage(Texts.TaxpayerValid, WindowTheme.Success);
        }

        private static void FillBlank(TextBox box, string value)
        {
            if (string.IsNullOrWhiteSpace(box.Text) && value != null)
            {
                box.Text = value;
            }
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Normalize drops the tax numbers the client type does not allow, so the disabled fields
            // are not saved.
            var buyer = BuyerValidator.Normalize(new InvoiceBuyerData
            {
                ClientType = SelectedClientType,
                Name = txtName.Text,
                Country = txtCountry.Text,
                Zip = txtZip.Text,
                City = txtCity.Text,
                Address = txtAddress.Text,
                Email = txtEmail.Text,
                SendEmail = chkSendEmail.IsChecked == true,
                TaxNumber = txtTaxNumber.Text,
                EuTaxNumber = txtEuTaxNumber.Text
            });

            // One error at a time; the window stays open to correct it.
            var error = BuyerValidator.Validate(buyer);
            if (error != null)
            {
                ShowMessage(error, WindowTheme.Failure);
                return;
            }

            Result = new InvoiceDataEditResult(InvoiceDataEditOutcome.Saved, buyer);
            Close();
        }

        private void ClearClick(object sender, RoutedEventArgs e)
        {
            Result = new InvoiceDataEditResult(InvoiceDataEditOutcome.Cleared, null);
            Close();
        }
    }
}
