using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelbeVan.ViewModel.Chat;

/// <summary>
/// Live-chat transport. Holds one WebSocket to the chat service's /ws endpoint and
/// pushes message batches to <see cref="MessagesReceived"/> as the service sends them.
/// </summary>
internal sealed class ChatSocketClient : IAsyncDisposable
{
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Indexed by the number of failed attempts in a row; past the last entry every wait stays at
    /// 120 seconds.
    /// </summary>
    private static readonly int[] BackoffSeconds = { 2, 5, 15, 30, 60, 120 };

    private readonly Uri _uri;
    private readonly Func<string> _sessionId;
    private readonly Action<ClientWebSocketOptions> _stampIdentity;
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    private CancellationTokenSource? _cts;
    private Task? _runner;
    private ClientWebSocket? _socket;

    public ChatSocketClient(
        string serviceUrl,
        Func<string> sessionId,
        Action<ClientWebSocketOptions> stampIdentity)
    {
        _uri = SocketUri(serviceUrl);
        _sessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        _stampIdentity = stampIdentity ?? throw new ArgumentNullException(nameof(stampIdentity));
    }

    /// <summary>Raised when the connection gains or loses live transport.</summary>
    public event EventHandler<bool>? LiveChanged;

    /// <summary>Raised with each batch of messages the service pushes.</summary>
    public event EventHandler<ChatVM.PollMessage[]>? MessagesReceived;

    public bool IsLive => _socket?.State == WebSocketState.Open;

    /// <summary>Last connection error. Null while connected.</summary>
    public string? LastError { get; private set; }

    public void Start()
    {
        // A second call is ignored while a runner exists.
        if (_runner != null) return;
        _cts = new CancellationTokenSource();
        _runner = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Tells the service whether the chat panel is showing.
    /// </summary>
    public void SetPanelOpen(bool open) =>
        Post(new { t = "open", open });

    /// <summary>Asks the service to push the newest messages again.</summary>
    public void RequestSync() => Post(new { t = "sync" });

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            var connected = false;
            try
            {
                // A null session is treated as empty.
                var sessionId = _sessionId() ?? "";
                if (sessionId.Length == 0)
                {
                    // Without a session the loop polls every five seconds, with no backoff, no
                    // attempt count and no LiveChanged.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    continue;
                }

                using var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = KeepAlive;
                _stampIdentity(socket.Options);

                await socket.ConnectAsync(WithSession(_uri, sessionId), ct).ConfigureAwait(false);

                _socket = socket;
                connected = true;
                // The backoff restarts only after a successful connect, so a dropped link first
                // waits about 2 seconds.
                attempt = 0;
                LastError = null;
                Raise(true);

                await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            finally
            {
                _socket = null;
                // Together with the failure path below, listeners get false after every failed
                // attempt, even when already offline.
                if (connected) Raise(false);
            }

            // The socket is down (refused, dropped, or never reachable). Back off and retry.
            if (!connected) Raise(false);
            try
            {
                // Post-increment, so the first retry uses the 2-second entry.
                await Task.Delay(BackoffFor(attempt++), ct).ConfigureAwait(false);
            }
            catch
            {
                // Cancellation during the wait ends the loop.
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var frame = new StringBuilder();
        // One decoder per connection keeps a multibyte character that is split across reads;
        // flushing at end of message resets it.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for a full buffer in the worst case, so GetChars always fits.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answers the close handshake, then returns so RunAsync backs off and reconnects.
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false); }
                catch { }
                return;
            }

            var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
            frame.Append(chars, 0, charCount);

            if (!result.EndOfMessage) continue;

            var json = frame.ToString();
            frame.Clear();
            Handle(json);
        }
    }

    private void Handle(string json)
    {
        try
        {
            var root = JObject.Parse(json);

            // Any other message type is ignored.
            switch (root["t"]?.Value<string>())
            {
                case "messages":
                {
                    var batch = root["messages"]?.ToObject<ChatVM.PollMessage[]>();
                    // Missing or empty batches raise nothing.
                    if (batch != null && batch.Length > 0)
                        MessagesReceived?.Invoke(this, batch);
                    break;
                }
            }
        }
        catch
        {
            // A malformed frame is dropped; never let the receive loop die over it.
        }
    }

    private void Post(object payload)
    {
        // Taken once, because RunAsync clears _socket when the link drops.
        var socket = _socket;
        // With no open socket the message is dropped, not queued, so a panel state set before
        // connecting is lost.
        if (socket?.State != WebSocketState.Open) return;

        // Only one send may run on a socket at a time; the gate serialises them and
        // gives up if it cannot be taken within two seconds.
        _ = Task.Run(async () =>
        {
            // On timeout the gate was never taken, so returning here skips the release.
            if (!await _sendGate.WaitAsync(2000).ConfigureAwait(false)) return;
            try
            {
                // The socket may have closed while this send waited for the gate.
                if (socket.State != WebSocketState.Open) return;
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Sends are best-effort.
            }
            finally
            {
                _sendGate.Release();
            }
        });
    }

    private void Raise(bool live)
    {
        // Handler exceptions are swallowed so they cannot end the connection loop.
        try { LiveChanged?.Invoke(this, live); } catch { }
    }

    /// <summary>
    /// 2/5/15/30/60/120 seconds plus up to a third more as random jitter, so reconnects
    /// are staggered.
    /// </summary>
    private static TimeSpan BackoffFor(int attempt)
    {
        var cap = BackoffSeconds[Math.Min(Math.Max(attempt, 0), BackoffSeconds.Length - 1)];
        // For a cap of 15 the wait is 15000 ms plus 0 to 4999 ms.
        var jitterMs = Random.Shared.Next(0, cap * 1000 / 3);
        return TimeSpan.FromMilliseconds(cap * 1000 + jitterMs);
    }

    private static Uri WithSession(Uri uri, string sessionId)
    {
        var builder = new UriBuilder(uri);
        var pair = "sessionId=" + Uri.EscapeDataString(sessionId);
        // Query comes back with a leading '?', which is trimmed so existing parameters stay ahead
        // of the session pair.
        builder.Query = string.IsNullOrEmpty(builder.Query)
            ? pair
            : builder.Query.TrimStart('?') + "&" + pair;
        return builder.Uri;
    }

    private static Uri SocketUri(string serviceUrl)
    {
        // The same URL with a ws scheme and the /ws path.
        var http = new Uri(serviceUrl.TrimEnd('/') + "/ws");
        var builder = new UriBuilder(http)
        {
            Scheme = http.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        };
        return builder.Uri;
    }

    public async ValueTask DisposeAsync()
    {
        try { _cts?.Cancel(); } catch { }

        // Abort the live socket so the receive loop ends promptly.
        try { _socket?.Abort(); } catch { }

        // Cleared so a second dispose does not wait again.
        var runner = _runner;
        _runner = null;
        if (runner != null)
        {
            // Bounded to two seconds so disposal cannot hang on the loop.
            try { await runner.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { }
        }

        try { _cts?.Dispose(); } catch { }
        _cts = null;

        _sendGate.Dispose();
    }
}
