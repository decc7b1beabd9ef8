/*
 * Tracks Zomato, Swiggy and Galnorio orders that have no matching bill, and keeps them in one
 * shared observable list that drives an alarm. The startup checks each run once per process. They
 * ask the platform's history view model, or the galnorio_inbox table, for unbilled orders and then
 * rebuild that platform's slice of the list through OnUi. The live checks compare active order ids
 * against a per-run set of already-alerted ids and the billing lookup, so a batch of new orders
 * chimes once. RefreshUnattended drops linked entries that now resolve to an invoice, and every
 * change ends by telling ManageAlarm whether to sound.
 */
using System.Collections.ObjectModel;
using ZendeRix.Constants;
using static ZendeRix.Models.SwiggyModel;
using static ZendeRix.Models.Zomato;
using static ZendeRix.Models.SettingsModel;
using Newtonsoft.Json.Linq;
using System.Data;

namespace ZendeRix.cs
{
    public static class EcomUnattendedHelper
    {
        /// <summary>
        /// The day window passed to both history view models' CheckUnattended.
        /// </summary>
        public const int CheckDays = 7;

        /// <summary>
        /// One list row. Platform decides which Is flag is true. Zomato and Swiggy rows keep their
        /// history object in Source, while Galnorio rows fill the Galnorio fields instead.
        /// </summary>
        public class UnattendedOrder
        {
            public string OrderId { get; set; } = "";
            public EcomWebLoads Platform { get; set; }
            public bool IsZomato => Platform == EcomWebLoads.Zomato;
            public bool IsSwiggy => Platform == EcomWebLoads.Swiggy;
            public bool IsGalnorio => Platform == EcomWebLoads.Galnorio;
            /// <summary>
            /// Holds the platform's own order object; Galnorio entries leave it null.
            /// </summary>
            public object? Source { get; set; }
            public string Title { get; set; } = "";
            public string Amount { get; set; } = "";

            //Galnorio: inbox event_id / entity_id / order payload JSON
            public string GalnorioEventId { get; set; } = "";
            public string GalnorioEntityId { get; set; } = "";
            public string GalnorioPayloadJson { get; set; } = "";
        }

        /// <summary>
        /// Shared by all platforms. Each sync removes only its own platform's entries and re-adds
        /// them, so the other platforms' rows survive. Changes go through OnUi, and Count feeds the
        /// alarm decision.
        /// </summary>
        public static ObservableCollection<UnattendedOrder> Unattended { get; } = new();

        //order ids already alerted this run - pruned to the active orders on each check
        private static readonly HashSet<string> _chimedSwiggy = new();
        /// <summary>
        /// The two platforms have separate sets, so an id seen on one platform does not silence the
        /// other.
        /// </summary>
        private static readonly HashSet<string> _chimedZomato = new();

        //only available in the UI app; web services leave it null
        public static System.Action<bool>? ManageAlarm { get; set; }

        //set from the UI so the service can marshal back onto the UI thread safely (null: runs on the calling thread)
        public static System.Action<System.Action>? Dispatch { get; set; }

        /// <summary>
        /// Runs the action through Dispatch when the UI has supplied one; otherwise it runs inline
        /// on the caller's thread.
        /// </summary>
        private static void OnUi(System.Action a)
        {
            if (Dispatch is not null) Dispatch(a); else a();
        }

        //once per startup, guarded so only one copy runs even if called again (UI + web service)
        private static bool zomatoChecked = false;
        /// <summary>
        /// Plain flags set before the first await, so a second call made while a check is still
        /// running returns at once.
        /// </summary>
        private static bool swiggyChecked = false;
        private static bool galnorioChecked = false;

        /// <summary>
        /// The flag is set before any work, so if CheckUnattended throws, the check is not retried
        /// this run.
        /// </summary>
        public static async Task CheckZomato()
        {
            if (zomatoChecked) return;
            zomatoChecked = true;
            // Only this count decides the alert. The list itself is rebuilt from the Zomato
            // history snippets.
            int missing = await _ZomHistoryVM.CheckUnattended(CheckDays);
            SyncZomatoUnattended();
            // The sync runs even when nothing is missing, so stale Zomato rows get cleared. The
            // alert then also needs the never-ask preference to be unset.
            if (missing > 0 && !await NeverAsk(EcomWebLoads.Zomato))
                PelbeVanInvoiceHelper2.GetService().ShowEcomUnattendedAlert(EcomWebLoads.Zomato, missing);
        }

        public static async Task CheckSwiggy()
        {
            if (swiggyChecked) return;
            swiggyChecked = true;
            // Same order as CheckZomato: the count decides the alert, and the list is rebuilt from
            // the view model's orders.
            int missing = await _SwiggyHistoryVM.CheckUnattended(CheckDays);
            SyncSwiggyUnattended();
            if (missing > 0 && !await NeverAsk(EcomWebLoads.Swiggy))
                PelbeVanInvoiceHelper2.GetService().ShowEcomUnattendedAlert(EcomWebLoads.Swiggy, missing);
        }

