using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Background pull loop for the Galnorio cockpit. Polls for sync events,
    /// persists each event to a local inbox table, raises NewOrderReceived for
    /// new orders, then acks the handled batch.
    /// </summary>
    public static class GalnorioSyncService
    {
        /// <summary>
        /// Raised from the timer's thread-pool callback, not the UI thread, so subscribers must
        /// marshal UI work themselves.
        /// </summary>
        public static event Action<GalnorioSyncEvent, GalnorioOrderPayload> NewOrderReceived;

        private static Timer _timer;
        private static readonly object _gate = new object();
        private static int _running; // 0/1 guard so a slow pull can't overlap the next tick
        private static int _autoPollWired;

        /// <summary>
        /// A handler returns true to have the event acked. With false, or if it throws, the event
        /// stays unacked and is pulled again on a later tick.
        /// </summary>
        public static Func<GalnorioSyncEvent, GalnorioOrderPayload, CancellationToken, Task<bool>> OrderHandler { get; set; } = DefaultOrderHandler;
        public static Func<GalnorioSyncEvent, GalnorioProductPayload, CancellationToken, Task<bool>> ProductHandler { get; set; } = DefaultProductHandler;
        /// <summary>Called for any entity type other than ORDER and PRODUCT.</summary>
        public static Func<GalnorioSyncEvent, CancellationToken, Task<bool>> UnknownHandler { get; set; } = (_, _) => Task.FromResult(true);

        /// <summary>Starts (or restarts) the polling loop. No-op unless Galnorio is enabled (SettingsModel._PelbevanSet.ecom.galnorio.Enable).</summary>
        public static void Start()
        {
            lock (_gate)
            {
                // Stop takes the same lock again, which is allowed because Monitor locks are
                // reentrant.
                Stop();
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;

                // PullInterval is in seconds with a floor of 10, e.g. 5 becomes 10.
                var interval = TimeSpan.FromSeconds(Math.Max(10, SettingsModel._PelbevanSet.ecom.galnorio.PullInterval));
                // The first pull runs 2 s after start. The returned task is discarded, so the
                // timer keeps firing while a pull is still running; _running makes such ticks
                // return at once.
                _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(2), interval);
            }
        }

        /// <summary>Hooks changes of the Enable and PullInterval settings (once) so the timer restarts without an app restart, then starts it.</summary>
        public static void StartAutoPollIfEnabled()
        {
            // The settings handler is attached only once, however often this is called.
            if (Interlocked.CompareExchange(ref _autoPollWired, 1, 0) == 0)
            {
                SettingsModel._PelbevanSet.ecom.galnorio.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == "Enable" || args.PropertyName == "PullInterval")
                        Start();
                };
            }
            Start();
        }

        public static void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>One pull/dispatch/ack cycle.</summary>
        public static async Task TickAsync(CancellationToken cancellationToken = default)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            try
            {
                // Checked again on every tick because Enable can change between ticks.
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;

                var pull = await GalnorioHelper.PullAsync(cancellationToken);
                if (!pull.Ok || pull.Data == null) return;

                var events = pull.Data.Events ?? new List<GalnorioSyncEvent>();
                SettingsModel._PelbevanSet.ecom.galnorio.PendingCount = events.Count;
                SettingsModel._PelbevanSet.ecom.galnorio.LastSyncAt = DateTime.Now;

                if (events.Count == 0) return;

                var ackIds = new List<string>(events.Count);
                // Events are handled one at a time, in the order the pull returned them.
                foreach (var ev in events)
                {
                    try
                    {
                        var handled = await DispatchAsync(ev, cancellationToken);
                        if (handled) ackIds.Add(ev.Id);
                    }
                    catch (Exception) { }
                }

                // If the ack is lost, the events come back. PersistInboxAsync tolerates the
                // duplicate, but NewOrderReceived fires again for an order that has no later
                // status.
                if (ackIds.Count > 0)
                    await GalnorioHelper.AckAsync(ackIds, cancellationToken);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private static async Task<bool> DispatchAsync(GalnorioSyncEvent ev, CancellationToken ct)
        {
            switch ((ev.EntityType ?? "").ToUpperInvariant())
            {
                case "ORDER":
                    var orderPayload = ev.PayloadAs<GalnorioOrderPayload>();
                    // A payload that can't be read counts as handled and is acked, so it is
                    // dropped rather than retried.
                    return orderPayload == null || await OrderHandler(ev, orderPayload, ct);
                case "PRODUCT":
                    var productPayload = ev.PayloadAs<GalnorioProductPayload>();
                    return productPayload == null || await ProductHandler(ev, productPayload, ct);
                default:
                    return await UnknownHandler(ev, ct);
            }
        }

        private static async Task<bool> DefaultOrderHandler(GalnorioSyncEvent ev, GalnorioOrderPayload p, CancellationToken ct)
        {
            if (!await PersistInboxAsync(ev)) return false; // not acked, so the event is pulled again

            // If this order already reached a later status via this event (pulled again) or another, carry that status over and skip the notification.
            try
            {
                // MAX compares the status strings alphabetically, not by lifecycle, e.g. READY and
                // DELIVERED yield READY. This event's own row counts too, and NEW never
                // qualifies.
                var existingStatus = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(MAX(`status`),'') FROM `galnorio_inbox` WHERE `entity_type` = 'ORDER' AND `entity_id` = @eid " +
                    "  AND `status` IN ('ACCEPTED','PREPARING','READY','DISPATCHED','DELIVERED','REJECTED')",
                    new Dictionary<string, object> { { "@eid", ev.EntityId ?? "" } }, "");
                if (!string.IsNullOrWhiteSpace(existingStatus))
                {
                    // This event's row inherits the status so it doesn't stay NEW; returning true
                    // acks it without a notification.
                    await PelbeVanDb.MySQLWorkAsync("UPDATE `galnorio_inbox` SET `status` = @s WHERE `event_id` = @evid",
                        new Dictionary<string, object> { { "@s", existingStatus }, { "@evid", ev.Id ?? "" } }, "", "");
                    return true;
                }
            }
            catch (Exception) { }

            try { NewOrderReceived?.Invoke(ev, p); }
            catch { /* a subscriber threw; don't let it kill the whole ack batch */ }
            return true;
        }

        private static Task<bool> DefaultProductHandler(GalnorioSyncEvent ev, GalnorioProductPayload p, CancellationToken ct)
            => PersistInboxAsync(ev);

        // INSERT into galnorio_inbox with status NEW; if the event_id already exists only received_at is refreshed.
        private static async Task<bool> PersistInboxAsync(GalnorioSyncEvent ev)
        {
            try
            {
                // A missing payload is stored as "{}".
                var payloadJson = ev.Payload?.ToString(Formatting.None) ?? "{}";
                var parms = new Dictionary<string, object>
                {
                    { "@eventId", ev.Id ?? "" },
                    { "@entityType", ev.EntityType ?? "" },
                    { "@entityId", ev.EntityId ?? "" },
                    { "@payload", payloadJson }
                };
                // The result of MySQLWorkAsync decides whether the event gets acked; any exception
                // here counts as not handled.
                return await PelbeVanDb.MySQLWorkAsync(
                    $@"INSERT INTO `galnorio_inbox`
					(`event_id`, `entity_type`, `entity_id`, `status`, `received_at`, `moredetails`)
					VALUES (@eventId, @entityType, @entityId, 'NEW', NOW(), @payload)
					ON DUPLICATE KEY UPDATE `received_at` = VALUES(`received_at`);", parms, "", "");
            }
            catch (Exception) { return false; }
        }
    }
}
