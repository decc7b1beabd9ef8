using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MySqlConnector;

namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        private static async Task<List<T>> QueryAsync<T>(string sql, int timeoutSeconds, Func<MySqlDataReader, T> map)
        {
            var list = new List<T>();
            var conn = ConnString;
            using (var cn = new MySqlConnection(conn))
            {
                await cn.OpenAsync();
                if (PelbeVanAuditContext.IsWrite(sql))
                    await PelbeVanAuditContext.ApplyAsync(cn, conn);
                // Reads every result set of a multi-statement batch, so rows from all of them land
                // in one list, mapped one per row. The audit context is applied on this same
                // connection before the command runs, and only for writes.
                using (var cmd = new MySqlCommand(sql, cn)) { cmd.CommandTimeout = timeoutSeconds; using (var r = await cmd.ExecuteReaderAsync()) do { while (await r.ReadAsync()) list.Add(map(r)); } while (await r.NextResultAsync()); }
            }
            return list;
        }

        private struct ChildProductRow
        {
            public string pid;
            public string name;
            public string notes;
            public string childCode;
        }
    }
}

namespace ZendeRix.Helper
{
    /// <summary>
    /// Remote cashier-bill print (PWA cashier side). Bills and KOTs are rendered to PDF
    /// and queued per device; the browser pulls the jobs and prints them on its own printer.
    /// The per-printer/paper/copies choice lives in the cashier's own browser; this
    /// class only brokers (and normalises) it via a per-request header.
    /// </summary>
    public static class PwaDevicePrint
    {
        /// <summary>Print-choice JSON the browser sends on every API request.</summary>
        public const string HeaderName = "X-PelbeVan-Device-Print";

        /// <summary>Unconfirmed jobs kept per cashier.</summary>
        private const int MaxJobsPerDevice = 20;

        /// <summary>Beyond this the phone printer chokes.</summary>
        private const int MaxPagesPerJob = 12;

        public const string KindKot = "kot";
        public const string KindInvoice = "invoice";
        public const string KindPayLater = "paylater";

        /// <summary>
        /// Desktop-side autoprint switches live in pelbevan_pref under this mode, one
        /// JSON object payload keyed by the device (cashier) id.
        /// </summary>
        private const string PrefMode = "PwaDevicePrint";

        /// <summary>
        /// The print choice of the current request, or null when it asked for none.
        /// </summary>
        public static RequestContext Current => _current.Value;

        public static void BeginRequest(string header)
        {
            // Cleared first because AsyncLocal values flow in from the caller's context. A missing
            // or rejected header must leave no choice here rather than an inherited one.
            _current.Value = null;
            if (string.IsNullOrWhiteSpace(header)) return;
            try
            {
                var p = new DevicePrefs();
                foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.IndexOf('=');
                    // Skips parts without '=' or with an empty key. Unknown keys are ignored, and
                    // a later duplicate key overwrites an earlier one.
                    if (kv <= 0) continue;
                    var k = part.Substring(0, kv).Trim().ToLowerInvariant();
                    var v = part.Substring(kv + 1).Trim();
                    switch (k)
                    {
                        case "id": p.DeviceId = v; break;
                        case KindKot: p.Kot = IsOn(v); break;
                        case KindInvoice: p.Invoice = IsOn(v); break;
                        case KindPayLater: p.PayLater = IsOn(v); break;
                        case "width":
                            // Out-of-range or non-numeric values keep the defaults (576 dots, 1
                            // copy).
                            if (int.TryParse(v, out var w) && w >= 128 && w <= 2048)
                                p.DotWidth = w;
                            break;
                        case "copies":
                            if (int.TryParse(v, out var c) && c >= 1 && c <= 5)
                                p.Copies = c;
                            break;
                    }
                }
                // A context is set only with both a device id and at least one kind switched on.
                // Example: "id=till2;kot=1;width=384" gives DeviceId till2, Kot on, DotWidth 384,
                // Copies 1.
                if (p.DeviceId.Length == 0 || !p.Any) return;
                _current.Value = new RequestContext { Prefs = p };
            }
            catch
            {
                // Unparseable choice = no device print.
            }
        }

