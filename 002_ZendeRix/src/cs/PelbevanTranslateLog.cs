using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRix.cs
{
    public static class PelbevanTranslateLog
    {
        const int MaxRecent = 200;

        public static bool Enabled { get; private set; }

        /// <summary>Raised when the ENABLED flag changes - pages switch their toggle without
        /// re-reading the file flag on every render.</summary>
        public static event Action<bool> EnabledChanged;

        /// <summary>Debug mode (PelbeVanSettings.Debug): failing calls are worth keeping even
        /// with the recorder off, since they are the ones that surface a bad endpoint or
        /// credential before anyone switches recording on.</summary>
        static bool DebugOn => Models.SettingsModel._PelbevanSet?.Debug ?? false;

        /// <summary>Whether calls should be described at all - recorder on, or debug mode
        /// on (failures only, see Emit). Call sites test THIS, not Enabled, before walking
        /// the stack or building the line, so a record that would be dropped costs nothing.</summary>
        public static bool Active => Enabled || DebugOn;

        static string LogDir => Path.Combine("settings", "DBLogs", "translate");
        public static string LogFile => Path.Combine(LogDir, "translate_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        // The folder itself, not a file inside it - only valid once something was written.
        public static string LogFolder => string.IsNullOrEmpty(_lastWritten) ? null : Path.GetFullPath(LogDir);

        static readonly object _fileLock = new();
        static readonly ConcurrentQueue<string> _recent = new();
        static string _lastWritten = "";

        static int _ok, _failed;
        static string _lastError = "";

        /// <summary>Turn recording on or off. Starting fresh ON clears the counts, so a fix's
        /// effect reads from a clean tally; OFF leaves them in place to label the panel.</summary>
        public static void Enable(bool on)
        {
            // Reset runs before the start marker is written, so the recent buffer begins with that
            // marker rather than older lines.
            if (on) Reset();
            Enabled = on;
            // Write does not check Enabled, so the stop marker is still recorded after recording
            // is switched off.
            Write(on ? "---- translate log started ----" : "---- translate log stopped ----");
            try { EnabledChanged?.Invoke(on); } catch { /* a listener must not abort the mark */ }
        }

        /// <summary>Empty the counts without touching the log file on disk.</summary>
        public static void Reset()
        {
            while (_recent.TryDequeue(out _)) { }
            Interlocked.Exchange(ref _ok, 0);
            Interlocked.Exchange(ref _failed, 0);
            _lastError = "";
        }

        /// <summary>Called once per Translate call, from the model - success or failure.</summary>
        public static void Record(string caller, string input, string frm, string to,
                                  string endpoint, string result, string error, double ms)
        {
            // An empty result counts as a failure even with no error text, and is then reported as
            // "empty result".
            bool failed = !string.IsNullOrEmpty(error) || string.IsNullOrEmpty(result);
            if (failed) { Interlocked.Increment(ref _failed); _lastError = string.IsNullOrEmpty(error) ? "empty result" : error; }
            else Interlocked.Increment(ref _ok);
            Emit(failed ? "FAIL " : "OK   ", caller, input, frm, to, endpoint, result, error, ms);
        }

        /// <summary>One line for the retry hop, which is a call of its own - a page that never
        /// surfaced the failure otherwise leaves no trace that the fallback was even attempted.</summary>
        public static void RecordRetry(string caller, string input, string frm, string to,
                                       string endpoint, string error, double ms)
            => Emit("RETRY", caller, input, frm, to, endpoint, "", error, ms);

        static void Emit(string tag, string caller, string input, string frm, string to,
                         string endpoint, string result, string error, double ms)
        {
            // OK is the recorder's; FAIL and RETRY are what debug mode keeps from itself,
            // so plain debug is a bug trail and the recorder stays the full capture.
            bool failure = tag[0] != 'O';
            // OK lines are kept only while recording; FAIL and RETRY lines are also kept when
            // debug mode is on, so debug alone never fills the file with successes.
            if (!Enabled && !(DebugOn && failure)) return;
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("  ")
              .Append(tag).Append("  ")
              .Append(frm).Append('>').Append(to).Append("  via=").Append(endpoint)
              .Append("  ").Append(ms.ToString("F0")).Append("ms")
              .Append("  [").Append(caller).Append(']')
              .Append("  \"").Append(input).Append('"');
            if (failure) sb.Append("  error=").Append(string.IsNullOrEmpty(error) ? "empty result" : error);
            else sb.Append(" -> \"").Append(result).Append('"');
            Write(sb.ToString());
        }

        static void Write(string line)
        {
            _recent.Enqueue(line);
            // Trims the buffer back to MaxRecent after each enqueue. TryDequeue stops the loop if
            // another thread has already emptied the queue.
            while (_recent.Count > MaxRecent && _recent.TryDequeue(out _)) { }
            // In the browser, lines live only in the in-memory buffer. _lastWritten stays empty
            // there, so LogFolder returns null.
            if (OperatingSystem.IsBrowser()) return;
            try
            {
                lock (_fileLock)
                {
                    Directory.CreateDirectory(LogDir);
                    // The date is read on every write, so lines after midnight go to the next
                    // day's file.
                    var file = LogFile;
                    File.AppendAllText(file, line + Environment.NewLine);
                    // Set only after the append succeeds, so LogFolder stays null until a file
                    // really exists.
                    _lastWritten = file;
                }
            }
            catch { /* never let logging break the model it observes */ }
        }

        /// <summary>A label for the Settings panel: the on/off state and running counts,
        /// shown before the first marked click too - the panel is worth opening earlier
        /// than the call it waits for.</summary>
        public static string StatusLine()
        {
            int ok = Volatile.Read(ref _ok), failed = Volatile.Read(ref _failed);
            if (!Enabled && ok == 0 && failed == 0) return DebugOn ? "translate: idle (failures logged)" : "translate: off";
            var s = $"translate: {(Enabled ? "recording" : "stopped")} - {ok:N0} ok, {failed:N0} failed";
            // The last error is shown only while the failure count is above zero. After Reset,
            // both are cleared together.
            if (failed > 0 && _lastError.Length > 0) s += " - last: " + _lastError;
            return s;
        }
    }
}
