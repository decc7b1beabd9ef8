/*
 * Carries bus events between PCs on the LAN by UDP broadcast. StartAsync binds a shared listener
 * on BusPort and runs ListenLoopAsync in the background. PublishAsync wraps each event in a Packet
 * with a fresh id and this instance's origin, then sends it to every up NIC's subnet broadcast
 * address and to the limited broadcast. The loop drops packets of another kind, its own origin,
 * repeated ids or another tenant, then hands the event to the stored handler on the captured
 * context. When the port cannot be bound the instance only publishes, and Stop cancels and
 * disposes so a later StartAsync can bind again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    /// <summary>
    /// Event-bus transport over the LAN: each published <see cref="TaskEvent"/> goes out as JSON
    /// in a UDP broadcast, and events received from other PCs of the same tenant are handed to the bus.
    /// </summary>
    public sealed class UdpBroadcastTransport : IEventBusTransport
    {
        /// <summary>
        /// Publishers and listeners use this same port, so PCs only hear each other when they agree
        /// on it.
        /// </summary>
        public const int BusPort = 50039;

        /// <summary>
        /// Marks bus packets; the listen loop skips any datagram whose kind differs.
        /// </summary>
        private const string EventKind = "PELBEVAN_BUS_EVENT";

        /// <summary>Tells this process's own broadcasts apart from other PCs'.</summary>
        private readonly string _origin = Guid.NewGuid().ToString("N");

        private UdpClient? _listener;
        private CancellationTokenSource? _cts;
        private Func<string?>? _tenantProvider;
        private Action<TaskEvent>? _onReceived;
        private SynchronizationContext? _uiContext;

        // A packet sent on several broadcast addresses can arrive more than once.
        private readonly Queue<string> _recentIds = new();
        /// <summary>
        /// Pairs with _recentIds: the set answers "seen?" quickly and the queue keeps arrival order
        /// for eviction.
        /// </summary>
        private readonly HashSet<string> _recentSet = new();

        public Task StartAsync(Func<string?> tenantProvider, Action<TaskEvent> onReceived)
        {
            _tenantProvider = tenantProvider;
            _onReceived = onReceived;
            // Received events are handed over on the thread that started the bus (the UI thread).
            _uiContext = SynchronizationContext.Current;
            // A second call keeps the running listener, but the tenant provider, handler and
            // context stored just above still replace the earlier ones.
            if (_listener != null) return Task.CompletedTask;
            try
            {
                _listener = new UdpClient(AddressFamily.InterNetwork);
                // Set before Bind so more than one process on the PC can listen on the bus port.
                _listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    _listener.Client.Bind(new IPEndPoint(IPAddress.Any, BusPort));
                }
                catch
                {
                    // The port is taken — publish only.
                    _listener.Dispose();
                    _listener = null;
                    return Task.CompletedTask;
                }
                _listener.EnableBroadcast = true;

                _cts = new CancellationTokenSource();
                // The token is passed by value, so the loop still sees cancellation after Stop
                // clears _cts.
                _ = Task.Run(() => ListenLoopAsync(_cts.Token));
            }
            catch { }
            return Task.CompletedTask;
        }

        public async Task PublishAsync(TaskEvent evt)
        {
            if (evt == null) return;
            try
            {
                var pkt = new Packet
                {
                    kind   = EventKind,
                    id     = Guid.NewGuid().ToString("N"),
                    origin = _origin,
                    data   = JsonConvert.SerializeObject(evt),
                };
                // The event is serialized into data first and then the whole packet again, so the
                // event travels as a JSON string inside the packet.
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pkt));

                using var client = new UdpClient(AddressFamily.InterNetwork);
                client.EnableBroadcast = true;
                foreach (var ep in EnumerateBroadcastEndpoints())
                {
                    try { await client.SendAsync(bytes, bytes.Length, ep); }
                    catch { }
                }
                // Also sent to the all-ones broadcast address; a PC that hears both copies drops
                // the second through IsNew.
                try { await client.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, BusPort)); }
                catch { }
            }
            catch { }
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            // Disposing the socket with _listener cleared below makes a pending receive fail and
            // the loop's catch return.
            try { _listener?.Dispose(); } catch { }
            _listener = null;
            _cts = null;
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _listener.ReceiveAsync(ct);
                }
                catch (OperationCanceledException) { return; }
                catch { if (_listener == null) return; continue; }

                try
                {
                    var pkt = JsonConvert.DeserializeObject<Packet>(Encoding.UTF8.GetString(result.Buffer));
                    if (pkt?.kind != EventKind || pkt.origin == _origin) continue;
                    if (!IsNew(pkt.id)) continue;

                    var evt = JsonConvert.DeserializeObject<TaskEvent>(pkt.data ?? "");
                    if (evt == null) continue;
                    // Only events of the same server (tenant) reach this PC's listeners.
                    var tenant = _tenantProvider?.Invoke() ?? "";
                    // Exact, case-sensitive match of the event's tenant against this PC's current
                    // one.
                    if (!string.Equals(evt.Tenant, tenant, StringComparison.Ordinal)) continue;

                    var handler = _onReceived;
                    if (handler == null) continue;
                    // Exceptions from a posted handler are swallowed so one bad handler cannot
                    // break the UI context.
                    if (_uiContext != null) _uiContext.Post(_ => { try { handler(evt); } catch { } }, null);
                    else handler(evt);
                }
                catch { /* ignore a malformed packet */ }
            }
        }

        private bool IsNew(string? id)
        {
            // Packets without an id are never deduplicated.
            if (string.IsNullOrEmpty(id)) return true;
            if (!_recentSet.Add(id)) return false;
            _recentIds.Enqueue(id);
            // Only the last 256 ids are remembered: the 257th pushes out the oldest, which would
            // then pass again.
            if (_recentIds.Count > 256) _recentSet.Remove(_recentIds.Dequeue());
            return true;
        }

        /// <summary>Each active IPv4 NIC's subnet broadcast endpoint on the bus port.</summary>
        private static IEnumerable<IPEndPoint> EnumerateBroadcastEndpoints()
        {
            NetworkInterface[] adapters;
            try { adapters = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { yield break; }

            foreach (var ni in adapters)
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                IPInterfaceProperties props;
                try { props = ni.GetIPProperties(); }
                catch { continue; }

                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var mask = ua.IPv4Mask;
                    // An all-zero mask would yield the all-ones address, which PublishAsync
                    // already sends to.
                    if (mask == null || mask.Equals(IPAddress.Any)) continue;
                    var ipBytes = ua.Address.GetAddressBytes();
                    var maskBytes = mask.GetAddressBytes();
                    var bcast = new byte[4];
                    for (int i = 0; i < 4; i++)
                        bcast[i] = (byte)(ipBytes[i] | (byte)~maskBytes[i]);
                    yield return new IPEndPoint(new IPAddress(bcast), BusPort);
                }
            }
        }

        private sealed class Packet
        {
            /// <summary>
            /// Newtonsoft uses these lowercase property names as the JSON keys, so both ends must
            /// keep them.
            /// </summary>
            public string? kind { get; set; }
            public string? id { get; set; }
            public string? origin { get; set; }
            public string? data { get; set; }
        }
    }
}
