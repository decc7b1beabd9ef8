/*
 * Holds one pending PWA event for display in the restaurant toast stack. The constructor copies
 * the event's fields, keeps the countdown at one second or more, and builds one payment button per
 * offered method. The commands do no work themselves: Accept, Reject, PayLater, CashBill and the
 * payment buttons call the Decide or SettleBill hooks, and they finish at once while a hook is
 * null. SecondsLeft, Paused, Busy and Error are generated observable properties. Their partial
 * change handlers re-raise notifications for the computed labels that read them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Timers;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Restaurant
{
    /// <summary>
    /// One row in the little in-window stack -- a PWA request (order or table call) or a heads-up
    /// (already billed), waiting on the cashier.
    /// </summary>
    public partial class PwaEventToastVM : ObservableObject
    {
        // ---- plain data ------------------------------------------------------

        public string Id { get; }
        public string Op { get; }
        public string InvoiceNo { get; }       // "" for a table call
        public string Title { get; }
        public string Body { get; }
        /// <summary>
        /// Turns off Reject through CanReject and switches RejectTooltip to the explanation text.
        /// </summary>
        public bool UndoUnavailable { get; }

        /// <summary>Progress bar value, 0..1 (SecondsLeft over TotalSeconds). Read-only; notifies
        /// off SecondsLeft via the partial OnSecondsLeftChanged below.</summary>
        public double Progress => TotalSeconds > 0 ? (double)SecondsLeft / TotalSeconds : 0;

        // ---- countdown length, fixed at construction ----------------------------
        public int TotalSeconds { get; }

        // ---- copy / labels (computed; recompute on the observable values they touch) ----
        public string PauseLabel => Paused ? "Resume" : "Pause";
        /// <summary>
        /// The count shows only while the countdown is running (not paused, not busy, no error).
        /// For example, 3 seconds left reads "Accept (3)".
        /// </summary>
        public string AcceptLabel => !Paused && !Busy && Error.Length == 0
            ? $"Accept ({SecondsLeft})"
            : "Accept";

        public string CountdownText
        {
            get
            {
                // The order of these checks sets priority: an error beats the busy state, and both
                // beat the message for the event kind.
                if (Error.Length > 0) return Error;
                if (Busy) return "Working…";
                if (IsInfoOnly) return "Already billed — this closes on its own";
                if (IsBillRequest) return "Waiting for you to bill this order";
                if (IsServiceCall) return "Waiting for someone to go to the table";
                return Paused ? "Paused — will not auto-accept" : "Accepts automatically unless you act";
            }
        }

        public bool CanReject => !UndoUnavailable && !Busy && Error.Length == 0;
        public string RejectTooltip => UndoUnavailable
            ? "The state before this change wasn't captured, so it can't be reversed automatically."
            : "Undo this change in PelbeVan and put the order back as it was.";

        public bool IsBillRequest => Op == "order.bill";
        public bool IsServiceCall => Op == "table.call";
        public bool IsInfoOnly => Op == "order.paylater";
        public bool IsHighlighted => IsInfoOnly;
        /// <summary>
        /// The plain accept, reject and pause buttons appear only for ops other than bill request,
        /// pay-later notice and table call.
        /// </summary>
        public bool ShowStandardActions => !IsBillRequest && !IsInfoOnly && !IsServiceCall;

        /// <summary>The payment choices under a bill request.</summary>
        public ObservableCollection<PwaBillMethodVM> Methods { get; } =
            new ObservableCollection<PwaBillMethodVM>();

        public PwaEventToastVM(PwaApiServer.PwaPendingEvent evt, int seconds)
        {
            Id = evt.Id;
            Op = evt.Op;
            InvoiceNo = evt.InvoiceNo;
            Title = string.IsNullOrWhiteSpace(evt.Title) ? "Restaurant PWA update" : evt.Title;
            Body = evt.Body;
            UndoUnavailable = evt.UndoUnavailable;
            // A zero or negative setting still gives a one-second countdown. Since SecondsLeft
            // starts equal to TotalSeconds, Progress starts at 1.0.
            TotalSeconds = Math.Max(1, seconds);
            // Assigning the backing field raises no change notification while the object is being
            // built.
            _secondsLeft = TotalSeconds;
            // Each button gets this toast as owner, so its Pick routes back through SettleWith.
            foreach (var b in evt.Methods)
                Methods.Add(new PwaBillMethodVM(b, this));
        }

        // ---- commands (bound directly; no CodeBehind wiring needed) --------------

        [RelayCommand]
        private void TogglePause() => Paused = !Paused;

        /// <summary>
        /// Decide's flag is true to accept and false to reject; both buttons share the one hook.
        /// </summary>
        [RelayCommand]
        private Task Accept() => Decide != null ? Decide(this, true) : Task.CompletedTask;

        [RelayCommand]
        private Task Reject() => Decide != null ? Decide(this, false) : Task.CompletedTask;

        /// <summary>Settle the bill with <paramref name="method"/>.</summary>
        internal Task SettleWith(string method) =>
            SettleBill != null ? SettleBill(this, method) : Task.CompletedTask;

        /// <summary>
        /// Sends the fixed action "paylater" through the same hook the payment buttons use.
        /// </summary>
        [RelayCommand]
        private Task PayLater() => SettleBill != null ? SettleBill(this, "paylater") : Task.CompletedTask;

        /// <summary>Settle the bill in cash.</summary>
        [RelayCommand]
        private Task CashBill() => SettleBill != null ? SettleBill(this, "cash") : Task.CompletedTask;

        /// <summary>Hooks the host wires.</summary>
        internal Func<PwaEventToastVM, bool, System.Threading.Tasks.Task> Decide;

        /// <summary>
        /// Receives either a method code from a payment button or the fixed "paylater" or "cash"
        /// action.
        /// </summary>
        internal Func<PwaEventToastVM, string, System.Threading.Tasks.Task> SettleBill;

        // ---- primitive observable state -------------------------------------

        [ObservableProperty]
        private int _secondsLeft;
        [ObservableProperty]
        private bool _paused = false;
        [ObservableProperty]
        private bool _busy = false;
        [ObservableProperty]
        private string _error = "";

        // Dependent properties follow the observable state.
        partial void OnSecondsLeftChanged(int value)
        {
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(AcceptLabel));
        }
        partial void OnPausedChanged(bool value)
        {
            OnPropertyChanged(nameof(PauseLabel));
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(AcceptLabel));
        }
        partial void OnBusyChanged(bool value)
        {
            // Busy also gates CanReject, so Reject is disabled while a press is in flight.
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(CanReject));
            OnPropertyChanged(nameof(AcceptLabel));
        }
        partial void OnErrorChanged(string value)
        {
            // Setting Error changes the countdown text to the error message and blocks Reject
            // until Error is cleared.
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(CanReject));
            OnPropertyChanged(nameof(AcceptLabel));
        }
    }
}
