using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ZendeRix.cs;

/// <summary>
/// Diagnostic recorder that captures every database call the client issues - what it asked for, how long it
/// took, how much data came back, which screen issued it and from which call site - so a slow screen can be
/// analysed after the fact from a dump instead of by guessing.
/// </summary>
public static class PelbevanDbProfiler
{
    private static readonly ConcurrentQueue<CallRecord> _calls = new();
    private static readonly Stopwatch _clock = new();
    /// <summary>
    /// Used as a set, and the byte value is never read. It lets StatusLine show the distinct shape
    /// count without a dump.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _shapesSeen = new();

    private static long _totalMicros;
    private static int _seq;
    private static int _dropped;
    private static DateTime _startedLocal = DateTime.Now;

    /// <summary>Whether new calls are being recorded.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>The screen DB work is currently attributed to. <c>AsyncLocal</c> because the app opens
    /// several screens at once on worker threads, so a single shared "current screen" would interleave.
    /// Tag with <see cref="Screen"/> and restore with the disposable it returns.</summary>
    public static string CurrentScreen => _scopedScreen.Value ?? _activeScreen;
    /// <summary>
    /// Volatile, so a screen set on one thread is read fresh on the others.
    /// </summary>
    private static volatile string _activeScreen = "(pre-login)";
    private static readonly AsyncLocal<string> _scopedScreen = new();

    /// <summary>Coarse phase marker: <c>startup</c> (login through FirstLoad) or <c>session</c> (user driving).
    /// The dump splits its headline numbers by it so startup cost is not hidden inside a session average.</summary>
    public static string CurrentPhase => _phase;
    private static volatile string _phase = "startup";

    /// <summary>Number of calls recorded since the last <see cref="Enable"/>/<see cref="Reset"/>.</summary>
    public static int CallCount => _seq;

    /// <summary>
    /// How long a WAN round trip is assumed to cost when the same trace is priced off-site, in
    /// milliseconds. Not measured here, so the simulation is a labelled estimate.
    /// </summary>
    public static int SimulatedRttMs { get; set; } = 60;

    /// <summary>
    /// Round trips charged for opening a connection when the simulation prices a cold connect.
    /// </summary>
    public static int HandshakeRoundTrips { get; set; } = 3;

    /// <summary>
    /// A connect is counted as cold when its wall time exceeds this many milliseconds.
    /// </summary>
    public static double ColdOpenMs { get; set; } = 2;

    /// <summary>
    /// When true, every call records the innermost PelbeVan frames that issued it (method-level:
    /// "Owner.Method &lt; outer &lt; outer"). That is what lets a dump say "this screen calls this query 6,000
    /// times from this loop" rather than only "this screen runs 6,000 queries". Disable it when measuring
    /// raw timing overhead, since walking the stack costs a few microseconds per call.
    /// </summary>
    public static bool CaptureCallSite { get; set; } = true;

    /// <summary>
    /// Upper bound on buffered calls. Past this cap further calls are counted in <see cref="_dropped"/>
    /// instead of buffered, so the profiler can stay enabled for a whole session without growing without bound.
    /// </summary>
    public static int MaxCalls { get; set; } = 400_000;

    /// <summary>
    /// A call is grouped into an N+1 cluster with its neighbours when the same shape repeats this close in
    /// time on the same screen.
    /// </summary>
    public static int ClusterWindowMs { get; set; } = 2000;

    /// <summary>Clusters smaller than this are not reported as N+1 candidates (one repeat is not a loop).</summary>
    public static int ClusterMinCalls { get; set; } = 5;

    static PelbevanDbProfiler()
    {
        try
        {
            // No file system probe in the browser build.
            if (OperatingSystem.IsBrowser())
            {
                return;
            }

            // Recording is opt-in: the PELBEVAN_DB_PROFILE environment variable or the dbprofile.flag file.
            if (string.Equals(Environment.GetEnvironmentVariable("PELBEVAN_DB_PROFILE"), "1", StringComparison.Ordinal)
                || File.Exists(FlagFile))
            {
                // Enable runs inside the type initializer. Subscribing to EnabledChanged triggers
                // this initializer first, so no subscriber ever hears of this startup enable.
                Enable(true);
            }
        }
        catch
        {
            // A profiler must never be able to break startup, so every failure here is swallowed.
        }
    }

    /// <summary>
    /// The path is relative, so it resolves against the process working directory.
    /// </summary>
    private static string LogDir => Path.Combine("settings", "DBLogs");

    private static string FlagFile => Path.Combine(LogDir, "dbprofile.flag");

    /// <summary>
    /// Switch recording on or off. Off is the default; while it is off, <see cref="Begin"/> returns null
    /// after a single boolean read.
    /// </summary>
    public static void Enable(bool on)
    {
        if (on)
        {
            // Reset runs before recording starts, so enabling while already recording throws away
            // the current capture.
            Reset();
            Enabled = true;
        }
        else
        {
            // Keep whatever was captured: switching the profiler off mid-run is a normal way to end a
            // bounded measurement window.
            Enabled = false;
        }
        // The traffic meter is switched along with the profiler, both on and off.
        SqlTrafficMeter.Enabled = on;
        try { EnabledChanged?.Invoke(on); } catch { /* a subscriber must not break the caller */ }
    }

