using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    public static class LanDiscoveryHelper
    {
        /// <summary>
        /// The listener and every sender use this port, so both sides must agree on it.
        /// </summary>
        public  const int DiscoveryPort = 50038;

        private const string ReqKind      = "PELBEVAN_DISCOVERY_REQ";
        private const string ReplyKind    = "PELBEVAN_DISCOVERY_REPLY";

        /// <summary>A node reports a TaskEvent it observed (e.g. a print started)
        /// to its main system, which queues it so the BillStation shows it.</summary>
        private const string PrintEventKind = "PELBEVAN_PRINT_EVENT";

        /// <summary>Pair handshake: a workstation/billstation asks "are you a main
        /// system?" and the main system answers with its identity so the joining
        /// node can confirm the pelbevan_id match before pairing.</summary>
        private const string PairProbeKind      = "PELBEVAN_PAIR_PROBE";
        private const string PairProbeReplyKind = "PELBEVAN_PAIR_PROBE_REPLY";

        private static UdpClient? _listener;
        private static CancellationTokenSource? _cts;

        public static void StartListener()
        {
            // Only one listener per process; a second call is a no-op until Stop clears the field.
            if (_listener != null) return;

            try
            {
                _listener = new UdpClient(AddressFamily.InterNetwork);
                _listener.Client.SetSocketOption(SocketOptionLevel.Socket,
                                                 SocketOptionName.IpTimeToLive, true);
                try
                {
                    // If the bind fails, the field is reset to null so a later StartListener call
                    // can try the port again.
                    _listener.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                }
                catch
                {
                    // The port is already taken — just don't claim it.
                    _listener.Dispose();
                    _listener = null;
                    return;
                }
                _listener.EnableBroadcast = true;

                _cts = new CancellationTokenSource();
                _ = Task.Run(() => ListenLoopAsync(_cts.Token));
            }
            catch { }
        }

        public static void Stop()
        {
            // Cancel comes before Dispose so the loop sees cancellation. Each step is guarded so a
            // failure in one still lets the fields be cleared.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Dispose(); } catch { }
            _listener = null;
            _cts = null;
        }

        private static async Task ListenLoopAsync(CancellationToken ct)
        {
            // After Stop, the token is cancelled and _listener is null, so this loop ends. If
            // StartListener runs again, the old loop still exits on its own cancelled token while
            // a new loop serves the new listener.
            while (!ct.IsCancellationRequested && _listener != null)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _listener.ReceiveAsync(ct);
                }
                catch (OperationCanceledException) { return; }
                catch { continue; }

                try
                {
                    var json = Encoding.UTF8.GetString(result.Buffer);
                    var pkt  = JsonConvert.DeserializeObject<Packet>(json);

                    // A node reported that it's printing — queue the event so
                    // the BillStation shows it.
                    if (pkt?.kind == PrintEventKind)
                    {
                        try
                        {
                            var evt = JsonConvert.DeserializeObject<TaskEvent>(pkt.data ?? "");
                            PrintQueueHelper.HandleIncomingEvent(evt);
                        }
                        catch { /* ignore a malformed payload */ }
                        // Skip the discovery-reply path so a print event is never answered as a
                        // discovery request.
                        continue;
                    }
                    // Pair handshake: a joining node is asking whether we're a
                    // main system. Only a main system (not an AdditionalNode)
                    // answers, and only when its installation matches.
                    if (pkt?.kind == PairProbeKind)
                    {
                        await ReplyToPairProbeAsync(pkt, result.RemoteEndPoint);
                        continue;
                    }
                    // Print events and pair probes must be handled above this filter, because
                    // every kind other than a discovery request is dropped here.
                    if (pkt?.kind != ReqKind) continue;

                    // Pick which local IP to advertise — prefer the NIC that
                    // shares a subnet with the requester so multi-homed servers
                    // hand back an address the client can actually route to.
                    string broadcastIp = PickLocalIpFor(result.RemoteEndPoint.Address);
                    string port        = SafeReadConfiguredPort();

                    var reply = new Packet
                    {
                        kind = ReplyKind,
                        host = Environment.MachineName,
                        ip   = broadcastIp,
                        port = port,
                    };
                    var outBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));

                    try
                    {
                        // The reply goes out from a fresh socket on an ephemeral port rather than
                        // the listener socket. Requesters accept replies from any source address.
                        using var sender = new UdpClient(AddressFamily.InterNetwork);
                        await sender.SendAsync(outBytes, outBytes.Length, result.RemoteEndPoint);
                    }
                    catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Answer a pair probe with this machine's main-system identity. A joining
        /// node uses the returned pelbevan_id to confirm it's the right installation
        /// before it starts pairing.
        /// </summary>
        private static async Task ReplyToPairProbeAsync(Packet probe, IPEndPoint requester)
        {
            try
            {
                // Only a main system answers — an AdditionalNode is itself a
                // pairing target, not a source for others to join.
                if (SystemRoleHelper.IsAdditionalNode) return;

                // An empty id matches only unfiltered probes: a non-empty trimmed probe id never
                // equals "", so a machine without a known id stays out of filtered results.
                string myId = SafeReadInstallId();
                // A probe carrying a specific installation id must match ours;
                // an empty id just means "show me whatever main systems you do".
                if (!string.IsNullOrWhiteSpace(probe.pelbevanId) &&
                    !string.Equals(probe.pelbevanId.Trim(), myId, StringComparison.OrdinalIgnoreCase))
                    return;

                var reply = new Packet
                {
                    kind     = PairProbeReplyKind,
                    host     = Environment.MachineName,
                    ip       = PickLocalIpFor(requester.Address),
                    port     = SafeReadConfiguredPort(),
                    pelbevanId  = myId,
                    shopName = SafeReadShopName(),
                    // Advertise whether pairing is live and on which port, so a
                    // requester that finds this main system can then
                    // TCP-probe it directly.
                    accepting = NodePairingHelper.IsAcceptingPairing,
                    pairPort  = SafeReadPairPort(),
                };
                var outBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                using var sender = new UdpClient(AddressFamily.InterNetwork);
                await sender.SendAsync(outBytes, outBytes.Length, requester);
            }
            catch { }
        }

        /// <summary>Discover PelbeVan main/server systems on the LAN. Optionally
        /// filtered to machines pairing with the same pelbevan_id. Pass
        /// <paramref name="pelbevanIdFilter"/> = "" to enumerate every server.</summary>
        public static async Task<List<MainSystem>> DiscoverMainsAsync(
            string? pelbevanIdFilter = null, int timeoutMs = 2500)
        {
            var found = new Dictionary<string, MainSystem>(StringComparer.OrdinalIgnoreCase);

            UdpClient? client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork);
                client.Client.SetSocketOption(SocketOptionLevel.Socket,
                                              SocketOptionName.IpTimeToLive, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                client.EnableBroadcast = true;

                var req = new Packet
                {
                    kind = PairProbeKind,
                    host = Environment.MachineName,
                    // An empty pelbevan_id is the "show me whatever main/server
                    // you are" probe.
                    pelbevanId = (pelbevanIdFilter ?? "").Trim(),
                };
                var reqBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));

                // Send errors on one adapter are ignored so the remaining adapters and the limited
                // broadcast still go out.
                foreach (var ep in EnumerateBroadcastEndpoints())
                {
                    try { await client.SendAsync(reqBytes, reqBytes.Length, ep); }
                    catch { }
                }
                try
                {
                    await client.SendAsync(reqBytes, reqBytes.Length,
                        new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
                }
                catch { }

                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    // Each wait is at least 50 ms, so the token is never created with zero or a
                    // negative delay. As a result, the last receive can run up to about 50 ms past
                    // the deadline.
                    var remaining = (int)Math.Max(50, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    using var cts = new CancellationTokenSource(remaining);
                    UdpReceiveResult result;
                    try { result = await client.ReceiveAsync(cts.Token); }
                    catch (OperationCanceledException) { break; }
                    catch { continue; }

                    try
                    {
                        var json = Encoding.UTF8.GetString(result.Buffer);
                        var pkt  = JsonConvert.DeserializeObject<Packet>(json);
                        if (pkt?.kind != PairProbeReplyKind) continue;

                        string ip  = string.IsNullOrWhiteSpace(pkt.ip)
                                        ? result.RemoteEndPoint.Address.ToString()
                                        : pkt.ip;
                        // A server reached by both a subnet broadcast and the limited broadcast
                        // answers twice; keying by IP keeps only the first reply.
                        if (string.IsNullOrEmpty(ip) || found.ContainsKey(ip)) continue;

                        found[ip] = new MainSystem
                        {
                            Hostname       = pkt.host ?? "",
                            Ip             = ip,
                            Port           = string.IsNullOrWhiteSpace(pkt.port) ? "3323" : pkt.port,
                            PelbevanId        = pkt.pelbevanId ?? "",
                            ShopName       = pkt.shopName ?? "",
                            AcceptingPairing = pkt.accepting,
                            PairPort       = pkt.pairPort,
                        };
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            finally
            {
                try { client?.Dispose(); } catch { }
            }

            return found.Values.ToList();
        }

        // ─── direct (non-broadcast) task-event send ───────────────────

        /// <summary>
        /// Send a <see cref="TaskEvent"/> straight to one main-system host over
        /// UDP unicast. The main system's <see cref="ListenLoopAsync"/> listener
        /// matches the packet (kind <c>PELBEVAN_PRINT_EVENT</c>) and queues the
        /// embedded event via <see cref="PrintQueueHelper.HandleIncomingEvent"/>,
        /// so a node reports the print straight at its configured main system
        /// instead of broadcasting on the LAN. Fire-and-forget.
        /// </summary>
        public static async Task SendDirectAsync(string host, TaskEvent evt)
        {
            // A blank host or null event sends nothing; any failure after this is swallowed, so
            // callers never see an error.
            if (string.IsNullOrWhiteSpace(host) || evt == null) return;
            try
            {
                // Resolve the peer before we build the datagram. A resolve
                // failure skips this send only.
                IPAddress[]? addrs;
                try { addrs = await Dns.GetHostAddressesAsync(host); }
                catch (Exception) { return; }

                // Only the first IPv4 record is used, because the listener binds only an IPv4
                // socket.
                var ipv4 = Array.Find(addrs, a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 == null) return;   // no routable IPv4 record to send to

                var pkt = new Packet
                {
                    kind = PrintEventKind,
                    data = JsonConvert.SerializeObject(evt),
                };
                var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pkt));

                using var sender = new UdpClient(AddressFamily.InterNetwork);
                await sender.SendAsync(payload, payload.Length, new IPEndPoint(ipv4, DiscoveryPort));
            }
            catch (Exception) { }
        }

        public static async Task<List<DiscoveredServer>> DiscoverAsync(int timeoutMs = 1500)
        {
            var found = new Dictionary<string, DiscoveredServer>(StringComparer.OrdinalIgnoreCase);

            UdpClient? client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork);
                client.Client.SetSocketOption(SocketOptionLevel.Socket,
                                              SocketOptionName.IpTimeToLive, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                client.EnableBroadcast = true;

                var req = new Packet
                {
                    kind = ReqKind,
                    host = Environment.MachineName,
                };
                var reqBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));

                // Send the broadcast on every active IPv4 NIC + the global
                // limited broadcast. The global 255.255.255.255 alone often
                // gets dropped by Windows routing on multi-homed hosts;
                // sending on each NIC's own subnet broadcast reaches servers
                // on every reachable network.
                foreach (var ep in EnumerateBroadcastEndpoints())
                {
                    try { await client.SendAsync(reqBytes, reqBytes.Length, ep); }
                    catch { }
                }
                try
                {
                    await client.SendAsync(reqBytes, reqBytes.Length,
                        new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
                }
                catch { }

                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    var remaining = (int)Math.Max(50, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    using var cts = new CancellationTokenSource(remaining);
                    UdpReceiveResult result;
                    try { result = await client.ReceiveAsync(cts.Token); }
                    catch (OperationCanceledException) { break; }
                    catch { continue; }

                    try
                    {
                        var json = Encoding.UTF8.GetString(result.Buffer);
                        var pkt  = JsonConvert.DeserializeObject<Packet>(json);
                        if (pkt?.kind != ReplyKind) continue;

                        // Trust the IP from the packet body (the server picks
                        // its best address); fall back to wherever we heard
                        // the datagram from if a future server breaks the rule.
                        var ip = string.IsNullOrWhiteSpace(pkt.ip)
                                    ? result.RemoteEndPoint.Address.ToString()
                                    : pkt.ip;
                        // This only fires if both the body IP and the sender address are empty.
                        // Duplicate replies for one IP keep the first.
                        if (string.IsNullOrEmpty(ip)) continue;

                        if (!found.ContainsKey(ip))
                        {
                            found[ip] = new DiscoveredServer
                            {
                                Hostname = pkt.host ?? "",
                                Ip       = ip,
                                Port     = string.IsNullOrWhiteSpace(pkt.port) ? "3323" : pkt.port,
                            };
                        }
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            finally
            {
                try { client?.Dispose(); } catch { }
            }

            return found.Values.ToList();
        }

        // ─── helpers ──────────────────────────────────────────────

        private static string SafeReadConfiguredPort()
        {
            try
            {
                var p = SettingsModel._mySql?.MysqlTemp?.Port;
                // Used when no MySQL port is configured or the settings chain is null, so a reply
                // always carries some port.
                return string.IsNullOrWhiteSpace(p) ? "3323" : p;
            }
            catch { return "3323"; }
        }

        /// <summary>This machine's installation id, as a string — the identity
        /// carried in a pair probe and matched on join. Empty when it isn't
        /// known yet.</summary>
        private static string SafeReadInstallId()
        {
            // Only a positive integer id counts; zero, negative, null or a non-int yields "",
            // which means unknown.
            try { var id = PelbevanPref._runtime?._pelbevanVersionFileData?.id; return (id is int n && n > 0) ? n.ToString() : ""; }
            catch { return ""; }
        }

        /// <summary>Port of the first running local host server, or 0 if none
        /// is running. Sent on a pair probe reply so requesters can TCP-probe.</summary>
        private static int SafeReadPairPort()
        {
            // Takes the first running server in the order of the All list; 0 tells the requester
            // there is nothing to TCP-probe.
            try { return PwaHostServer.All.FirstOrDefault(h => h.IsRunning)?.Port ?? 0; }
            catch { return 0; }
        }

        private static string SafeReadShopName()
        {
            try { return SettingsModel._PelbevanSet?.ShopName ?? ""; }
            catch { return ""; }
        }

        /// <summary>Yield each active IPv4 NIC's subnet broadcast endpoint
        /// (e.g. 192.168.20.255 for a 192.168.20.0/24 LAN).</summary>
        private static IEnumerable<IPEndPoint> EnumerateBroadcastEndpoints()
        {
            NetworkInterface[] adapters;
            // Because this is an iterator, an enumeration failure simply yields no endpoints, and
            // the callers still send the limited broadcast.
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
                    if (mask == null || mask.Equals(IPAddress.Any)) continue;
                    var ipBytes  = ua.Address.GetAddressBytes();
                    var maskBytes = mask.GetAddressBytes();
                    var bcast = new byte[4];
                    for (int i = 0; i < 4; i++)
                        bcast[i] = (byte)(ipBytes[i] | (byte)~maskBytes[i]);
                    yield return new IPEndPoint(new IPAddress(bcast), DiscoveryPort);
                }
            }
        }

        /// <summary>
        /// Pick the local IPv4 that lives on the requester's subnet. On multi-
        /// homed servers (e.g. 127.0.0.1, 192.168.20.249, 192.168.111.249) the
        /// "wrong" address can be advertised if we just take the first
        /// non-loopback — the client can't reach 127.0.0.1 from another host.
        /// </summary>
        private static string PickLocalIpFor(IPAddress requester)
        {
            string fallback = "";
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var mask = ua.IPv4Mask;
                        if (mask == null || mask.Equals(IPAddress.Any)) continue;

                        // Remembers the first usable IPv4 address, so a requester on no shared
                        // subnet still gets a non-loopback address. The result is "" only when no
                        // adapter qualifies or enumeration throws.
                        if (string.IsNullOrEmpty(fallback))
                            fallback = ua.Address.ToString();

                        // Adapters are tried in enumeration order, and the first address whose
                        // masked bytes match the requester's wins.
                        if (SameSubnet(ua.Address, requester, mask))
                            return ua.Address.ToString();
                    }
                }
            }
            catch { }
            return fallback;
        }

        private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
        {
            var ab = a.GetAddressBytes();
            var bb = b.GetAddressBytes();
            var mb = mask.GetAddressBytes();
            // Differing byte lengths, such as an IPv6 requester against an IPv4 mask, count as a
            // different subnet instead of throwing.
            if (ab.Length != bb.Length || ab.Length != mb.Length) return false;
            for (int i = 0; i < ab.Length; i++)
                if ((ab[i] & mb[i]) != (bb[i] & mb[i])) return false;
            return true;
        }

        public sealed class DiscoveredServer
        {
            public string Hostname { get; set; } = "";
            public string Ip       { get; set; } = "";
            public string Port     { get; set; } = "";

            /// <summary>Single-line label shown in UI lists.</summary>
            public string DisplayLabel => string.IsNullOrWhiteSpace(Hostname)
                ? Ip
                : Hostname;
        }

        /// <summary>
        /// A main-system machine found on the LAN during the pair handshake,
        /// together with the installation id it reported.
        /// </summary>
        public sealed class MainSystem
        {
            public string Hostname { get; set; } = "";
            public string Ip       { get; set; } = "";
            public string Port     { get; set; } = "";   // Main MySQL port (3323)
            public string PelbevanId  { get; set; } = "";   // machine install id
            public string ShopName { get; set; } = "";

            /// <summary>True when the machine's pairing listener is live.</summary>
            public bool   AcceptingPairing { get; set; }
            /// <summary>The main system's TCP pairing port, or 0 when it has
            /// none running.</summary>
            public int    PairPort { get; set; }

            /// <summary>
            /// Example: host "TILL1", shop "Main St", id "42" gives "TILL1 — Main St (ID 42)"; a
            /// blank hostname falls back to the IP.
            /// </summary>
            public string DisplayLabel =>
                (string.IsNullOrWhiteSpace(Hostname) ? Ip : Hostname)
                + (string.IsNullOrWhiteSpace(ShopName) ? "" : " — " + ShopName)
                + (string.IsNullOrWhiteSpace(PelbevanId)  ? "" : " (ID " + PelbevanId + ")");

            /// <summary>What a joining node should treat as this main system's
            /// address — its hostname when known, else the IP it answered from.</summary>
            public string ConnectHost => string.IsNullOrWhiteSpace(Hostname) ? Ip : Hostname;
        }

        /// <summary>
        /// Property names are the JSON field names on the wire, since Newtonsoft uses them as
        /// written; renaming one changes the protocol and peers on the other side stop seeing that
        /// field. A missing accepting or pairPort deserializes as false or 0.
        /// </summary>
        private class Packet
        {
            public string? data      { get; set; }
            public bool    accepting { get; set; }
            public int     pairPort  { get; set; }
            public string  kind      { get; set; } = "";
            public string  host      { get; set; } = "";
            public string  ip        { get; set; } = "";
            public string  port      { get; set; } = "";
            public string  pelbevanId   { get; set; } = "";
            public string  shopName  { get; set; } = "";
        }
    }
}
