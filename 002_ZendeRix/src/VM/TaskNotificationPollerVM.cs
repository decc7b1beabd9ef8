using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using Timer = System.Timers.Timer;

namespace ZendeRix.VM
{
    /// <summary>
    /// In-app "a new item arrived" notifier. Every minute it reads the
    /// newest write markers from pelbevan_pref and shows a small
    /// non-blocking notification when:
    ///   - Item A: a Daily Task was created or edited by someone else, or
    ///   - Item B: a Ticket was created or edited by someone else, AND
    ///             (the ticket has no assignee, or the current staff is in
    ///              the ticket's AssignedTo list).
    /// Each feature is opt-in; the toggles persist via the general settings.
    /// </summary>
    public static class TaskNotificationPollerVM
    {
        private static Timer _timer;
        private static bool _seeded;
        private static bool _ticking;
        private static string _lastSeenDailyAt = "";
        private static string _lastSeenTicketAt = "";

        /// <summary>
        /// Local-change signal. Code that has just written a Daily Task, a
        /// Ticket or a Lead calls <see cref="NotifyChange"/>, which fires
        /// the matching event so any open list VM can refresh immediately.
        /// </summary>
        public static event EventHandler DailyTaskChanged;
        public static event EventHandler TicketChanged;
        public static event EventHandler LeadChanged;

        public static void NotifyChange(string type)
        {
            try
            {
                // Unknown types are ignored. A throwing subscriber is swallowed here and stops
                // later subscribers of the same event.
                if (string.Equals(type, "DailyTask", StringComparison.OrdinalIgnoreCase)) DailyTaskChanged?.Invoke(null, EventArgs.Empty);
                else if (string.Equals(type, "Ticket", StringComparison.OrdinalIgnoreCase)) TicketChanged?.Invoke(null, EventArgs.Empty);
                else if (string.Equals(type, "Lead", StringComparison.OrdinalIgnoreCase)) LeadChanged?.Invoke(null, EventArgs.Empty);
            }
            catch { }
        }

        public static bool Enabled
        {
            get => SettingsModel._PelbevanSet.TaskAlertsEnabled;
            set => SettingsModel._PelbevanSet.TaskAlertsEnabled = value;
        }

        /// <summary>Toggle for "Alert me when a support ticket is created/updated
        /// that I'm assigned to (or that has no assignee)".</summary>
        public static bool TicketEnabled
        {
            get => SettingsModel._PelbevanSet.TicketAlertsEnabled;
            set => SettingsModel._PelbevanSet.TicketAlertsEnabled = value;
        }

        /// <summary>True when the timer has any work to do (at least one
        /// feature is enabled).</summary>
        private static bool AnyEnabled =>
            SettingsModel._PelbevanSet.TaskAlertsEnabled || SettingsModel._PelbevanSet.TicketAlertsEnabled;

        public static Action OnAlertSound { get; set; }

        /// <summary>UI-thread marshal target — notifications are shown on
        /// the UI thread. Captured the first time the poller is started.</summary>
        private static SynchronizationContext _uiContext;
        private static bool _subscribedToSettings;

        public static void Start()
        {
            // Captured only once. If the first Start runs off the UI thread, this stays null and
            // Notify shows on the timer thread.
            if (_uiContext == null) _uiContext = SynchronizationContext.Current;

            // React the moment a toggle flips instead of waiting for the
            // next minute tick: seed when switched on and persist.
            if (!_subscribedToSettings)
            {
                SettingsModel._PelbevanSet.PropertyChanged += OnSettingsChanged;
                _subscribedToSettings = true;
            }

            if (_timer == null)
            {
                // AutoReset fires every 60 000 ms on a thread-pool thread. TickAsync is
                // fire-and-forget, so a slow tick can overlap the next one; _ticking makes the
                // later tick return at once.
                _timer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = true };
                _timer.Elapsed += (s, e) => { _ = TickAsync(); };
                _timer.Start();
            }
            // Seed "last seen" with the current values so the first tick
            // doesn't replay an old write that landed before the user
            // flipped the toggle on.
            _ = SeedAsync();
        }

