using System;
using System.Windows.Threading;

namespace PelbeVan.cs
{
    /// <summary>
    /// The alarm of an unanswered task assignment: the alert sound repeats every few seconds from
    /// Start until Stop. Start while it rings does nothing more.
    /// </summary>
    public static class LoopingAlarm
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
        private static DispatcherTimer? _timer;

        public static void Start()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(Start)); return; }
            if (_timer != null) return;
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Interval };
            _timer.Tick += (_, _) => Ring();
            Ring();
            _timer.Start();
        }

        public static void Stop()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(Stop)); return; }
            _timer?.Stop();
            _timer = null;
        }

        /// <summary>A sound failure is swallowed so the alarm never breaks the poller.</summary>
        private static void Ring()
        {
            try { System.Media.SystemSounds.Hand.Play(); } catch { }
        }
    }
}