        /// <summary>
        /// Anything else, including "0", "on" or empty, counts as off.
        /// </summary>
        private static bool IsOn(string v) =>
            v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                     || v.Equals("yes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Records the invoice number a save assigned, for the current request.
        /// </summary>
        public static void ReportSavedInvoice(string invoiceNo)
        {
            var ctx = _current.Value;
            if (ctx != null && !string.IsNullOrWhiteSpace(invoiceNo))
                ctx.SavedInvoiceNo = invoiceNo.Trim();
        }

        /// <summary>
        /// Device id is a free-form device-stored string: bound the length and keep it
        /// printable so a stray header can't spray arbitrary text into memory/logs.
        /// No space — it's one header token.
        /// </summary>
        private static bool IsSafeDeviceId(string id) =>
            !string.IsNullOrEmpty(id) && id.Length <= 64
            && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

        /// <summary>
        /// The saved desktop-side settings for ONE device (cashier) as compact JSON,
        /// or null when this device has never been configured.
        /// </summary>
        public static async Task<string> LoadDeviceSettingsAsync(string deviceId)
        {
            // An unusable id returns null, the same as a device that was never configured.
            if (!IsSafeDeviceId(deviceId)) return null;
            try
            {
                var raw = await PwaApiServer.ScalarAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='" + PrefMode +
                    "' ORDER BY `id` DESC LIMIT 1;");
                if (!ZendeRixHelper.IsValidJson(raw)) return null;
                var obj = JObject.Parse(raw);
                // A device entry that is not a JSON object is treated as not configured.
                var mine = obj[deviceId] as JObject;
                return mine?.ToString(Formatting.None);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Upsert just this device's key into the shared JSON payload. UPDATE first
        /// (builds the key with JSON_SET, touching nothing else), INSERT only while
        /// the row doesn't exist yet.
        /// </summary>
        public static async Task<bool> SaveDeviceSettingsAsync(string deviceId, JObject settings)
        {
            if (!IsSafeDeviceId(deviceId)) return false;
            try
            {
                var payload = PwaApiServer.Es(settings.ToString(Formatting.None));
                // The id is quoted inside the JSON path so ids containing '-' still form one key.
                // IsSafeDeviceId has already limited it to letters, digits, '-' and '_', so it
                // can't close the quote. Example: "till-2" gives $."till-2".
                var path = "$.\"" + deviceId + "\"";
                // The CASE swaps a missing, invalid or non-object payload for an empty object
                // before JSON_SET, so this device's key can always be written. Other devices' keys
                // are kept only when the stored payload was already an object. The update touches
                // every row of this mode, while loading reads only the newest one.
                var n = await PwaApiServer.ExecAsync(
                    "UPDATE `pelbevan_pref` SET `moredetails`=JSON_SET(" +
                    "CASE WHEN JSON_VALID(`moredetails`) AND JSON_TYPE(`moredetails`)='OBJECT' THEN `moredetails` ELSE JSON_OBJECT() END," +
                    "'" + path + "',CAST('" + payload + "' AS JSON)) WHERE `mode`='" + PrefMode + "';", true);
                if (n == 0)
                {
                    await PwaApiServer.ExecAsync(
                        "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES " +
                        "('" + PrefMode + "',JSON_OBJECT('" + PwaApiServer.Es(deviceId) + "',CAST('" + payload + "' AS JSON)));", true);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validate one cashier's settings body and return plain normalised values
        /// only (never the body as-is). Unsafe input never reaches the database.
        /// </summary>
        public static JObject SanitizeSettings(string body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return null;
                var root = JObject.Parse(body);
                // Accepts either {"settings":{...}} or the bare settings object.
                var src = root["settings"] as JObject ?? root;
                string Text(string key, int max)
                {
                    var v = (string)src[key] ?? "";
                    return v.Length > max ? v.Substring(0, max) : v;
                }
                var method = ((string)src["method"] ?? "bluetooth").ToLowerInvariant();
                // Any method except "system" becomes bluetooth, and any width except 58 becomes
                // 80. Example: 57 becomes 80, and copies 9 becomes 5. A non-numeric or non-boolean
                // value throws on the cast, which makes the whole result null.
                if (method != "system") method = "bluetooth";
                var width = (int?)src["paperWidthMm"] ?? 80;
                if (width != 58) width = 80;
                var copies = (int?)src["copies"] ?? 1;
                copies = Math.Clamp(copies, 1, 5);
                return new JObject
                {
                    ["enabled"] = (bool?)src["enabled"] ?? false,
                    ["method"] = method,
                    ["kot"] = (bool?)src["kot"] ?? false,
                    ["invoice"] = (bool?)src["invoice"] ?? false,
                    ["paylater"] = (bool?)src["paylater"] ?? false,
                    ["paperWidthMm"] = width,
                    ["copies"] = copies,
                    ["printerId"] = Text("printerId", 128),
                    ["printerName"] = Text("printerName", 128),
                    ["deviceName"] = Text("deviceName", 128),
                    ["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// PDF → PNG raster bridge. When nothing registers this, the PDF itself is sent.
        /// First argument is the PDF bytes, second the target image width in pixels; the
        /// lists are PNG bytes, one per page, in order.
        /// </summary>
        public static Func<byte[], int, Task<List<byte[]>>> PdfRasterizer { get; set; }

        private static readonly TimeSpan JobTtl = TimeSpan.FromMinutes(10);
        private static readonly AsyncLocal<RequestContext> _current = new AsyncLocal<RequestContext>();
        private static readonly object _jobLock = new object();
        /// <summary>
        /// In-memory only, so queued jobs do not survive a restart. Device keys ignore case. All
        /// access goes through _jobLock.
        /// </summary>
        private static readonly Dictionary<string, List<DeviceJob>> _jobs =
            new Dictionary<string, List<DeviceJob>>(StringComparer.OrdinalIgnoreCase);

        // One bill at a time: a burst of saves must not render in parallel.
        private static readonly SemaphoreSlim _renderGate = new SemaphoreSlim(1, 1);

        public sealed class DevicePrefs
        {
            public bool Kot;
            public bool Invoice;
            public bool PayLater;

            public bool Wants(string kind) => kind switch
            {
                KindKot => Kot,
                KindInvoice => Invoice,
                KindPayLater => PayLater,
                _ => false,
            };

            public bool Any => Kot || Invoice || PayLater;
            public string DeviceId = "";
            public int DotWidth = 576;
            public int Copies = 1;
        }

        public sealed class RequestContext
        {
            public DevicePrefs Prefs = new DevicePrefs();

            /// <summary>
            /// The invoice number assigned by a save during this request
            /// (see <see cref="ReportSavedInvoice"/>); empty when nothing was reported.
            /// </summary>
            public string SavedInvoiceNo = "";
        }

        public sealed class DeviceJob
        {
            /// <summary>
            /// 32 hex digits without dashes. Ack matches ids case-insensitively.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
            public int Width;
            public string DeviceId = "";
            public string Kind = "";
            public string InvoiceNo = "";
            public string Title = "";

            /// <summary>"png" (one per page) or "pdf" (raster unavailable, printed as PDF).</summary>
            public string Format = "png";

            /// <summary>Sheets to deliver for this bill.</summary>
            public int Copies = 1;
            public List<string> Pages = new List<string>();
            /// <summary>
            /// Kept in UTC, because Sweep compares it with UtcNow and JobsJson labels it 'Z'.
            /// </summary>
            public DateTime CreatedAt = DateTime.UtcNow;
        }

        private static void Store(DeviceJob job)
        {
            lock (_jobLock)
            {
                // Expired jobs go before the new one is added. Overflow then drops the oldest job
                // by insertion order, keeping at most 20 per device.
                Sweep();
                if (!_jobs.TryGetValue(job.DeviceId, out var list))
                    _jobs[job.DeviceId] = list = new List<DeviceJob>();
                list.Add(job);
                while (list.Count > MaxJobsPerDevice) list.RemoveAt(0);
            }
        }

        private static void Sweep()
        {
            var cutoff = DateTime.UtcNow - JobTtl;
            // Keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            foreach (var id in _jobs.Keys.ToList())
            {
                var list = _jobs[id];
                list.RemoveAll(j => j.CreatedAt < cutoff);
                if (list.Count == 0) _jobs.Remove(id);
            }
        }

        public static List<DeviceJob> Peek(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return new List<DeviceJob>();
            lock (_jobLock)
            {
                Sweep();
                // A copy of the list is returned so callers can enumerate it outside the lock.
                // Peek never removes anything: a job stays until acked, pushed out, or ten minutes
                // old, so repeated polls return it again.
                return _jobs.TryGetValue(deviceId, out var list) ? list.ToList() : new List<DeviceJob>();
            }
        }

        public static int Ack(string deviceId, IEnumerable<string> jobIds)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return 0;
            var ids = new HashSet<string>(jobIds ?? Enumerable.Empty<string>(),
                                          StringComparer.OrdinalIgnoreCase);
            // No ids means nothing to remove, and the lock is not taken.
            if (ids.Count == 0) return 0;
            lock (_jobLock)
            {
                if (!_jobs.TryGetValue(deviceId, out var list)) return 0;
                var removed = list.RemoveAll(j => ids.Contains(j.Id));
                // An emptied device entry is dropped so the dictionary doesn't keep idle devices.
                if (list.Count == 0) _jobs.Remove(deviceId);
                return removed;
            }
        }

        // ---- hooks from the desktop print path ----

        public static Task OfferKotAsync(string jobType, string invoiceNo, string billFormat, string refMode)
        {
            var ctx = _current.Value;
            if (ctx == null || !ctx.Prefs.Wants(KindKot) || string.IsNullOrWhiteSpace(invoiceNo))
                return Task.CompletedTask;
            // Prefs are captured before Task.Run, so the background render does not read _current
            // after the request has moved on.
            var prefs = ctx.Prefs;
            var title = jobType switch
            {
                "KOTFirst" => "KOT",
                "KOTNew" => "Running order KOT",
                "KOTRunning" => "Running order KOT",
                "KOTCancel" => "Cancelled items KOT",
                "KOTVoid" => "Order cancelled KOT",
                _ => "KOT",
            };
            // Returns at once: rendering never holds up the save response.
            _ = Task.Run(async () =>
            {
                await _renderGate.WaitAsync();
                try
                {
                    var docs = new List<byte[]>();
                    // KOTFirst and KOTNew print added items, while KOTCancel and KOTVoid print
                    // cancelled ones. KOTRunning is neither.
                    var add = jobType == "KOTFirst" || jobType == "KOTNew";
                    var cancel = jobType == "KOTCancel" || jobType == "KOTVoid";
                    await cs.PrintBulid.PrintCoreKot(billFormat, "", "orders", invoiceNo,
                        true, null, "", null, refMode, add, cancel,
                        jobType == "KOTFirst", 0, "", false, docs);
                    await PublishAsync(prefs, KindKot, invoiceNo, title + " · " + invoiceNo, docs);
                }
                catch (Exception ex)
                {
                    await LogAsync(invoiceNo, "device KOT render failed: " + ex.Message);
                }
                finally
                {
                    // Released in finally so a failed render never blocks the gate for later
                    // bills.
                    _renderGate.Release();
                }
            });
            return Task.CompletedTask;
        }

        public static Task OfferBillAsync(string kind, string invoiceNo, string table, string billFormat)
        {
            var ctx = _current.Value;
            if (ctx == null || !ctx.Prefs.Wants(kind) || string.IsNullOrWhiteSpace(invoiceNo))
                return Task.CompletedTask;
            var prefs = ctx.Prefs;
            // Every kind except paylater is titled "Invoice". Wants lets only kot, invoice and
            // paylater through.
            var title = kind == KindPayLater ? "Pay Later bill" : "Invoice";
            _ = Task.Run(async () =>
            {
                await _renderGate.WaitAsync();
                try
                {
                    var docs = new List<byte[]>();
                    await cs.PrintBulid.PrintCoreBill(billFormat, "", table, invoiceNo,
                        true, false, null, null, docs, null);
                    await PublishAsync(prefs, kind, invoiceNo, title + " · " + invoiceNo, docs);
                }
                catch (Exception ex)
                {
                    await LogAsync(invoiceNo, "device " + kind + " render failed: " + ex.Message);
                }
                finally
                {
                    _renderGate.Release();
                }
            });
            return Task.CompletedTask;
        }

        // ---- render + publish ----

        private static async Task PublishAsync(DevicePrefs prefs, string kind,
                                               string invoiceNo, string title,
                                               List<byte[]> docs)
        {
            if (docs.Count == 0)
            {
                await LogAsync(invoiceNo, "device " + kind + " produced no document — nothing sent to " + prefs.DeviceId + ".");
                return;
            }
            var job = new DeviceJob
            {
                DeviceId = prefs.DeviceId,
                Kind = kind,
                InvoiceNo = invoiceNo,
                Title = title,
                Width = prefs.DotWidth,
                Copies = prefs.Copies,
            };
            // Read once so the whole job uses one rasteriser even if the property changes
            // mid-loop.
            var rasterizer = PdfRasterizer;
            foreach (var doc in docs)
            {
                // The cap counts pages across all documents of the job, and any extra pages are
                // dropped. Example: three 5-page documents give 12 pages, and the third loses its
                // last 3. A PDF fallback adds a whole document as one entry.
                if (job.Pages.Count >= MaxPagesPerJob) break;
                if (rasterizer != null)
                {
                    try
                    {
                        var pngs = await rasterizer(doc, prefs.DotWidth);
                        foreach (var png in pngs)
                        {
                            if (job.Pages.Count >= MaxPagesPerJob) break;
                            job.Pages.Add(Convert.ToBase64String(png));
                        }
                        // Skips the PDF fallback below. A rasteriser that throws falls through to
                        // it for this document only.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        await LogAsync(invoiceNo, "device " + kind + " rasterize failed (" + ex.Message + ") — sending PDF instead.");
                    }
                }
                // No rasteriser (or it failed): hand the phone's print-service the PDF.
                job.Format = "pdf";
                job.Pages.Add(Convert.ToBase64String(doc));
            }
            // Reached when the rasteriser returns empty lists for every document.
            if (job.Pages.Count == 0)
            {
                await LogAsync(invoiceNo, "device " + kind + " produced no printable page — nothing sent to " + prefs.DeviceId + ".");
                return;
            }
            Store(job);
            await LogAsync(invoiceNo, "device " + kind + " queued for " + prefs.DeviceId + " ("
                + job.Pages.Count + " " + job.Format + " page(s), " + prefs.DotWidth + " dots).");
        }

        public static string JobsJson(string deviceId) => JsonConvert.SerializeObject(new
        {
            jobs = Peek(deviceId).Select(j => new
            {
                id = j.Id,
                kind = j.Kind,
                title = j.Title,
                invoiceNo = j.InvoiceNo,
                format = j.Format,
                width = j.Width,
                copies = j.Copies,
                pages = j.Pages,
                createdAt = j.CreatedAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            }),
        });

        public static List<string> ParseAckIds(string body)
        {
            var ids = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return ids;
                var arr = JObject.Parse(body)["ids"] as JArray;
                if (arr == null) return ids;
                foreach (var t in arr)
                {
                    // Numbers convert to text. An object or array entry throws, which ends parsing
                    // but keeps the ids already collected.
                    var v = (string)t ?? "";
                    if (v.Length > 0) ids.Add(v);
                }
            }
            catch { }
            return ids;
        }

        private static async Task LogAsync(string invoiceNo, string message)
        {
            try
            {
                // Failures are swallowed so logging can never break a render or a queue step. The
                // time written is local, unlike job times.
                await PwaApiServer.ExecAsync(
                    "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES " +
                    "('PWA Device Print'," +
                    "'" + PelbeVanDb.MEs(invoiceNo) + " : " + PelbeVanDb.MEs(message) + "'," +
                    "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "');", false);
            }
            catch { }
        }
    }
}