        public static void Stop()
        {
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            if (_subscribedToSettings)
            {
                SettingsModel._PelbevanSet.PropertyChanged -= OnSettingsChanged;
                _subscribedToSettings = false;
            }
            _seeded = false;
        }

        private static void OnSettingsChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "TaskAlertsEnabled"
                && e.PropertyName != "TicketAlertsEnabled") return;
            // Reseeds only when something is on, so switching a toggle on doesn't replay older
            // writes. Persists on every flip, including switching off.
            if (AnyEnabled) _ = SeedAsync();
            _ = PersistAsync();
        }

        private static bool _persistInFlight;

        /// <summary>Persist the toggles NOW via the general settings.
        /// Fire-and-forget; coalesces overlapping calls.</summary>
        private static async Task PersistAsync()
        {
            // A flip made while a save is in flight is not queued. The running save writes
            // whatever the settings hold at that moment.
            if (_persistInFlight) return;
            _persistInFlight = true;
            try
            {
                if (OperatingSystem.IsBrowser()) return;
                await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
            }
            catch { }
            finally { _persistInFlight = false; }
        }

        private static async Task SeedAsync()
        {
            // If a read fails, the last-seen value becomes empty, and the next non-empty marker is
            // then treated as a change.
            var d = await ReadAsync("DailyTaskUpdated");
            var t = await ReadAsync("TicketUpdated");
            _lastSeenDailyAt = d.At;
            _lastSeenTicketAt = t.At;
            _seeded = true;
        }

        /// <summary>Re-check shortly after local user input so a toggle
        /// feels live. Runs one check ~1.5s later; overlapping checks are
        /// skipped via the _ticking guard.</summary>
        public static void TickSoon()
        {
            // The delayed check still goes through TickAsync, so it is skipped if alerts are off
            // or a tick is running.
            _ = Task.Run(async () => { try { await Task.Delay(1500); await TickAsync(); } catch { } });
        }

        public static async Task TickAsync()
        {
            if (!AnyEnabled || _ticking) return;
            _ticking = true;
            try
            {
                // The first tick after Stop/Start, or after any unseeded state, only records the
                // current markers and never alerts. Old writes are absorbed, not replayed.
                if (!_seeded) { await SeedAsync(); return; }

                var me = PelbevanPref._runtime?.LoginData?.userId ?? "";

                // --- Item A: Daily Task write by someone else ---
                var daily = await ReadAsync("DailyTaskUpdated");
                // An empty marker (no row, bad JSON or read failure) never counts as a change and
                // never overwrites the last-seen value. A failed read therefore can't make the
                // next good read look new. Any different string counts as new; values are not
                // ordered.
                var dailyAtChanged = !string.IsNullOrEmpty(daily.At) && daily.At != _lastSeenDailyAt;
                var dailyNotify = dailyAtChanged
                                  && SettingsModel._PelbevanSet.TaskAlertsEnabled
                                  && !IsSelf(daily.By, me);
                // Advances even when no alert is shown (own write or toggle off), so the same
                // write is never alerted on later.
                if (!string.IsNullOrEmpty(daily.At)) _lastSeenDailyAt = daily.At;

                // Refresh any open Daily-Task list now, regardless of who wrote it.
                if (dailyAtChanged) { try { DailyTaskChanged?.Invoke(null, EventArgs.Empty); } catch { } }

                // --- Item B: Ticket write by someone else, gated on assignment ---
                var ticket = await ReadAsync("TicketUpdated");
                var ticketAtChanged = !string.IsNullOrEmpty(ticket.At) && ticket.At != _lastSeenTicketAt;
                var ticketNotify = ticketAtChanged
                                   && SettingsModel._PelbevanSet.TicketAlertsEnabled
                                   && !IsSelf(ticket.By, me)
                                   && await ShouldNotifyCurrentUserAsync(ticket.AssignedTo);
                if (!string.IsNullOrEmpty(ticket.At)) _lastSeenTicketAt = ticket.At;

                // Refresh any open ticket list now regardless of who wrote it.
                if (ticketAtChanged) { try { TicketChanged?.Invoke(null, EventArgs.Empty); } catch { } }

                if (dailyNotify || ticketNotify)
                    Notify(dailyNotify ? daily : ("", "", "", "", "", ""), ticketNotify ? ticket : ("", "", "", "", "", ""));
            }
            catch { }
            finally { _ticking = false; }
        }

        private static async Task<(string At, string By, string Name, string Ref, string Op, string AssignedTo)> ReadAsync(string mode)
        {
            try
            {
                var json = await PelbeVanDb.MySQLStringAsync(
                    "SELECT moredetails FROM pelbevan_pref WHERE `mode`='" + PelbeVanDb.MEs(mode) + "' LIMIT 1", "", false);
                if (string.IsNullOrEmpty(json)) return ("", "", "", "", "", "");
                var o = JObject.Parse(json);
                return (o["at"]?.ToString() ?? "",
                        o["byUserId"]?.ToString() ?? "",
                        o["byName"]?.ToString() ?? "",
                        o["ref"]?.ToString() ?? "",
                        o["op"]?.ToString() ?? "",
                        o["assignedTo"]?.ToString() ?? "");
            }
            catch { return ("", "", "", "", "", ""); }
        }

        private static async Task<bool> ShouldNotifyCurrentUserAsync(string assignedTo)
        {
            // No assignee → deliver to anyone.
            if (string.IsNullOrWhiteSpace(assignedTo)) return true;

            var mine = CurrentStaffId();
            if (string.IsNullOrEmpty(mine))
            {
                // Staff login cache may not have been primed yet; lazy-load
                // it on the first ticket alert so we never silently miss one.
                try { await HrmStatic._staffLoginList.LoadStaffLoginDetails(); } catch { }
                mine = CurrentStaffId();
            }
            // The staff id is still unknown after the load attempt, so an assigned ticket is not
            // shown to this user.
            if (string.IsNullOrEmpty(mine)) return false;

            // Assignees are comma-separated staff ids, trimmed and compared ordinally. For
            // example, " 12, 7 ," with staff id "7" matches, and "07" does not.
            return assignedTo.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Any(id => string.Equals(id.Trim(), mine, StringComparison.Ordinal));
        }

        private static string CurrentStaffId()
        {
            try
            {
                var uid = PelbevanPref._runtime?.LoginData?.userId;
                if (string.IsNullOrEmpty(uid)) return "";
                // Maps the login userId to a StaffId. Assignee lists hold staff ids, while IsSelf
                // compares login ids.
                return HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == uid)?.StaffId ?? "";
            }
            catch { return ""; }
        }

        private static void Notify(
            (string At, string By, string Name, string Ref, string Op, string AssignedTo) daily,
            (string At, string By, string Name, string Ref, string Op, string AssignedTo) ticket)
        {
            // Build one combined line per feature that fired — single toast
            // even when both fire on the same tick.
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(daily.At))
                lines.Add("Daily Task updated by " + Who(daily.Name, daily.By));
            if (!string.IsNullOrEmpty(ticket.At))
                lines.Add(string.Equals(ticket.Op, "insert", StringComparison.OrdinalIgnoreCase)
                    ? "New ticket from " + Who(ticket.Name, ticket.By)
                    : "Ticket updated by " + Who(ticket.Name, ticket.By));
            var msg = string.Join(Environment.NewLine, lines);

            void show()
            {
                try { OnAlertSound?.Invoke(); } catch { }
                try { MessageBox2.GetService().ShowN(msg, "Updates", 6); } catch { }
            }
            // Post is asynchronous; msg is already built, so the toast text doesn't depend on
            // later ticks.
            if (_uiContext != null) _uiContext.Post(_ => show(), null);
            else show();
        }

        private static bool IsSelf(string byUserId, string me)
        {
            // Only suppress when we positively know the writer is the same
            // login as the local user. If the login row hasn't loaded yet
            // (me == ""), still notify — better an occasional duplicate than
            // a silent miss.
            return !string.IsNullOrEmpty(byUserId) && !string.IsNullOrEmpty(me)
                   && string.Equals(byUserId, me, StringComparison.Ordinal);
        }

        private static string Who(string name, string userId)
        {
            if (!string.IsNullOrEmpty(name)) return name;
            // Display fallback: name, then user id, then "someone".
            return string.IsNullOrEmpty(userId) ? "someone" : userId;
        }
    }
}
