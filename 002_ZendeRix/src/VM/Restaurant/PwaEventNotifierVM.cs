using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ZendeRix.Helper;
using ZendeRix.Models;
using Timer = System.Timers.Timer;

namespace ZendeRix.VM.Restaurant
{
    /// <summary>
    /// The popup-and-decide loop for PWA event requests on the restaurant POS window.
    /// </summary>
    public static class PwaEventNotifierVM
    {
        // Played when new toasts appear.
        public static Action OnAlertSound { get; set; }

        /// <summary>How many toasts the window shows at once. Anything that piles up beyond this
        /// is accepted, oldest first.</summary>
        public const int MaxVisible = 4;

        private static Timer _poll;
        private static Timer _tick;
        private static SynchronizationContext _ui;
        private static bool _loading;
        public static event EventHandler OrdersChanged;
        private static readonly HashSet<string> _seen =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>User-facing rows for the restaurant PWA card feed.</summary>
        public static ObservableCollection<PwaEventToastVM> Toasts { get; } =
            new ObservableCollection<PwaEventToastVM>();

        public static bool Enabled =>
            SettingsModel._PelbevanSet.PwaAlertsEnabled;

        private static int Seconds
        {
            get
            {
                int s = SettingsModel._PelbevanSet.PwaAlertSeconds;
                // Out-of-range settings fall back to 5. For example, 0 gives 5 and 300 gives 5,
                // while 120 is kept.
                return (s >= 1 && s <= 120) ? s : 5;
            }
        }

        // -----------------------------------------------------------------------

        public static void Start()
        {
            // Captured only on the first Start. Start must first run on the UI thread, or every
            // later Post runs inline on timer threads.
            if (_ui == null) _ui = SynchronizationContext.Current;   // captured on the UI thread
            // Removing before adding keeps a repeated Start from subscribing twice, which would
            // refresh twice per queued event.
            PwaApiServer.PwaEventQueued -= OnQueued;
            PwaApiServer.PwaEventQueued += OnQueued;
            // Timers are created once. A second Start reuses them, while Stop disposes them and
            // sets them to null so the next Start builds them fresh.
            if (_poll == null)
                _poll = NewTimer(TimeSpan.FromSeconds(15), () => _ = RefreshAsync());
            if (_tick == null)
                _tick = NewTimer(TimeSpan.FromSeconds(1), Tick);
            _ = PwaApiServer.PrunePwaEventsAsync();
            _ = RefreshAsync();
        }

        public static void Stop()
        {
            PwaApiServer.PwaEventQueued -= OnQueued;
            _poll?.Stop(); _poll?.Dispose(); _poll = null;
            _tick?.Stop(); _tick?.Dispose(); _tick = null;
            // The clear is posted but _seen empties at once, so after a restart every pending
            // event toasts again.
            Post(() => Toasts.Clear());
            _seen.Clear();
        }

        private static Timer NewTimer(TimeSpan every, Action onElapsed)
        {
            var t = new Timer(every.TotalMilliseconds) { AutoReset = true };
            // An exception from the callback is dropped, so one bad tick or poll does not surface
            // from the timer thread.
            t.Elapsed += (_, _) => { try { onElapsed(); } catch { } };
            t.Start();
            return t;
        }

        // Fires on whatever thread drained the POST; this notifier's own work stays on the UI thread.
        private static void OnQueued() => _ = RefreshAsync();

        /// <summary>Something changed on the server side: reload the open windows and refresh
        /// the toasts.</summary>
        public static void NotifyRemoteChange()
        {
            Post(RaiseOrdersChanged);
            _ = RefreshAsync();
        }

        // -----------------------------------------------------------------------

