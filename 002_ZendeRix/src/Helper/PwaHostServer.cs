using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Helper;

/// <summary>
/// The local web host of one PelbeVan PWA (restaurant, job cards, stock audit, kiosk, trip) on this PC:
/// serves the app's built files and answers its API through <see cref="PwaApiServer"/>. Phones on the
/// shop Wi-Fi reach it on the PC's LAN address, so it listens on every address by default.
/// A host started without a build folder answers the API only (a "pairing listener").
/// </summary>
public sealed class PwaHostServer
{
    public static readonly PwaHostServer Restaurant = new("restaurant", "Restaurant", 8080, "RestaurantPWA", "PelbeVan_Restaurant_PWA");
    public static readonly PwaHostServer Jobcards = new("jobcards", "Job cards", 8081, "JobcardsPWA", "PelbeVan_Jobcards_PWA");
    public static readonly PwaHostServer StockAudit = new("stockaudit", "Stock audit", 8082, "StockAuditPWA", "PelbeVan_StockAudit_PWA");
    public static readonly PwaHostServer Kiosk = new("kiosk", "Kiosk", 8083, "KioskPWA", "PelbeVan_Kiosk_PWA");
    public static readonly PwaHostServer Trip = new("trip", "Trip", 8084, "TripPWA", "PelbeVan_Trip_PWA");

    /// <summary>The Caller ID phones' listener; it serves no app and is not one of <see cref="All"/>.</summary>
    public static readonly PwaHostServer CallerId = new("callerid", "Caller ID", 8090, "", "");

    /// <summary>The app hosts, in tab order. All[0] is the fallback tab.</summary>
    public static readonly IReadOnlyList<PwaHostServer> All = new[] { Restaurant, Jobcards, StockAudit, Kiosk, Trip };

    /// <summary>
    /// The address the hosts listen on: every address, so phones on the LAN can connect.
    /// Set it (for example to 127.0.0.1) before Start to listen on one address only.
    /// </summary>
    public static IPAddress BindAddress { get; set; } = IPAddress.Any;

    const int MaxBodyBytes = 32 * 1024 * 1024;

    static readonly object _settingsLock = new();

    readonly string _folderName;
    readonly string _projectName;
    TcpListener _listener;
    CancellationTokenSource _cts;

    PwaHostServer(string key, string displayName, int defaultPort, string folderName, string projectName)
    {
        Key = key;
        DisplayName = displayName;
        DefaultPort = defaultPort;
        _folderName = folderName;
        _projectName = projectName;
    }

    /// <summary>The app key PwaApiServer routes on ("restaurant", "jobcards", ...); also the QR tag suffix.</summary>
    public string Key { get; }
    public string DisplayName { get; }
    public int DefaultPort { get; }
    /// <summary>The port in use while running; 0 when stopped.</summary>
    public int Port { get; private set; }
    /// <summary>The build folder served, or null when stopped or answering the API only.</summary>
    public string RootPath { get; private set; }
    public string LastError { get; private set; } = "";
    public bool IsRunning => _listener != null;
    public bool IsHostingPwa => IsRunning && RootPath != null;

