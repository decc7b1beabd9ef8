/*
 * Runs a TCP server on the loopback address at a fixed port. It reads newline-delimited JSON from
 * a local bridge process and routes each message by its Owner field. Start opens the listener,
 * launches the accept loop without awaiting it, and arms a watchdog timer. Each accepted client
 * gets its own read loop, which answers every line with the shop name. Heartbeats refresh a shared
 * timestamp, and the watchdog reports a lost node once that timestamp goes stale; status and order
 * messages are passed on to WhatsappHelper.
 */
using ZendeRix.cs;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// All state is static, so one listener, one cancellation source and one watchdog are shared by
    /// every caller in the process.
    /// </summary>
    public static class PelbeVanTcpServer
    {
        private static TcpListener _listener;
        private static CancellationTokenSource _cts;
        private const int Port = 12302;

        /// <summary>
        /// One shape serves both the JSON the bridge sends and the status objects this class raises
        /// to WhatsappHelper.
        /// </summary>
        public class WATcpResponse
        {
            public string Owner { get; set; }
            public string Status { get; set; }
            public string Message { get; set; }
            public string QrCode { get; set; }
            public bool IsConnected { get; set; }
            /// <summary>
            /// The initializer runs before deserialization, so incoming JSON that omits ShowLoading
            /// still yields true.
            /// </summary>
            public bool ShowLoading { get; set; } = true;
            public bool ShowRetry { get; set; }
            public WhatsAppMessageResp Msg { get; set; }

            // Heartbeat fields
            public long Timestamp { get; set; }
            public bool NodeAlive { get; set; }
            public bool TcpAlive { get; set; }
            public string WaState { get; set; }
            public bool WaReady { get; set; }
        }
        /// <summary>
        /// Held only by Start, so two concurrent Start calls cannot both create a listener and a
        /// watchdog.
        /// </summary>
        private static readonly object _lock = new object();

        // Heartbeat tracking
        private static DateTime _lastHeartbeat = DateTime.MinValue;
        private static System.Timers.Timer _heartbeatWatchdog;
        /// <summary>
        /// This value is both the watchdog interval and the staleness limit. With a last heartbeat
        /// at t, the loss is detected at the first tick at or after t+45s, which falls between 45
        /// and 90 seconds after t.
        /// </summary>
        private const int HeartbeatTimeoutMs = 45_000;

        /// <summary>
        /// Last time a heartbeat was received from the node.js bridge.
        /// </summary>
        public static DateTime LastHeartbeat => _lastHeartbeat;

        /// <summary>
        /// True if heartbeat was received within the timeout period.
        /// </summary>
        public static bool IsNodeAlive => (DateTime.Now - _lastHeartbeat).TotalMilliseconds < HeartbeatTimeoutMs;

        /// <summary>
        /// Track heartbeat-based connection state changes (avoid spamming).
        /// </summary>
        private static bool _lastHeartbeatConnected = false;

        // START SERVER
        public static void Start()
        {
            lock (_lock)
            {
                // A bound listener means the server is already running, so repeated Start calls
                // return without side effects.
                if (_listener != null && _listener.Server.IsBound)
                    return;

                _cts = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
                WhatsappHelper.OnStatusChanged(new WATcpResponse { IsConnected = false, ShowLoading = true, Message = "Server started, waiting for clients...", Owner = "WA" ,Status = "Started"});
                // Deliberately not awaited, so Start returns at once while the loop accepts
                // clients in the background and handles its own exceptions.
                AcceptClientsAsync(_cts.Token);

                // Start heartbeat watchdog
                _heartbeatWatchdog?.Stop();
                // Disposing the previous timer keeps a restart from leaving two watchdogs firing.
                _heartbeatWatchdog?.Dispose();
                _heartbeatWatchdog = new System.Timers.Timer(HeartbeatTimeoutMs);
                _heartbeatWatchdog.Elapsed += (s, e) =>
                {
                    // The MinValue check keeps silence before the first heartbeat from being
                    // reported. Once a heartbeat has been seen, a stale timestamp raises the
                    // Disconnected event on every tick, not only once.
                    if (!IsNodeAlive && _lastHeartbeat != DateTime.MinValue)
                    {
                        // Resetting this flag makes the next heartbeat with IsConnected true count
                        // as a transition and raise Ready again.
                        _lastHeartbeatConnected = false;
                        WhatsappHelper.OnStatusChanged(new WATcpResponse
                        {
                            IsConnected = false,
                            ShowLoading = true,
                            ShowRetry = true,
                            Message = "Node connection lost (no heartbeat)",
                            Owner = "WA",
                            Status = "Disconnected"
                        });
                    }
                };
                _heartbeatWatchdog.AutoReset = true;
                _heartbeatWatchdog.Start();
            }
        }

        // STOP SERVER
        public static void Stop()
        {
            _heartbeatWatchdog?.Stop();
            _heartbeatWatchdog?.Dispose();
            _heartbeatWatchdog = null;

            // The watchdog is torn down even when the listener is not running. The listener is not
            // cleared, so a later Start sees it unbound and builds a new one.
            if (_listener == null || !_listener.Server.IsBound)
                return;

            _cts?.Cancel();
            _listener?.Stop();
            WhatsappHelper.OnStatusChanged(new WATcpResponse { IsConnected = false, ShowLoading = false, ShowRetry = true, Message = "Server stoped..", Owner = "WA", Status = "Stoped" });
        }

        // ASYNC ACCEPT CONNECTIONS
        private static async Task AcceptClientsAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var client = await _listener.AcceptTcpClientAsync(token);
                    // Not awaited, so several clients are served concurrently while the loop goes
                    // back to accepting.
                    HandleClientConnection(client, token);
                }
            }catch(OperationCanceledException)
            {
                WhatsappHelper.OnStatusChanged(new WATcpResponse { IsConnected = false, ShowLoading = false, ShowRetry = true, Message = "Operation Canceled", Owner = "WA", Status = "Stoped" });
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowS("Error accepting clients: " + ex.Message, "");
            }
        }

        // READ TCP MESSAGES FROM CLIENT
        private static async Task HandleClientConnection(TcpClient client, CancellationToken token)
        {
            MessageBox2.GetService().ShowS("Client connected.", "");
            try
            {
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                {
                    // Cancellation is only checked between lines; a pending ReadLineAsync keeps
                    // waiting until data arrives or the peer closes.
                    while (!token.IsCancellationRequested)
                    {
                        string line = await reader.ReadLineAsync();

                        // A null line means the peer closed the stream, which ends this client's
                        // loop normally.
                        if (line == null) break;

                        OnClientMsgRecieved(line);
                        // Every line, including empty or unparseable ones, gets this reply; a null
                        // shop name is sent as "Unknown Business".
                        await writer.WriteLineAsync(Models.SettingsModel._PelbevanSet.ShopName ?? "Unknown Business");
                    }
                }
            }
            catch (IOException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset)
            {
                // A reset by the peer is shown as a notice rather than as an error.
                MessageBox2.GetService().ShowN("🔌 Client disconnected unexpectedly (ConnectionReset)", "");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.InnerException?.Message ?? ex.Message, "Client handling error");
            }
            finally
            {
                // Runs on every exit path, so the socket is closed after a clean close, a reset or
                // any other failure.
                client.Close();
                MessageBox2.GetService().ShowN("👋 Client disconnected.", "");
            }
        }

        // RECEIVED MESSAGES PROCESSING
        private static void OnClientMsgRecieved(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            try
            {
                // Lines that are not valid JSON are dropped without any message.
                if (ZendeRixHelper.IsValidJson(message))
                {
                    var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<WATcpResponse>(message);

                    if (obj == null)
                        return;

                    // Only these three Owner values are handled; any other owner is ignored.
                    if (obj.Owner == "WA_HEARTBEAT")
                    {
                        OnHeartbeatReceived(obj);
                    }
                    else if (obj.Owner == "WA")
                    {
                        OnWhatAppStatusChanged(obj);
                    }
                    else if (obj.Owner == "WA_ORDER")
                    {
                        // Order messages are discarded while the WhatsappSale setting is off.
                        if (Models.SettingsModel._PelbevanSet.WhatsappSale)
                            WhatsappHelper.OnOrderReceivedChanged(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("❌ Invalid WA TCP JSON: " + ex.Message, "");
            }
        }

        // HANDLE HEARTBEAT FROM NODE BRIDGE
        private static void OnHeartbeatReceived(WATcpResponse obj)
        {
            // The timestamp is refreshed whatever IsConnected says, so the node counts as alive
            // even while WhatsApp itself is not connected.
            _lastHeartbeat = DateTime.Now;
            bool currentConnected = obj.IsConnected;

            // Only notify when heartbeat state transitions
            if (currentConnected != _lastHeartbeatConnected)
            {
                // Because the flag starts false, a first heartbeat with IsConnected false raises
                // nothing, while one with true raises Ready.
                _lastHeartbeatConnected = currentConnected;
                if (currentConnected)
                {
                    WhatsappHelper.OnStatusChanged(new WATcpResponse
                    {
                        IsConnected = true,
                        ShowLoading = false,
                        ShowRetry = false,
                        Message = "WhatsApp Connected",
                        Owner = "WA",
                        Status = "Ready"
                    });
                }
                else
                {
                    // WaState fills both fields when present. A null WaState gives Status
                    // "Disconnected", and an empty one gives the generic "WhatsApp disconnected"
                    // message with an empty Status.
                    WhatsappHelper.OnStatusChanged(new WATcpResponse
                    {
                        IsConnected = false,
                        ShowLoading = true,
                        ShowRetry = false,
                        Message = !string.IsNullOrEmpty(obj.WaState) ? "WhatsApp: " + obj.WaState : "WhatsApp disconnected",
                        Owner = "WA",
                        Status = obj.WaState ?? "Disconnected"
                    });
                }
            }
        }

        // FORWARD STATUS MESSAGES FROM CLIENT
        private static void OnWhatAppStatusChanged(WATcpResponse _res)
        {
            if (_res == null) return;

            if (_res.Owner != "WA")
                return;

            // The bridge's object is passed on unchanged, so its own ShowLoading, ShowRetry and
            // QrCode values reach the status handler.
            WhatsappHelper.OnStatusChanged(_res);
        }
    }
}
