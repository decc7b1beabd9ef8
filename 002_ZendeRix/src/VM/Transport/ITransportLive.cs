using System.Threading.Tasks;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Optional notifications for transport companion windows (Orders / Trips). The open window VM registers
/// with TransportMainSchVM each frame so F5 and post-save reloads can refresh every transport screen.
/// </summary>
public interface ITransportLive
{
    /// <param name="tripNo">Non-empty to load that trip; null/empty to leave trip list untouched.</param>
    Task LiveRefreshAsync(string? tripNo);
}