        //live check (if enabled): any NEW active online order not yet billed AND not yet alerted this run -> one alert for the batch.
        //already-alerted ids are never re-alerted, so the next tick is silent unless a genuinely new order appears.
        public static async Task AlertNewSwiggyOrders()
        {
            // When the setting is off, the chimed set is left untouched rather than pruned.
            if (!_PelbevanSet.ecom.Swiggy) return;
            // If the view model or its summary is null, active is empty, and the chimed set is
            // then cleared entirely.
            var active = _SwiggyVM?.OrderSummary?.restaurantData?
                .SelectMany(r => r.orders)
                .Select(o => o.order_id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList() ?? new List<string>();
            if (await HasUnbilledNewOrder(active, _chimedSwiggy)) MessageBox2.GetService().AlertSwiggy();
        }

        //as AlertNewSwiggyOrders for Zomato
        public static async Task AlertNewZomatoOrders()
        {
            if (!_PelbevanSet.ecom.Zomato) return;
            // Zomato entity ids are converted to strings so they match the chimed set and the
            // billing lookup.
            var active = _ZomVM?.OrderSummary?.data?
                .SelectMany(g => g.entities)
                .Select(id => id.ToString())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList() ?? new List<string>();
            if (await HasUnbilledNewOrder(active, _chimedZomato)) MessageBox2.GetService().AlertZomato();
        }

        //returns true if there is a genuinely-new, not-yet-alerted, active order that is not (yet) in Pelbevan's billing
        private static async Task<bool> HasUnbilledNewOrder(List<string> activeIds, HashSet<string> chimed)
        {
            // Keeps only ids that are still active. An order that drops out and later reappears
            // would therefore chime again.
            chimed.IntersectWith(activeIds); //prune settled orders
            var candidates = activeIds.Where(id => !chimed.Contains(id)).ToList();
            if (candidates.Count == 0) return false;
            HashSet<string> inPelbevan;
            // If the lookup fails, no candidate counts as billed, so any candidate triggers the
            // alert.
            try { inPelbevan = await ZendeRixHelper.EcomOrdersInPelbeVan(candidates); }
            catch { inPelbevan = new HashSet<string>(); }
            // Candidates are marked before returning, billed or not, so none is looked up again
            // while it stays active. Example: active {A,B,C} and chimed {A,D} give chimed {A} and
            // candidates {B,C}. If only B is billed, chimed becomes {A,B,C} and the result is true
            // because of C.
            foreach (var id in candidates) chimed.Add(id);
            return candidates.Any(id => !inPelbevan.Contains(id));
        }

        //one query for all platforms' PENDING (unbilled) Galnorio orders
        public static async Task CheckGalnorio()
        {
            // Unlike the other checks, this one never alerts; it only fills the list.
            if (galnorioChecked) return;
            galnorioChecked = true;
            await SyncGalnorioUnattended();
        }

        //galnorio_inbox pending-bill rows (1 query), rebuilt as the Galnorio entries of the list
        private static async Task<int> SyncGalnorioUnattended()
        {
            DataTable dt;
            try
            {
                // Only ORDER rows whose status is NEW, or null through COALESCE, newest id first.
                dt = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT `event_id`, `entity_id`, `moredetails` FROM `galnorio_inbox` " +
                    "WHERE `entity_type` = 'ORDER' AND UPPER(COALESCE(`status`,'NEW')) = 'NEW' " +
                    "ORDER BY `id` DESC");
            }
            catch { return Unattended.Count(x => x.Platform == EcomWebLoads.Galnorio); }

            var parsed = new List<UnattendedOrder>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                string eventId = r["event_id"]?.ToString() ?? "";
                string entityId = r["entity_id"]?.ToString() ?? "";
                string json = r["moredetails"]?.ToString() ?? "";
                string orderNumber = entityId;
                string customer = "";
                string amount = "";
                // Defaults: the order number is the entity id, and the title and amount are empty.
                // Invalid JSON, or a parse error swallowed below, keeps these defaults. Amount
                // gets the ₹ prefix only when total is present.
                if (ZendeRixHelper.IsValidJson(json))
                {
                    try
                    {
                        var o = JObject.Parse(json);
                        string? oNo = o.Value<string>("orderNumber");
                        orderNumber = !string.IsNullOrEmpty(oNo) ? oNo! : entityId;
                        customer = o.Value<string>("customerName") ?? "";
                        string total = o.Value<string>("total") ?? "";
                        if (!string.IsNullOrWhiteSpace(total)) amount = "₹" + total;
                    }
                    catch { }
                }

                parsed.Add(new UnattendedOrder
                {
                    Platform = EcomWebLoads.Galnorio,
                    OrderId = string.IsNullOrWhiteSpace(orderNumber) ? entityId : orderNumber,
                    Title = customer,
                    Amount = amount,
                    GalnorioEventId = eventId,
                    GalnorioEntityId = entityId,
                    GalnorioPayloadJson = json
                });
            }

