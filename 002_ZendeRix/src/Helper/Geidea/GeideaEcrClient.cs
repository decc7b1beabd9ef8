using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper.Geidea
{
    /// <summary>
    /// Talks to a Geidea/PAX terminal's ECR port over TCP: discovers terminals on the LAN, tests the
    /// connection and starts a purchase.
    /// </summary>
    public static class GeideaEcrClient
    {
        /// <summary>
        /// For failures before any reply arrives, Approved is false and Message explains why.
        /// </summary>
        public sealed class EcrResult
        {
            public bool Approved { get; init; }
            public string Message { get; init; } = "";
            public string ApprovalCode { get; init; }
            public string CardScheme { get; init; }
            public string MaskedPan { get; init; }
            public decimal CapturedAmount { get; init; }
            public string Raw { get; init; }
        }

        /// <summary>
        /// A record struct compares by value, which the final Distinct relies on.
        /// </summary>
        public readonly record struct EcrEndpoint(string Ip, int Port)
        {
            public override string ToString() => $"{Ip}:{Port}";
        }

        /// <summary>
        /// Scans the local subnet of every active network adapter for a live terminal on the ECR port. A
        /// device often sits on a second adapter (docking dongle, hotspot) whose subnet differs from the
        /// primary Wi-Fi, so scanning only one adapter misses it.
        /// The user-configured port is scanned first, then the well-known Geidea/PAX ECR port 10009 as a
        /// fallback. A successful TCP connect is the only reachability signal — a machine that isn't at a
        /// given address simply refuses/ignores it.
        /// </summary>
        public static async Task<List<EcrEndpoint>> DiscoverAsync(int preferredPort, int perBatchTimeoutMs = 700, CancellationToken ct = default)
        {
            // The preferred port is tried first, then 10009 unless it is the same port. An
            // out-of-range preferred port is dropped, so the list is never empty.
            var ports = new List<int>();
            if (preferredPort > 0 && preferredPort <= 65535) ports.Add(preferredPort);
            if (!ports.Contains(10009)) ports.Add(10009);

            // Every address on each active IPv4 subnet, minus link-local/loopback, for every configured port.
            var candidates = new List<EcrEndpoint>();
            // Hosts 0 and 255 are skipped. Example: 2 prefixes × 254 hosts × 2 ports = 1016
            // candidates, scanned in two batches.
            foreach (var prefix in GetLocalV24Prefixes())
                for (int host = 1; host <= 254; host++)
                    foreach (var port in ports)
                        candidates.Add(new EcrEndpoint($"{prefix}{host}", port));

            var found = new List<EcrEndpoint>();

            // The batch size limits how many sockets are open at once.
            const int batchSize = 512;
            for (int offset = 0; offset < candidates.Count; offset += batchSize)
            {
                ct.ThrowIfCancellationRequested();
                var batch = candidates.GetRange(offset, Math.Min(batchSize, candidates.Count - offset));

                var attempts = batch.Select(candidate =>
                {
                    var client = new TcpClient();
                    return (Candidate: candidate, Client: client, Task: client.ConnectAsync(candidate.Ip, candidate.Port));
                }).ToList();

                // Each batch waits until all of its connects settle or perBatchTimeoutMs passes,
                // whichever comes first. With the 700 ms default, 1016 candidates take at most
                // about 1.4 s.
                await Task.WhenAny(
                    Task.WhenAll(attempts.Select(a => SwallowAsync(a.Task))),
                    Task.Delay(perBatchTimeoutMs, ct)
                ).ConfigureAwait(false);

                foreach (var attempt in attempts)
                {
                    try
                    {
                        // Only a connect that has finished successfully inside the window counts.
                        // A device that answers later is not found.
                        if (attempt.Task.IsCompletedSuccessfully && attempt.Client.Connected)
                            found.Add(attempt.Candidate);
                    }
                    catch { }

                    // Every client is disposed, including those still connecting, which closes
                    // their sockets.
                    try { attempt.Client.Dispose(); } catch { }
                }
            }

            return found.Distinct().ToList();
        }

        // Refused/timed-out connects mean "not a terminal".
        private static async Task SwallowAsync(Task task)
        {
            // Awaiting here observes each failed connect's exception. A refused or timed-out
            // connect just means no terminal at that address.
            try { await task.ConfigureAwait(false); } catch { }
        }

        /// <summary>
        /// One /24 prefix (e.g. "192.168.1.") per IPv4 address of every active, non-loopback adapter.
        /// </summary>
        private static IEnumerable<string> GetLocalV24Prefixes()
        {
            // A set, so two addresses in the same /24 produce only one scan.
            var prefixes = new HashSet<string>();

            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 addresses are skipped.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    var bytes = unicast.Address.GetAddressBytes();
                    if (bytes[0] == 127) continue;

                    // Link-local (169.254.x.x) is the normal fallback when DHCP doesn't respond – the
                    // terminal is never on one, so scanning it only burns connect timeouts.
                    if (bytes[0] == 169 && bytes[1] == 254) continue;

                    prefixes.Add($"{bytes[0]}.{bytes[1]}.{bytes[2]}.");
                }
            }

            return prefixes;
        }

        /// <summary>
        /// Reports every outcome as a message and never throws.
        /// </summary>
        public static async Task<(bool Success, string Message)> TestConnectionAsync(string ip, int port, int timeoutMs = 4000)
        {
            if (string.IsNullOrWhiteSpace(ip)) return (false, "Enter the terminal's IP address first.");
            if (port <= 0 || port > 65535) return (false, "Enter a valid port (1–65535). The Geidea/PAX ECR default is 10009.");

            try
            {
                using var client = new TcpClient();
                var connect = client.ConnectAsync(ip, port);
                // The timeout delay cannot be cancelled. If the delay wins, the connect keeps
                // running until the using block disposes the client.
                var completed = await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false);
                // A connect that faults inside the window also fails the Connected check, so it
                // gets this timeout message rather than the exception text.
                if (completed != connect || !client.Connected)
                    return (false, $"Could not reach {ip}:{port} within {timeoutMs} ms. Check the terminal is on the same network and ECR mode is on.");
                await connect.ConfigureAwait(false);
                return (true, $"Reached the terminal at {ip}:{port}.");
            }
            catch (Exception ex)
            {
                return (false, $"Could not reach {ip}:{port}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a purchase request to the terminal and returns its decision. The terminal
        /// handles the card tap/insert/PIN itself; this just waits for its result message.
        /// </summary>
        public static async Task<EcrResult> PurchaseAsync(string ip, int port, decimal amount, string currency, string reference, TimeSpan timeout, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return new EcrResult { Approved = false, Message = "Terminal IP is not configured." };

            using var client = new TcpClient();

            var connect = client.ConnectAsync(ip, port);
            // The same timeout limits the connect and later the read, so the total wait can reach
            // twice its length. Cancelling ct ends the wait with "Could not connect" rather than
            // throwing.
            var connectCompleted = await Task.WhenAny(connect, Task.Delay(timeout, ct)).ConfigureAwait(false);
            if (connectCompleted != connect || !client.Connected)
                return new EcrResult { Approved = false, Message = $"Could not connect to the terminal at {ip}:{port}." };
            await connect.ConfigureAwait(false);

            using var stream = client.GetStream();

            var request = BuildPurchaseRequest(amount, currency, reference);
            await stream.WriteAsync(request, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);

            var response = await ReadResponseAsync(stream, timeout, ct).ConfigureAwait(false);
            // An empty reply means the peer closed the connection or sent nothing before the
            // deadline. It is reported as not approved.
            if (response.Length == 0)
                return new EcrResult { Approved = false, Message = "The terminal did not return a response." };

            return ParsePurchaseResponse(response);
        }

        /// <summary>
        /// Reads the terminal's reply until the overall timeout elapses, the connection closes, or the
        /// device has been idle for 500 ms after sending some data.
        /// </summary>
        private static async Task<byte[]> ReadResponseAsync(NetworkStream stream, TimeSpan timeout, CancellationToken ct)
        {
            using var buffer = new System.IO.MemoryStream();
            var chunk = new byte[4096];
            var deadline = DateTime.UtcNow + timeout;
            Task<int> readTask = null;

            while (DateTime.UtcNow < deadline)
            {
                // A pending read is reused across windows, so at most one read is ever outstanding
                // on the stream.
                readTask ??= stream.ReadAsync(chunk, ct).AsTask();
                var windowCompleted = await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromMilliseconds(500), ct)).ConfigureAwait(false);

                // 500 ms of silence after some data ends the message. Before any data arrives,
                // waiting continues until the deadline.
                if (windowCompleted != readTask)
                {
                    if (buffer.Length > 0) break;
                    continue;
                }

                var read = await readTask.ConfigureAwait(false);
                readTask = null;
                // A read of 0 means the peer closed the connection.
                if (read <= 0) break;

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }

        private static byte[] BuildPurchaseRequest(decimal amount, string currency, string reference)
        {
            throw new NotImplementedException(
                "Geidea ECR is reachable on the terminal, but the port 6100 message format is proprietary " +
                "(Geidea mPOS/ECR protocol) and must come from Geidea. Obtain Geidea's Windows/.NET mPOS-ECR " +
                "SDK, their 'Web ECR' bridge for the A920, or their ECR protocol document, then implement " +
                "GeideaEcrClient.BuildPurchaseRequest / ParsePurchaseResponse.");
        }

        private static EcrResult ParsePurchaseResponse(byte[] response)
        {
            throw new NotImplementedException(
                "Geidea ECR response format is proprietary and not configured yet. See BuildPurchaseRequest for how to obtain the specification/SDK.");
        }
    }
}
