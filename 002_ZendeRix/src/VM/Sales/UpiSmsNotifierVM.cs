using System.Collections.ObjectModel;
using System.Threading;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;

namespace ZendeRix.VM.Sales;

/// <summary>App-wide UPI bank-alert notifier: reacts to forwarded SMS parsed as
/// UPI credits and shows them as stacked alert toasts (<see cref="UpiAlertToastVM"/>),
/// at most <see cref="MaxVisible"/> at once.</summary>
public static class UpiSmsNotifierVM
{
    /// <summary>At most this many toast cards visible at once; inserting a newer one
    /// drops the oldest non-busy card.</summary>
    public const int MaxVisible = 3;

    private static SynchronizationContext? _ui;
    private static System.Timers.Timer? _tick;

    /// <summary>Toast stack, newest at index 0.</summary>
    public static ObservableCollection<UpiAlertToastVM> Toasts { get; } = new();

    /// <summary>Toasts auto-dismiss this long after the alert was received.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>Returns the currently open bills; read fresh on every match pass.</summary>
    public static Func<IReadOnlyList<InvoiceMainDatas>>? OpenBillsProvider { get; set; }

    /// <summary>Optional — fired once per shown alert toast.</summary>
    public static Action? OnAlertSound { get; set; }

    public static void Start()
    {
        // Only the first captured context is kept, so Start must first run on the UI thread for
        // Post to marshal collection changes there.
        _ui ??= SynchronizationContext.Current;
        // Unsubscribing first keeps repeated Start calls from attaching the handler twice, which
        // would show each alert twice.
        CallerIdHelper.EventReceived -= OnEvent;
        CallerIdHelper.EventReceived += OnEvent;
        if (_tick == null)
        {
            _tick = new System.Timers.Timer(2000) { AutoReset = true };
            // Elapsed fires on a pool thread; Tick is posted so the bound Toasts collection is
            // only changed through the captured context.
            _tick.Elapsed += (_, _) => Post(Tick);
            _tick.Start();
        }
    }

    public static void Stop()
    {
        CallerIdHelper.EventReceived -= OnEvent;
        _tick?.Stop();
        _tick?.Dispose();
        _tick = null;
        Post(Toasts.Clear);
    }

    private static void OnEvent(CallerIdEvent evt)
    {
        if (!evt.IsSms) return;
        UpiCredit? credit = UpiSmsParser.Parse(evt.Number, evt.Message);
        if (credit is null) return;
        _ = HandleCreditAsync(credit, evt.Message, evt.Device);
    }

    /// <summary>Persist-then-show. Nothing a device sends can throw out of this callback.</summary>
    public static async Task HandleCreditAsync(UpiCredit credit, string sms, string device)
    {
        int id;
        // An id of -1 means the receipt was not stored, yet the toast still shows with that id.
        try { id = await UpiReceiptStore.AddAsync(credit, sms, device); }
        catch { id = -1; } // table missing / no connection — a toast must still show
        // A zero id is the duplicate signal; any other value, including -1, goes on to show.
        if (id == 0) return; // receipt already recorded — no duplicate toast
        Post(() => Show(id, credit));
    }

    private static void Show(int id, UpiCredit credit)
    {
        UpiAlertToastVM toast = new(id, credit)
        {
            ConfirmAction = ConfirmAsync,
            IgnoreAction = IgnoreAsync,
            DismissAction = t => Toasts.Remove(t),
        };
        // Matches are filled before the insert, so the card appears with its candidates already
        // listed.
        Rematch(toast);
        Toasts.Insert(0, toast);
        while (Toasts.Count > MaxVisible)
        {
            // Busy cards are never evicted; if every older card is busy the loop stops and the
            // stack can exceed MaxVisible.
            UpiAlertToastVM? oldest = Toasts.LastOrDefault(t => !t.Busy);
            if (oldest is null) break;
            Toasts.Remove(oldest);
        }
        try { OnAlertSound?.Invoke(); } catch { }
    }

    /// <summary>Every tick: auto-dismiss toasts older than Lifetime and re-match
    /// the survivors against the bills open now.</summary>
    private static void Tick()
    {
        // Walking backwards lets RemoveAt drop an item without shifting the ones not yet visited.
        for (int i = Toasts.Count - 1; i >= 0; i--)
        {
            UpiAlertToastVM t = Toasts[i];
            if (t.Busy) continue; // a confirm/ignore is already committing this one
            if (DateTime.Now - t.ReceivedAt > Lifetime)
                { Toasts.RemoveAt(i); continue; }
            Rematch(t);
        }
    }

