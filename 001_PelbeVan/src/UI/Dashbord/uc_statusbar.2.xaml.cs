/*
 * Shows upload and download rates in a footer once per second, both for the machine's active
 * network interfaces and for the database byte counters kept by SqlTrafficMeter. A one-second
 * DispatcherTimer reads the cumulative byte totals, subtracts the previous reading and divides by
 * the elapsed time. The previous totals and timestamp are fields shared by the baseline step and
 * every tick. The baseline is taken on Loaded, and on Unloaded the timer is stopped and unhooked.
 * The text goes to FooterTrafficText on the same runtime object used as DataContext.
 */
using ZendeRix.Models;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_StatusBar.xaml
    /// </summary>
    public partial class UC_StatusBar : System.Windows.Controls.UserControl
    {
        private readonly DispatcherTimer _trafficTimer;
        private long _prevSqlSent;
        private long _prevSqlRecv;
        private long _prevNetSent;
        private long _prevNetRecv;
        /// <summary>
        /// Starts at construction time so the first tick measures about one second, not an
        /// undefined span.
        /// </summary>
        private DateTime _prevTickUtc = DateTime.UtcNow;
        /// <summary>
        /// Stays false until BaselineNetwork runs; a tick that fires before Loaded takes the
        /// baseline itself, so its rates come out near zero rather than as whole cumulative totals.
        /// </summary>
        private bool _hasNetBaseline;

        public UC_StatusBar()
        {
            InitializeComponent();
            DataContext = PelbevanPref._runtime;
            _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _trafficTimer.Tick += TrafficTimer_Tick;
            _trafficTimer.Start();
            Loaded += (_, _) => BaselineNetwork();
            Unloaded += (_, _) =>
            {
                _trafficTimer.Stop();
                _trafficTimer.Tick -= TrafficTimer_Tick;
            };
        }

        private void BaselineNetwork()
        {
            SampleNetworkTotals(out _prevNetSent, out _prevNetRecv);
            _prevSqlSent = ZendeRix.cs.SqlTrafficMeter.BytesSent;
            _prevSqlRecv = ZendeRix.cs.SqlTrafficMeter.BytesReceivedEstimate;
            _prevTickUtc = DateTime.UtcNow;
            _hasNetBaseline = true;
        }

        /// <summary>
        /// Adds up the counters of interfaces that are Up and not loopback. If enumeration throws,
        /// the totals keep whatever was summed so far, starting from zero.
        /// </summary>
        private static void SampleNetworkTotals(out long sent, out long received)
        {
            sent = 0;
            received = 0;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    var stats = ni.GetIPStatistics();
                    sent += stats.BytesSent;
                    received += stats.BytesReceived;
                }
            }
            catch
            {
                /* LAN optional */
            }
        }

        private void TrafficTimer_Tick(object sender, EventArgs e)
        {
            long sqlSent = ZendeRix.cs.SqlTrafficMeter.BytesSent;
            long sqlRecv = ZendeRix.cs.SqlTrafficMeter.BytesReceivedEstimate;
            SampleNetworkTotals(out long netSent, out long netRecv);
            DateTime now = DateTime.UtcNow;
            // Ticks less than 0.25 s apart are skipped without touching the previous values, so
            // the next tick measures across the longer span.
            double elapsedSec = (now - _prevTickUtc).TotalSeconds;
            if (elapsedSec < 0.25)
                return;

            if (!_hasNetBaseline)
                BaselineNetwork();

            // For example, 3072 more bytes than the last reading over 1.0 s gives 3072 B/s. A drop
            // in the totals, such as an interface going down, gives a negative rate, which
            // FormatRate shows as zero.
            double dbUp = (sqlSent - _prevSqlSent) / elapsedSec;
            double dbDown = (sqlRecv - _prevSqlRecv) / elapsedSec;
            double lanUp = (netSent - _prevNetSent) / elapsedSec;
            double lanDown = (netRecv - _prevNetRecv) / elapsedSec;

            _prevSqlSent = sqlSent;
            _prevSqlRecv = sqlRecv;
            _prevNetSent = netSent;
            _prevNetRecv = netRecv;
            _prevTickUtc = now;

            PelbevanPref._runtime.FooterTrafficText =
                $"↑{FormatRate(lanUp)} ↓{FormatRate(lanDown)} : LAN\n↑{FormatRate(dbUp)} ↓{FormatRate(dbDown)} : DB";
        }

        /// <summary>
        /// Below 512 B/s the rate is shown in whole bytes. Below 524288 B/s it is shown in KB with
        /// one decimal, for example 1536 becomes "1.5 KB/s". Anything higher is shown in MB with
        /// two decimals, for example 1048576 becomes "1 MB/s".
        /// </summary>
        private static string FormatRate(double bytesPerSec)
        {
            if (bytesPerSec < 0) bytesPerSec = 0;
            if (bytesPerSec < 512)
                return $"{bytesPerSec:0} B/s";
            if (bytesPerSec < 1024 * 512)
                return $"{bytesPerSec / 1024:0.#} KB/s";
            return $"{bytesPerSec / 1024 / 1024:0.##} MB/s";
        }
    }
}
