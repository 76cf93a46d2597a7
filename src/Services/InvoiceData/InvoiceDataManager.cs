/*
 * Keeps one JSON record of buyer details per order in the plugin custom data, under a key made of
 * a fixed prefix and the order id. Save stamps each record with the clock time. TryGet reads a
 * record back and returns null for blank, unreadable or buyer-less ones. Survey and
 * RemoveOlderThan walk all prefixed entries through Entries, which parses each value without
 * throwing. The cleanup spares orders still open in the front and counts what it removed or kept.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Extensions;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Time;

    /// <summary>
    /// Stores the invoice buyers in the plugin custom data, one key per order.
    /// </summary>
    internal class InvoiceDataManager : IInvoiceDataManager, IInvoiceDataCleanup
    {
        private const string KeyPrefix = "Szamlazz_";

        private readonly IClock _clock;

        public InvoiceDataManager(IClock clock)
        {
            _clock = clock;
        }

        /// <summary>
        /// The Guid is written in its default hyphenated form, which RemoveOlderThan parses back
        /// from the key suffix when a record cannot be read.
        /// </summary>
        internal static string GetKey(Guid orderId) => $"{KeyPrefix}{orderId}";

        public OrderInvoiceData TryGet(Guid orderId)
        {
            var json = PluginContext.Operations.TryGetCustomData(GetKey(orderId));
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // A parse failure is logged and reported as no data, so callers only ever see null for
            // blank, unreadable or buyer-less records.
            var data = Read(json, out var error);
            if (error is not null)
            {
                PluginContext.Log.DebugError($"Couldn't read the invoice details of order {orderId}", error);
                return null;
            }

            if (data?.Buyer is null)
            {
                PluginContext.Log.DebugWarn($"The invoice details of order {orderId} have no buyer", json);
                return null;
            }

            return data;
        }

        public void Save(OrderInvoiceData data)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            if (data.OrderId == Guid.Empty)
                throw new ArgumentException("The order is not given", nameof(data));
            if (data.Buyer is null)
                throw new ArgumentException("The buyer is not given", nameof(data));

            // SavedAt is stamped here and replaces any value the caller set. Survey and
            // RemoveOlderThan treat a record with a default SavedAt as unreadable or expired.
            data.SavedAt = _clock.UtcNow;
            PluginContext.Operations.AddOrUpdateCustomData(GetKey(data.OrderId), data.ToJson());
            PluginContext.Log.DebugInfo($"Stored the invoice details of order {data.OrderId}", data);
        }

        public void Remove(Guid orderId)
        {
            var removed = PluginContext.Operations.TryRemoveCustomData(GetKey(orderId));
            PluginContext.Log.DebugInfo($"Invoice details of order {orderId} removed: {removed}");
        }

        public InvoiceDataSurvey Survey()
        {
            var survey = new InvoiceDataSurvey();

            foreach (var (_, data) in Entries())
            {
                survey.Count++;

                // Records that fail to parse, and records without a SavedAt, count as unreadable
                // and never compete for the oldest entry.
                if (data is null || data.SavedAt == default)
                {
                    survey.Unreadable++;
                    continue;
                }

                if (survey.OldestSavedAt is null || data.SavedAt < survey.OldestSavedAt)
                {
                    survey.OldestSavedAt = data.SavedAt;
                    survey.OldestOrderId = data.OrderId;
                }
            }

            return survey;
        }

        public InvoiceDataRemoval RemoveOlderThan(DateTime beforeUtc)
        {
            var removal = new InvoiceDataRemoval();

            foreach (var (key, data) in Entries())
            {
                // Only a readable, stamped record saved at or after the cutoff is kept without
                // further checks. Unreadable and unstamped records are handled as expired.
                if (data is not null
                    && data.SavedAt != default
                    && data.SavedAt >= beforeUtc)
                {
                    continue;
                }

                // Without a readable order id, the id is taken from the key suffix. If that does
                // not parse either, it stays Guid.Empty and the entry is removed without the
                // open-order check.
                var orderId = data?.OrderId ?? Guid.Empty;
                if (orderId == Guid.Empty)
                    Guid.TryParse(key.Substring(KeyPrefix.Length), out orderId);

                // Details of orders still open are kept, as are those whose order could not be checked.
                try
                {
                    if (orderId != Guid.Empty && orderId.IsOpenInFront())
                    {
                        removal.KeptOpenOrders++;
                        continue;
                    }

                    // A removal that returns false increments none of the counters.
                    if (PluginContext.Operations.TryRemoveCustomData(key))
                        removal.Removed++;
                }
                catch (Exception ex)
                {
                    // An exception from the open-order check or the removal keeps the entry and is
                    // only logged, so one bad entry does not stop the run.
                    removal.KeptUnchecked++;
                    PluginContext.Log.DebugWarn(
                        $"The invoice details '{key}' were not removed: {ex.GetBaseException().Message}");
                }
            }

            return removal;
        }

        private static IEnumerable<(string key, OrderInvoiceData data)> Entries()
        {
            var all = PluginContext.Operations.GetAllCustomData();
            if (all is null)
                yield break;

            // The method is lazy, so the custom data is fetched only when the caller starts its
            // foreach, and the loop runs over a list copy taken at that point. Values that fail to
            // parse are yielded as null and their error is discarded.
            foreach (var pair in all.ToList())
            {
                if (pair.Key is null || !pair.Key.StartsWith(KeyPrefix, StringComparison.Ordinal))
                    continue;

                yield return (pair.Key, Read(pair.Value, out _));
            }
        }

        private static OrderInvoiceData Read(string json, out Exception error)
        {
            error = null;

            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return json.TryDeserialize<OrderInvoiceData>();
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }
    }

    /// <summary>
    /// Result of a cleanup run of the saved invoice details.
    /// </summary>
    internal class InvoiceDataRemoval
    {
        public int Removed { get; set; }

        public int KeptOpenOrders { get; set; }

        public int KeptUnchecked { get; set; }
    }

    /// <summary>
    /// Totals of the saved invoice details.
    /// </summary>
    internal class InvoiceDataSurvey
    {
        public int Count { get; set; }

        public int Unreadable { get; set; }

        public Guid? OldestOrderId { get; set; }

        public DateTime? OldestSavedAt { get; set; }
    }
}
