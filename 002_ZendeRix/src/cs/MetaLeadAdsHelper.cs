/*
 * Pulls lead-form submissions from the Graph API into the `leads` table. SyncAsync checks the
 * settings and resolves which forms to read, from an explicit list or the page's active forms. It
 * makes sure a "Meta" lead source row exists, then SyncFormAsync pages through each form's leads.
 * ProcessLeadAsync skips leads whose id is already stored and inserts the others as JSON built by
 * MapLeadToModel and ApplyMetaField. The settings object is shared state: LastSyncedUtc is read as
 * a watermark and advanced only after an error-free run, and LastSyncStatus records the outcome.
 * StartAutoPollIfEnabled runs a background loop that calls SyncAsync on an interval, and
 * StopAutoPoll cancels that loop.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static class MetaLeadAdsHelper
    {
        /// <summary>
        /// One client shared by every Graph request made through GetJsonAsync; a request slower
        /// than 30 seconds fails and is reported as an error for that form or discovery step.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private const string DefaultApiVersion = "v23.0";
        private const string MetaLeadSourceName = "Meta";

        /// <summary>
        /// Flag that is 0 or 1, swapped atomically so concurrent callers start at most one poll
        /// loop until StopAutoPoll resets it.
        /// </summary>
        private static int _autoPollStarted = 0;
        private static CancellationTokenSource _autoPollCts;

        /// <summary>
        /// Only the started flag guards entry; the enable, token and page-id checks happen on every
        /// pass inside the loop. A loop started while the integration is disabled keeps waking and
        /// begins syncing once the settings allow it.
        /// </summary>
        public static void StartAutoPollIfEnabled()
        {
            if (Interlocked.CompareExchange(ref _autoPollStarted, 1, 0) != 0)
                return;

            _autoPollCts = new CancellationTokenSource();
            var ct = _autoPollCts.Token;

            Task.Run(async () =>
            {
                // The first sync waits 30 seconds; cancelling during this wait ends the task
                // quietly.
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); } catch { return; }

                while (!ct.IsCancellationRequested)
                {
                    int intervalMinutes;
                    // Any exception from a sync is swallowed so one bad run cannot end the loop,
                    // and the SyncResult is discarded; status is still written to the settings by
                    // SyncAsync.
                    try
                    {
                        var s = ZendeRix.Models.SettingsModel._PelbevanSet?.ecom?.metaLeadAds;
                        if (s != null && s.Enable && !string.IsNullOrEmpty(s.AccessToken) && !string.IsNullOrEmpty(s.PageId))
                            await SyncAsync(ct).ConfigureAwait(false);
                    }
                    catch { }

                    // The interval is re-read after every pass, so settings changes apply from the
                    // next wait, with a 5-minute floor and a default of 15 when unset: a setting
                    // of 2 becomes 5.
                    intervalMinutes = Math.Max(5, ZendeRix.Models.SettingsModel._PelbevanSet?.ecom?.metaLeadAds?.CheckIntervalMinutes ?? 15);

                    // Cancellation during the wait throws, and the catch leaves the loop.
                    try { await Task.Delay(TimeSpan.FromMinutes(intervalMinutes), ct).ConfigureAwait(false); }
                    catch { break; }
                }
            }, ct);
        }

        /// <summary>
        /// Resetting the flag after cancelling lets StartAutoPollIfEnabled create a fresh loop; the
        /// old loop stops at its next delay or cancellation check.
        /// </summary>
        public static void StopAutoPoll()
        {
            try { _autoPollCts?.Cancel(); } catch { }
            _autoPollCts = null;
            Interlocked.Exchange(ref _autoPollStarted, 0);
        }

        /// <summary>
        /// Totals summed across all forms in one SyncAsync call; Skipped counts duplicates and
        /// leads without an id.
        /// </summary>
        public sealed class SyncResult
        {
            public bool Success { get; set; }
            public int Inserted { get; set; }
            public int Skipped { get; set; }
            public string Message { get; set; } = "";
        }
        /// <summary>
        /// The checks run in order. Failures before form discovery return without touching
        /// LastSyncStatus, while later failures record it through Fail. A cancellation seen between
        /// forms throws out of this method, but one raised inside SyncFormAsync is caught below and
        /// counted as a form error.
        /// </summary>
        public static async Task<SyncResult> SyncAsync(CancellationToken cancellationToken = default)
        {
            var settings = SettingsModel._PelbevanSet?.ecom?.metaLeadAds;
            if (settings == null)
            {
                return Fail("Meta Lead Ads settings unavailable.");
            }

            if (!settings.Enable)
            {
                return Fail("Meta Lead Ads integration is disabled.");
            }

            if (string.IsNullOrWhiteSpace(settings.AccessToken))
            {
                return Fail("Meta access token is required.");
            }

            // Either value is enough; when both are set, ResolveFormIdsAsync uses FormIds and
            // ignores PageId.
            if (string.IsNullOrWhiteSpace(settings.PageId) && string.IsNullOrWhiteSpace(settings.FormIds))
            {
                return Fail("Either Page ID or Form ID(s) must be provided.");
            }

            var apiVersion = string.IsNullOrWhiteSpace(settings.ApiVersion) ? DefaultApiVersion : settings.ApiVersion.Trim();
            // Every form is filtered by this same starting watermark, so the order of forms does
            // not affect which leads are fetched.
            var sinceUtc = settings.LastSyncedUtc;
            List<string> formIds;
            try
            {
                formIds = await ResolveFormIdsAsync(settings, apiVersion, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return Fail($"Form discovery failed: {ex.Message}", settings);
            }

            if (formIds.Count == 0)
            {
                return Fail("No lead forms found for the given Page.", settings);
            }

            // Runs before any insert; failures inside it are swallowed, so the sync goes on even
            // if the source row could not be written.
            await EnsureMetaLeadSourceExistsAsync().ConfigureAwait(false);

            int inserted = 0;
            int skipped = 0;
            // Starting from the old watermark means the new value can only stay the same or move
            // forward.
            var newestSeen = sinceUtc;
            var errors = new List<string>();

            foreach (var formId in formIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var (i, s, max) = await SyncFormAsync(formId, settings.AccessToken, apiVersion, sinceUtc, cancellationToken).ConfigureAwait(false);
                    inserted += i;
                    skipped += s;
                    if (max > newestSeen) newestSeen = max;
                }
                catch (Exception ex)
                {
                    // A failing form does not stop the rest, and leads it inserted before failing
                    // stay in the table; the duplicate check stops them from being inserted twice
                    // on the next run.
                    errors.Add($"Form {formId}: {ex.Message}");
                }
            }

            // The watermark moves only to the newest created_time actually seen, and only when
            // every form synced without error.
            if (errors.Count == 0) settings.LastSyncedUtc = newestSeen;
            // For example, three inserts and two duplicates with no errors give "OK — 3 new, 2
            // skipped"; LastSyncStatus prefixes it with a local-time stamp.
            var statusMsg = errors.Count == 0
                ? $"OK — {inserted} new, {skipped} skipped"
                : $"Partial — {inserted} new, {skipped} skipped, {errors.Count} form error(s): {string.Join(" | ", errors)}";
            settings.LastSyncStatus = $"{DateTime.Now:yyyy-MM-dd HH:mm} — {statusMsg}";

            return new SyncResult
            {
                Success = errors.Count == 0,
                Inserted = inserted,
                Skipped = skipped,
                Message = statusMsg
            };
        }

        /// <summary>
        /// An explicit list is split on commas, semicolons and whitespace, then de-duplicated, so
        /// "12, 34;12" gives ["12", "34"]. Otherwise one request lists the page's forms, up to 100,
        /// and keeps only those whose status is ACTIVE, compared case-insensitively; paging.next is
        /// not followed here.
        /// </summary>
        private static async Task<List<string>> ResolveFormIdsAsync(
            SettingsModel.MetaLeadAdsSettings settings,
            string apiVersion,
            CancellationToken ct)
        {
            if (!string.IsNullOrWhiteSpace(settings.FormIds))
            {
                return settings.FormIds
                    .Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .Distinct()
                    .ToList();
            }

            var url = $"https://graph.facebook.com/{apiVersion}/{settings.PageId}/leadgen_forms" +
                      $"?fields=id,name,status&limit=100&access_token={Uri.EscapeDataString(settings.AccessToken)}";

            var json = await GetJsonAsync(url, ct).ConfigureAwait(false);
            var data = json["data"] as JArray;
            // A response without a data array yields an empty list, which SyncAsync reports as "No
            // lead forms found".
            if (data == null) return new List<string>();

            return data
                .Where(t => string.Equals((string)t["status"], "ACTIVE", StringComparison.OrdinalIgnoreCase))
                .Select(t => (string)t["id"])
                .Where(id => !string.IsNullOrEmpty(id))
                .Cast<string>()
                .ToList();
        }

        /// <summary>
        /// Follows paging.next links until none is returned, so a form with many leads is read 100
        /// at a time. The returned time is the newest parsed created_time, or sinceUtc if none is
        /// newer.
        /// </summary>
        private static async Task<(int inserted, int skipped, DateTime newestSeen)> SyncFormAsync(
            string formId,
            string accessToken,
            string apiVersion,
            DateTime sinceUtc,
            CancellationToken ct)
        {
            int inserted = 0, skipped = 0;
            var newest = sinceUtc;

            var url = BuildLeadsUrl(formId, accessToken, apiVersion, sinceUtc);

            while (!string.IsNullOrEmpty(url))
            {
                ct.ThrowIfCancellationRequested();

                var json = await GetJsonAsync(url, ct).ConfigureAwait(false);
                if (json["data"] is JArray data)
                {
                    foreach (var leadJ in data.OfType<JObject>())
                    {
                        var (isNew, createdUtc) = await ProcessLeadAsync(leadJ, formId).ConfigureAwait(false);
                        if (isNew) inserted++; else skipped++;
                        if (createdUtc.HasValue && createdUtc.Value > newest)
                            newest = createdUtc.Value;
                    }
                }

                // When there is no next link the URL becomes empty, which ends the loop.
                url = (string)json.SelectToken("paging.next") ?? "";
            }

            return (inserted, skipped, newest);
        }
        /// <summary>
        /// The created_time filter is added only when a watermark exists; the default
        /// DateTime.MinValue fetches every lead on the form. GREATER_THAN is strict, so a lead
        /// stamped exactly at the watermark is not fetched again.
        /// </summary>
        private static string BuildLeadsUrl(string formId, string accessToken, string apiVersion, DateTime sinceUtc)
        {
            var sb = new StringBuilder();
            sb.Append("https://graph.facebook.com/").Append(apiVersion)
              .Append('/').Append(formId).Append("/leads");
            sb.Append("?fields=id,created_time,form_id,ad_id,adset_id,campaign_id,platform,field_data");
            sb.Append("&limit=100");

            if (sinceUtc > DateTime.MinValue)
            {
                // The watermark is treated as UTC whatever its Kind and sent as Unix seconds
                // inside a JSON filter that is URL-escaped.
                long since = new DateTimeOffset(sinceUtc, TimeSpan.Zero).ToUnixTimeSeconds();
                string filter = $"[{{\"field\":\"created_time\",\"operator\":\"GREATER_THAN\",\"value\":{since}}}]";
                sb.Append("&filtering=").Append(Uri.EscapeDataString(filter));
            }

            sb.Append("&access_token=").Append(Uri.EscapeDataString(accessToken));
            return sb.ToString();
        }
        /// <summary>
        /// Returns whether a row was inserted and the parsed creation time. A lead with no id
        /// returns (false, null), so the caller counts it as skipped and it cannot move the
        /// watermark.
        /// </summary>
        private static async Task<(bool inserted, DateTime? createdUtc)> ProcessLeadAsync(JObject lead, string formId)
        {
            var metaLeadId = (string)lead["id"] ?? "";
            if (string.IsNullOrEmpty(metaLeadId)) return (false, null);

            DateTime? createdUtc = null;
            // Parsed with the invariant culture and normalized to UTC, with an input lacking an
            // offset taken as UTC. If parsing fails the time stays null, so this lead does not
            // advance the watermark.
            if (DateTime.TryParse((string)lead["created_time"] ?? "", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsedUtc))
                createdUtc = parsedUtc;

            // Duplicates are found by the MetaLeadId stored inside the JSON column; any non-zero
            // id means the lead already exists and it is skipped.
            var dupCheck = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(MAX(id), 0) FROM leads " +
                "WHERE COALESCE(`moredetails`->>'$.MetaLeadId', '') = '" + PelbeVanDb.MEs(metaLeadId) + "'", "", false).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(dupCheck) && dupCheck != "0")
                return (false, createdUtc);

            var model = MapLeadToModel(lead, formId, metaLeadId, createdUtc);
            // The new row's idx is one more than the current highest id and is stored inside the
            // JSON.
            var nextId = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(id), 0)+1 FROM leads", "", false).ConfigureAwait(false);
            model.idx = nextId;

            // The flag is true only while the model is serialized and is reset in finally, even if
            // serialization throws.
            LeadsModel.SuppressMobileSideEffects = true;
            string json;
            try
            {
                json = JsonConvert.SerializeObject(model, ZendeRixHelper.JsonSettings);
            }
            finally
            {
                LeadsModel.SuppressMobileSideEffects = false;
            }

            // The inserted row carries only the moredetails JSON.
            await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO leads (moredetails) VALUES ('" + PelbeVanDb.MEs(json) + "')", "", "").ConfigureAwait(false);

            return (true, createdUtc);
        }
        /// <summary>
        /// Date and StatusDate use the lead's creation time converted to local time, or the current
        /// time when it was not parsed. Notes collect the import marker, ad metadata and unmapped
        /// fields, and are joined with newlines into Note.
        /// </summary>
        private static LeadsModel MapLeadToModel(JObject lead, string formId, string metaLeadId, DateTime? createdUtc)
        {
            var model = new LeadsModel
            {
                Source = MetaLeadSourceName,
                MetaLeadId = metaLeadId,
                MetaFormId = formId,
                MetaCreatedTime = createdUtc,
                Date = (createdUtc ?? DateTime.UtcNow).ToLocalTime(),
                StatusDate = (createdUtc ?? DateTime.UtcNow).ToLocalTime().ToString("yyyy-MM-dd")
            };

            var notes = new List<string>();
            notes.Add("Imported from Meta Lead Ads");

            if (!string.IsNullOrEmpty(formId)) notes.Add("Form ID: " + formId);
            var adId = (string)lead["ad_id"] ?? "";
            var campaign = (string)lead["campaign_id"] ?? "";
            var platform = (string)lead["platform"] ?? "";
            if (!string.IsNullOrEmpty(adId)) notes.Add("Ad ID: " + adId);
            if (!string.IsNullOrEmpty(campaign)) notes.Add("Campaign ID: " + campaign);
            if (!string.IsNullOrEmpty(platform)) notes.Add("Platform: " + platform);

            if (lead["field_data"] is JArray fieldData)
            {
                foreach (var f in fieldData.OfType<JObject>())
                {
                    var name = ((string)f["name"] ?? "").Trim();
                    var value = ExtractFieldValue(f);
                    if (string.IsNullOrEmpty(value)) continue;

                    ApplyMetaField(model, name, value, notes);
                }
            }

            model.Note = string.Join("\n", notes);
            return model;
        }

        /// <summary>
        /// Joins non-empty values with ", ", so ["a", "", "b"] gives "a, b". A missing or empty
        /// values array gives "", and the caller skips that field.
        /// </summary>
        private static string ExtractFieldValue(JObject f)
        {
            if (!(f["values"] is JArray values) || values.Count == 0) return "";
            return string.Join(", ",
                values.Select(v => (string)v ?? "").Where(s => !string.IsNullOrEmpty(s)));
        }
        /// <summary>
        /// Field names are matched case-insensitively, and for most fields the first value wins.
        /// first_name and last_name build up FullName: with FullName "A", a last_name of "B" gives
        /// "A B", and a value already contained in FullName is ignored.
        /// </summary>
        private static void ApplyMetaField(LeadsModel model, string name, string value, List<string> notes)
        {
            switch (name.ToLowerInvariant())
            {
                case "full_name":
                case "name":
                    if (string.IsNullOrEmpty(model.FullName)) model.FullName = value;
                    break;

                case "first_name":
                    if (string.IsNullOrEmpty(model.FullName)) model.FullName = value;
                    else if (!model.FullName.Contains(value, StringComparison.OrdinalIgnoreCase))
                        model.FullName = (value + " " + model.FullName).Trim();
                    break;

                case "last_name":
                    if (string.IsNullOrEmpty(model.FullName)) model.FullName = value;
                    else if (!model.FullName.Contains(value, StringComparison.OrdinalIgnoreCase))
                        model.FullName = (model.FullName + " " + value).Trim();
                    break;

                case "email":
                    if (string.IsNullOrEmpty(model.Email)) model.Email = value;
                    break;

                case "phone":
                case "phone_number":
                    if (string.IsNullOrEmpty(model.Mobile)) model.Mobile = value;
                    break;

                case "company_name":
                case "company":
                    if (string.IsNullOrEmpty(model.CompanyName)) model.CompanyName = value;
                    break;

                case "city":
                case "address":
                case "street_address":
                    // The first of city, address or street_address fills Address, and any later
                    // one is kept in the notes as "name: value".
                    if (string.IsNullOrEmpty(model.Address)) model.Address = value;
                    else notes.Add($"{name}: {value}");
                    break;

                case "state":
                    // Later state or country values are dropped, not noted.
                    if (string.IsNullOrEmpty(model.State)) model.State = value;
                    break;

                case "country":
                    if (string.IsNullOrEmpty(model.Country)) model.Country = value;
                    break;

                default:
                    // Unrecognized fields are kept in the notes under their trimmed original name.
                    notes.Add($"{name}: {value}");
                    break;
            }
        }
        /// <summary>
        /// Counts LeadSource preference rows whose Source is "Meta" and inserts one with a new
        /// 32-hex-digit id when none exist; errors are swallowed so the sync is not blocked.
        /// </summary>
        private static async Task EnsureMetaLeadSourceExistsAsync()
        {
            try
            {
                var exists = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(COUNT(*), 0) FROM pelbevan_pref " +
                    "WHERE mode='LeadSource' AND COALESCE(`moredetails`->>'$.Source', '') = '" + MetaLeadSourceName + "'", "", false).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(exists) && exists != "0") return;

                var m = new LeadSource { Source = MetaLeadSourceName, idd = Guid.NewGuid().ToString("N") };
                var json = JsonConvert.SerializeObject(m, ZendeRixHelper.JsonSettings);
                await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('LeadSource','" + PelbeVanDb.MEs(json) + "')", "", "").ConfigureAwait(false);
            }
            catch { }
        }
        /// <summary>
        /// The body is read before the status check so a Graph error message can be raised in place
        /// of a bare status. A 400 with no message gives "HTTP 400", and a successful response that
        /// is not JSON makes Parse throw.
        /// </summary>
        private static async Task<JObject> GetJsonAsync(string url, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var graphMsg = TryExtractGraphError(body);
                throw new InvalidOperationException(graphMsg ?? $"HTTP {(int)resp.StatusCode}");
            }
            return JObject.Parse(body);
        }

        /// <summary>
        /// Returns null when the body is not JSON or has no error.message, so the caller falls back
        /// to the status code.
        /// </summary>
        private static string TryExtractGraphError(string body)
        {
            try
            {
                var j = JObject.Parse(body);
                return (string)j.SelectToken("error.message");
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes LastSyncStatus only when settings are passed; Inserted and Skipped stay 0.
        /// </summary>
        private static SyncResult Fail(string message, SettingsModel.MetaLeadAdsSettings settings = null)
        {
            if (settings != null)
                settings.LastSyncStatus = $"{DateTime.Now:yyyy-MM-dd HH:mm} — {message}";
            return new SyncResult { Success = false, Message = message };
        }
    }
}
