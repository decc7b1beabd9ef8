using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ZendeRix.cs
{
    /// <summary>
    /// Start-up timing marks: Mark records the time since the previous mark, Flush writes the
    /// collected marks to the debug output and starts a new round.
    /// </summary>
    public static class StartupProfiler
    {
        private static readonly object _gate = new();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly List<string> _marks = new();
        private static long _lastMs;

        public static void Mark(string step, string detail = "")
        {
            lock (_gate)
            {
                long now = _clock.ElapsedMilliseconds;
                _marks.Add($"{now,8} ms  (+{now - _lastMs} ms)  {step}" + (string.IsNullOrEmpty(detail) ? "" : "  [" + detail + "]"));
                _lastMs = now;
            }
        }

        public static void Flush()
        {
            string text;
            lock (_gate)
            {
                if (_marks.Count == 0) return;
                var sb = new StringBuilder();
                foreach (var m in _marks) sb.AppendLine(m);
                _marks.Clear();
                text = sb.ToString();
            }
            System.Diagnostics.Debug.WriteLine(text);
            try { MessageBox2._currentService?.Debug(text, "Startup profile"); } catch { }
        }
    }
}
