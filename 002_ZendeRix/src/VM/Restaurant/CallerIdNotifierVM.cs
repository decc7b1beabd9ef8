using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Helper;

namespace ZendeRix.VM.Restaurant;

/// <summary>Stacks the caller-ID toasts. Platform-free: <see cref="ZendeRix.Helper.CallerIdHelper"/>
/// does the phone-to-customer matching, "Take order" comes from the host (the POS's navigation), and
/// the toast sound is a delegate, so the WPF window never has to know how it's made.
///
/// Everything that touches the toasts is posted to the <see cref="SynchronizationContext"/> captured
/// in <see cref="Start"/> — the UI thread in practice.</summary>
public static class CallerIdNotifierVM
{
    /// <summary>Most toasts shown at once — the oldest idle one makes room.</summary>
    public const int MaxVisible = 3;

    /// <summary>Idle toasts older than this are cleared by the sweep.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>Same number surfacing several times within this window is one event — a ringing call,
    /// an answered call and a notification re-post shouldn't stack into three toasts.</summary>
    static readonly TimeSpan MergeWindow = TimeSpan.FromMinutes(3);

    static SynchronizationContext? _ui;
    static System.Timers.Timer? _sweep;

    /// <summary>Play the toast sound. Assigned by the window; a no-op until then.</summary>
    public static Action? OnAlertSound { get; set; }
    /// <summary>Open a dialog for the customer with this id. Returns a failure message, or null.
    /// Assigned by the window (it owns the navigation).</summary>
    public static Func<string, Task<string?>>? TakeOrderHandler { get; set; }

    public static ObservableCollection<CallerIdToastVM> Toasts { get; } = new();

    public static void Start()
    {
        // Only the first Start captures a context. If that call runs off the UI thread, _ui stays
        // null and Post runs work inline.
        _ui ??= SynchronizationContext.Current;
        // Removing first keeps repeated Start calls from attaching the handler twice.
        CallerIdHelper.EventReceived -= OnEvent;
        CallerIdHelper.EventReceived += OnEvent;

        if (_sweep is null)
        {
            // Ticks arrive on a pool thread, hence the Post. Every 30 s is plenty for a 10-minute
            // lifetime.
            _sweep = new System.Timers.Timer(30_000) { AutoReset = true };
            _sweep.Elapsed += (_, _) => Post(Sweep);
            _sweep.Start();
        }
    }

    public static void Stop()
    {
        CallerIdHelper.EventReceived -= OnEvent;
        _sweep?.Stop();
        _sweep?.Dispose();
        _sweep = null;
        Post(() => Toasts.Clear());
    }

    static void OnEvent(CallerIdEvent evt) => Post(() => Show(evt));

    public static void Show(CallerIdEvent evt)
    {
        // An SMS whose notification carried no usable number ("New message",
        // "You have 3 unread messages", ...) — there's no phone number to act on, so it's just noise.
        if (evt.IsSms && CallerIdHelper.Digits(evt.Number).Length < 7)
            return;

        // A call shows twice in a row — ringing when it arrives, then answered / missed / ended — so
        // the ringing toast just follows along instead of piling up a second row. A fresh "ringing"
        // (caller hung up and rang again) keeps the previous toast's resolved state rather than
        // knocking it back to ringing; an SMS always posts its own toast.
        if (!evt.IsSms)
        {
            // Toasts are inserted at index 0, so this finds the newest match. The window counts
            // from that toast's first arrival.
            var existing = Toasts.FirstOrDefault(t => !t.IsSms
                && DateTime.Now - t.ReceivedAt < MergeWindow
                && CallerIdHelper.SamePhone(t.Number, evt.Number));
            if (existing is not null)
            {
                // A "ringing" never overwrites a resolved state; any other state always does. For
                // example, missed then ringing stays missed, and ringing then answered becomes
                // answered.
                if (evt.State != "ringing" || existing.CallState is not ("answered" or "ended" or "missed"))
                    existing.CallState = evt.State;
                // A merged event plays no sound and starts no new lookup.
                return;
            }
        }

        var toast = new CallerIdToastVM(evt)
        {
            TakeOrderAction = TakeOrderAsync,
            SaveAction      = SaveAsync,
            DismissAction   = t => Toasts.Remove(t),
        };
        Toasts.Insert(0, toast);

        // Make room — drop the oldest toast nobody is working on yet.
        while (Toasts.Count > MaxVisible)
        {
            // The newest toast sits at index 0, so the last idle one is the oldest. Busy toasts
            // are never evicted here.
            var idle = Toasts.LastOrDefault(t => !t.Busy);
            if (idle is null) break;
            Toasts.Remove(idle);
        }

        // A failing sound must not stop the lookup below from starting.
        try { OnAlertSound?.Invoke(); } catch { }

        // Not awaited; LookUpAsync swallows its own lookup failures.
        _ = LookUpAsync(toast);
    }

