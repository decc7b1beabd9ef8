using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// A seven segment customer pole display on a serial port.
    ///
    /// It uses the BCD settings (SettingsModel::BcdType, ::BcdPort and ::BcdLedBaud).
    /// Every command is in this one file:
    /// 1B 73 [n] start the following message from seven-segment lamp n,
    /// 1B 51 41 auto mode, one byte per digit, CR at the end.
    /// </summary>
    public static class LedCustomerDisplay
    {
        public const string TypeLed = "led";
        private const byte ESC = 0x1B;
        private const byte FF = 0x0C;
        private const byte CR = 0x0D;

        /// <summary>
        /// The most digits the display shows.
        /// </summary>
        private const int MaxDigits = 8;

        /// <summary>
        /// A fresh price wins the lamps for this long, then the screen goes back to the
        /// total. A change that was shown is kept up for ChangeCarryOver after the cart
        /// empties.
        /// </summary>
        static readonly TimeSpan PriceFlash = TimeSpan.FromSeconds(2);
        static readonly TimeSpan ChangeCarryOver = TimeSpan.FromSeconds(3);

        static SerialPort _port;
        static string _openName = "";
        static int _openBaud;
        static readonly SemaphoreSlim _io = new SemaphoreSlim(1, 1);
        public static string LastError { get; private set; } = "";

        /// <summary>The speeds the settings combo offers.</summary>
        public static readonly int[] BaudRates = { 2400, 4800, 9600, 19200 };

        /// <summary>The lamp and text that were sent last.</summary>
        static (LedLamp Lamp, string Text)? _lastSent;

        public static bool IsLedType
            => string.Equals(SettingsModel._PelbevanSet?.BcdType, TypeLed, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This needs the Bcd switch on, the led type and a non-blank port; with no settings at all
        /// it is off.
        /// </summary>
        public static bool Enabled
            => (SettingsModel._PelbevanSet?.Bcd ?? false) && IsLedType && !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.BcdPort);

        static string SettingsPort => (SettingsModel._PelbevanSet?.BcdPort ?? "").Trim();

        /// <summary>
        /// A missing or non-positive speed in the settings means 2400.
        /// </summary>
        static int SettingsBaud
            => SettingsModel._PelbevanSet?.BcdLedBaud > 0 ? SettingsModel._PelbevanSet.BcdLedBaud : 2400;

        #region Mirror, fed off the sale's change events
        /// <summary>
        /// The sale being mirrored, its payment model and its lines. Every change event
        /// takes a snapshot of plain amounts under _gate and schedules one send 120ms later,
        /// so a run of events ends up as one write to the port.
        /// </summary>
        static InvoiceMainDatas _inv;
        static InvPaymentModel _pay;
        static ObservableCollection<InvoiceData> _data;
        static double _total, _change;
        static bool _balanceOpen;

        /// <summary>
        /// A new line in _data means one price went in. It is read off the line that was
        /// added, for as long as PriceFlash lasts.
        /// </summary>
        static double _priceAmount;

        /// <summary>
        /// The count last time the snapshot was taken, 0 is the empty cart and anything past
        /// that is a sale in progress.
        /// </summary>
        static int _count;

        /// <summary>
        /// The line that arrived last, and until when its price is shown.
        /// </summary>
        static InvoiceData _priceLine;
        static DateTime _priceUntil;

        /// <summary>The last change the customer was owed, and when it was seen.</summary>
        static DateTime _lastChangeAt;
        static double _lastChange;

        /// <summary>
        /// A settled change, kept up past the balance window so the customer isn't
        /// left staring at 0.00 while the sale is still being filed.
        /// </summary>
        static (LedLamp Lamp, double Amount)? _latched;
        static double _latchedTotal;

        private static readonly object _gate = new object();
        /// <summary>
        /// It is created without a due time and only fires once Schedule() sets one.
        /// </summary>
        private static readonly Timer _timer = new Timer(_ => _ = FlushAsync());

        public static void Attach(InvoiceMainDatas invoice)
        {
            if (invoice == null || !Enabled) return;
            lock (_gate)
            {
                // A different invoice drops the old handler, so its events stop, and the old
                // line's price flash is forgotten.
                if (!ReferenceEquals(_inv, invoice))
                {
                    if (_inv != null) _inv.PropertyChanged -= OnInvoiceChanged;
                    _inv = invoice;
                    _inv.PropertyChanged += OnInvoiceChanged;
                    _priceLine = null;
                    _priceUntil = default;
                }
                Rewire();
                TakeSnapshot();
            }
            Schedule(TimeSpan.Zero);
        }

        static void Rewire()
        {
            var inv = _inv; if (inv == null) return;

            if (!ReferenceEquals(_pay, inv.invPay))
            {
                if (_pay != null) _pay.PropertyChanged -= OnPayChanged;
                _pay = inv.invPay;
                if (_pay != null) _pay.PropertyChanged += OnPayChanged;
            }
            if (!ReferenceEquals(_data, inv.Data))
            {
                if (_data != null) _data.CollectionChanged -= OnLinesChanged;
                _data = inv.Data;
                if (_data != null) _data.CollectionChanged += OnLinesChanged;
            }
        }

        static void OnInvoiceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from an invoice that has since been replaced are ignored.
            if (!ReferenceEquals(sender, _inv)) return;
            lock (_gate)
            {
                Rewire();
                if (e.PropertyName == "ShowBalanceWindow" && _inv.ShowBalanceWindow)
                {
                    var change = _inv.invPay?.TBal ?? 0;
                    _latchedTotal = _inv.invPay?.invTotal ?? 0;
                    // A TBal below zero means change is owed and is latched as a positive amount;
                    // otherwise the total is latched. The -0.0001 margin keeps rounding noise from
                    // counting as change.
                    _latched = change < -0.0001 ? (LedLamp.Change, -change) : (LedLamp.Total, _latchedTotal);
                }
                TakeSnapshot();
            }
            Schedule(TimeSpan.FromMilliseconds(120));
        }

        static void OnPayChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _pay)) return;
            var name = e.PropertyName;
            // Only these three properties change what is shown.
            if (name != "TBal" && name != "invTotal" && name != "cash") return;
            lock (_gate) TakeSnapshot();
            Schedule(TimeSpan.FromMilliseconds(120));
        }

        static void OnLinesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _data)) return;
            lock (_gate)
            {
                if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems?.Count > 0)
                {
                    // When several lines are added at once, only the last one is flashed.
                    _priceLine = e.NewItems[e.NewItems.Count - 1] as InvoiceData;
                    _priceUntil = DateTime.UtcNow + PriceFlash;
                }
                TakeSnapshot();
            }
            Schedule(TimeSpan.FromMilliseconds(120));
        }

        /// <summary>Everything the screen needs out of the sale, as plain amounts.</summary>
        static void TakeSnapshot()
        {
            var inv = _inv; if (inv == null) return;
            var pay  = inv.invPay;
            var rows = inv.Data?.Count ?? 0;
            var bal  = pay?.TBal ?? 0;
            var now  = DateTime.UtcNow;

            _total = pay?.invTotal ?? 0;
            // Change counts only while the cart has lines. A negative balance is the change owed,
            // so a TBal of -3.50 gives 3.50.
            _change = rows > 0 && bal < -0.0001 ? -bal : 0;
            _balanceOpen = inv.ShowBalanceWindow;

            if (_priceLine != null && now < _priceUntil)
            {
                // If the line's total cannot be read, the price is 0, and Desired() never flashes
                // a zero price.
                try { _priceAmount = _priceLine.total; }
                catch { _priceAmount = 0; }
            }
            if (_change > 0) { _lastChange = _change; _lastChangeAt = now; }

            // This fires only on the step from a non-empty to an empty cart, within
            // ChangeCarryOver of the last change seen. A latch that is already set is left alone.
            if (rows == 0 && _count > 0 && _latched == null && _lastChange > 0 && now - _lastChangeAt < ChangeCarryOver)
            {
                // The cart was just emptied after a sale with change, keep the change up.
                _latched = (LedLamp.Change, _lastChange);
                _latchedTotal = 0;
            }
            // A latch is dropped only once a new sale is under way: lines exist, the balance
            // window is shut, and either the cart was empty at the last snapshot or the total has
            // moved off the latched one. For example, with 12.50 latched, a new line making 15.00
            // clears it.
            if (_latched != null && rows > 0 && !_balanceOpen && (_count == 0 || (Math.Abs(_total) > 0.0001 && Math.Abs(_total - _latchedTotal) > 0.0001)))
            {
                _latched = null;
                _lastChange = 0;
            }

            // This is updated last, because the two checks above compare against the count from
            // the previous snapshot.
            _count = rows;
        }

        static void Schedule(TimeSpan delay)
        {
            // This is a one-shot with no period, and each call replaces the pending due time. A
            // burst of events that each push it 120ms out ends in a single flush.
            try { _timer.Change(delay, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { /* disposed */ }
        }

        /// <summary>What the screen should show now: a settled change first, then a fresh
        /// price, then the change owed, then the total.</summary>
        static (LedLamp Lamp, double Amount) Desired(out TimeSpan? recheckIn)
        {
            recheckIn = null;
            lock (_gate)
            {
                if (_inv == null) return (LedLamp.None, 0);

                // A latch wins even over an empty cart, which keeps the change up after the sale
                // is filed.
                if (_latched != null) return _latched.Value;

                if (_count == 0) return (LedLamp.None, 0);

                var left = _priceUntil - DateTime.UtcNow;
                if (_priceLine != null && left > TimeSpan.Zero && Math.Abs(_priceAmount) > 0.0001)
                {
                    recheckIn = left;
                    return (LedLamp.Price, _priceAmount);
                }

                if (_change > 0) return (LedLamp.Change, _change);

                // The amount the client owes.
                return (LedLamp.Total, _total);
            }
        }

        /// <summary>
        /// Sends what Desired() asks for, unless it is already on the display. When the
        /// port is busy it does not wait, it tries again 500ms later.
        /// </summary>
        static async Task FlushAsync()
        {
            // Turning the display off in the settings closes the port on the next flush.
            if (!Enabled) { await CloseAsync(); return; }

            var want = Desired(out var recheck);
            var lamp = want.Lamp; var amount = want.Amount;

            // A zero wait keeps the timer thread from blocking behind a test or a port search that
            // holds _io; the flush is retried instead.
            if (!await _io.WaitAsync(0)) { Schedule(TimeSpan.FromMilliseconds(500)); return; }
            try
            {
                var text = FormatAmount(amount);
                // An identical send is skipped only while the open port still matches the
                // settings, so a changed port or speed gets the same text again.
                if (_lastSent is var sent && sent != null && sent.Value.Lamp == lamp && sent.Value.Text == text && PortMatchesSettings()) return;

                if (TryShow(SettingsPort, SettingsBaud, lamp, text)) _lastSent = (lamp, text);
            }
            finally
            {
                _io.Release();
                // This runs even when nothing was sent, so the price flash ends on its own. The
                // extra 20ms makes sure the flash has lapsed by the next Desired(), which then
                // falls back to change or total.
                if (recheck is { } left) Schedule(left + TimeSpan.FromMilliseconds(20));
            }
        }
        #endregion

        public static async Task<string> TestAsync(string port, int baud)
        {
            if (string.IsNullOrWhiteSpace(port)) return "Pick the COM port first.";

            // Unlike a flush, a test waits its turn for the port.
            await _io.WaitAsync();
            try
            {
                // All eight digits light with their dots for 1.5 seconds, and then each lamp shows
                // its own digit.
                if (!TryShow(port, baud, LedLamp.None, "8.8.8.8.8.8.8.8", raw: true)) return LastError;
                await Task.Delay(1500);
                foreach (var (lamp, digit) in new[] { (LedLamp.Price, 1), (LedLamp.Total, 2), (LedLamp.Collect, 3), (LedLamp.Change, 4) })
                {
                    if (!TryShow(port, baud, lamp, FormatAmount(digit))) return LastError;
                    await Task.Delay(1000);
                }
                return "";
            }
            finally
            {
                _lastSent = null;   // whatever was on it is not what the customer was last shown
                _io.Release();
                // This sends what the sale wants straight away, putting the screen back after the
                // test pattern.
                Schedule(TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Tries every COM port but the scale's at 2400 and at 9600, writing the port
        /// number and the speed on it, so the number on the LED tells which port and speed
        /// reach the display.
        /// </summary>
        public static async Task FindAsync(IProgress<string> progress = null)
        {
            await _io.WaitAsync();
            try
            {
                // The configured port is shut first so it can be tried like any other.
                Close();
                var scale = SettingsModel._PelbevanSet?.bsd ?? "";
                foreach (var port in SerialPort.GetPortNames().Distinct().OrderBy(PortNumber))
                {
                    // The scale's port is never written to.
                    if (string.Equals(port, scale, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var baud in new[] { 2400, 9600 })
                    {
                        progress?.Report($"Trying {port} at {baud}…");
                        // The label is the port's number, a dot and the speed, so COM12 at 9600
                        // gives 12.9600.
                        var label = PortNumber(port) + "." + baud.ToString(CultureInfo.InvariantCulture);
                        // The 4 second delay bounds how long a port that hangs on open or write
                        // can hold up the search.
                        await Task.WhenAny(Task.Run(() => TryShow(port, baud, LedLamp.None, label, raw: true)), Task.Delay(4000));
                        await Task.Delay(1200);
                        // The port is closed after each try so the next open starts with a reset
                        // display.
                        Close();
                    }
                }
                progress?.Report("Done. The number on the LED is the port and speed, e.g. 3.2400 = COM3 at 2400.");
            }
            finally
            {
                _lastSent = null;   // the LED is left showing a label
                _io.Release();
            }
        }

        public static string[] PortNames()
        {
            // Any failure while listing ports gives an empty list.
            try { return SerialPort.GetPortNames().Distinct().OrderBy(PortNumber).ToArray(); }
            catch { return Array.Empty<string>(); }
        }

        static int PortNumber(string port)
        {
            // Only the digits of the name count, so COM10 sorts after COM9; a name without digits
            // gives 0.
            var digits = new string(port.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) ? n : 0;
        }

        #region The port
        /// <summary>
        /// Does the port that is open, and at the speed it is open at, still match what the
        /// settings say?
        /// </summary>
        static bool PortMatchesSettings()
            => (_port?.IsOpen ?? false)
               && string.Equals(_openName, SettingsPort, StringComparison.OrdinalIgnoreCase)
               && _openBaud == SettingsBaud;

        static bool TryShow(string port, int baud, LedLamp lamp, string digits, bool raw = false)
        {
            try
            {
                var p = Open(port, baud);
                var msg = new List<byte>(24)
                {
                    ESC, 0x73, (byte)lamp,   //  start the following message from lamp n
                    ESC, 0x51, 0x41,    //  auto mode
                };
                // Minus signs are stripped from amounts, while raw text such as the test pattern
                // and port labels goes out as given.
                var s = raw ? digits : digits.Replace("-", "");
                // Each char is cast to one byte, so only single-byte characters such as digits and
                // the dot come out right.
                for (var i = 0; i < s.Length; i++) msg.Add((byte)s[i]);
                msg.Add(CR);
                p.Write(msg.ToArray(), 0, msg.Count);
                LastError = "";
                return true;
            }
            catch (Exception ex) { LastError = port + ": " + ex.Message; Close(); return false; }
        }
        /// <summary>
        /// Reuses the open port when name and speed match, otherwise opens it anew and
        /// resets the display. A speed of zero or less means 2400.
        /// </summary>
        static SerialPort Open(string port, int baud)
        {
            if (baud <= 0) baud = 2400;
            if ((_port?.IsOpen ?? false) && string.Equals(_openName, port, StringComparison.OrdinalIgnoreCase) && _openBaud == baud)
                return _port;
            Close();
            var p = new SerialPort(port.Trim(), baud, Parity.None, 8, StopBits.One)
            {
                WriteTimeout = 1000,
                Handshake = Handshake.None,
            };
            p.Open();
            // Every fresh open resets the display before anything is written to it.
            p.Write(new byte[] { ESC, 0x40, FF }, 0, 3);   //  reset the display
            _port = p;
            _openName = port.Trim();
            _openBaud = baud;
            _lastSent = null;   // the reset blanked it, so it has to be sent again
            return p;
        }
        static void Close()
        {
            var p = _port;
            // The fields are cleared before the close, so a close that throws still leaves no port
            // recorded.
            _port = null;
            _openName = "";
            _openBaud = 0;
            if (p == null) return;
            try { if (p.IsOpen) p.Close(); } catch { }
            try { p.Dispose(); } catch { }
        }

        /// <summary>
        /// Closes the port when it is open and nobody else is using it; it does not wait.
        /// </summary>
        static async Task CloseAsync()
        {
            // This skips when the port is busy rather than waiting.
            if (_port == null || !await _io.WaitAsync(0)) return;
            try
            {
                Close();
                _lastSent = null;   // the port was shut, so nothing on it now matches it
            }
            finally
            {
                _io.Release();
            }
        }
        #endregion

        /// <summary>
        /// The money in the currency's own decimals and nothing else, no sign, no symbol
        /// and no grouping. Decimals are dropped until it fits MaxDigits, past that it
        /// shows all nines.
        /// </summary>
        public static string FormatAmount(double amount)
        {
            var dp = 2;
            // The currency's decimals are held to between 0 and 3.
            try { dp = Math.Clamp(PelbevanPref._runtime._CurrencyList.CurrencyDecimal, 0, 3); }
            catch { /* No runtime loaded yet, 2 it is. */ }
            // The sign is dropped; the lamp tells what the amount means.
            amount = Math.Abs(amount);
            // Decimals are dropped one at a time until the digit count fits. For example,
            // 1234567.89 is 9 digits at F2 and shows 1234567.9. And 9999999.99 rounds to
            // 10000000.0 at F1, so it shows 10000000 at F0.
            for (var d = dp; d >= 0; d--)
            {
                var s = amount.ToString("F" + d, CultureInfo.InvariantCulture);
                if (s.Count(char.IsDigit) <= MaxDigits) return s;
            }
            return new string('9', MaxDigits);
        }
    }
}
