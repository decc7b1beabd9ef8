/*
 * Collects card reads from two sources and hands each one to a single consumer. Keyboard-style
 * readers are detected by timing. Window-wide preview handlers gather characters typed in a quick
 * burst. When an Enter closes a burst that passes the card checks, the Enter is swallowed, the
 * focused box's text is restored and the read is raised. PC/SC reads come from a background
 * watcher and are posted to the UI thread before being raised. Raise offers each read to
 * registered captures, newest first, and only unclaimed reads while logged in reach the default
 * customer, prepaid or attendance handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendeRix.cs;
using PelbeVan.ViewModel;
namespace PelbeVan.cs.Cards;

/// <summary>One card read, from wherever it came</summary>
/// <param name="Raw">UID or typed card number</param>
/// <param name="Source">keyboard, pcsc</param>
public record CardRead(string Raw, string Source);
public static class CardReaderHub
{
    private static PcscReader _pcsc;
    private static bool _started;
    /// <summary>
    /// Characters more than this many milliseconds apart start a new burst, and the closing Enter
    /// may lag the last character by up to twice this.
    /// </summary>
    private const int MaxGapMs = 45;
    /// <summary>
    /// Shortest buffer, in characters, that an Enter can close as a card read.
    /// </summary>
    private const int MinBurst = 6;
    private static IInputElement _target;
    private static int _snapCaret;
    /// <summary>
    /// Set when a card's Enter-down was swallowed, so that the matching Enter-up is swallowed as
    /// well.
    /// </summary>
    private static bool _swallowEnterUp;
    private static readonly List<Handler> _captures = [];

    /// <summary>Known card numbers, normalized</summary>
    private static HashSet<string> _known = new(StringComparer.Ordinal);
    private static CardReaderSettings _settings = new();
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static readonly StringBuilder _burst = new();
    /// <summary>
    /// Starts far in the past so the first keystroke always opens a fresh burst.
    /// </summary>
    private static long _lastAt = -10000L;
    /// <summary>
    /// Text of the focused box before the burst began; together with _snapCaret it is written back
    /// when the burst proves to be a card.
    /// </summary>
    private static string _snapText = "";
    public static CardReaderSettings Settings => _settings;

    /// <summary>Readers currently attached</summary>
    public static IReadOnlyList<string> PcscReaders => _pcsc?.Readers ?? Array.Empty<string>();
    public static event Action<CardRead> CardSeen;
    public static void Start()
    {
        if (_started)
            return;
        _started = true;
        _settings = CardReaderSettings.Load();
        // Registering on Window with handledEventsToo set to true sees keystrokes in every window,
        // even ones a control has already marked handled.
        EventManager.RegisterClassHandler(typeof(Window), TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), true);
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyUpEvent, new KeyEventHandler(OnPreviewKeyUp), true);
        ApplySettings();
    }
    /// <summary>Re-read the settings and start/stop the PC/SC watcher</summary>
    public static void ApplySettings()
    {
        _settings = CardReaderSettings.Load();
        if (_settings.Pcsc && _pcsc == null)
        {
            // The watcher calls back on its own thread, so the read is posted to the UI
            // dispatcher; with no current Application the read is dropped.
            _pcsc = new PcscReader((uid) => Application.Current?.Dispatcher.BeginInvoke(() => Raise(new CardRead(uid, "pcsc"))));
            _pcsc.Start();
        }
        else if (!_settings.Pcsc && _pcsc != null)
        {
            // Turning PC/SC off disposes the watcher, which cancels its blocking wait; enabling it
            // again creates a fresh one.
            _pcsc.Dispose();
            _pcsc = null;
        }
    }
    public static async Task RefreshKnownAsync()
    {
        try
        {
            // Each stored number is expanded to all its candidate forms, so a burst matches
            // whichever form the reader types; _known is swapped only once the set is complete.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in await PelbeVanCards.NumbersAsync("")) foreach (var v in PelbeVanCards.Candidates(c)) set.Add(v);
            _known = set;
        }
        catch { /* keep previous set */ }
    }
    /// <summary>Register a handler that gets card reads first; dispose the result to release it</summary>
    public static IDisposable Capture(Func<CardRead, Task<bool>> onCard, bool anyBurst = false)
    {
        var h = new Handler { OnCard = onCard, AnyBurst = anyBurst };
        // Later captures are offered reads before earlier ones, as Raise walks the list backwards.
        _captures.Add(h);
        // Disposing removes this exact handler, and a second Dispose does nothing.
        return new Release(() => _captures.Remove(h));
    }
    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_settings.Keyboard || string.IsNullOrEmpty(e.Text))
            return;
        var now = _clock.ElapsedMilliseconds;
        // A gap over MaxGapMs ends the old burst: keys at 0, 10 and 20 ms stay one burst, but a
        // key at 200 ms starts over with an empty buffer.
        if (now - _lastAt > MaxGapMs || _burst.Length == 0)
        {
            _burst.Clear();
            // Focus and text are captured at the first character, before the tunneling preview
            // lets the box insert it, so Restore can undo everything the scanner typed.
            _target = Keyboard.FocusedElement;
            (_snapText, _snapCaret) = Snapshot(_target);
        }
        _burst.Append(e.Text);
        _lastAt = now;
    }
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_settings.Keyboard || e.Key != Key.Enter)
            return;
        var now = _clock.ElapsedMilliseconds;
        var buf = _burst.ToString();
        // Ten characters 10 ms apart, then Enter 15 ms later, give length 10 ≥ 6 and gap 15 ≤ 90,
        // so this is a burst; slow human typing leaves one character in the buffer and fails the
        // length test.
        bool isBurst = buf.Length >= MinBurst && now - _lastAt <= MaxGapMs * 2;
        // The buffer is cleared on every Enter, card or not, so the next burst starts empty.
        _burst.Clear();
        if (!isBurst || !IsCardBurst(buf))
            return;
        e.Handled = true; // don't let the host's Enter handlers fire
        _swallowEnterUp = true; // matching Enter-up gets eaten too
        // Removes the characters the scanner typed by writing back the pre-burst text and caret.
        Restore(_target, _snapText, _snapCaret);
        Raise(new CardRead(buf, "keyboard"));
    }
    private static void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!_swallowEnterUp || e.Key != Key.Enter) return;
        _swallowEnterUp = false;
        e.Handled = true;
    }
    private static bool IsCardBurst(string text)
    {
        // a capture with AnyBurst expects a card right now
        if (_captures.Any(c => c.AnyBurst)) return true;
        // Otherwise a burst counts as a card only if LooksLikeStripe accepts it, it starts with
        // "L#" in any letter case, or one of its candidate forms is in the set loaded by
        // RefreshKnownAsync.
        if (PelbeVanCards.LooksLikeStripe(text)) return true;
        if (text.StartsWith("L#", StringComparison.OrdinalIgnoreCase)) return true;
        return PelbeVanCards.Candidates(text).Any(_known.Contains);
    }
    /// <summary>
    /// Password boxes report caret 0 because Restore sets only their password; any other element
    /// snapshots as empty text, and Restore leaves it untouched.
    /// </summary>
    private static (string text, int caret) Snapshot(IInputElement el) => el switch
    {
        Wpf.Ui.Controls.PasswordBox p => (p.Password ?? "", 0),
        PasswordBox p => (p.Password ?? "", 0),
        TextBox t => (t.Text ?? "", t.CaretIndex),
        _ => ("", 0),
    };
    private static void Restore(IInputElement el, string text, int caret)
    {
        switch (el)
        {
            case Wpf.Ui.Controls.PasswordBox p:
                p.Password = text;
                break;
            case PasswordBox p:
                p.Password = text;
                break;
            case TextBox t:
                t.Text = text;
                t.CaretIndex = Math.Min(caret, text.Length);
                break;
        }
    }
    public static async void Raise(CardRead read)
    {
        try
        {
            // CardSeen listeners are only notified; they cannot stop the read from reaching
            // captures or the default handling.
            CardSeen?.Invoke(read);
            // The first capture whose handler returns true consumes the read; the bounds check is
            // repeated because a handler may release its capture while awaited, shrinking the
            // list.
            for (int i = _captures.Count - 1; i >= 0; i--)
            {
                if (i < _captures.Count && await _captures[i].OnCard(read))
                    return;
            }
            // Unclaimed reads get default handling only while a user is logged in.
            if (ZendeRix.Models.Sealed.PelbevanPref._runtime.IsLoggedIn)
                await DefaultAsync(read);
        }
        catch (Exception ex)
        {
            // Raise is async void, so any failure in a handler or the default path is shown here
            // rather than propagated.
            MessageBox2.GetService().ShowE(ex.Message, "Card", 2);
        }
    }
    private static async Task DefaultAsync(CardRead read)
    {
        var match = await PelbeVanCards.ResolveAsync(read.Raw, "");
        if (match == null)
        {
            MessageBox2.GetService().ShowI("Card " + PelbeVanCards.Normalize(read.Raw) + " is not enrolled. Add it in CRM ▸ Cards.", "Unknown card", 4);
            return;
        }
        if (match.Blocked)
        {
            MessageBox2.GetService().Alert("This card (" + match.Name + ") is blocked.", "Card blocked", ZendeRix.Constants.MessageType.Warning);
            return;
        }
        if (CardKinds.IsCustomer(match.Kind))
        {
            var inv = ActiveInvoice();
            if (inv == null)
            {
                MessageBox2.GetService().ShowI(match.Name + " — open a bill to use this card.", "Customer card", 3);
                return;
            }
            await ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(inv, match.RefId);
            // Success is judged by comparing the invoice's customer id with the card's, since
            // SelectCustomer can leave a different customer selected.
            if (inv.Customerx.cosid != match.RefId)
            {
                MessageBox2.GetService().Alert(match.Name + " could not be selected (the customer may be disabled).", "Card", ZendeRix.Constants.MessageType.Warning);
                return;
            }
            double wallet = inv.invPay.spendableWallet;
            if (match.Kind == "prepaid")
            {
                // Wallet payment is switched on only for a positive spendable balance on a bill
                // not being edited; otherwise only the balance message appears.
                if (wallet > 0d && !inv.editing)
                    inv.invPay.XWallet = true;
                MessageBox2.GetService().ShowS($"{match.Name} — prepaid balance {wallet:#,##0.00}", "Prepaid card", 3);
            }
            else
            {
                MessageBox2.GetService().ShowS(match.Name, "Customer card", 2);
            }
            return;
        }
        if (match.Kind == "staff")
        {
            // With attendance off, a staff badge only shows its name; cards of other kinds reach
            // the end and do nothing.
            if (!_settings.StaffAttendance)
            {
                MessageBox2.GetService().ShowI(match.Name, "Staff badge", 2);
                return;
            }
            var punch = await PelbeVanCards.PunchAsync(match.RefId, DateTime.Now, ZendeRix.Models.SettingsModel._PelbevanSet.CounterPref ?? "", "");
            if (punch.Error.Length > 0)
                MessageBox2.GetService().Alert(punch.Error, punch.StaffName, ZendeRix.Constants.MessageType.Warning);
            else
                MessageBox2.GetService().ShowS($"{punch.StaffName} clocked {(punch.IsIn ? "IN" : "OUT")} at {punch.Time:hh:mm tt}", "Attendance", 3);
        }
    }
    /// <summary>Invoice of the focused element, else of the visible page</summary>
    private static ZendeRix.Models.SalesModel.InvoiceMainDatas ActiveInvoice()
    {
        // Walks up from the focused element, through visual parents or logical parents for
        // non-visual nodes, and returns the first invoice DataContext, stopping at the window.
        for (DependencyObject d = Keyboard.FocusedElement as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is FrameworkElement fe && fe.DataContext is ZendeRix.Models.SalesModel.InvoiceMainDatas vm) return vm;
            else if (d is Window) break;
        // With no such ancestor, the visible page's DataContext is used, and any exception from
        // that lookup yields null.
        try { return (PelbeVanMainHelper.GetVisibleNavigationPage(MainStatic.mainVM)?.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas); }
        catch { return null; }
    }
    private sealed class Handler
    {
        public required Func<CardRead, Task<bool>> OnCard { get; init; }
        public bool AnyBurst { get; init; }
    }
    /// <summary>
    /// Clearing _a after the first call makes Dispose idempotent.
    /// </summary>
    private sealed class Release(Action a) : IDisposable { private Action _a = a; public void Dispose() { _a?.Invoke(); _a = null; } }
}