    /// <summary>Matches the credited amount against the open bills. The match list
    /// is replaced only when the candidate set differs from the current one.</summary>
    private static void Rematch(UpiAlertToastVM toast)
    {
        IReadOnlyList<InvoiceMainDatas> all;
        // If the provider throws, the current matches stay; with no provider the list empties and
        // all matches are cleared.
        try { all = OpenBillsProvider?.Invoke() ?? Array.Empty<InvoiceMainDatas>(); }
        catch { return; }
        double credited = toast.Credit.Amount;
        List<(InvoiceMainDatas Invoice, bool Upi)> candidates = new();
        foreach (InvoiceMainDatas b in all.Distinct())
        {
            if (b.invPay is null || b.IsSaving || b.ShowBalanceWindow) continue;
            if (!b.Data.Any(x => x.qty > 0 && !x.CancelOrder)) continue; // no actionable line at all
            // Bills awaiting UPI match on their UPI part, others on the full total. A 0.01
            // tolerance absorbs rounding, so 499.995 credited matches 500.00.
            if (b.IsAwaitingUpi && Math.Abs(b.invPay.TUPI - credited) <= 0.01) candidates.Add((b, true));
            else if (!b.invPay.XUPI && Math.Abs(b.invPay.invTotal - credited) <= 0.01) candidates.Add((b, false));
        }
        // UPI-awaiting bills sort first, then the list is cut to three.
        candidates = candidates.OrderByDescending(w => w.Upi).Take(MaxVisible).ToList();
        // Comparison is by bill reference and flag, in order, so a reordered set also counts as
        // changed.
        if (candidates.Count == toast.Matches.Count && candidates.Select((w, i) => ((object)w.Invoice, w.Upi) == ((object)toast.Matches[i].Invoice, toast.Matches[i].UpiSelected)).All(b => b))
            return; // identical set — skip, or the count prompt flickers on every tick
        toast.Matches.Clear();
        foreach ((InvoiceMainDatas invoice, bool upi) in candidates)
            toast.Matches.Add(new UpiBillMatchVM(invoice, upi, toast));
    }

    private static async Task ConfirmAsync(UpiAlertToastVM toast, UpiBillMatchVM match)
    {
        // Busy also keeps Tick from removing or rematching this card while the confirm is pending.
        if (toast.Busy) return;
        toast.Busy = true;
        toast.Error = "";
        try
        {
            string invoiceNo = match.Invoice.InvoiceNo ?? "";
            string? err = await match.Invoice.ConfirmUpiFromSmsAsync(toast.Credit.Amount, toast.Credit.Rrn, toast.Credit.PayerVpa);
            if (err is not null)
            {
                // Surface the error in this toast; the other candidates stay active.
                toast.Error = err;
                return;
            }
            // Once the bill is confirmed, a failed status write does not keep the toast.
            try { await UpiReceiptStore.SetStatusAsync(toast.ReceiptId, "confirmed", invoiceNo, Me()); } catch { }
            Toasts.Remove(toast);
        }
        catch (Exception ex)
        {
            toast.Error = ex.Message;
        }
        finally
        {
            toast.Busy = false;
        }
    }

    /// <summary>Receipt dismissed without any credit effect — the receipt row is
    /// stamped "ignored" and the toast removed.</summary>
    private static async Task IgnoreAsync(UpiAlertToastVM toast)
    {
        if (toast.Busy) return;
        toast.Busy = true;
        try { await UpiReceiptStore.SetStatusAsync(toast.ReceiptId, "ignored", "", Me()); }
        catch { }
        finally
        {
            toast.Busy = false;
            // The toast goes even when the status write fails.
            Toasts.Remove(toast);
        }
    }

    /// <summary>Name recorded as the handler of a receipt.</summary>
    private static string Me()
    {
        try { return PelbevanPref._runtime?.loginUserName ?? Environment.MachineName; }
        catch { return Environment.MachineName; }
    }

    private static void Post(Action a)
    {
        // Exceptions are swallowed so neither the timer nor the UI loop is torn down. With no
        // context the action runs on the calling thread.
        if (_ui != null) _ui.Post(_ => { try { a(); } catch { } }, null);
        else { try { a(); } catch { } }
    }
}