    /// <summary>Where the app's build is deployed: a folder beside the program.</summary>
    public string DeployedFolderPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _folderName);

    /// <summary>Null, or the host whose key matches (case ignored).</summary>
    public static PwaHostServer ByKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        if (string.Equals(key, CallerId.Key, StringComparison.OrdinalIgnoreCase))
            return CallerId;
        return All.FirstOrDefault(h => string.Equals(h.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The build to serve: the deployed folder beside the program, or the project's dist folder found
    /// above it, whichever has the newer index.html. Null when neither has one.
    /// </summary>
    public string FindDistFolder()
    {
        if (_folderName.Length == 0)
            return null;
        string deployed = DeployedFolderPath;
        string project = null;
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null && project == null; d = d.Parent)
        {
            string p = Path.Combine(d.FullName, "Micro_Services", _projectName, "dist");
            if (File.Exists(Path.Combine(p, "index.html")))
                project = p;
        }
        bool hasDeployed = File.Exists(Path.Combine(deployed, "index.html"));
        if (hasDeployed && project != null)
            return File.GetLastWriteTimeUtc(Path.Combine(project, "index.html")) > File.GetLastWriteTimeUtc(Path.Combine(deployed, "index.html")) ? project : deployed;
        return hasDeployed ? deployed : project;
    }

    /// <summary>
    /// Starts listening on <paramref name="port"/>, serving <paramref name="rootPath"/> (null: API only).
    /// A running host is restarted. False, with <see cref="LastError"/>, when the port can't be opened.
    /// </summary>
    public bool Start(int port, string rootPath = null)
    {
        lock (this)
        {
            StopCore();
            try
            {
                var listener = new TcpListener(BindAddress, port);
                listener.Start();
                _listener = listener;
                _cts = new CancellationTokenSource();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                RootPath = string.IsNullOrWhiteSpace(rootPath) ? null : Path.GetFullPath(rootPath);
                LastError = "";
                _ = AcceptLoopAsync(listener, _cts.Token);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"port {port} is already in use by another program."
                    : ex.Message;
                StopCore();
                return false;
            }
        }
    }

    public void Stop()
    {
        lock (this)
            StopCore();
    }

    void StopCore()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts = null;
        Port = 0;
        RootPath = null;
    }

    // ── Start with PelbeVan (kept per PC, beside the PWA token key) ───────────────────────────

    sealed class AutoStartEntry
    {
        public bool Enabled { get; set; }
        public int Port { get; set; }
    }

    static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pwa-hosts.json");

    static Dictionary<string, AutoStartEntry> ReadAutoStart()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonConvert.DeserializeObject<Dictionary<string, AutoStartEntry>>(File.ReadAllText(SettingsFile))
                    ?? new Dictionary<string, AutoStartEntry>();
        }
        catch { }
        return new Dictionary<string, AutoStartEntry>();
    }

    public bool IsAutoStartEnabled()
    {
        lock (_settingsLock)
            return ReadAutoStart().TryGetValue(Key, out var e) && e.Enabled;
    }

    /// <summary>The saved port, or <see cref="DefaultPort"/> when none valid is saved.</summary>
    public int AutoStartPort()
    {
        lock (_settingsLock)
            return ReadAutoStart().TryGetValue(Key, out var e) && e.Port is >= 1 and <= 65535 ? e.Port : DefaultPort;
    }

    public void SetAutoStart(bool enabled, int port)
    {
        lock (_settingsLock)
        {
            try
            {
                var all = ReadAutoStart();
                all[Key] = new AutoStartEntry { Enabled = enabled, Port = port };
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
            catch { }
        }
    }

    /// <summary>At program start: every host set to start with PelbeVan and whose build is found.</summary>
    public static void TryAutoStartAll()
    {
        foreach (var host in All)
        {
            if (host.IsRunning || !host.IsAutoStartEnabled())
                continue;
            string dist = host.FindDistFolder();
            if (dist != null)
                host.Start(host.AutoStartPort(), dist);
        }
        TryAutoStartApiOnly();
    }

    /// <summary>
    /// Hosts set to start with PelbeVan that are not running (no build, or just switched off) keep
    /// answering the API on their port, so paired phones and driver links still reach this PC.
    /// </summary>
    public static void TryAutoStartApiOnly()
    {
        foreach (var host in All)
        {
            if (!host.IsRunning && host.IsAutoStartEnabled())
                host.Start(host.AutoStartPort(), null);
        }
    }

    // ── HTTP ───────────────────────────────────────────────────────────────────────────────────

    async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            _ = Task.Run(() => ServeClientAsync(client));
        }
    }

    sealed class Request
    {
        public string Method = "";
        public string Path = "";
        public string Query = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
        public string BodyText => Encoding.UTF8.GetString(Body);
    }

    async Task ServeClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;
                Stream stream = client.GetStream();
                // Plain http and https share the port: a TLS handshake starts with 0x16. Without a
                // certificate set up, https is not offered.
                var first = new byte[1];
                if (await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 0)
                    return;
                if (first[0] == 0x16)
                {
                    var cert = PwaHttpsCertificate.ServerCertificate();
                    if (cert == null)
                        return;
                    var tls = new SslStream(stream, false);
                    await tls.AuthenticateAsServerAsync(cert);
                    stream = tls;
                }
                Request req = await ReadRequestAsync(stream);
                if (req == null)
                    return;
                (int status, string contentType, byte[] body) = await RouteAsync(req);
                await WriteResponseAsync(stream, req, status, contentType, body);
            }
            catch { }
        }
    }

    /// <summary>Reads one HTTP/1.x request: the request line, headers and a Content-Length body.</summary>
    static async Task<Request> ReadRequestAsync(Stream stream)
    {
        var head = new List<byte>(1024);
        var one = new byte[1];
        while (true)
        {
            int n = await stream.ReadAsync(one, 0, 1);
            if (n == 0)
                return null;
            head.Add(one[0]);
            int c = head.Count;
            if (c >= 4 && head[c - 4] == '\r' && head[c - 3] == '\n' && head[c - 2] == '\r' && head[c - 1] == '\n')
                break;
            if (c > 64 * 1024)
                return null;
        }
        string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        string[] first = lines[0].Split(' ');
        if (first.Length < 3)
            return null;
        var req = new Request { Method = first[0].ToUpperInvariant() };
        string target = first[1];
        int q = target.IndexOf('?');
        req.Path = q >= 0 ? target.Substring(0, q) : target;
        req.Query = q >= 0 ? target.Substring(q + 1) : "";
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
                req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }
        if (int.TryParse(req.Header("Content-Length"), out int length) && length > 0)
        {
            if (length > MaxBodyBytes)
                return null;
            var body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = await stream.ReadAsync(body, read, length - read);
                if (n == 0)
                    return null;
                read += n;
            }
            req.Body = body;
        }
        return req;
    }

    static async Task WriteResponseAsync(Stream stream, Request req, int status, string contentType, byte[] body)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        if (body.Length > 0 || status != 204)
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(status == 204 ? 0 : body.Length).Append("\r\n");
        // The PWA may be opened from another origin (a developer build); the API is bearer-token based.
        sb.Append("Access-Control-Allow-Origin: *\r\n");
        sb.Append("Access-Control-Allow-Headers: Authorization, Content-Type, ").Append(PwaDevicePrint.HeaderName).Append("\r\n");
        sb.Append("Access-Control-Allow-Methods: GET, POST, PUT, PATCH, DELETE, OPTIONS\r\n");
        sb.Append("Cache-Control: no-cache\r\n");
        sb.Append("Connection: close\r\n\r\n");
        byte[] headBytes = Encoding.ASCII.GetBytes(sb.ToString());
        await stream.WriteAsync(headBytes, 0, headBytes.Length);
        if (req.Method != "HEAD" && status != 204 && body.Length > 0)
            await stream.WriteAsync(body, 0, body.Length);
        await stream.FlushAsync();
    }

    static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        500 => "Internal Server Error",
        _ => "Status",
    };

    const string JsonType = "application/json; charset=utf-8";

    static (int, string, byte[]) Json((int Status, string Json) r) =>
        (r.Status, JsonType, Encoding.UTF8.GetBytes(r.Json ?? ""));

    async Task<(int Status, string ContentType, byte[] Body)> RouteAsync(Request req)
    {
        if (req.Method == "OPTIONS")
            return (204, "text/plain", Array.Empty<byte>());
        try
        {
            string path = Uri.UnescapeDataString(req.Path);
            string raw = req.Path;
            // "/api/v1/..." and "/v1/..." are the same API.
            if (raw.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(4);

            // The Caller ID listener answers the phone app only.
            if (Key == CallerId.Key)
                return CallerIdHelper.Route(req.Method, raw, req.Query, req.BodyText, req.Header("X-PelbeVan-Key"));

            // Phone setup for https: PelbeVan's CA certificate to install (always reached over http).
            if (req.Method == "GET" && (raw == "/cert" || raw == "/cert/"))
                return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(CertPage()));
            if (req.Method == "GET" && raw == "/cert/pelbevan-ca.crt")
            {
                byte[] der = PwaHttpsCertificate.CaCertificateDer();
                return der == null ? Json((404, "{\"error\":\"HTTPS is not set up on this PC\"}")) : (200, "application/x-x509-ca-cert", der);
            }

            // The driver's page and its API (trip links: http://pc:port/driver/?t=...).
            if (raw.Equals("/driver", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("/driver/", StringComparison.OrdinalIgnoreCase))
            {
                string action = raw.Substring("/driver".Length).Trim('/');
                if (req.Method == "GET" && (action.Length == 0 || action.Equals("index.html", StringComparison.OrdinalIgnoreCase)))
                    return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(PelbeVanTransportDriver.PageHtml()));
                var (code, text) = await PelbeVanTransportDriver.HandleAsync(req.Method, action, req.Query, req.BodyText, new DesktopTransportNumberSource());
                return Json((code, text));
            }

            if (raw.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase))
            {
                string[] seg = raw.Trim('/').Split('/');
                // Photos the PWA shows with <img src>: an item's thumbnail and a job card attachment.
                if (req.Method == "GET" && seg.Length == 4 && seg[1] == "items" && seg[3] == "image")
                {
                    byte[] jpg = await PwaItemImages.ThumbnailAsync(Uri.UnescapeDataString(seg[2]));
                    return jpg == null ? Json((404, "{\"error\":\"No image\"}")) : (200, "image/jpeg", jpg);
                }
                if (seg.Length >= 3 && seg[1] == "attachments" && Key == Jobcards.Key)
                {
                    if (req.Method == "GET" && seg.Length == 3)
                    {
                        var file = await PwaJobcardApi.ReadAttachmentAsync(Uri.UnescapeDataString(seg[2]));
                        return file == null ? Json((404, "{\"error\":\"Not found\"}")) : (200, file.Value.ContentType, file.Value.Data);
                    }
                    if (req.Method == "POST")
                        return Json(await PwaJobcardApi.UploadAttachmentAsync(raw, req.Header("Content-Type") ?? "", req.Body, req.Header("Authorization")));
                }
                var result = await PwaApiServer.HandleAsync(req.Method, raw, req.Query, req.BodyText,
                    req.Header("Authorization"), Key, req.Header(PwaDevicePrint.HeaderName));
                return Json(result);
            }

            if (RootPath == null || (req.Method != "GET" && req.Method != "HEAD"))
                return Json((404, "{\"error\":\"Not found\"}"));
            return ServeFile(path);
        }
        catch (Exception ex)
        {
            return Json((500, JsonConvert.SerializeObject(new { error = ex.Message })));
        }
    }

    static string CertPage() => PwaHttpsCertificate.IsConfigured
        ? "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
          "<title>PelbeVan certificate</title></head><body style=\"font-family:sans-serif;margin:2em\">" +
          "<h2>Secure connection to this PelbeVan PC</h2><p>Install PelbeVan's certificate once on this phone, then open the apps on https.</p>" +
          "<p><a href=\"/cert/pelbevan-ca.crt\">Download the certificate</a></p>" +
          "<p>Android: Settings → Security → Encryption &amp; credentials → Install a certificate → CA certificate.<br>" +
          "iPhone: open the downloaded profile in Settings, install it, then turn it on under General → About → Certificate Trust Settings.</p></body></html>"
        : "<!doctype html><html><body style=\"font-family:sans-serif;margin:2em\"><h2>HTTPS is not set up on this PelbeVan PC.</h2></body></html>";

    /// <summary>
    /// A file of the build. A path with no file extension that names no file is an app route and gets
    /// index.html; a path that leaves the build folder is refused.
    /// </summary>
    (int, string, byte[]) ServeFile(string path)
    {
        string root = RootPath;
        string rel = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        if (rel.Length == 0)
            rel = "index.html";
        string full = Path.GetFullPath(Path.Combine(root, rel));
        string rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            return Json((404, "{\"error\":\"Not found\"}"));
        if (Directory.Exists(full))
            full = Path.Combine(full, "index.html");
        if (!File.Exists(full))
        {
            if (Path.HasExtension(full))
                return Json((404, "{\"error\":\"Not found\"}"));
            full = Path.Combine(root, "index.html");
            if (!File.Exists(full))
                return Json((404, "{\"error\":\"Not found\"}"));
        }
        return (200, ContentTypeOf(full), File.ReadAllBytes(full));
    }

    static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".webmanifest" => "application/manifest+json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".txt" => "text/plain; charset=utf-8",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream",
    };
}