    /// <summary>Fires from <see cref="Enable"/> after the change.</summary>
    public static event Action<bool>? EnabledChanged;

    /// <summary>Discard everything captured so far and restart the clock.</summary>
    public static void Reset()
    {
        while (_calls.TryDequeue(out _))
        {
        }
        _shapesSeen.Clear();
        Interlocked.Exchange(ref _totalMicros, 0);
        Interlocked.Exchange(ref _seq, 0);
        Interlocked.Exchange(ref _dropped, 0);
        _startedLocal = DateTime.Now;
        _clock.Restart();
    }

    /// <summary>
    /// Attribute all DB work until told otherwise to this screen tag. Sticky (a plain field, so every
    /// thread sees it). Truly concurrent calls are tagged with <see cref="Screen"/> instead.
    /// </summary>
    public static void SetActiveScreen(string screen)
    {
        // Blank names become "(unknown)" so every call carries a screen label.
        var name = string.IsNullOrWhiteSpace(screen) ? "(unknown)" : screen.Trim();
        _activeScreen = name;
    }

    /// <summary>
    /// Attribute DB work in the current async flow to this screen until the returned scope is disposed.
    /// Asynchronous continuations capture ExecutionContext and flow the AsyncLocal value, so work the
    /// method awaits is attributed even when it lands on another thread pool thread. Dispose restores the
    /// outer scope, so nesting works.
    /// </summary>
    public static IDisposable Screen(string tag)
    {
        // The tag is stored as given, with no trimming or blank check. A null tag makes
        // CurrentScreen fall back to the sticky screen.
        var previous = _scopedScreen.Value;
        _scopedScreen.Value = tag;
        return new ScreenScope(previous);
    }

    private sealed class ScreenScope : IDisposable
    {
        private readonly string? _previous;
        private bool _disposed;
        internal ScreenScope(string? previous) => _previous = previous;
        public void Dispose()
        {
            // The guard against a repeat Dispose stops a late second call from overwriting a scope
            // opened after the first.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _scopedScreen.Value = _previous;
        }
    }

    /// <summary>Set the session phase, recorded on every subsequent call.</summary>
    public static void SetPhase(string phase) => _phase = string.IsNullOrWhiteSpace(phase) ? "session" : phase.Trim();

    /// <summary>
    /// Open a record for one DB operation. Call <see cref="DbOp.Dispose"/> (via <c>using</c>) after the
    /// operation, or <see cref="DbOp.RecordError"/> first so a failed call still lands in the result file.
    /// Returns null when recording is off or the buffer is full.
    /// </summary>
    public static DbOp? Begin(string kind, string sql)
    {
        if (!Enabled)
        {
            // A null result is allowed in a using statement, and disposal is then skipped.
            return null;
        }
        // The cap counts every call handed out by Begin, including ones not yet completed. Calls
        // refused here get no sequence number.
        if (_seq >= MaxCalls)
        {
            Interlocked.Increment(ref _dropped);
            return null;
        }
        // Sequence numbers start at 1 after each Reset and follow the order of Begin, not of
        // completion.
        var seq = Interlocked.Increment(ref _seq);
        // Start time, screen, phase and call site are fixed here, when the call starts. A screen
        // change while the call runs does not move it.
        return new DbOp(seq, _clock.Elapsed.TotalMilliseconds, kind, sql ?? string.Empty,
            CurrentScreen, _phase, CaptureCallSite ? CaptureSite() : string.Empty);
    }

    internal static void Complete(CallRecord record)
    {
        _calls.Enqueue(record);
        // Only completed calls register a shape, so the shape count in StatusLine can lag behind
        // CallCount.
        _shapesSeen.TryAdd(record.Shape, 0);
        // Interlocked has no add for double, so the total is kept in whole microseconds and
        // truncated: 1.2345 ms adds 1234.
        Interlocked.Add(ref _totalMicros, (long)(record.DurationMs * 1000));
    }

    /// <summary>
    /// Owner prefixes skipped when looking for the frames that called into PelbeVanDb. The call site says
    /// which line of PelbeVan asked for a statement, and a site with thousands of calls in one screen is
    /// the classic N+1.
    /// </summary>
    private static readonly string[] _skipPrefixes =
    {
        "ZendeRix.cs.PelbeVanDb",
        "ZendeRix.cs.PelbevanDbProfiler",
        "ZendeRix.cs.DbOp",
        "System.",
        "Microsoft.",
        "MySqlConnector.",
    };

