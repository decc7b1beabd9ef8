using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace ZendeRix.cs;

/// <summary>
/// The switch of the traffic estimate the profiler keeps per call (bytes sent, statements,
/// connects). PelbevanDbProfiler.Enable turns it on and off with the recorder.
/// </summary>
public static partial class SqlTrafficMeter
{
    public static bool Enabled { get; set; }

    /// <summary>Statements in a batch: the non-empty parts between semicolons outside quotes.</summary>
    public static int CountStatements(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return 0;
        int count = 0;
        bool content = false;
        char quote = '\0';
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (quote != '\0')
            {
                if (c == '\\') { i++; continue; }
                if (c == quote) quote = '\0';
                continue;
            }
            if (c is '\'' or '"' or '`') { quote = c; content = true; continue; }
            if (c == ';') { if (content) count++; content = false; continue; }
            if (!char.IsWhiteSpace(c)) content = true;
        }
        if (content) count++;
        return count;
    }

    // Running totals of the database traffic estimate, which the status bar samples for its rate display.
    private static long _bytesSent, _bytesReceived;

    /// <summary>Bytes of SQL sent since the start (while the meter is on).</summary>
    public static long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>Estimated bytes of result rows read since the start (while the meter is on).</summary>
    public static long BytesReceivedEstimate => Interlocked.Read(ref _bytesReceived);

    /// <summary>Adds one call's traffic to the totals.</summary>
    public static void Count(long sent, long received)
    {
        Interlocked.Add(ref _bytesSent, sent);
        Interlocked.Add(ref _bytesReceived, received);
    }
}

/// <summary>One completed database call as the profiler keeps it.</summary>
public sealed class CallRecord
{
    public int Seq { get; init; }
    /// <summary>Start, in milliseconds since the profiler's clock was reset.</summary>
    public double StartMs { get; init; }
    public string Phase { get; init; } = "";
    public string ScreenTag { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Sql { get; init; } = "";
    public string NormalizedSql { get; init; } = "";
    /// <summary>ShapeHash of the normalized statement.</summary>
    public string Shape { get; init; } = "";
    public double DurationMs { get; init; }
    public double OpenMs { get; init; }
    public double ExecMs { get; init; }
    public double FirstRowMs { get; init; }
    public int Rows { get; init; }
    public int BytesSent { get; init; }
    /// <summary>Bytes of the rows read, as the caller reported them through DbOp.AddRows; 0 otherwise.</summary>
    public int BytesReceived { get; init; }
    public int Statements { get; init; }
    public int Connects { get; init; }
    public int ColdConnects { get; init; }
    public int RoundTrips { get; init; }
    /// <summary>What the call would cost over a WAN: the measured time plus a round trip of SimulatedRttMs each.</summary>
    public double SimulatedMs { get; init; }
    public string CallSite { get; init; } = "";
    public int ThreadId { get; init; }
    public string Error { get; init; } = "";
}

/// <summary>
/// One database call being recorded (from <see cref="PelbevanDbProfiler.Begin"/>). The caller marks
/// the connection open, the statement executed, rows read and any failure; Dispose completes the
/// record and hands it to the profiler. A second Dispose does nothing.
/// </summary>
public sealed class DbOp : IDisposable
{
    private readonly int _seq;
    private readonly double _startMs;
    private readonly string _kind;
    private readonly string _sql;
    private readonly string _screen;
    private readonly string _phase;
    private readonly string _callSite;
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private double _openMs = -1, _execMs = -1, _firstRowMs = -1;
    private int _rows, _bytesReceived;
    private string _error = "";
    private int _done;

    internal DbOp(int seq, double startMs, string kind, string sql, string screen, string phase, string callSite)
    {
        _seq = seq;
        _startMs = startMs;
        _kind = kind ?? "";
        _sql = sql ?? "";
        _screen = screen ?? "";
        _phase = phase ?? "";
        _callSite = callSite ?? "";
    }

    private double Now => _watch.Elapsed.TotalMilliseconds;

    /// <summary>The connection is open; the time so far is the open time.</summary>
    public void Opened() { if (_openMs < 0) _openMs = Now; }

    /// <summary>The statement has run.</summary>
    public void Executed() { if (_execMs < 0) _execMs = Now - Math.Max(0, _openMs); }

    /// <summary>The first row arrived.</summary>
    public void FirstRow() { if (_firstRowMs < 0) _firstRowMs = Now; }

    /// <summary>Adds rows read (and, when known, the bytes they took).</summary>
    public void AddRows(int rows, int bytes = 0)
    {
        _rows += rows;
        _bytesReceived += bytes;
    }

    /// <summary>Marks the call failed, so it still lands in the result file with its message.</summary>
    public void RecordError(string message) => _error = message ?? "error";

    public void Failed(string message) => RecordError(message);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _done, 1) == 1) return;
        var duration = Now;
        var normalized = PelbevanDbProfiler.Normalize(_sql);
        var statements = Math.Max(1, SqlTrafficMeter.CountStatements(_sql));
        var connects = _openMs >= 0 ? 1 : 0;
        var cold = connects == 1 && _openMs > PelbevanDbProfiler.ColdOpenMs ? 1 : 0;
        // One round trip per statement, and a cold connect is charged its handshake.
        var roundTrips = statements + cold * PelbevanDbProfiler.HandshakeRoundTrips;
        if (SqlTrafficMeter.Enabled) SqlTrafficMeter.Count(Encoding.UTF8.GetByteCount(_sql ?? ""), _bytesReceived);
        PelbevanDbProfiler.Complete(new CallRecord
        {
            Seq = _seq,
            StartMs = _startMs,
            Phase = _phase,
            ScreenTag = _screen,
            Kind = _kind,
            Sql = _sql,
            NormalizedSql = normalized,
            Shape = PelbevanDbProfiler.ShapeHash(normalized),
            DurationMs = duration,
            OpenMs = Math.Max(0, _openMs),
            ExecMs = Math.Max(0, _execMs),
            FirstRowMs = Math.Max(0, _firstRowMs),
            Rows = _rows,
            BytesSent = SqlTrafficMeter.Enabled ? Encoding.UTF8.GetByteCount(_sql) : 0,
            BytesReceived = _bytesReceived,
            Statements = statements,
            Connects = connects,
            ColdConnects = cold,
            RoundTrips = roundTrips,
            SimulatedMs = duration + roundTrips * (double)PelbevanDbProfiler.SimulatedRttMs,
            CallSite = _callSite,
            ThreadId = Environment.CurrentManagedThreadId,
            Error = _error,
        });
    }
}
