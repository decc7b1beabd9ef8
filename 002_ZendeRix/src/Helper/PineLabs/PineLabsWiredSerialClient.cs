/*
 * Runs one card sale on a device attached to a serial port. SaleAsync opens the port with the
 * configured line settings on a worker thread and writes a single STX-framed "billRef|paisa"
 * request. It then reads back the framed reply and splits it into status, approval code and card
 * type. TestConnection only opens the port and lists the ports the system reports, so settings can
 * be checked without a payment. Both methods build the port through the same parity and stop-bit
 * parsers, and both close and dispose it in a finally block that swallows errors.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace ZendeRix.Helper.PineLabs;

/// <summary>
/// Result of a sale on a Pine Labs device on a COM port — framed serial (STX/ETX sale
/// request, response until ETX such as <c>APPROVED|AUTH123|VISA</c>).
/// </summary>
public sealed class PineLabsWiredResult
{
    /// <summary>
    /// True only when the first reply field equals APPROVED in any letter case; a timeout,
    /// cancellation or port error leaves it false.
    /// </summary>
    public bool Approved { get; set; }
    public string ApprovalCode { get; set; } = "";
    public string CardType { get; set; } = "";
    /// <summary>
    /// Raw text between the last STX and the ETX, or whatever arrived before the deadline; it is
    /// empty when nothing was read.
    /// </summary>
    public string Response { get; set; } = "";
    /// <summary>
    /// Set from a caught exception or to "Cancelled."; it stays empty when the device answered,
    /// whatever the status.
    /// </summary>
    public string Error { get; set; } = "";
}

public static class PineLabsWiredSerialClient
{
    private const char STX = '\u0002';
    private const char ETX = '\u0003';

    /// <summary>
    /// Runs one sale on the configured port and waits until the device returns a
    /// response, the timeout elapses or the call is cancelled.
    /// </summary>
    public static async Task<PineLabsWiredResult> SaleAsync(
        string portName,
        int baudRate,
        int dataBits,
        string parity,
        string stopBits,
        decimal amount,
        string billRef,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var result = new PineLabsWiredResult();
        if (string.IsNullOrWhiteSpace(portName))
        {
            result.Error = "No COM port configured.";
            return result;
        }

        // Without a timeout the sale gets 90 seconds. The same span is both the port's per-read
        // timeout and ReadResponse's overall deadline.
        var overall = timeout ?? TimeSpan.FromSeconds(90);
        // The blocking serial calls run on a thread-pool thread. Every exception inside becomes
        // Error, so the returned task is cancelled rather than completed only if ct is already
        // cancelled before the work starts.
        return await Task.Run(() =>
        {
            SerialPort? port = null;
            try
            {
                port = new SerialPort(
                    portName.Trim(),
                    baudRate,
                    ParseParity(parity),
                    dataBits,
                    ParseStopBits(stopBits))
                {
                    Handshake = Handshake.None,
                    ReadTimeout = (int)overall.TotalMilliseconds,
                    WriteTimeout = 5000,
                    Encoding = Encoding.ASCII
                };
                port.Open();
                // Both buffers are emptied right after opening, so bytes left from an earlier
                // exchange are not read as this reply.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();

                // Rounds away from zero to whole paisa, so 12.345 becomes 1235.
                var amountInPaisa = (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
                var request = BuildSaleRequest(billRef, amountInPaisa);
                port.Write(request);

                var response = ReadResponse(port, overall, ct);
                result.Response = response;
                ParseResponse(response, result);
            }
            catch (OperationCanceledException)
            {
                result.Error = "Cancelled.";
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                try
                {
                    if (port?.IsOpen == true)
                        port.Close();
                    port?.Dispose();
                }
                catch
                {
                }
            }

            return result;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Open + close the configured port only (no payment) so users can validate COM#
    /// and baud without taking a test card / UPI payment. Also lists the ports Windows
    /// currently sees, so they can verify which one should be selected.
    /// </summary>
    /// <returns>(success, listing) — listing describes both the request and what's available.</returns>
    public static (bool Ok, string Message) TestConnection(
        string portName, int baudRate, int dataBits, string parity, string stopBits)
    {
        // The port list is read before opening so that it appears in both the success and the
        // failure message.
        if (string.IsNullOrWhiteSpace(portName))
            return (false, "No COM port configured.");

        var available = SerialPort.GetPortNames();
        var listing = available.Length == 0
            ? "No serial ports detected on this machine."
            : "Available ports: " + string.Join(", ", available);

        SerialPort? port = null;
        try
        {
            port = new SerialPort(
                portName.Trim(),
                baudRate,
                ParseParity(parity),
                dataBits,
                ParseStopBits(stopBits));
            // Opening is the whole test: nothing is written, and the finally block closes the port
            // as soon as the message is built.
            port.Open();
            return (true, $"Opened {portName.Trim()} at {baudRate} baud successfully.\n\n{listing}");
        }
        catch (Exception ex)
        {
            return (false, $"Could not open {portName.Trim()}: {ex.Message}\n\n{listing}");
        }
        finally
        {
            try
            {
                if (port?.IsOpen == true)
                    port.Close();
                port?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Matches enum member names in any letter case, so "even" gives Parity.Even; null, blank or
    /// unknown text falls back to Parity.None.
    /// </summary>
    private static Parity ParseParity(string? s)
        => Enum.TryParse<Parity>((s ?? "None").Trim(), ignoreCase: true, out var p) ? p : Parity.None;

    /// <summary>
    /// Same rule as ParseParity, with StopBits.One as the fallback; "two" gives StopBits.Two.
    /// </summary>
    private static StopBits ParseStopBits(string? s)
        => Enum.TryParse<StopBits>((s ?? "One").Trim(), ignoreCase: true, out var v) ? v : StopBits.One;

    /// <summary>
    /// A 1500-paisa sale produces STX, the bill ref, "|1500", then ETX, with the amount written in
    /// invariant digits.
    /// </summary>
    private static string BuildSaleRequest(string billRef, long amountInPaisa)
    {
        var payload = billRef + "|" + amountInPaisa.ToString(CultureInfo.InvariantCulture);
        return STX + payload + ETX;
    }

    /// <summary>STX…ETX payload; skips leading garbage. Stops at overall deadline (device waits for card/QR).</summary>
    private static string ReadResponse(SerialPort port, TimeSpan overall, CancellationToken ct)
    {
        // Each STX restarts the buffer, so anything before the last frame start is dropped. The
        // loop ends at ETX, at the deadline, or when one read hits the port's read timeout, and
        // returns whatever was collected. The token is checked only between bytes, so a cancel is
        // noticed after the current read returns.
        var sb = new StringBuilder();
        var deadline = DateTime.UtcNow + overall;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var b = port.ReadByte();
                if (b < 0) continue;
                if (b == ETX) break;
                if (b == STX)
                {
                    sb.Clear();
                    continue;
                }
                sb.Append((char)b);
            }
            catch (TimeoutException)
            {
                break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A bare "DECLINED" gives that status with an empty approval code and card type, and Approved
    /// false. Missing fields become empty strings, and a blank reply leaves the result untouched.
    /// </summary>
    private static void ParseResponse(string response, PineLabsWiredResult result)
    {
        if (string.IsNullOrWhiteSpace(response))
            return;

        var parts = response.Split('|');
        string Field(int i) => i < parts.Length ? parts[i].Trim() : "";

        var status = Field(0);
        result.ApprovalCode = Field(1);
        result.CardType = Field(2);
        result.Approved = status.Equals("APPROVED", StringComparison.OrdinalIgnoreCase);
    }
}