    private static string CaptureSite()
    {
        try
        {
            // Two frames are skipped: this method's and Begin's. The first frame examined is
            // Begin's caller, and at most three frames are kept, innermost first.
            var trace = new StackTrace(2, false);
            var sb = new StringBuilder(96);
            var emitted = 0;
            for (var i = 0; i < trace.FrameCount && emitted < 3; i++)
            {
                var method = trace.GetFrame(i)?.GetMethod();
                if (method is null)
                {
                    continue;
                }
                var owner = method.DeclaringType;
                if (owner is null)
                {
                    continue;
                }

                // Lambdas and async state machines report themselves as <Method>b__0_1 /
                // <Method>d__14. The name read out of the angle brackets is the method that actually
                // did the work, and the enclosing type is the real owner, so both are unwrapped before
                // the framework filter below reads the owner type.
                var name = method.Name;
                var type = owner;
                // Compiler-generated nested types are walked outward until a type with a normal
                // name is reached. A type such as "<>c" has nothing between its brackets, so only
                // the owner moves and the method name stays.
                while (type is not null && type.Name.StartsWith('<'))
                {
                    var end = type.Name.IndexOf('>');
                    if (end > 1)
                    {
                        name = type.Name.Substring(1, end - 1);
                    }
                    type = type.DeclaringType;
                }
                // A frame is skipped when no enclosing type with a normal name exists.
                if (type is null)
                {
                    continue;
                }
                // Lambdas compiled directly onto the owner carry the bracketed form in the method
                // name itself rather than in a nested type.
                if (name.Length > 1 && name[0] == '<')
                {
                    var end = name.IndexOf('>');
                    if (end > 1)
                    {
                        name = name.Substring(1, end - 1);
                    }
                }
                var ownerName = type.FullName ?? type.Name;
                var skip = false;
                foreach (var prefix in _skipPrefixes)
                {
                    if (ownerName.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        skip = true;
                        break;
                    }
                }
                // Infrastructure names that say nothing about the caller are skipped.
                if (skip || name == "MoveNext" || name == "Start" || name == ".ctor")
                {
                    continue;
                }
                if (emitted > 0)
                {
                    sb.Append(" < ");
                }
                sb.Append(type.Name).Append('.').Append(name);
                emitted++;
            }
            return sb.ToString();
        }
        catch
        {
            // Any failure gives an empty call site instead of failing the database call.
            return string.Empty;
        }
    }

    /// <summary>
    /// Reduce a statement to its shape: literals become <c>?</c>, comments and whitespace are collapsed.
    /// <c>WHERE id = 101</c> and <c>WHERE id = 707</c> are one shape - which is exactly the grouping that
    /// turns 50,000 raw statements into the few distinct queries that actually need reading. Identifier
    /// aliases and table names are kept, so <c>T17</c> and <c>G29</c> stay distinct.
    /// </summary>
    public static string Normalize(string? sql)
    {
        if (string.IsNullOrEmpty(sql))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(sql.Length);
        var lastWasSpace = false;

        void AppendChar(char k)
        {
            // Spaces at the start are dropped and runs of spaces are cut to one. Comments,
            // newlines and tabs are all turned into ' ', so together they never leave more than
            // one gap.
            if (k == ' ')
            {
                if (lastWasSpace || sb.Length == 0)
                {
                    return;
                }
                lastWasSpace = true;
            }
            else
            {
                lastWasSpace = false;
            }
            sb.Append(k);
        }

        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];