    /// <summary>Match the caller's number against the saved customers and fill in the toast.
    /// Failure just leaves the "not saved" form in place.</summary>
    static async Task LookUpAsync(CallerIdToastVM toast)
    {
        CallerIdCustomer? found = null;
        // Any lookup error counts as no match.
        try { found = await CallerIdHelper.FindCustomerByPhoneAsync(toast.Number); } catch { }

        Post(() =>
        {
            if (found is not null)
            {
                toast.CustomerId   = found.Id;
                toast.CustomerName = found.Name;
            }
            // Cleared even with no match, which enables the buttons and shows the name field.
            toast.LookingUp = false;
        });
    }

    /// <summary>Make sure a customer exists for this number, saving one from the toast's form if
    /// there isn't one already. Returns the customer id, or null with <see cref="CallerIdToastVM.Error"/>
    /// set. A matching customer that shows up later — the background check can be slow — still wins
    /// over what's being saved now.</summary>
    static async Task<string?> EnsureCustomerAsync(CallerIdToastVM toast)
    {
        if (toast.IsSaved)
            return toast.CustomerId;

        // Checked again before saving, so a customer added since the toast's lookup is reused
        // rather than saved a second time. An exception here reaches the caller's catch.
        var existing = await CallerIdHelper.FindCustomerByPhoneAsync(toast.Number);
        if (existing is not null)
        {
            Post(() =>
            {
                toast.CustomerId   = existing.Id;
                toast.CustomerName = existing.Name;
            });
            return existing.Id;
        }

        // A blank name input falls back to the number.
        var name = string.IsNullOrWhiteSpace(toast.NameInput) ? toast.Number : toast.NameInput.Trim();
        var id   = await CallerIdHelper.SaveCustomerAsync(name, toast.Number);
        if (id is null)
        {
            Post(() => toast.Error = "Couldn't save the customer. Check the connection to the database and try again.");
            return null;
        }

        Post(() =>
        {
            toast.CustomerId   = id;
            toast.CustomerName = name;
        });
        return id;
    }

    static async Task SaveAsync(CallerIdToastVM toast)
    {
        // Busy is checked and set before the first await, on the command's thread, so a second
        // click while saving returns at once.
        if (toast.Busy) return;
        toast.Busy  = true;
        toast.Error = "";
        try
        {
            if (await EnsureCustomerAsync(toast) is not null)
                Post(() => toast.Info = "Saved to customers.");
        }
        catch (Exception ex)
        {
            Post(() => toast.Error = ex.Message);
        }
        finally
        {
            // Posted last, so it is queued behind the Error or Info posts above.
            Post(() => toast.Busy = false);
        }
    }

    static async Task TakeOrderAsync(CallerIdToastVM toast)
    {
        if (toast.Busy) return;
        toast.Busy  = true;
        toast.Error = "";
        try
        {
            var customerId = await EnsureCustomerAsync(toast);
            if (customerId is null) return;

            if (TakeOrderHandler is null)
            {
                Post(() => toast.Error = "Ordering isn't available on this screen.");
                return;
            }
            var err = await TakeOrderHandler(customerId);
            // On success the dialog takes over and the toast goes; otherwise the handler's message
            // is shown on it.
            Post(() =>
            {
                if (err is null)
                    Toasts.Remove(toast);          // handled — the dialog is its own UI from here
                else
                    toast.Error = err;
            });
        }
        catch (Exception ex)
        {
            Post(() => toast.Error = ex.Message);
        }
        finally
        {
            Post(() => toast.Busy = false);
        }
    }

    static void Sweep()
    {
        // Walks backward so RemoveAt doesn't shift items not yet visited.
        for (int i = Toasts.Count - 1; i >= 0; i--)
        {
            var t = Toasts[i];
            // A busy toast outlives the lifetime until its work finishes.
            if (!t.Busy && DateTime.Now - t.ReceivedAt > Lifetime)
                Toasts.RemoveAt(i);
        }
    }

    static void Post(Action a)
    {
        if (_ui is not null)
            _ui.Post(_ =>
            {
                // Exceptions from posted work are swallowed so they can't escape into the UI loop
                // or the timer thread.
                try { a(); } catch { }
            }, null);
        else
        {
            try { a(); } catch { }
        }
    }
}
