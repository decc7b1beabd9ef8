/*
 * Drives the dashboard footer: it shows database-update progress, lets a user who may switch
 * branch pick another outlet from a popup, and hosts a developer strip that appears only while
 * Settings.Debug is on. That strip's DB profiler button starts a one-second timer. The timer
 * samples SQL byte counters and machine-wide adapter totals, turns the differences into rates, and
 * writes them to FooterTrafficText on the shared runtime object. Events from the profiler,
 * translate log and runtime object may arrive on other threads, so handlers route UI changes
 * through the Dispatcher. Handlers are attached on Loaded and detached on Unloaded, which also
 * stops the timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfUi = Wpf.Ui.Controls;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for UC_StatusBar.xaml
    /// </summary>
    public partial class UC_StatusBar : UserControl {
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its Tick handler can set control text
        /// directly. It runs only while the profiler is enabled.
        /// </summary>
        private readonly DispatcherTimer _trafficTimer;
        /// <summary>
        /// These four fields hold the previous tick's cumulative byte counters. Each tick subtracts
        /// them from fresh samples to get bytes moved since then.
        /// </summary>
        private long _prevSqlSent;
        private long _prevSqlRecv;
        private long _prevNetSent;
        private long _prevNetRecv;
        /// <summary>
        /// Time of the last accepted sample, used as the divisor when converting byte deltas into
        /// per-second rates.
        /// </summary>
        private DateTime _prevTickUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue means no dump message is pending, so every tick overwrites txtDbProfile with
        /// the live status line.
        /// </summary>
        private DateTime _dumpPathVisibleUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Cleared when the profiler stops, so the next tick re-baselines instead of measuring
        /// against stale counters.
        /// </summary>
        private bool _hasNetBaseline;
        /// <summary>
        /// Ensures the OutletChosen handler is attached once. Otherwise each click would add
        /// another handler and one choice would trigger several switches.
        /// </summary>
        private bool _outletMenuWired;
        /// <summary>
        /// Last visibility applied to the debug strip, letting the clock-tick handler skip UI work
        /// when Debug has not changed.
        /// </summary>
        private bool _debugShown;

        public UC_StatusBar() {
            InitializeComponent();
            DataContext = PelbevanPref._runtime;

            _trafficTimer = new DispatcherTimer {
                Interval = TimeSpan.FromSeconds(1),
            };
            _trafficTimer.Tick += TrafficTimer_Tick;

            // Changed can fire from any thread, so OnDbUpdateChanged always posts its work to the
            // Dispatcher.
            ZendeRix.cs.DbUpdateProgress.Changed += OnDbUpdateChanged;
            // Paints the current progress once on load, since Changed reports only later changes.
            Loaded += (_, _) => OnDbUpdateChanged();

            // Events report only changes, so the current debug, profiler and translate-log state
            // is applied directly after subscribing.
            Loaded += (_, _) => {
                PelbevanDbProfiler.EnabledChanged += OnProfilerEnabledChanged;
                PelbevanTranslateLog.EnabledChanged += OnTranslateLogEnabledChanged;
                PelbevanPref._runtime.PropertyChanged += OnRuntimePropertyChanged;
                ApplyDebugVisibility(IsDebugOn);
                ApplyProfilerState(PelbevanDbProfiler.Enabled);
                ApplyTranslateLogState(PelbevanTranslateLog.Enabled);
            };
            // Detaches the handlers and stops the timer so no ticks or UI updates run while the
            // control is unloaded.
            Unloaded += (_, _) => {
                PelbevanDbProfiler.EnabledChanged -= OnProfilerEnabledChanged;
                PelbevanTranslateLog.EnabledChanged -= OnTranslateLogEnabledChanged;
                PelbevanPref._runtime.PropertyChanged -= OnRuntimePropertyChanged;
                _trafficTimer.Stop();
            };
        }

        private void OnDbUpdateChanged() {
            Dispatcher.BeginInvoke(() => {
                txtDbUpdate.Text = ZendeRix.cs.DbUpdateProgress.Text;
                var reason = ZendeRix.cs.DbUpdateProgress.Reason;
                // An empty Reason gives a null tooltip, so no blank tooltip appears.
                pnlDbUpdate.ToolTip = reason.Length > 0 ? reason : null;
                pnlDbUpdate.Visibility = ZendeRix.cs.DbUpdateProgress.IsVisible
                    ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Does nothing for users whose login data forbids branch switching.
        /// </summary>
        private async void OutletButton_Click(object sender, RoutedEventArgs e) {
            PelbeVanNonRefHelper.LoginHelperMd login = PelbeVanNonRefHelper._loginData;
            if(!login.canSwitchBranch) {
                return;
            }

            if(!_outletMenuWired) {
                OutletMenu.OutletChosen += outlet => {
                    OutletMenuPopup.IsOpen = false;
                    OutletSwitcher.SwitchAsync(outlet);
                };
                _outletMenuWired = true;
            }

            // The outlet list is fetched again on every open, so it reflects the current data. The
            // current branchId is passed along with it.
            OutletMenu.Load(await LoginVM.OutletsForLoginAsync(login.userId), login.branchId);
            OutletMenuPopup.IsOpen = true;
            // Focus is posted at Input priority so it runs after the popup opening has been
            // processed.
            Dispatcher.BeginInvoke(OutletMenu.FocusSearch,
                DispatcherPriority.Input);
        }

        // Developer tooling in the footer (pnlDbProfile): translate log, DB profiler with DUMP,
        // and the LAN/DB traffic line. Only shown while Settings.Debug is on.
        private static bool IsDebugOn => SettingsModel._PelbevanSet?.Debug == true;

        private void OnRuntimePropertyChanged(object? sender, PropertyChangedEventArgs e) {
            // Only the CurrentDateTime tick matters here, and it doubles as the 1 Hz refresh clock
            // for both checks below.
            if(e.PropertyName != "CurrentDateTime")
                return;

            // Translate-log status line refreshes whenever CurrentDateTime rings (1Hz clock tick).
            if(PelbevanTranslateLog.Enabled) {
                if(Dispatcher.CheckAccess())
                    txtTranslateLog.Text = PelbevanTranslateLog.StatusLine();
                else
                    Dispatcher.BeginInvoke(new Action(() => txtTranslateLog.Text = PelbevanTranslateLog.StatusLine()));
            }

            // Settings.Debug raises no event in this control, so it is polled on each clock tick
            // and applied only when it differs from what is shown.
            bool debug = IsDebugOn;
            if(debug == _debugShown)
                return;
            if(Dispatcher.CheckAccess())
                ApplyDebugVisibility(debug);
            else
                Dispatcher.BeginInvoke(new Action(() => ApplyDebugVisibility(debug)));
        }

        /// <summary>One visibility rule for the whole dev-tooling strip: the translate-log
        /// switch (btnTranslateLog + txtTranslateLog) then the DB debug-profiler controls
        /// (btnDbProfile, btnDbProfileDump, txtDbProfile, txtTraffic) in pnlDbProfile - hidden
        /// whenever Settings.Debug is off.</summary>
        private void ApplyDebugVisibility(bool debug) {
            _debugShown = debug;
            pnlDbProfile.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnProfilerEnabledChanged(bool enabled) {
            if(Dispatcher.CheckAccess())
                ApplyProfilerState(enabled);
            else
                Dispatcher.BeginInvoke(new Action(() => ApplyProfilerState(enabled)));
        }

        private void ApplyProfilerState(bool enabled) {
            // On enable, the counters are baselined before the timer starts so the first rate
            // covers only traffic after the switch.
            btnDbProfile.Content = enabled ? "Stop DB Profiler" : "Start DB Profiler";
            if(enabled) {
                BaselineNetwork();
                txtTraffic.Visibility = Visibility.Visible;
                txtDbProfile.Visibility = Visibility.Visible;
                txtDbProfile.Text = PelbevanDbProfiler.StatusLine();
                _trafficTimer.Start();
            } else {
                _trafficTimer.Stop();
                // Clearing the baseline and the footer text means a later restart begins from
                // fresh counters and an empty line.
                _hasNetBaseline = false;
                PelbevanPref._runtime.FooterTrafficText = string.Empty;
                txtTraffic.Visibility = Visibility.Collapsed;
                txtDbProfile.Visibility = Visibility.Collapsed;
            }
        }

        private void btnDbProfile_Click(object sender, RoutedEventArgs e) {
            // Only flips the profiler; button text and visibility change later through
            // EnabledChanged.
            PelbevanDbProfiler.Enable(!PelbevanDbProfiler.Enabled);
        }

        private void OnTranslateLogEnabledChanged(bool enabled) {
            if(Dispatcher.CheckAccess())
                ApplyTranslateLogState(enabled);
            else
                Dispatcher.BeginInvoke(new Action(() => ApplyTranslateLogState(enabled)));
        }

        private void ApplyTranslateLogState(bool enabled) {
            btnTranslateLog.Content = enabled ? "Stop Translate Log" : "Start Translate Log";
            txtTranslateLog.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if(enabled)
                txtTranslateLog.Text = PelbevanTranslateLog.StatusLine();
        }

        private void btnTranslateLog_Click(object sender, RoutedEventArgs e) {
            PelbevanTranslateLog.Enable(!PelbevanTranslateLog.Enabled);
        }

        /// <summary>Clicking the translate-log status line opens the log folder (Windows Explorer).</summary>
        private void txtTranslateLog_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            string? folder = PelbevanTranslateLog.LogFolder;
            // With no log folder yet there is nothing to open, so the status line says so instead.
            if(string.IsNullOrEmpty(folder)) {
                txtTranslateLog.Text = "translate: nothing logged yet";
                return;
            }
            try {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            } catch {
                // If the shell cannot open the folder, its path is shown so the user can still
                // find it.
                txtTranslateLog.Text = folder;
            }
        }

        private void btnDbProfileDump_Click(object sender, RoutedEventArgs e) {
            // Dump returns the written file's path, or null or empty when nothing was recorded.
            string? path = PelbevanDbProfiler.Dump(null);
            // Keep the dump result on screen for 10s before the timer refreshes the status line.
            txtDbProfile.Visibility = Visibility.Visible;
            // The timer compares against this moment and leaves the dump message untouched for 10
            // seconds.
            _dumpPathVisibleUntilUtc = DateTime.UtcNow.AddSeconds(10);
            if(string.IsNullOrEmpty(path)) {
                // Nothing recorded for this session
                txtDbProfile.Text = "DB profiler: nothing recorded yet";
                txtDbProfile.ToolTip = null;
            } else {
                string folder = Path.GetFullPath(path);
                txtDbProfile.Text = "written to " + folder;
                txtDbProfile.ToolTip = folder;
                try {
                    // Open the dumped file.
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                } catch {
                    // Dump file is still written even if it won't open
                }
            }
        }

        /// <summary>Point both byte counters at "now" so the first displayed rate isn't
        /// whatever bytes happened before profiling was switched on.</summary>
        private void BaselineNetwork() {
            // Both net and SQL counters and the timestamp are captured together so the next tick's
            // deltas share one interval.
            SampleNetworkTotals(out _prevNetSent, out _prevNetRecv);
            _prevSqlSent = SqlTrafficMeter.BytesSent;
            _prevSqlRecv = SqlTrafficMeter.BytesReceivedEstimate;
            _prevTickUtc = DateTime.UtcNow;
            _hasNetBaseline = true;
        }

        /// <summary>Machine-wide byte totals over every UP, non-loopback adapter.</summary>
        private static void SampleNetworkTotals(out long sent, out long received) {
            sent = 0; received = 0;
            try {
                foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    // Down adapters and loopback are skipped so local-only traffic is not counted
                    // as LAN use.
                    if(nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    var stats = nic.GetIPStatistics();
                    sent += stats.BytesSent;
                    received += stats.BytesReceived;
                }
            } catch {
                // Adapters came & went between enumeration & query - skip this tick
            }
        }

        private void TrafficTimer_Tick(object? sender, EventArgs e) {
            long sqlSent = SqlTrafficMeter.BytesSent;
            long sqlRecv = SqlTrafficMeter.BytesReceivedEstimate;
            SampleNetworkTotals(out long netSent, out long netRecv);
            DateTime now = DateTime.UtcNow;

            // Session line refresh is decoupled from the traffic early-returns below.
            if(now >= _dumpPathVisibleUntilUtc)
                txtDbProfile.Text = PelbevanDbProfiler.StatusLine();

            // A tick closer than 0.25 s to the last sample is ignored, because a tiny divisor
            // would inflate rates. For example, 1000 bytes over 0.1 s would show 10000 B/s.
            // _prevTickUtc is not moved, so those bytes fold into the next tick.
            double secs = (now - _prevTickUtc).TotalSeconds;
            if(secs < 0.25)
                return;
            if(!_hasNetBaseline) {
                // After re-baselining, this tick's deltas are near zero rather than measured
                // against the old counters.
                BaselineNetwork();
            }

            // Example: sqlSent 150000, previous 100000, secs 1.0 gives 50000 B/s. FormatRate then
            // shows 50000/1024 as "48.8 KB/s".
            double sqlUp = (sqlSent - _prevSqlSent) / secs;
            double sqlDown = (sqlRecv - _prevSqlRecv) / secs;
            double netUp = (netSent - _prevNetSent) / secs;
            double netDown = (netRecv - _prevNetRecv) / secs;
            _prevSqlSent = sqlSent; _prevSqlRecv = sqlRecv;
            _prevNetSent = netSent; _prevNetRecv = netRecv;
            _prevTickUtc = now;

            // Two lines, LAN first and DB second; the control only sets the text on the runtime
            // object.
            PelbevanPref._runtime.FooterTrafficText =
                $"↑{FormatRate(netUp)} ↓{FormatRate(netDown)} : LAN\n" +
                $"↑{FormatRate(sqlUp)} ↓{FormatRate(sqlDown)} : DB";
        }

        /// <summary>
        /// Negative deltas clamp to 0. Below 512 the rate shows in B/s, below 512 KiB in KB/s,
        /// otherwise in MB/s. For example, 300 gives "300 B/s" and 2,000,000 gives "1.91 MB/s".
        /// </summary>
        private static string FormatRate(double bytesPerSec) {
            if(bytesPerSec < 0) bytesPerSec = 0;
            if(bytesPerSec < 512) return $"{bytesPerSec:0} B/s";
            if(bytesPerSec < 512 * 1024) return $"{bytesPerSec / 1024:0.#} KB/s";
            return $"{bytesPerSec / 1024 / 1024:0.##} MB/s";
        }
    }
}