            // Block comments.
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                // An unterminated block comment drops everything after it.
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                AppendChar(' ');
                continue;
            }

            // Line comments.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                var end = sql.IndexOf('\n', i + 2);
                i = end < 0 ? sql.Length : end + 1;
                AppendChar(' ');
                continue;
            }

            // String literal. Handle a doubled quote and a backslash escape so that the closing quote is
            // the one actually meant, otherwise a value containing "\'" would swallow the rest of the
            // statement.
            if (c == '\'' || c == '"')
            {
                var quote = c;
                i++;
                while (i < sql.Length)
                {
                    // A backslash skips itself and the next character, even when that runs past
                    // the end. An unterminated literal swallows the rest of the statement into a
                    // single '?'.
                    if (sql[i] == '\\')
                    {
                        i += 2;
                        continue;
                    }
                    if (sql[i] == quote)
                    {
                        // A doubled quote is an escaped quote, so 'it''s' stays one literal.
                        if (i + 1 < sql.Length && sql[i + 1] == quote)
                        {
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    i++;
                }
                AppendChar('?');
                continue;
            }

            // Quoted identifier: keep it verbatim, it is part of the shape.
            if (c == '`')
            {
                // An unmatched backtick is copied on its own and scanning resumes after it. Inside
                // a matched pair every character still goes through AppendChar, so runs of spaces
                // in the identifier collapse too.
                var end = sql.IndexOf('`', i + 1);
                if (end < 0)
                {
                    AppendChar('`');
                    i++;
                    continue;
                }
                for (var j = i; j <= end; j++)
                {
                    AppendChar(sql[j]);
                }
                i = end + 1;
                continue;
            }

            // Numeric literal. A digit that directly follows a word character (e.g. the 1 in "T1") is an
            // identifier suffix, not a number - do not collapse it.
            if (char.IsDigit(c))
            {
                var prev = sb.Length > 0 ? sb[^1] : ' ';
                // prev is read from the output built so far, so it sees whitespace and literals
                // that are already collapsed. A digit right after a letter, digit, underscore or
                // '?' is copied, which keeps "T1" and any "?1"-style token as written.
                if (char.IsLetterOrDigit(prev) || prev == '_' || prev == '?')
                {
                    AppendChar(c);
                    i++;
                    continue;
                }
                // A number absorbs the digits and dots that follow it, so 3.25 and 1.2.3 each
                // become one '?'. A leading sign is not part of the number, so "-5" becomes "-?".
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                {
                    i++;
                }
                AppendChar('?');
                continue;
            }

            if (c == '\r' || c == '\n' || c == '\t')
            {
                AppendChar(' ');
                i++;
                continue;
            }

            AppendChar(c);
            i++;
        }

        // Lists are collapsed only after literals have become '?', because CollapseLists
        // recognises nothing else.
        var shape = CollapseLists(sb.ToString().Trim());
        // Shapes are cut to 4000 characters plus " ...". Two statements that match in their first
        // 4000 normalized characters therefore group as one shape.
        return shape.Length <= 4000 ? shape : shape[..4000] + " ...";
    }

    /// <summary>
    /// Collapse an IN-list whose members are all placeholders, however many there are, so that
    /// <c>IN(?, ?, ?)</c> and <c>IN(?, ?, ?, ?, ?)</c> count as one shape. Lists that contain anything else
    /// (an identifier, an expression) are left alone, because then the width is part of what was asked.
    /// </summary>
    private static string CollapseLists(string s)
    {
        var sb = new StringBuilder(s.Length);
        var i = 0;
        while (i < s.Length)
        {
            if (s[i] == '(')
            {
                var j = i + 1;
                var placeholders = 0;
                var pure = true;
                while (j < s.Length && s[j] != ')')
                {
                    var ch = s[j];
                    if (ch == '?')
                    {
                        placeholders++;
                    }
                    else if (ch != ',' && ch != ' ')
                    {
                        pure = false;
                        break;
                    }
                    j++;
                }
                // Only a list of two or more placeholders collapses, so "(?)" and "()" stay as
                // written. Example: "IN (?, ?, ?)" becomes "IN (?)".
                if (pure && j < s.Length && s[j] == ')' && placeholders > 1)
                {
                    sb.Append("(?)");
                    i = j + 1;
                    // Also collapse VALUES (?, ?), (?, ?), (?, ?) bulk inserts.
                    while (true)
                    {
                        // Tuples that follow and hold only '?', commas and spaces are swallowed as
                        // well, so "VALUES (?, ?), (?, ?)" becomes "VALUES (?)". Only the first
                        // tuple needs two placeholders; later ones may hold one or none.
                        var k = i;
                        while (k < s.Length && (s[k] == ',' || s[k] == ' '))
                        {
                            k++;
                        }
                        if (k >= s.Length || s[k] != '(')
                        {
                            break;
                        }
                        var m = k + 1;
                        var tuple = true;
                        while (m < s.Length && s[m] != ')')
                        {
                            var ch = s[m];
                            if (ch != '?' && ch != ',' && ch != ' ')
                            {
                                tuple = false;
                                break;
                            }
                            m++;
                        }
                        // An unclosed tuple ends the collapse, and that tuple is copied as plain
                        // text.
                        if (!tuple || m >= s.Length)
                        {
                            break;
                        }
                        i = m + 1;
                    }
                    continue;
                }
            }
            sb.Append(s[i]);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// A stable short identifier for a shape, so a group can be referred to as "shape 3f2a91c0" in notes and
    /// diffs without pasting the whole statement. FNV-1a over the SQL - collisions are acceptable for a label.
    /// </summary>
    public static string ShapeHash(string normalized)
    {
        // FNV-1a, applied per UTF-16 unit - changing the loop would renumber every shape.
        ulong hash = 14695981039346656037;
        foreach (var c in normalized)
        {
            var ch = char.ToLowerInvariant(c);
            // Each UTF-16 unit is lower-cased and fed in as its low byte and then its high byte.
            // Labels therefore ignore letter case, and the high byte of non-Latin text still
            // counts. Changing the casing, the byte order or the primes renumbers every label
            // already written down.
            hash ^= (byte)(ch & 0xFF);
            hash *= 1099511628211;
            hash ^= (byte)(ch >> 8);
            hash *= 1099511628211;
        }
        // The hash is written as sixteen zero-padded hex digits, and only the first 12 are kept
        // (the high 48 bits).
        return hash.ToString("x16", CultureInfo.InvariantCulture)[..12];
    }

    /// <summary>One line for the GUI status readout.</summary>
    public static string StatusLine()
        => Enabled || _seq > 0
            ? $"DB profiler: {(Enabled ? "recording" : "stopped")} - {_seq:N0} calls, {_shapesSeen.Count:N0} shapes, {Interlocked.Read(ref _totalMicros) / 1_000_000.0:N1}s in DB" + (_dropped > 0 ? $", {_dropped:N0} dropped (buffer full)" : string.Empty)
            : "DB profiler: off";

    /// <summary>
    /// Write the dump to disk and return the directory. Called explicitly - there is no automatic dump.
    /// Without an explicit directory the dump goes to a directory named after the run's start time.
    /// </summary>
    public static string? Dump(string? directory = null)
    {
        // The browser build has no file system to write to.
        if (OperatingSystem.IsBrowser())
        {
            return null;
        }

        // Every report is built from this one snapshot, so their totals agree with one another.
        // Calls that complete during the dump are left for the next one.
        var snapshot = _calls.ToArray();
        // When nothing was recorded, no directory is created and null is returned.
        if (snapshot.Length == 0)
        {
            return null;
        }

        // The default directory is named after the last Reset. Repeated dumps in the same run
        // overwrite the same files.
        var dir = directory ?? Path.Combine(LogDir, "dbprofile", "run_" + _startedLocal.ToString("yyyyMMdd_HHmmss"));
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "calls.csv"), BuildCallsCsv(snapshot), Encoding.UTF8);

            // Shapes and clusters are built once and shared by the CSV files and the summary.
            var shapes = BuildShapes(snapshot);
            File.WriteAllText(Path.Combine(dir, "shapes.csv"), BuildShapesCsv(shapes), Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "screens.csv"), BuildScreensCsv(snapshot), Encoding.UTF8);
            var clusters = BuildClusters(snapshot);
            File.WriteAllText(Path.Combine(dir, "nplus1.csv"), BuildClustersCsv(clusters), Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "summary.txt"), BuildSummary(snapshot, shapes, clusters), Encoding.UTF8);
            return dir;
        }
        catch (Exception ex)
        {
            // Failure returns null, the same as an empty run or a browser build.
            MessageBox2.GetService().Debug("DB profiler dump failed: " + ex.Message, nameof(PelbevanDbProfiler));
            return null;
        }
    }

    private sealed class ShapeStat
    {
        public int Calls;
        public double TotalMs;
        public double P50;
        public double P95;
        public double MaxMs;
        public long Rows;
        public long BytesSent;
        public long BytesReceived;
        public int RoundTrips;
        public int ColdConnects;
        public double SimTotalMs;
        public string Shape = "";
        public string Sql = "";
        public string Kind = "";
        public string Screens = "";
        public string TopSite = "";
    }

    private static ShapeStat[] BuildShapes(CallRecord[] calls)
    {
        // Ordered by simulated cost. Rank in shapes.csv and the top 50 in the summary follow
        // SimTotalMs, not measured time.
        return calls
            .GroupBy(c => c.Shape)
            .Select(g =>
            {
                // The group is never empty, so the last sorted duration is the maximum. Kind is
                // the most frequent kind, ties going to the one seen first. Sql comes from the
                // group's first call, and Screens lists up to four screens with counts, as "A x12
                // | B x3".
                var durations = g.Select(c => c.DurationMs).OrderBy(d => d).ToList();
                return new ShapeStat
                {
                    Shape = g.Key,
                    Sql = g.First().NormalizedSql,
                    Kind = g.GroupBy(c => c.Kind).OrderByDescending(k => k.Count()).First().Key,
                    Calls = g.Count(),
                    TotalMs = g.Sum(c => c.DurationMs),
                    P50 = Percentile(durations, 0.50),
                    P95 = Percentile(durations, 0.95),
                    MaxMs = durations[durations.Count - 1],
                    Rows = g.Sum(c => (long)c.Rows),
                    BytesSent = g.Sum(c => (long)c.BytesSent),
                    BytesReceived = g.Sum(c => (long)c.BytesReceived),
                    RoundTrips = g.Sum(c => c.RoundTrips),
                    ColdConnects = g.Sum(c => c.ColdConnects),
                    SimTotalMs = g.Sum(c => c.SimulatedMs),
                    Screens = string.Join(" | ", g.GroupBy(c => c.ScreenTag)
                        .OrderByDescending(s => s.Count()).Take(4).Select(s => s.Key + " x" + s.Count())),
                    TopSite = g.Where(c => !string.IsNullOrEmpty(c.CallSite))
                        .GroupBy(c => c.CallSite).OrderByDescending(s => s.Count()).Select(s => s.Key).FirstOrDefault() ?? "",
                };
            })
            .OrderByDescending(s => s.SimTotalMs)
            .ToArray();
    }

    /// <summary>
    /// The list must already be sorted ascending, and every caller sorts it first. An empty list
    /// gives 0.
    /// </summary>
    private static double Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }
        if (sorted.Count == 1)
        {
            return sorted[0];
        }
        // Nearest-rank percentile with no interpolation. For 20 values p95 gives index ceil(19)-1
        // = 18, the 19th smallest. For 4 values p50 gives index 1, the lower of the two middle
        // values. The clamps keep p of 0 or above 1 inside the list.
        var index = (int)Math.Ceiling(p * sorted.Count) - 1;
        if (index < 0)
        {
            index = 0;
        }
        if (index >= sorted.Count)
        {
            index = sorted.Count - 1;
        }
        return sorted[index];
    }

    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ');
        // CR and LF become spaces so every record stays on one line. Quotes are added only when a
        // comma or quote is present, and inner quotes are doubled.
        if (cleaned.IndexOfAny(new[] { ',', '"' }) < 0)
        {
            return cleaned;
        }
        return "\"" + cleaned.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so a comma-decimal locale cannot split
    /// a CSV column. At most three decimals are written.
    /// </summary>
    private static string N(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    private static string BuildCallsCsv(CallRecord[] calls)
    {
        var sb = new StringBuilder(calls.Length * 160);
        sb.AppendLine("seq,t_ms,phase,screen,kind,shape,duration_ms,open_ms,exec_ms,first_row_ms,rows,"
            + "bytes_sent,bytes_recv,statements,connects,cold_connects,round_trips,sim_ms,call_site,thread,error");
        foreach (var c in calls)
        {
            sb.Append(c.Seq).Append(',')
              .Append(N(c.StartMs)).Append(',')
              .Append(Csv(c.Phase)).Append(',')
              .Append(Csv(c.ScreenTag)).Append(',')
              .Append(Csv(c.Kind)).Append(',')
              .Append(c.Shape).Append(',')
              .Append(N(c.DurationMs)).Append(',')
              .Append(N(c.OpenMs)).Append(',')
              .Append(N(c.ExecMs)).Append(',')
              .Append(N(c.FirstRowMs)).Append(',')
              .Append(c.Rows).Append(',')
              .Append(c.BytesSent).Append(',')
              .Append(c.BytesReceived).Append(',')
              .Append(c.Statements).Append(',')
              .Append(c.Connects).Append(',')
              .Append(c.ColdConnects).Append(',')
              .Append(c.RoundTrips).Append(',')
              .Append(N(c.SimulatedMs)).Append(',')
              .Append(Csv(c.CallSite)).Append(',')
              .Append(c.ThreadId).Append(',')
              .Append(Csv(c.Error)).AppendLine();
        }
        return sb.ToString();
    }

    private static string BuildShapesCsv(ShapeStat[] shapes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("rank,shape,kind,calls,total_ms,p50_ms,p95_ms,max_ms,rows,rows_per_call,bytes_sent,"
            + "bytes_recv,round_trips,cold_connects,sim_total_ms,screens,top_call_site,sql");
        var rank = 0;
        foreach (var s in shapes)
        {
            rank++;
            sb.Append(rank).Append(',')
              .Append(s.Shape).Append(',')
              .Append(Csv(s.Kind)).Append(',')
              .Append(s.Calls).Append(',')
              .Append(N(s.TotalMs)).Append(',')
              .Append(N(s.P50)).Append(',')
              .Append(N(s.P95)).Append(',')
              .Append(N(s.MaxMs)).Append(',')
              .Append(s.Rows).Append(',')
              .Append(N(s.Calls == 0 ? 0 : (double)s.Rows / s.Calls)).Append(',')
              .Append(s.BytesSent).Append(',')
              .Append(s.BytesReceived).Append(',')
              .Append(s.RoundTrips).Append(',')
              .Append(s.ColdConnects).Append(',')
              .Append(N(s.SimTotalMs)).Append(',')
              .Append(Csv(s.Screens)).Append(',')
              .Append(Csv(s.TopSite)).Append(',')
              .Append(Csv(s.Sql)).AppendLine();
        }
        return sb.ToString();
    }

    private static string BuildScreensCsv(CallRecord[] calls)
    {
        var sb = new StringBuilder();
        sb.AppendLine("screen,calls,distinct_shapes,round_trips,total_ms,p50_ms,p95_ms,sim_total_ms,sim_p50_ms,"
            + "sim_p95_ms,rows,bytes_sent,bytes_recv,worst_shape,worst_shape_calls");
        // Screens are ordered by total simulated cost, the same order as the per-screen section of
        // the summary.
        foreach (var g in calls.GroupBy(c => c.ScreenTag).OrderByDescending(g => g.Sum(c => c.SimulatedMs)))
        {
            var measured = g.Select(c => c.DurationMs).OrderBy(d => d).ToList();
            var simulated = g.Select(c => c.SimulatedMs).OrderBy(d => d).ToList();
            // Each screen group is non-empty, so First always finds a shape.
            var worst = g.GroupBy(c => c.Shape).OrderByDescending(s => s.Sum(c => c.SimulatedMs)).First();
            sb.Append(Csv(g.Key)).Append(',')
              .Append(g.Count()).Append(',')
              .Append(g.Select(c => c.Shape).Distinct().Count()).Append(',')
              .Append(g.Sum(c => c.RoundTrips)).Append(',')
              .Append(N(g.Sum(c => c.DurationMs))).Append(',')
              .Append(N(Percentile(measured, 0.5))).Append(',')
              .Append(N(Percentile(measured, 0.95))).Append(',')
              .Append(N(g.Sum(c => c.SimulatedMs))).Append(',')
              .Append(N(Percentile(simulated, 0.5))).Append(',')
              .Append(N(Percentile(simulated, 0.95))).Append(',')
              .Append(g.Sum(c => (long)c.Rows)).Append(',')
              .Append(g.Sum(c => (long)c.BytesSent)).Append(',')
              .Append(g.Sum(c => (long)c.BytesReceived)).Append(',')
              .Append(worst.Key).Append(',')
              .Append(worst.Count()).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// A run of the same shape repeated on the same screen within <see cref="ClusterWindowMs"/> - the N+1
    /// signature, and the thing to look for first because it is the cheapest win there is: batching it into
    /// one query removes the repetition with no change to what is asked.
    /// </summary>
    private sealed class Cluster
    {
        public string Screen = "";
        public string Shape = "";
        public string Sql = "";
        public string CallSite = "";
        public int Calls;
        public int FirstSeq;
        public double SpanMs;
        public double MeasuredMs;
        public int RoundTrips;
        /// <summary>Simulated cost if run one round trip at a time - the WAN cost as it stands today.</summary>
        public double SimNowMs;
        /// <summary>Simulated cost if the cluster was one statement: one round trip, the work is unchanged.</summary>
        public double SimBatchedMs;
        public double SimSavedMs;
    }

    private static Cluster[] BuildClusters(CallRecord[] calls)
    {
        var clusters = new List<Cluster>();
        // Screen and shape are joined with a control character so that two different pairs cannot
        // build the same key by plain concatenation, as "AB"+"C" and "A"+"BC" would.
        foreach (var byScreen in calls.GroupBy(c => c.ScreenTag + "\x01" + c.Shape))
        {
            var ordered = byScreen.OrderBy(c => c.StartMs).ToList();
            var start = 0;
            // The loop runs one past the end so the last run is flushed. A run breaks only when
            // the gap to the previous call exceeds ClusterWindowMs, so a chain can span far longer
            // than the window. With 2000 ms, calls at 0, 1500, 3000, 4500 and 6000 ms form one run
            // of 5 that spans 6000 ms.
            for (var i = 1; i <= ordered.Count; i++)
            {
                var continuing = i < ordered.Count
                    && ordered[i].StartMs - ordered[i - 1].StartMs <= ClusterWindowMs;
                if (continuing)
                {
                    continue;
                }
                var run = i - start;
                if (run >= ClusterMinCalls)
                {
                    var members = ordered.GetRange(start, run);
                    var simNow = members.Sum(c => c.SimulatedMs);
                    var measured = members.Sum(c => c.DurationMs);
                    // One statement: the same measured work, but a single simulated round trip.
                    var simBatched = measured + SimulatedRttMs;
                    // Example: 40 calls each measured at 5 ms and simulated at 65 ms give SimNow
                    // 2600, measured 200, batched 260 and saved 2340 ms. Saved is floored at zero
                    // when the per-call estimates already cost less than one batched round trip.
                    clusters.Add(new Cluster
                    {
                        Screen = members[0].ScreenTag,
                        Shape = members[0].Shape,
                        Sql = members[0].NormalizedSql,
                        CallSite = members.Select(c => c.CallSite).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "",
                        Calls = run,
                        FirstSeq = members[0].Seq,
                        SpanMs = members[run - 1].StartMs - members[0].StartMs,
                        MeasuredMs = measured,
                        RoundTrips = members.Sum(c => c.RoundTrips),
                        SimNowMs = simNow,
                        SimBatchedMs = simBatched,
                        SimSavedMs = Math.Max(0, simNow - simBatched),
                    });
                }
                start = i;
            }
        }
        // Ordered by simulated saving, which is the row order of nplus1.csv and of the top 40 in
        // the summary.
        return clusters.OrderByDescending(c => c.SimSavedMs).ToArray();
    }

    private static string BuildClustersCsv(Cluster[] clusters)
    {
        var sb = new StringBuilder();
        sb.AppendLine("rank,screen,shape,calls,span_ms,measured_ms,round_trips,sim_now_ms,sim_batched_ms,"
            + "sim_saved_ms,first_seq,call_site,sql");
        var rank = 0;
        foreach (var c in clusters)
        {
            rank++;
            sb.Append(rank).Append(',')
              .Append(Csv(c.Screen)).Append(',')
              .Append(c.Shape).Append(',')
              .Append(c.Calls).Append(',')
              .Append(N(c.SpanMs)).Append(',')
              .Append(N(c.MeasuredMs)).Append(',')
              .Append(c.RoundTrips).Append(',')
              .Append(N(c.SimNowMs)).Append(',')
              .Append(N(c.SimBatchedMs)).Append(',')
              .Append(N(c.SimSavedMs)).Append(',')
              .Append(c.FirstSeq).Append(',')
              .Append(Csv(c.CallSite)).Append(',')
              .Append(Csv(c.Sql)).AppendLine();
        }
        return sb.ToString();
    }

    private static string BuildSummary(CallRecord[] calls, ShapeStat[] shapes, Cluster[] clusters)
    {
        var sb = new StringBuilder();
        // Phases are matched exactly. SetPhase trims, so only the literal "startup" counts here.
        var startup = calls.Where(c => c.Phase == "startup").ToArray();

        sb.AppendLine("=== PelbeVan DB profile ===");
        sb.AppendLine($"run started      : {_startedLocal:yyyy-MM-dd HH:mm:ss}");
        // The clock runs from the last Reset until now. Switching recording off does not stop it,
        // so this can exceed the recorded window.
        sb.AppendLine($"wall clock       : {_clock.Elapsed.TotalSeconds:N1} s");
        sb.AppendLine($"simulated RTT    : {SimulatedRttMs} ms (handshake charged as {HandshakeRoundTrips} round trips, cold-open threshold {N(ColdOpenMs)} ms)");
        // _dropped is read live at dump time, not taken with the snapshot.
        sb.AppendLine($"calls recorded   : {calls.Length:N0}" + (_dropped > 0 ? $"  ({_dropped:N0} dropped - buffer cap {MaxCalls:N0})" : string.Empty));
        sb.AppendLine($"distinct shapes  : {shapes.Length:N0}");
        sb.AppendLine($"time in DB       : {calls.Sum(c => c.DurationMs) / 1000.0:N2} s measured");
        sb.AppendLine($"simulated total  : {calls.Sum(c => c.SimulatedMs) / 1000.0:N2} s at {SimulatedRttMs} ms RTT");
        sb.AppendLine($"round trips      : {calls.Sum(c => c.RoundTrips):N0} (connects {calls.Sum(c => c.Connects):N0}, of which cold {calls.Sum(c => c.ColdConnects):N0})");
        sb.AppendLine($"rows             : {calls.Sum(c => (long)c.Rows):N0}");
        sb.AppendLine($"bytes            : sent {calls.Sum(c => (long)c.BytesSent):N0} / received (est) {calls.Sum(c => (long)c.BytesReceived):N0}");
        sb.AppendLine($"failed calls     : {calls.Count(c => !string.IsNullOrEmpty(c.Error)):N0}");
        sb.AppendLine();

        sb.AppendLine($"--- startup (phase=startup: login to FirstLoad complete) ---");
        sb.AppendLine($"queries          : {startup.Length:N0}");
        sb.AppendLine($"distinct shapes  : {startup.Select(c => c.Shape).Distinct().Count():N0}");
        sb.AppendLine($"round trips      : {startup.Sum(c => c.RoundTrips):N0}");
        sb.AppendLine($"measured         : {startup.Sum(c => c.DurationMs) / 1000.0:N2} s");
        sb.AppendLine($"simulated        : {startup.Sum(c => c.SimulatedMs) / 1000.0:N2} s at {SimulatedRttMs} ms RTT");
        sb.AppendLine();

        sb.AppendLine($"--- top 50 shapes by simulated cost at {SimulatedRttMs} ms RTT ---");
        sb.AppendLine("  #   calls    meas ms     sim ms   p95 ms  rows/call  shape         sql");
        var rank = 0;
        foreach (var s in shapes.Take(50))
        {
            rank++;
            var sql = s.Sql.Length > 110 ? s.Sql.Substring(0, 110) + " ..." : s.Sql;
            sb.AppendLine($"{rank,3}  {s.Calls,6}  {s.TotalMs,9:N0}  {s.SimTotalMs,9:N0}  {s.P95,7:N1}  "
                + $"{(s.Calls == 0 ? 0 : (double)s.Rows / s.Calls),9:N1}  {s.Shape}  {sql}");
        }
        sb.AppendLine();

        sb.AppendLine($"--- N+1 clusters ({ClusterMinCalls}+ repeats of one shape within {ClusterWindowMs} ms on one screen) ---");
        if (clusters.Length == 0)
        {
            sb.AppendLine("  none");
        }
        else
        {
            sb.AppendLine($"  {clusters.Length:N0} clusters, {clusters.Sum(c => c.SimSavedMs) / 1000.0:N1} s recoverable by batching at {SimulatedRttMs} ms RTT");
            sb.AppendLine("  #  calls   saved ms  screen / call site");
            rank = 0;
            foreach (var c in clusters.Take(40))
            {
                rank++;
                sb.AppendLine($"{rank,3}  {c.Calls,5}  {c.SimSavedMs,9:N0}  {c.Screen} / {c.CallSite}");
                sb.AppendLine("        " + (c.Sql.Length > 130 ? c.Sql.Substring(0, 130) + " ..." : c.Sql));
            }
        }
        sb.AppendLine();

        sb.AppendLine($"--- per screen (latency simulated at {SimulatedRttMs} ms RTT) ---");
        sb.AppendLine("  calls   shapes   meas p50   meas p95    sim p50    sim p95     sim total  screen");
        foreach (var g in calls.GroupBy(c => c.ScreenTag).OrderByDescending(g => g.Sum(c => c.SimulatedMs)))
        {
            var measured = g.Select(c => c.DurationMs).OrderBy(d => d).ToList();
            var sim = g.Select(c => c.SimulatedMs).OrderBy(d => d).ToList();
            sb.AppendLine($"{g.Count(),7}  {g.Select(c => c.Shape).Distinct().Count(),7}  "
                + $"{Percentile(measured, 0.5),9:N1}  {Percentile(measured, 0.95),9:N1}  "
                + $"{Percentile(sim, 0.5),9:N1}  {Percentile(sim, 0.95),9:N1}  "
                + $"{g.Sum(c => c.SimulatedMs),12:N0}  {g.Key}");
        }

        return sb.ToString();
    }
}