            // Rows are parsed on the calling thread; only the replacement of the Galnorio rows
            // goes through OnUi.
            OnUi(() =>
            {
                RemovePlatform(EcomWebLoads.Galnorio);
                foreach (var pending in parsed) Unattended.Add(pending);
                AfterUnattendedChanged();
            });
            return parsed.Count;
        }

        private static void SyncZomatoUnattended()
        {
            OnUi(() =>
            {
                RemovePlatform(EcomWebLoads.Zomato);
                // A null history yields no snippets, so the Zomato rows are simply removed. The
                // title comes from the first info row's right text and the amount from the last.
                var missing = _ZomOrderHistory?.snippets?.Where(s => s.NotInPelbeVan) ?? Enumerable.Empty<ZomOrderHistorySnippet>();
                foreach (var snippet in missing)
                {
                    // Snippets without an id are skipped, since OrderId is built from it.
                    if (snippet.id == null) continue;
                    var infos = snippet.infoList ?? new List<ZomOrderHistoryInfoList>();
                    Unattended.Add(new UnattendedOrder
                    {
                        Platform = EcomWebLoads.Zomato,
                        OrderId = snippet.id.ToString(),
                        Title = infos.FirstOrDefault()?.rightText?.text ?? "",
                        Amount = infos.LastOrDefault()?.rightText?.text ?? "",
                        Source = snippet
                    });
                }
                AfterUnattendedChanged();
            });
        }

        private static void SyncSwiggyUnattended()
        {
            OnUi(() =>
            {
                RemovePlatform(EcomWebLoads.Swiggy);
                // Amount is NetTotal rounded to two places; for example, 249.456 becomes
                // "₹249.46".
                var missing = _SwiggyHistoryVM.Orders.Where(o => o.NotInPelbeVan);
                foreach (var order in missing)
                {
                    Unattended.Add(new UnattendedOrder
                    {
                        Platform = EcomWebLoads.Swiggy,
                        OrderId = order.order_id,
                        Title = order.cart?.items?.FirstOrDefault()?.name ?? "",
                        Amount = "₹" + Math.Round(order.NetTotal, 2),
                        Source = order
                    });
                }
                AfterUnattendedChanged();
            });
        }

        private static void RemovePlatform(EcomWebLoads platform)
        {
            // Walks backwards so that RemoveAt does not shift indexes not yet visited.
            for (int i = Unattended.Count - 1; i >= 0; i--)
                if (Unattended[i].Platform == platform) Unattended.RemoveAt(i);
        }

        //full recalculation, run after a bill save: Galnorio inbox query +
        //any linked order that now resolves to a real invoice is cleared, then the alarm is updated
        public static async Task RefreshUnattended()
        {
            // Galnorio entries are only refreshed once the startup check has run, so this never
            // adds them on its own.
            if (galnorioChecked) await SyncGalnorioUnattended();

            // Only Zomato and Swiggy rows are checked here; Galnorio rows are cleared by the inbox
            // query above instead.
            var linked = Unattended.Where(x => !x.IsGalnorio).Select(x => x.OrderId).ToList();
            // With nothing to look up, the alarm is still re-evaluated, since the Galnorio sync
            // may have changed the count.
            if (linked.Count == 0) { OnUi(AfterUnattendedChanged); return; }

            // Not wrapped in a try, so a lookup failure reaches the caller and no row is removed.
            var found = await ZendeRixHelper.EcomOrdersInPelbeVan(linked);
            OnUi(() =>
            {
                if (found.Count > 0)
                {
                    for (int i = Unattended.Count - 1; i >= 0; i--)
                        if (!Unattended[i].IsGalnorio && found.Contains(Unattended[i].OrderId))
                            Unattended.RemoveAt(i);
                }

                AfterUnattendedChanged();
            });
        }

        /// <summary>
        /// Re-evaluates the alarm directly on the caller's thread, without going through OnUi.
        /// </summary>
        public static void OnAlertSettingChanged() =>
            AfterUnattendedChanged();

        private static void AfterUnattendedChanged()
        {
            // The alarm needs both the sound setting and at least one row from any platform.
            bool shouldRun = _PelbevanSet.ecom.EcomAlertSound && Unattended.Count > 0;
            ManageAlarm?.Invoke(shouldRun);
        }

        private static async Task<bool> NeverAsk(EcomWebLoads platform)
        {
            // Reads the never field from the pref row whose mode is the platform name plus
            // "_history_alert"; ->> returns it unquoted.
            string v = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `moredetails`->>'$.never' FROM `pelbevan_pref` WHERE `mode` = '{platform}_history_alert';");
            // Anything other than "true" or "1" counts as not set, so the alert is shown.
            return v == "true" || v == "1";
        }

        public static async Task SetNeverAsk(EcomWebLoads platform)
        {
            // The delete before the insert keeps one row per mode. The doubled braces write the
            // literal JSON {"never": true}.
            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `pelbevan_pref` WHERE `mode` = '{platform}_history_alert';" +
                $" INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('{platform}_history_alert', '{{\"never\": true}}');");
        }
    }
}