        private static async Task RefreshAsync()
        {
            // Overlapping refreshes are dropped, not queued. A change that arrives mid-load waits
            // for the next trigger or the 15-second poll. The flag resets when the UI work is
            // posted, not when it has run.
            if (!Enabled || _loading) return;
            _loading = true;
            try
            {
                List<PwaApiServer.PwaPendingEvent> pending;
                // A failed load leaves the stack untouched until the next refresh.
                try { pending = await PwaApiServer.LoadPendingPwaEventsAsync(); } catch { return; }

                var live = new HashSet<string>(pending.Select(p => p.Id), StringComparer.Ordinal);
                Post(() =>
                {
                    // A request that is no longer pending comes off the stack, unless a press on it
                    // is in flight (Busy).
                    for (int i = Toasts.Count - 1; i >= 0; i--)
                    {
                        var t = Toasts[i];
                        if (!live.Contains(t.Id) && !t.Busy)
                            Toasts.RemoveAt(i);
                    }

                    bool addedVisible = false;
                    foreach (var p in pending)
                    {
                        // _seen gives each id at most one toast. A dismissed id stays out unless a
                        // failed claim removes it, or Stop clears the set.
                        if (!_seen.Add(p.Id)) continue;                          // already shown once
                        if (Toasts.Any(t => t.Id == p.Id)) continue;            // still on screen

                        // Every pending event gets a toast the waiter can see and decide on — new
                        // orders, bill requests and table calls alike.
                        var toast = new PwaEventToastVM(p, Seconds)
                        {
                            Decide = (t, accept) => DecideAsync(t, accept),
                            SettleBill = (t, action) => SettleBillAsync(t, action)
                        };
                        // The newest goes to the front, so the tail is always the oldest.
                        Toasts.Insert(0, toast);
                        addedVisible = true;
                    }

                    // Over the cap, the oldest toast that is neither paused nor a bill request
                    // drops and is accepted.
                    while (Toasts.Count > MaxVisible)
                    {
                        // The oldest toast over the cap is claimed as accepted, table calls
                        // included; paused toasts and bill requests are kept. A failed claim is
                        // dropped from _seen so a later refresh can show it again. For example, 3
                        // on screen plus 2 new gives 5, so the oldest is accepted.
                        var over = Toasts.LastOrDefault(t => !t.Paused && !t.IsBillRequest);
                        if (over == null) break;
                        Toasts.Remove(over);
                        _ = PwaApiServer.ClaimPwaEventAsync(over.Id, "accepted", Me()).ContinueWith(c =>
                        {
                            if (c.Status != TaskStatus.RanToCompletion || !c.Result)
                                Post(() => _seen.Remove(over.Id));
                        });
                    }

                    // The sound and reload fire only when at least one new toast was inserted.
                    if (addedVisible)
                    {
                        try { OnAlertSound?.Invoke(); } catch { }
                        RaiseOrdersChanged();
                    }
                });
            }
            finally { _loading = false; }
        }

        // -----------------------------------------------------------------------

        private static void Tick()
        {
            // A paused toast does not count down or auto-accept. Bill requests and table calls never
            // auto-resolve either -- a person makes them.
            if (Toasts.Count == 0) return;
            Post(() =>
            {
                // Iterates a snapshot so a toast removed during the loop cannot break enumeration.
                foreach (var t in Toasts.ToList())
                {
                    if (t.IsBillRequest || t.IsServiceCall) continue;
                    if (t.Paused || t.Busy || t.Error.Length > 0) continue;
                    if (t.SecondsLeft > 0) t.SecondsLeft--;
                    // With 5 seconds, accept fires on the fifth tick. Busy is set before
                    // DecideAsync's first await, so later ticks skip the toast.
                    if (t.SecondsLeft <= 0) _ = DecideAsync(t, true);
                }
            });
        }

        private static async Task DecideAsync(PwaEventToastVM toast, bool accept)
        {
            // Check and set happen before any await, so a click racing the countdown claims only
            // once.
            if (toast.Busy) return;
            toast.Busy = true;
            try
            {
                if (accept)
                {
                    bool ok = await PwaApiServer.ClaimPwaEventAsync(toast.Id, "accepted", Me());
                    // A claim that fails is dropped from _seen so a later refresh can show it
                    // again if it is still pending. The toast is still removed below.
                    if (!ok)
                    {
                        _seen.Remove(toast.Id);
                    }
                }
                else
                {
                    string err = await PwaApiServer.RejectPwaEventAsync(toast.Id, Me());
                    // On a rejection error the toast stays with the message and Busy cleared, and
                    // it is not removed.
                    if (err != null)
                    {
                        Post(() =>
                        {
                            toast.Error = err;
                            toast.Busy = false;
                        });
                        return;
                    }
                }

                Post(() =>
                {
                    Toasts.Remove(toast);
                    RaiseOrdersChanged();
                });
            }
            catch (Exception ex)
            {
                Post(() =>
                {
                    toast.Error = ex.Message;
                    toast.Busy = false;
                });
            }
        }

        private static async Task SettleBillAsync(PwaEventToastVM toast, string action)
        {
            if (toast.Busy) return;
            toast.Busy = true;
            try
            {
                string err = await PwaApiServer.SettleBillEventAsync(toast.Id, action, Me());
                if (err != null)
                {
                    Post(() =>
                    {
                        toast.Error = err;
                        toast.Busy = false;
                    });
                    return;
                }

                Post(() =>
                {
                    Toasts.Remove(toast);
                    RaiseOrdersChanged();
                });
            }
            catch (Exception ex)
            {
                Post(() =>
                {
                    toast.Error = ex.Message;
                    toast.Busy = false;
                });
            }
        }

        /// <summary>Tell the open Restaurant-Order window(s) to refresh from the DB.</summary>
        private static void RaiseOrdersChanged()
        {
            try { OrdersChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        private static string Me()
        {
            // Falls back to the machine name when no login name is available or reading it throws.
            try { return PelbevanPref._runtime?.loginUserName ?? Environment.MachineName; }
            catch { return Environment.MachineName; }
        }

        /// <summary>Touch UI bindings (ObservableCollection, ObservableObject) only on the UI
        /// thread; everything else (HTTP, timers) runs off it.</summary>
        private static void Post(Action a)
        {
            // With no captured context, the action runs inline on the calling thread. Either way
            // its exceptions are dropped.
            if (_ui != null) _ui.Post(_ => { try { a(); } catch { } }, null);
            else { try { a(); } catch { } }
        }
    }
}
