/*
 * Hosted service that, when InvoiceRetentionDays is positive at start, runs a cleanup on a
 * thread-pool timer five minutes after start and then every 24 hours. Each run deletes journal
 * entries finished before a cutoff, passing OrderExtension.IsOpenInFront to the storage call. It
 * then removes buyer details older than the retention period and logs a survey of what remains.
 * Each step catches and logs its own exceptions, so a failing step does not skip the later ones.
 * An interlocked flag prevents overlapping runs, and StopAsync disposes the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;

using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Cfg;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Cleanup
{
    /// <summary>
    /// Periodically removes old entries of the invoice journal and old buyer details.
    /// </summary>
    internal class InvoiceCleanupService : IHostedService, IDisposable
    {
        private readonly IInvoiceJournalCleanup _storage;
        private readonly IInvoiceDataCleanup _invoiceData;
        private readonly ISettingsService _settings;
        private readonly IClock _clock;
        private Timer _timer;
        private int _running;

        internal static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan Period = TimeSpan.FromHours(24);

        public InvoiceCleanupService(IInvoiceJournalCleanup storage, IInvoiceDataCleanup invoiceData, ISettingsService settings, IClock clock)
        {
            this._storage = storage;
            this._invoiceData = invoiceData;
            this._settings = settings;
            this._clock = clock;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The setting is read once here, and zero or less means no timer is ever created.
            if (this._settings.InvoiceRetentionDays <= 0)
            {
                PluginContext.Log.DebugInfo("The invoice journal is never cleaned: InvoiceRetentionDays is 0");
                return Task.CompletedTask;
            }

            // The timer fires first after StartDelay and then every Period. Callbacks run on
            // thread-pool threads and can overlap, which is why Run guards itself.
            this._timer = new Timer(_ => Run(), null, StartDelay, Period);
            PluginContext.Log.DebugInfo($"The invoice journal is cleaned every {Period.TotalHours} hours", new { this._settings.InvoiceRetentionDays, FirstRunIn = StartDelay });
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.Dispose();
            return Task.CompletedTask;
        }

        internal void Run()
        {
            // Exchange stores 1 and returns the old value. If the old value was 1, another run
            // holds the flag. This check sits outside the try, so the early return does not reach
            // the finally and does not clear the other run's flag.
            if (Interlocked.Exchange(ref this._running, 1) == 1)
            {
                PluginContext.Log.DebugWarn("The previous cleanup of the invoice journal is still running");
                return;
            }

            try
            {
                var retentionDays = this._settings.InvoiceRetentionDays;
                // The setting is re-checked because Run is internal and can be called directly.
                if (retentionDays <= 0)
                    return;

                this.CleanJournal(retentionDays);
                this.CleanInvoiceData(retentionDays);
                this.LogInvoiceData();
            }
            finally
            {
                Interlocked.Exchange(ref this._running, 0);
            }
        }

        private void CleanJournal(int days)
        {
            try
            {
                // The journal cutoff is local midnight. With days 30, any time on day D gives
                // midnight of D minus 30 days.
                var cutoff = this._clock.Now.Date.AddDays(-days);
                var result = this._storage.DeleteFinishedBefore(cutoff, OrderExtension.IsOpenInFront);

                PluginContext.Log.DebugInfo($"Cleaned the invoice journal before {cutoff:yyyy-MM-dd}", result);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("The invoice journal was not cleaned", ex);
            }
        }

        private void CleanInvoiceData(int days)
        {
            try
            {
                // Buyer details use the exact UTC instant minus the period, not midnight, so the
                // two cutoffs can differ by part of a day.
                var cutoff = this._clock.UtcNow.AddDays(-days);
                var removal = this._invoiceData.RemoveOlderThan(cutoff);
                PluginContext.Log.DebugInfo($"Removed the buyer details saved before {cutoff:yyyy-MM-dd HH:mm} UTC", removal);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("The old buyer details were not removed", ex);
            }
        }

        private void LogInvoiceData()
        {
            try
            {
                PluginContext.Log.DebugInfo("Buyer details in the custom data", this._invoiceData.Survey());
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("The buyer details in the custom data were not counted", ex);
            }
        }

        public void Dispose()
        {
            // Disposing stops further callbacks, but a callback that has already started can still
            // finish.
            this._timer?.Dispose();
            this._timer = null;
        }
    }
}
