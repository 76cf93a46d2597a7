using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Resources;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;
using Texts = Resto.Front.Api.SzamlazzInvocePlugin.Resources.Language;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    /// <summary>
    /// The InvoiceStatusView: the status of the documents sent in a period.
    ///
    /// The waiter chooses a document from the period's list and sees how it went: date and
    /// number, buyer, gross, current status, the message of the error (when there is one)
    /// and the document's items; a failed document can be sent again.
    /// </summary>
    internal sealed partial class InvoiceStatusView : Window
    {
        private readonly IInvoiceExternalOperationsSubscriptions _operations;

        /// <summary>
        /// False until the controls are filled in: the first date selection is made while
        /// the form is loading and must not call the server.
        /// </summary>
        private readonly bool _ready;

        /// <summary>
        /// The document that is open right now, for the case that the user
        /// chose another one while its details were still coming.
        /// </summary>
        private int? _selectedId;

        public InvoiceStatusView(IInvoiceExternalOperationsSubscriptions operations)
        {
            InitializeComponent();

            _operations = operations;
            Title = Texts.StatusWindowTitle;

            txtHeader.Text = Texts.StatusWindowTitle;
            lblFrom.Text = Texts.StatusDateFromLabel;
            lblTo.Text = Texts.StatusDateToLabel;
            lblSearch.Text = Texts.StatusSearchLabel;
            btnSearch.Content = Texts.StatusSearchButton;
            btnRetry.Content = Texts.RetryButton;
            btnClose.Content = Texts.CloseButton;
            lblBuyer.Text = Texts.DetailsBuyerCaption;
            lblPaymentMethod.Text = Texts.DetailsPaymentMethodCaption;
            lblRelated.Text = Texts.DetailsRelatedCaption;
            lblExternalId.Text = Texts.DetailsExternalIdCaption;
            lblCreatedAt.Text = Texts.DetailsCreatedAtCaption;
            lblAttempts.Text = Texts.DetailsAttemptsCaption;
            lblPdf.Text = Texts.DetailsPdfCaption;
            lblComment.Text = Texts.DetailsCommentCaption;
            lblLines.Text = Texts.DetailsLinesCaption;
            lblError.Text = Texts.DetailsErrorCaption;
            lblOrderDocuments.Text = Texts.DetailsOrderDocumentsCaption;

            colDate.Header = Texts.ColumnDate;
            colKind.Header = Texts.ColumnKind;
            colInvoiceNumber.Header = Texts.ColumnInvoiceNumber;
            colOrderNumber.Header = Texts.ColumnOrderNumber;
            colBuyer.Header = Texts.ColumnBuyer;
            colGross.Header = Texts.ColumnGross;
            colStatus.Header = Texts.ColumnStatus;
            colAttempts.Header = Texts.ColumnAttempts;

            colLineName.Header = Texts.ColumnLineName;
            colLineCode.Header = Texts.ColumnLineCode;
            colQuantity.Header = Texts.ColumnQuantity;
            colUnit.Header = Texts.ColumnUnit;
            colVatCode.Header = Texts.ColumnVatCode;
            colNet.Header = Texts.ColumnNet;
            colVat.Header = Texts.ColumnVat;
            colLineGross.Header = Texts.ColumnGross;

            TryFollowTheTerminalCulture();

            // These raise SelectedDateChanged while _ready is still false, so FilterChanged does
            // not call the server here; the first load comes from Loaded.
            dpFrom.SelectedDate = DateTime.Today;
            dpTo.SelectedDate = DateTime.Today;

            ShowDetails(null);
            // Set last, after the dates and the empty panel, so nothing above can start a reload.
            _ready = true;

            // Load the list once the window is shown.
            Loaded += (_, _) => Reload();
        }

        /// <summary>
        /// Follow the region of the terminal, instead of leaving the window on the platform
        /// language - dates and numbers are formatted there.
        /// </summary>
        private void TryFollowTheTerminalCulture()
        {
            try
            {
                var tag = CultureInfo.CurrentCulture.IetfLanguageTag;
                if (!string.IsNullOrEmpty(tag))
                {
                    // WPF formats bound dates and numbers by the element's Language, which does
                    // not follow CurrentCulture on its own. If the tag is rejected, the window
                    // keeps its default and the failure is only logged.
                    Language = System.Windows.Markup.XmlLanguage.GetLanguage(tag);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError($"Couldn't set the window culture to {CultureInfo.CurrentCulture}", ex);
            }
        }

        /// <summary>
        /// Do something that asks the server - on a background thread, so the window never
        /// stops - then continue on the window again, with what came back.
        /// </summary>
        private void Run<T>(string busyText, Func<T> work, Action<T> done)
        {
            SetBusy(busyText);
            WindowCalls.Run(this, work, (T result) =>
            {
                // Busy is cleared before done runs, so a Run started inside done (a reload that
                // reselects a row, which loads its details) keeps its own busy state instead of
                // having it cleared.
                SetBusy(null);
                done(result);
            });
        }

        /// <summary>
        /// Keep the window from being used while an answer from the server is pending.
        /// </summary>
        private void SetBusy(string busyText)
        {
            var busy = busyText != null;

            txtBusy.Text = busyText ?? string.Empty;
            txtBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

            dpFrom.IsEnabled = dpTo.IsEnabled = txtSearch.IsEnabled = btnSearch.IsEnabled = !busy;
            lstDocuments.IsEnabled = !busy;
            // Retry stays off while anything is pending, and otherwise only for a selected
            // document that CanRetry accepts.
            btnRetry.IsEnabled = !busy && StatusMessages.CanRetry(Selected?.Document);
        }

        /// <summary>
        /// The document the list has selected right now, if there is one.
        /// </summary>
        private InvoiceStatusItem Selected
        {
            get { return lstDocuments.SelectedItem as InvoiceStatusItem; }
        }

        /// <summary>
        /// The result of the last operation. An empty message clears it.
        /// </summary>
        private void ShowResult(string message, System.Windows.Media.Brush brush)
        {
            txtResult.Text = message ?? string.Empty;
            txtResult.Foreground = brush;
        }

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void SearchClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void SearchKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                Reload();
            }
        }

        /// <summary>
        /// Load the period's documents again and show them; <paramref name="selectId"/>
        /// keeps the chosen document selected when it is still in the result.
        /// </summary>
        private void Reload(int? selectId = null)
        {
            if (!_ready)
            {
                return;
            }

            // A cleared "from" means today, and a cleared "to" means the same day as "from", so
            // the period is never open-ended.
            var from = dpFrom.SelectedDate ?? DateTime.Today;
            var to = dpTo.SelectedDate ?? from;
            var search = txtSearch.Text;

            Run(Texts.StatusLoading, () => LoadInvoices(from, to, search), (documents) => ShowInvoices(documents, selectId));
        }

        /// <summary>
        /// The period, as documents the way the server hands them back; null when the
        /// server couldn't be reached.
        /// </summary>
        private IReadOnlyCollection<DocumentSummary> LoadInvoices(DateTime from, DateTime to, string search)
        {
            return WindowCalls
                .TryCall(() => _operations.GetInvoices(new GetInvoicesRequest { From = from, To = to, Search = search }), $"read the documents of {from:yyyy-MM-dd}..{to:yyyy-MM-dd}")
                ?.Documents;
        }

        /// <summary>
        /// Show what came back for the period; null means the server couldn't be reached
        /// this time - nothing is shown as if the period were empty.
        /// </summary>
        private void ShowInvoices(IReadOnlyCollection<DocumentSummary> documents, int? selectId)
        {
            // Kept apart from an empty result: an unreachable server shows its own text, not "no
            // documents".
            if (documents == null)
            {
                lstDocuments.ItemsSource = null;
                ShowEmpty(Texts.StatusLoadFailed);
                ShowDetails(null);
                return;
            }

            var rows = documents.Select(d => new InvoiceStatusItem(d)).ToList();
            // Replacing the source drops the selection, which raises DocumentSelectionChanged and
            // clears the details panel.
            lstDocuments.ItemsSource = rows;
            // When selectId is null, no Id equals it, so nothing is selected. When a row matches,
            // selecting it loads its details again.
            ShowEmpty(rows.Count == 0 ? Texts.StatusListEmpty : null);

            // Keep the chosen one selected, when it is still in the list.
            lstDocuments.SelectedItem = rows.FirstOrDefault(i => i.Document.Id == selectId);
        }

        private void ShowEmpty(string text)
        {
            txtEmpty.Text = text ?? string.Empty;
            txtEmpty.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DocumentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = Selected;
            // Remembered so a late answer for a previously chosen document can be recognised and
            // dropped.
            _selectedId = selected?.Document.Id;

            // Clear the panel while the document itself is being read.
            ShowDetails(null);
            // Set now so the button matches the new row at once; Run below disables it, and
            // SetBusy(null) works it out again when the details arrive.
            btnRetry.IsEnabled = StatusMessages.CanRetry(selected?.Document);

            if (selected == null)
            {
                return;
            }

            var id = selected.Document.Id;
            Run(Texts.StatusLoading, () => LoadDetails(id), (details) =>
            {
                // The user may already have chosen another document.
                if (_selectedId == id)
                {
                    // loaded: true makes a null answer show the "details failed" message instead
                    // of just hiding the panel.
                    ShowDetails(details, loaded: true);
                }
            });
        }

        /// <summary>
        /// The document's full details, or null when they couldn't be read.
        /// </summary>
        private DocumentDetails LoadDetails(int id)
        {
            return WindowCalls
                .TryCall(() => _operations.GetInvoice(new GetInvoiceRequest { Id = id }), $"read document {id}")
                ?.Document;
        }

        /// <summary>
        /// Show a document's details; null hides the panel. <paramref name="loaded"/> says
        /// whether the details were asked for - then a null means they couldn't be read,
        /// and the waiter is told.
        /// </summary>
        private void ShowDetails(DocumentDetails details, bool loaded = false)
        {
            // Hidden, not Collapsed, so the captions keep their space and the lists below do not
            // jump when switching rows.
            pnlBuyer.Visibility = details == null ? Visibility.Hidden : Visibility.Visible;
            // With no details, both lists get a null source and show nothing.
            lstLines.ItemsSource = details?.Lines.Select(l => new InvoiceLineItem(l)).ToList();
            lstOrderDocuments.ItemsSource = details?.OrderDocuments.Select(d => new InvoiceStatusItem(d)).ToList();

            if (details == null)
            {
                brdError.Visibility = Visibility.Collapsed;
                if (loaded)
                {
                    ShowResult(Texts.StatusDetailsFailed, WindowTheme.Failure);
                }
                return;
            }

            txtBuyer.Text = BuyerText(details.Buyer);
            txtPaymentMethod.Text = StatusMessages.OrEmpty(details.PaymentMethod);
            txtRelated.Text = StatusMessages.OrEmpty(details.RelatedInvoiceNumber);
            txtExternalId.Text = StatusMessages.OrEmpty(details.ExternalId);
            // DateTime.ToLocalTime treats a value of Unspecified kind as UTC. The fixed pattern
            // ignores the window culture.
            txtCreatedAt.Text = details.CreatedAt.ToLocalTime().ToString("yyyy.MM.dd HH:mm");
            // Shown as used over allowed, e.g. 2 attempts of 5 gives "2 / 5".
            txtAttempts.Text = $"{details.Attempts} / {details.MaxAttempts}";
            txtPdf.Text = details.HasPdf ? Texts.PdfSaved : Texts.PdfMissing;
            txtComment.Text = StatusMessages.OrEmpty(details.Comment);

            // A null text means no error, and the red border is collapsed.
            var error = CashierMessages.ErrorWithReason(details.ErrorKind, details.ErrorCode, details.ErrorMessage);
            txtError.Text = error;
            brdError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The buyer: the name, then where it is and the numbers by which it is identified,
        /// then the e-mail; a dash when the document names nobody.
        /// </summary>
        private static string BuyerText(InvoiceBuyerData buyer)
        {
            if (buyer == null)
            {
                return StatusMessages.Empty;
            }

            // Address parts share one line, separated by spaces, with blank parts skipped. Whole
            // blank lines are skipped as well, so a buyer with only a name and an e-mail gives two
            // lines.
            var lines = new[]
            {
                buyer.Name,
                string.Join(" ", new[] { buyer.Country, buyer.Zip, buyer.City, buyer.Address }.Where(p => p.TrimToNull() != null)),
                buyer.TaxNumber,
                buyer.EuTaxNumber,
                buyer.Email
            };

            return StatusMessages.OrEmpty(string.Join(Environment.NewLine, lines.Where(p => p.TrimToNull() != null)));
        }

        private void RetryClick(object sender, RoutedEventArgs e)
        {
            var document = Selected?.Document;
            if (!StatusMessages.CanRetry(document))
            {
                return;
            }

            var id = document.Id;
            // The previous result is cleared before sending, so an old message is not read as the
            // answer to this attempt.
            ShowResult(null, WindowTheme.Failure);

            Run(Texts.RetryRunning, () => Retry(id), (report) =>
            {
                // A null report is replaced, so report.Message below can be read.
                report ??= StatusMessages.Retried(null, null);
                ShowResult(report.Message, report.IsSuccess ? WindowTheme.Success : WindowTheme.Failure);

                // The row's status, attempts and error have changed.
                Reload(selectId: id);
            });
        }

        /// <summary>
        /// Send a document again and report how the answer went.
        /// </summary>
        private RetryReport Retry(int id)
        {
            try
            {
                // This runs on the background thread. Exceptions are caught here, logged and
                // turned into a failure report, so they reach the window as a message.
                return StatusMessages.Retried(_operations.RetryInvoice(new RetryInvoiceRequest { Id = id }), null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError($"Couldn't send document {id} again", ex);
                return StatusMessages.Retried(null, ex);
            }
        }
    }
}
