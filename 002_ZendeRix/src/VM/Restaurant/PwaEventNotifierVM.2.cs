using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ZendeRix.VM.Restaurant
{
    /// <summary>
    /// Countdown toast for an action-confirmation request queued by the PWA:
    ///   "Paused" | description | Undo | Accept (n)
    /// </summary>
    public partial class PwaEventToastVM : ObservableObject
    {
        public string Id { get; }
        public string Op { get; }
        public string InvoiceNo { get; }
        public string Title { get; }
        public string Body { get; }
        public bool UndoUnavailable { get; }

        public ObservableCollection<PwaBillMethodVM> Methods { get; } = new();

        /// <summary>
        /// For example, 3 of 5 seconds left gives 0.6.
        /// </summary>
        public double Progress => TotalSeconds > 0 ? (double)SecondsLeft / TotalSeconds : 0;
        public int TotalSeconds { get; }
        public string PauseLabel => Paused ? "Resume" : "Pause";
        public string AcceptLabel => (!Paused && !Busy && string.IsNullOrEmpty(Error)) ? $"Accept ({SecondsLeft})" : "Accept";

        public string CountdownText
        {
            get
            {
                // An error outranks every other state, and busy outranks the kind-specific texts.
                if (Error.Length > 0) return Error;
                if (Busy) return "Working…";
                if (IsInfoOnly) return "Already billed — this closes on its own";
                if (IsBillRequest) return "Waiting for you to bill this order";
                return Paused ? "Paused — will not auto-accept" : "Accepts automatically unless you act";
            }
        }

        /// <summary>Reject is unavailable when the state before the change
        /// was not captured, while busy, or after an error.</summary>
        public bool CanReject => !UndoUnavailable && !Busy && Error.Length == 0;

        public string RejectTooltip => UndoUnavailable
            ? "The state before this change wasn't captured, so it can't be reversed automatically."
            : "Undo this change in PelbeVan and put the order back as it was.";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Progress))]
        [NotifyPropertyChangedFor(nameof(CountdownText))]
        [NotifyPropertyChangedFor(nameof(AcceptLabel))]
        private int _secondsLeft;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PauseLabel))]
        [NotifyPropertyChangedFor(nameof(CountdownText))]
        [NotifyPropertyChangedFor(nameof(AcceptLabel))]
        private bool _paused;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CountdownText))]
        [NotifyPropertyChangedFor(nameof(CanReject))]
        [NotifyPropertyChangedFor(nameof(AcceptLabel))]
        private bool _busy;

        /// <summary>A bill request is a submission awaiting a method, not a
        /// change awaiting acceptance — no countdown, no accept, no undo.</summary>
        public bool IsBillRequest => Op == "order.bill";

        /// <summary>Paylater is a plain notification — the order is already
        /// billed, so there is nothing to undo; it closes on its own.</summary>
        public bool IsInfoOnly => Op == "order.paylater";

        /// <summary>Info-only toasts are shown highlighted.</summary>
        public bool IsHighlighted => IsInfoOnly;

        /// <summary>The countdown/undo footer applies to every event except a
        /// bill request or an info-only notification.</summary>
        public bool ShowStandardActions => !IsBillRequest && !IsInfoOnly;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CountdownText))]
        [NotifyPropertyChangedFor(nameof(CanReject))]
        [NotifyPropertyChangedFor(nameof(AcceptLabel))]
        private string _error = "";

        /// <summary>
        /// The notifier sets these after construction. While they are null, the commands complete
        /// without doing anything.
        /// </summary>
        internal Func<PwaEventToastVM, bool, Task> Decide;   // (toast, accept)
        internal Func<PwaEventToastVM, string, Task> SettleBill; // (toast, method|"paylater")

        public PwaEventToastVM(PwaApiServer.PwaPendingEvent evt, int seconds)
        {
            Id = evt.Id;
            Op = evt.Op;
            InvoiceNo = evt.InvoiceNo;
            Title = string.IsNullOrWhiteSpace(evt.Title) ? "Restaurant PWA update" : evt.Title;
            Body = evt.Body;
            UndoUnavailable = evt.UndoUnavailable;
            // Any seconds value below 1 becomes a one-second countdown. The field is set directly
            // so the constructor raises no change notifications.
            TotalSeconds = Math.Max(1, seconds);
            _secondsLeft = TotalSeconds;
            foreach (var m in evt.Methods)
                Methods.Add(new PwaBillMethodVM(m, this));
        }

        [RelayCommand] private void TogglePause() => Paused = !Paused;
        [RelayCommand] private Task Accept() => Decide?.Invoke(this, true) ?? Task.CompletedTask;
        [RelayCommand] private Task Reject() => Decide?.Invoke(this, false) ?? Task.CompletedTask;
        internal Task SettleWith(string method) => SettleBill?.Invoke(this, method) ?? Task.CompletedTask;

        [RelayCommand] private Task PayLater() => SettleBill?.Invoke(this, "paylater") ?? Task.CompletedTask;
        [RelayCommand] private Task CashBill() => SettleBill?.Invoke(this, "cash") ?? Task.CompletedTask;
    }

    /// <summary>One payment-method button on a bill-request toast.</summary>
    public partial class PwaBillMethodVM : ObservableObject
    {
        private readonly PwaEventToastVM _toast;

        public string Method { get; }
        /// <summary>Cash is the primary method.</summary>
        public bool IsPrimary => Method == "cash";

        public string Label => Method switch
        {
            "cash" => "Cash",
            "card" => "Card",
            "upi" => "UPI",
            "wallet" => "Wallet",
            "due" => "Due",
            _ => Method
        };

        public PwaBillMethodVM(string method, PwaEventToastVM toast)
        {
            Method = method;
            _toast = toast;
        }

        [RelayCommand] private Task Pick() => _toast.SettleWith(Method);
    }

    /// <summary>
    /// Process-wide coordinator for the toast stack. Does nothing unless
    /// PWA alerts are enabled in the settings.
    /// </summary>
    public static class PwaEventNotifierVM
    {
        public const int MaxVisible = 4;

        public static ObservableCollection<PwaEventToastVM> Toasts { get; } = new();

        private static readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private static System.Timers.Timer _poll;
        private static System.Timers.Timer _tick;
        private static SynchronizationContext _ui;
        private static bool _loading;

        public static bool Enabled => SettingsModel._PelbevanSet.PwaAlertsEnabled;
        private static int Seconds
        {
            get
            {
                int s = SettingsModel._PelbevanSet.PwaAlertSeconds;
                // Values outside 1–120 fall back to 5, so 0 or 300 both give a 5-second countdown.
                return s > 0 && s <= 120 ? s : 5;
            }
        }

        /// <summary>Fires when new alerts appear, so the window can play
        /// its bell.</summary>
        public static Action OnAlertSound { get; set; }

        public static void Start()
        {
            // Start must first be called on the UI thread. Otherwise no context is captured, and
            // Post runs actions inline on the timer thread.
            _ui ??= SynchronizationContext.Current;
            PwaApiServer.PwaEventQueued -= OnQueued;
            // Unsubscribing first keeps repeated Start calls from attaching the handler twice.
            PwaApiServer.PwaEventQueued += OnQueued;

            // Polling picks up anything a missed push left behind.
            _poll ??= NewTimer(TimeSpan.FromSeconds(15), () => _ = RefreshAsync());
            _tick ??= NewTimer(TimeSpan.FromSeconds(1), Tick);

            _ = PwaApiServer.PrunePwaEventsAsync();
            _ = RefreshAsync();
        }

        public static void Stop()
        {
            PwaApiServer.PwaEventQueued -= OnQueued;
            _poll?.Stop(); _poll?.Dispose(); _poll = null;
            _tick?.Stop(); _tick?.Dispose(); _tick = null;
            Post(() => Toasts.Clear());
            // Clearing the seen ids means a restart shows events that are still pending again.
            _seen.Clear();
        }

        private static System.Timers.Timer NewTimer(TimeSpan every, Action onElapsed)
        {
            var t = new System.Timers.Timer(every.TotalMilliseconds) { AutoReset = true };
            t.Elapsed += (_, _) => { try { onElapsed(); } catch { } };
            t.Start();
            return t;
        }

        // Refreshes as soon as the server queues an event; state changes
        // are marshalled onto the UI thread.
        private static void OnQueued() => _ = RefreshAsync();

        /// <summary>
        /// Raises OrdersChanged and refreshes the toast stack.
        /// </summary>
        public static void NotifyRemoteChange()
        {
            Post(RaiseOrdersChanged);
            _ = RefreshAsync();
        }

        private static async Task RefreshAsync()
        {
            if (!Enabled || _loading) return;
            // Overlapping refreshes from push, poll and remote changes are dropped, not queued.
            // The flag is cleared once the work is posted, not after it runs.
            _loading = true;
            try
            {
                List<PwaApiServer.PwaPendingEvent> pending;
                // A failed load leaves the stack untouched until the next push or poll.
                try { pending = await PwaApiServer.LoadPendingPwaEventsAsync(); }
                catch { return; }

                var waiting = new HashSet<string>(pending.Select(p => p.Id), StringComparer.Ordinal);
                Post(() =>
                {
                    // Forget ids another window resolved.
                    for (int i = Toasts.Count - 1; i >= 0; i--)
                        if (!waiting.Contains(Toasts[i].Id) && !Toasts[i].Busy)
                            Toasts.RemoveAt(i);

                    bool any = false;
                    foreach (var evt in pending)
                    {
                        // An id shows at most once between Start and Stop. A dismissed toast stays
                        // gone even if its row is still pending.
                        if (!_seen.Add(evt.Id)) continue;                 // shown once only
                        if (Toasts.Any(t => t.Id == evt.Id)) continue;
                        var toast = new PwaEventToastVM(evt, Seconds)
                        {
                            Decide = DecideAsync,
                            SettleBill = SettleBillAsync
                        };
                        // New toasts go on top, so trimming from the end drops the oldest. For
                        // example, with 4 visible and 2 new, the 2 oldest are removed.
                        Toasts.Insert(0, toast);
                        any = true;
                    }
                    // Newest on top; cap the stack so a burst of API calls
                    // cannot bury the till.
                    while (Toasts.Count > MaxVisible)
                    {
                        // Paused toasts and bill requests are kept; the oldest other toast goes.
                        var overflow = Toasts.LastOrDefault(t => !t.Paused && !t.IsBillRequest);
                        if (overflow == null) break;
                        Toasts.Remove(overflow);
                        // Overflow is claimed as accepted so the same row does not pop back on
                        // the next poll; a failed claim is forgotten so a later load shows it again.
                        _ = PwaApiServer.ClaimPwaEventAsync(overflow.Id, "accepted", Me()).ContinueWith(c =>
                        {
                            if (c.Status != TaskStatus.RanToCompletion || !c.Result)
                                Post(() => _seen.Remove(overflow.Id));
                        });
                    }
                    // Sound and OrdersChanged fire only when something new appeared. Removals
                    // alone raise neither.
                    if (any)
                    {
                        try { OnAlertSound?.Invoke(); } catch { }
                        RaiseOrdersChanged();
                    }
                });
            }
            finally { _loading = false; }
        }

        private static void Tick()
        {
            if (Toasts.Count == 0) return;
            Post(() =>
            {
                // This takes a snapshot because DecideAsync can remove toasts inline when no UI
                // context was captured.
                foreach (var toast in Toasts.ToList())
                {
                    // Info-only toasts still count down, and the auto-accept below is how they
                    // close on their own.
                    if (toast.IsBillRequest || toast.Paused || toast.Busy || toast.Error.Length > 0) continue;
                    if (toast.SecondsLeft > 0) toast.SecondsLeft--;
                    // DecideAsync sets Busy before its first await, so the next tick skips this
                    // toast instead of deciding twice.
                    if (toast.SecondsLeft <= 0) _ = DecideAsync(toast, true);
                }
            });
        }

        /// <summary>
        /// One verdict handler for a finalised toast.
        ///
        /// A failed reject or an exception leaves the toast on screen
        /// carrying the reason, so a failure is never a silent pass.
        /// </summary>
        private static async Task DecideAsync(PwaEventToastVM toast, bool accept)
        {
            // This guard stops a button press and the countdown from both resolving the same
            // toast.
            if (toast.Busy) return;
            toast.Busy = true;
            try
            {
                if (accept)
                {
                    bool won = await PwaApiServer.ClaimPwaEventAsync(toast.Id, "accepted", Me());
                    if (!won)
                    {
                        // A lost claim means someone else resolved it. Forgetting the id lets it
                        // show again if a later load still lists it.
                        _seen.Remove(toast.Id);
                        Post(() => { Toasts.Remove(toast); RaiseOrdersChanged(); });
                        return;
                    }
                }
                else
                {
                    var rejectError = await PwaApiServer.RejectPwaEventAsync(toast.Id, Me());
                    // A null result means the reject succeeded.
                    if (rejectError == null) { Post(() => { Toasts.Remove(toast); RaiseOrdersChanged(); }); return; }
                    // Clearing Busy with an error set stops the countdown and disables reject. The
                    // toast stays until it is resolved another way.
                    Post(() => { toast.Error = rejectError; toast.Busy = false; });
                    return;
                }

                Post(() => { Toasts.Remove(toast); RaiseOrdersChanged(); });
            }
            catch (Exception ex)
            {
                Post(() => { toast.Error = ex.Message; toast.Busy = false; });
            }
        }

        /// <summary>Fires when the orders may have changed, so a view can
        /// refetch them.</summary>
        public static event EventHandler OrdersChanged;

        /// <summary>A toast leaves the stack only once the server confirms the
        /// bill is settled; an error keeps it on screen.</summary>
        private static async Task SettleBillAsync(PwaEventToastVM toast, string action)
        {
            if (toast.Busy) return;
            toast.Busy = true;
            try
            {
                string err = await PwaApiServer.SettleBillEventAsync(toast.Id, action, Me());
                if (err != null) { Post(() => { toast.Error = err; toast.Busy = false; }); return; }
                Post(() => { Toasts.Remove(toast); RaiseOrdersChanged(); });
            }
            catch (Exception ex)
            {
                Post(() => { toast.Error = ex.Message; toast.Busy = false; });
            }
        }

        private static void RaiseOrdersChanged()
        {
            // A failing subscriber must not break the notifier.
            try { OrdersChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        private static string Me()
        {
            // The signed-in user, falling back to the machine name.
            try { return PelbevanPref._runtime?.loginUserName ?? Environment.MachineName; }
            catch { return Environment.MachineName; }
        }

        private static void Post(Action a)
        {
            // Exceptions are swallowed on either path, so a failing UI update never reaches the
            // timer or the awaiting task.
            if (_ui != null) _ui.Post(_ => { try { a(); } catch { } }, null);
            else { try { a(); } catch { } }
        }
    }
}
