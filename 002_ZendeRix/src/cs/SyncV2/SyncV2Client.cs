/*
 * Signs and sends requests to the sync server, and stores this device's enrolment key on disk.
 * EnrolAsync signs with the licence's API secret, receives a device id and 32-byte key, and saves
 * them. Later requests go through CallAsync, signed with that key. LoadDevice reads the key back
 * only if it was saved under the current device uid. SendAsync does the shared work: a timestamp
 * shifted by the learned clock offset, a random nonce, an HMAC signature and optional gzip, and it
 * maps timeouts, network errors and unreadable bodies to local reply codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs.SyncV2;

internal static class SyncV2Client
{
    /// <summary>
    /// A non-empty environment variable overrides the default. Trailing slashes are trimmed because
    /// every path passed in starts with '/', so joining never produces a double slash.
    /// </summary>
    internal static readonly string BaseUrl
        = (Environment.GetEnvironmentVariable("PELBEVAN_SYNC_URL") is { Length: > 0 } u ? u : "https://sync.example:8081/").TrimEnd('/');

    private static readonly HttpClient Http = CreateClient();
    private static long _clockOffsetMs;                        // server time minus client time
    /// <summary>
    /// Accepts 8 to 191 printable ASCII characters with no spaces. DeviceUid hashes any other
    /// value.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UidRe = new(@"^[\x21-\x7e]{8,191}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip };
        var host = new Uri(BaseUrl).Host;
        if (Environment.GetEnvironmentVariable("PELBEVAN_SYNC_INSECURE_LOCAL") == "1" && (host == "127.0.0.1" || host == "localhost"))
        {
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        // There is no client-wide timeout because SendAsync applies each call's own timeout
        // through a linked token.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Signed request with clock-skew self-correction.
    /// </summary>
    internal static async Task<V2Reply> SendAsync(HttpMethod method, string path, byte[] body, byte[] key,
        string principalHeader, string principalValue, TimeSpan timeout, CancellationToken ct)
    {
        body ??= [];
        // At most two tries. The second happens only after a clock_skew reply that carried a Date
        // header.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var ts = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _clockOffsetMs).ToString();
            var nonce = Hex(RandomNumberGenerator.GetBytes(16));
            // The signed hash covers the uncompressed body, so the gzip step below does not change
            // the signature.
            var sig = Hex(SHA256.HashData(body));
            string mac;
            using (var hm = new HMACSHA256(key))
            {
                // Method, path, timestamp, nonce and body hash are joined with newlines in that
                // order. The path is signed without BaseUrl.
                mac = Hex(hm.ComputeHash(Encoding.UTF8.GetBytes($"{method.Method}\n{path}\n{ts}\n{nonce}\n{sig}")));
            }

            using var req = new HttpRequestMessage(method, BaseUrl + path);
            req.Headers.TryAddWithoutValidation(principalHeader, principalValue);
            req.Headers.TryAddWithoutValidation("X-Sync-Ts", ts);
            req.Headers.TryAddWithoutValidation("X-Sync-Nonce", nonce);
            req.Headers.TryAddWithoutValidation("X-Sync-Sig", mac);
            if (method != HttpMethod.Get)
            {
                // Bodies over 32,768 bytes are sent gzip-compressed with a Content-Encoding
                // header. Smaller ones go as is.
                if (body.Length > 32 * 1024)
                {
                    using var ms = new MemoryStream();
                    using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
                    {
                        gz.Write(body, 0, body.Length);
                    }
                    req.Content = new ByteArrayContent(ms.ToArray());
                    req.Content.Headers.ContentEncoding.Add("gzip");
                }
                else
                {
                    req.Content = new ByteArrayContent(body);
                }
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            HttpResponseMessage resp;
            try
            {
                // A cancellation the caller did not request comes from the timeout and returns
                // "timeout". If the caller's own token was cancelled, the exception propagates.
                resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return V2Reply.Local("timeout"); }
            catch (HttpRequestException) { return V2Reply.Local("network"); }

            using (resp)
            {
                var reply = new V2Reply { Status = (int)resp.StatusCode };
                try
                {
                    using var root = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
                    // Cloned so the element stays valid after the JsonDocument is disposed.
                    reply.Body = root.RootElement.Clone();
                    // Ok needs a JSON true. A missing or non-boolean ok counts as failure even on
                    // HTTP 200.
                    reply.Ok = reply.Body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
                    if (reply.Body.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    {
                        reply.Code = c.GetString() ?? "";
                    }
                }
                catch (Exception ex) when (ex is JsonException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // A non-JSON body becomes bad_reply on a 2xx status, otherwise "http_" plus
                    // the status, e.g. http_502.
                    return V2Reply.Local(resp.IsSuccessStatusCode ? "bad_reply" : "http_" + (int)resp.StatusCode);
                }

                if (reply.Code == "clock_skew" && attempt == 0 && resp.Headers.Date is { } serverDate)
                {
                    var client = DateTimeOffset.UtcNow;
                    // The offset is the server Date minus local now, to within the Date header's
                    // one-second resolution. A server 5,000 ms ahead gives +5000, and the retry's
                    // timestamp moves forward by that amount.
                    _clockOffsetMs = serverDate.ToUnixTimeMilliseconds() - client.ToUnixTimeMilliseconds();
                    continue;
                }
                return reply;
            }
        }
        return V2Reply.Local("clock_skew");
    }

    internal static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    internal static string DeviceUid()
    {
        if (_deviceUid != null) { return _deviceUid; }
        var raw = SettingsModel._PelbevanSet.SystemIDv3 ?? "";
        // A valid SystemIDv3 is used verbatim. Otherwise, including null, the uid is "h" plus the
        // 64-character lowercase SHA-256 hex of the value, which itself passes UidRe.
        _deviceUid = UidRe.IsMatch(raw) ? raw : "h" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        return _deviceUid;
    }
    private static string? _deviceUid;

    // ---- per-device key storage.  Never the login secret. ----

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelbeVan sync v2 device key");

    /// <summary>
    /// The path is relative to the working directory, with one file per licence, e.g.
    /// settings/syncv2_device_7.json.
    /// </summary>
    private static string KeyFile(int licenceId) => Path.Combine("settings", $"syncv2_device_{licenceId}.json");

    /// <summary>
    /// Returns null when the file is missing, device_id is not positive, the stored uid differs
    /// from DeviceUid(), or the key is not 32 bytes. It also returns null when anything throws,
    /// after logging the message at debug level.
    /// </summary>
    internal static Device? LoadDevice(int licenceId)
    {
        try
        {
            var f = KeyFile(licenceId);
            if (!File.Exists(f)) { return null; }
            var data = JsonSerializer.Deserialize<KeyFileData>(File.ReadAllText(f));
            if (data is null || data.device_id <= 0 || data.uid != DeviceUid()) { return null; }
            var raw = Convert.FromBase64String(data.key);
            // Only files marked dpapi are unprotected, and only on Windows. Plain files hold the
            // key bytes directly.
            var key = data.scope == "dpapi" && OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine) : raw;
            return key.Length == 32 ? new Device { DeviceId = data.device_id, Key = key } : null;
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug("Sync v2 device key unreadable: " + ex.Message, "SyncV2");
            return null;
        }
    }

    /// <summary>
    /// On Windows the key is DPAPI-protected with machine scope and the same entropy LoadDevice
    /// uses. Elsewhere it is stored as plain base64 and the file is limited to owner read/write.
    /// Exceptions propagate to the caller.
    /// </summary>
    private static void SaveDevice(int licenceId, Device d)
    {
        Directory.CreateDirectory("settings");
        var win = OperatingSystem.IsWindows();
        var stored = win ? ProtectedData.Protect(d.Key, Entropy, DataProtectionScope.LocalMachine) : d.Key;
        var f = KeyFile(licenceId);
        File.WriteAllText(f, JsonSerializer.Serialize(new KeyFileData
        {
            device_id = d.DeviceId, uid = DeviceUid(), scope = win ? "dpapi" : "plain",
            key = Convert.ToBase64String(stored),
        }));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    internal static void ForgetDevice(int licenceId)
    {
        try { File.Delete(KeyFile(licenceId)); } catch { }
    }

    internal sealed class Device
    {
        public int DeviceId;
        public byte[] Key = [];
    }

    private sealed class KeyFileData
    {
        public int device_id { get; set; }
        public string uid { get; set; } = "";
        public string scope { get; set; } = "";
        public string key { get; set; } = "";
    }

    /// <summary>Enrol this device.</summary>
    internal static async Task<(Device? Device, string Code)> EnrolAsync(int licenceId, string apiSecret, CancellationToken ct)
    {
        var body = Json(new { device_uid = DeviceUid(), label = Environment.MachineName });
        // Signed with the trimmed API secret as the HMAC key and the licence id as the principal,
        // with a 30-second timeout.
        var reply = await SendAsync(HttpMethod.Post, "/v2/sync/enroll", body,
            Encoding.UTF8.GetBytes(apiSecret.Trim()), "X-Sync-Licence", licenceId.ToString(),
            TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        if (!reply.Ok)
        {
            return (null, reply.Code);
        }
        try
        {
            var d = new Device
            {
                DeviceId = reply.Body.GetProperty("device_id").GetInt32(),
                Key = Convert.FromBase64String(reply.Body.GetProperty("key").GetString() ?? ""),
            };
            // A missing field, a non-base64 key, a wrong key length or a save failure all yield
            // bad_reply. An empty code means success.
            if (d.Key.Length != 32) { return (null, "bad_reply"); }
            SaveDevice(licenceId, d);
            return (d, "");
        }
        catch (Exception) { return (null, "bad_reply"); }
    }

    /// <summary>
    /// Device-authenticated calls are signed with the enrolled key and identified by the
    /// X-Sync-Device header.
    /// </summary>
    internal static Task<V2Reply> CallAsync(Device d, HttpMethod method, string path, byte[] body, TimeSpan timeout, CancellationToken ct)
        => SendAsync(method, path, body, d.Key, "X-Sync-Device", d.DeviceId.ToString(), timeout, ct);
}
