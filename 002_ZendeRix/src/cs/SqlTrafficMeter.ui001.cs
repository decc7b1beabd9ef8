using System.Threading;

namespace ZendeRix.cs;

/// <summary>Running totals of the database traffic estimate, which the status bar samples for its rate display.</summary>
public static partial class SqlTrafficMeter
{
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
