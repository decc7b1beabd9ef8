/*
 * Wraps the delivery platform's REST API for one configured chain and vendor: listing, reading and
 * updating orders, reading and setting the outlet's open status, and uploading the catalog. Each
 * public call builds a path and body and hands them to SendAsync, then parses the text reply with
 * Read into a typed DhApiResult, so failures come back as messages rather than exceptions.
 * SendAsync first checks ConfigError, then takes a bearer token from GetTokenAsync, which caches
 * it per instance and signs in again after expiry or after a 401. The HttpClient and JSON settings
 * are static and shared by all instances, while the token cache belongs to each instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Client for the Delivery Hero chain / vendor API. The app keeps the restaurant's OWN credentials, signs in once
    /// with the OAuth client-credentials grant, and keeps a single shared <see cref="HttpClient"/> because sockets —
    /// not requests — are what get exhausted.
    ///
    /// Calls are addressed by <see cref="Models.SettingsModel.DeliveryHeroSettings.ChainId"/> and, where they concern
    /// one restaurant, <see cref="Models.SettingsModel.DeliveryHeroSettings.VendorId"/>.
    /// </summary>
    public sealed class DeliveryHeroApi
    {
        /// <summary>
        /// Supplies the display name, settings, base URL and access key; the properties below read
        /// through it on every use, so a change in its settings is seen on the next call.
        /// </summary>
        private readonly DeliveryHeroPlatform _platform;

        internal DeliveryHeroApi(DeliveryHeroPlatform platform) => _platform = platform;

        /// <summary>
        /// Used as the prefix of every error message and stamped on returned orders as
        /// PlatformName.
        /// </summary>
        public string Via => _platform.Name;

        private Models.SettingsModel.DeliveryHeroSettings Settings => _platform.Settings;
        private string BaseUrl => _platform.BaseUrl;

        /// <summary>Shared client; each request is capped at 60 s.</summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // One serializer config used for both the request body and the JSON reads; unknown fields are ignored.
        private static readonly JsonSerializerSettings _json = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (_, e) => { e.ErrorContext.Handled = true; }   // one odd value must not sink the whole poll
        };
        /// <summary>
        /// Built from the same settings so that JObject.ToObject in Read converts values as
        /// leniently as JsonConvert does elsewhere.
        /// </summary>
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(_json);

        // ────────────────────────────────────────────────────────────────────
        // Config
        // ────────────────────────────────────────────────────────────────────

        public string ConfigError()
        {
            // The checks run in this order and only the first failure is reported; null means
            // every check passed.
            if (!Settings.Enable) return Via + " is switched off in Settings → Third Party.";
            if (!IntegrationAccess.IsAllowed(_platform.AccessKey))
                return Via + " is not enabled for this customer.";
            if (string.IsNullOrWhiteSpace(Settings.ClientId) || string.IsNullOrWhiteSpace(Settings.ClientSecret))
                return Via + " Client ID and Client Secret are not set.";
            if (string.IsNullOrWhiteSpace(Settings.ChainId))
                return Via + " Chain ID is not set.";
            if (string.IsNullOrWhiteSpace(Settings.VendorId))
                return Via + " Vendor ID is not set.";
            return null;
        }

        /// <summary>
        /// Re-runs all checks on each read, so it follows settings changes without any reset.
        /// </summary>
        public bool Active => ConfigError() == null;

        /// <summary>
        /// Trimmed and escaped so a stray space or a slash in the ID cannot change the request
        /// path.
        /// </summary>
        private string Chain => Uri.EscapeDataString(Settings.ChainId.Trim());

        private string Vendor => Uri.EscapeDataString(Settings.VendorId.Trim());

        // ────────────────────────────────────────────────────────────────────
        // Token — client_credentials, cached until shortly before expiry
        // ────────────────────────────────────────────────────────────────────

        private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// _tokenFor records which base URL, client ID and secret hash the cached token was issued
        /// for; a mismatch forces a new sign-in.
        /// </summary>
        private string _token = "", _tokenFor = "";
        private DateTime _tokenExpiresUtc = DateTime.MinValue;

        /// <summary>
        /// Clearing the text and expiry makes the next GetTokenAsync skip the cache and sign in
        /// again; _tokenFor is left as is, since an empty token already fails the cache check.
        /// </summary>
        public void ResetToken()
        {
            _token = "";
            _tokenExpiresUtc = DateTime.MinValue;
        }

        private async Task<DhApiResult<string>> GetTokenAsync(CancellationToken ct)
        {
            // The secret enters the key only as its hash, so editing any of the three values in
            // Settings makes the cached token unusable.
            string key = BaseUrl + "|" + Settings.ClientId.Trim() + "|" + Settings.ClientSecret.Trim().GetHashCode();
            // Fast path without the lock; once a token is cached most calls return here.
            if (_token.Length > 0 && _tokenFor == key && DateTime.UtcNow < _tokenExpiresUtc)
                return DhApiResult<string>.Ok(_token);

            await _tokenLock.WaitAsync(ct);
            try
            {
                // Checked again inside the lock because another caller may have signed in while
                // this one waited, so concurrent callers share a single sign-in.
                if (_token.Length > 0 && _tokenFor == key && DateTime.UtcNow < _tokenExpiresUtc)
                    return DhApiResult<string>.Ok(_token);

                // Credentials go as a form-encoded body, the format the client-credentials grant
                // uses.
                using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v2/oauth/token");
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"]    = "client_credentials",
                    ["client_id"]     = Settings.ClientId.Trim(),
                    ["client_secret"] = Settings.ClientSecret.Trim()
                });
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await _http.SendAsync(request, ct);
                // The body is read before the status check so that a failed sign-in can still
                // report the server's error text.
                string text = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    // A 429 gets fixed wording; other failures use whatever ErrorText can pull
                    // from the body.
                    string why = response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "too many sign-ins in a minute; try again shortly" : ErrorText(text);
                    // TrimEnd drops the trailing colon and space when the reason is empty, so a
                    // 401 with no body reads "... sign-in failed (401)".
                    return DhApiResult<string>.Fail(
                        $"{Via} sign-in failed ({(int)response.StatusCode}): {why}".TrimEnd(' ', ':'),
                        (int)response.StatusCode);
                }

                // A body that is not a token object deserializes to null or to an empty token, and
                // both are caught by the check below.
                var token = JsonConvert.DeserializeObject<DhToken>(text, _json);
                if (string.IsNullOrWhiteSpace(token?.AccessToken))
                    return DhApiResult<string>.Fail($"{Via} sign-in returned no access token.");

                _token = token.AccessToken;
                _tokenFor = key;
                // Expiry example: expires_in 3600 keeps the token for 3540 s; expires_in 60 gives
                // max(30, 0) = 30 s; a missing or zero value is taken as 3600. Subtracting 60 s
                // renews before the server's own expiry.
                int life = token.ExpiresIn > 0 ? token.ExpiresIn : 3600;
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(30, life - 60));
                return DhApiResult<string>.Ok(_token);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // The exception filter separates an HttpClient timeout, which raises
                // TaskCanceledException while the caller's token is still live, from a
                // cancellation the caller asked for.
                return DhApiResult<string>.Fail(Via + " did not answer in time.");
            }
            catch (Exception ex) { return DhApiResult<string>.Fail("Could not reach " + Via + ": " + ex.Message); }
            finally { _tokenLock.Release(); }
        }

        // ────────────────────────────────────────────────────────────────────
        // Transport — retry once on 401 with a fresh token
        // ────────────────────────────────────────────────────────────────────

        private string BuildUrl(string path, IReadOnlyDictionary<string, string> query)
        {
            // Example: path "/v2/x" with query {page: "2", note: null} gives BaseUrl +
            // "/v2/x?page=2"; if every value is null, no "?" is added.
            string url = BaseUrl + path;
            if (query != null)
            {
                // A null query value is skipped: Uri.EscapeDataString throws on null.
                var parts = query
                    .Where(kv => kv.Value != null)
                    .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))
                    .ToList();
                if (parts.Count > 0) url += "?" + string.Join("&", parts);
            }
            return url;
        }

        private async Task<DhApiResult<string>> SendAsync(HttpMethod method, string path, object body = null,
            IReadOnlyDictionary<string, string> query = null, CancellationToken ct = default)
        {
            // Configuration is checked before any sign-in, so an incomplete setup never leads to a
            // network call.
            string fault = ConfigError();
            if (fault != null) return DhApiResult<string>.Fail(fault);

            // Serialized once, before the loop, so the retry sends the same body; the request
            // message itself is rebuilt on each attempt because an HttpRequestMessage cannot be
            // sent twice.
            string json = body == null ? "" : JsonConvert.SerializeObject(body, _json);

            // At most two attempts: the second exists only for the 401 retry below, since every
            // other outcome returns from the first.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                DhApiResult<string> auth = await GetTokenAsync(ct);
                // A sign-in failure is passed on with its status code, so callers see, for
                // example, a 429 from the token endpoint.
                if (!auth.IsSuccess) return DhApiResult<string>.Fail(auth.Message, auth.StatusCode);

                try
                {
                    using var request = new HttpRequestMessage(method, BuildUrl(path, query));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Data);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (body != null)
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using HttpResponseMessage response = await _http.SendAsync(request, ct);
                    string text = await response.Content.ReadAsStringAsync(ct);

                    // Only the first 401 triggers the retry; a 401 on the second attempt falls
                    // through and is reported as refused credentials.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    { ResetToken(); continue; }            // token may have expired server-side; mint one and retry once

                    if (!response.IsSuccessStatusCode)
                    {
                        // Common statuses get fixed hints; for the rest, the body's own error text
                        // is used.
                        string why = response.StatusCode switch
                        {
                            HttpStatusCode.Unauthorized => "the credentials were refused",
                            HttpStatusCode.Forbidden    => "this client may not use that chain / vendor",
                            HttpStatusCode.NotFound     => "not found — check the Chain ID and Vendor ID",
                            HttpStatusCode.TooManyRequests => "too many requests; try again shortly",
                            _ => ErrorText(text)
                        };
                        return DhApiResult<string>.Fail($"{Via} {(int)response.StatusCode}: {why}".TrimEnd(' ', ':'),
                            (int)response.StatusCode);
                    }
                    // The body is returned unparsed; callers pass it to Read to get the typed
                    // result.
                    return DhApiResult<string>.Ok(text, (int)response.StatusCode);
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                { return DhApiResult<string>.Fail(Via + " did not answer in time."); }
                catch (Exception ex) { return DhApiResult<string>.Fail("Could not reach " + Via + ": " + ex.Message); }
            }
            return DhApiResult<string>.Fail(Via + " refused the credentials.", 401);
        }

        /// <summary>
        /// Converts a raw result into a typed one and keeps the status code; a failed input passes
        /// through with its message.
        /// </summary>
        private DhApiResult<T> Read<T>(DhApiResult<string> response) where T : class, new()
        {
            if (!response.IsSuccess) return DhApiResult<T>.Fail(response.Message, response.StatusCode);
            try
            {
                T value;
                // An empty body, such as a 204 reply, yields a default-constructed T instead of an
                // error.
                if (string.IsNullOrWhiteSpace(response.Data)) value = new T();
                else
                {
                    // DateParseHandling.None keeps date strings as plain strings in the JObject,
                    // so they are converted only once, in ToObject, under the shared settings.
                    using var reader = new JsonTextReader(new StringReader(response.Data))
                    { DateParseHandling = DateParseHandling.None };
                    // Only a JSON object is accepted; a top-level array or scalar throws and
                    // becomes a failed result through the catch below.
                    var jo = JToken.ReadFrom(reader) as JObject
                             ?? throw new JsonException("expected a JSON object");
                    value = jo.ToObject<T>(_serializer) ?? new T();
                }
                return DhApiResult<T>.Ok(value, response.StatusCode);
            }
            catch (Exception ex)
            { return DhApiResult<T>.Fail(Via + " sent an answer PelbeVan could not read: " + ex.Message, response.StatusCode); }
        }

        /// <summary>
        /// Turns a DH error body into readable text: the top message plus up to five per-field problems on the
        /// SAME line. Falls back to the raw body, cut at 300 characters.
        /// </summary>
        internal static string ErrorText(string content)
        {
            // An empty reason here is then removed from the callers' messages by their TrimEnd.
            if (string.IsNullOrWhiteSpace(content)) return "";
            try
            {
                JToken token = JToken.Parse(content);
                var parts = new List<string>();
                // Only the first non-empty string among these names is used, so "message" wins
                // over "error_description" and so on down the list.
                foreach (string name in new[] { "message", "error_description", "error", "detail", "title" })
                {
                    JToken item = token[name];
                    if (item is { Type: JTokenType.String } && item.ToString().Length > 0)
                    { parts.Add(item.ToString()); break; }
                }
                // Each of these may be a list of strings, a list of objects with field and message
                // or description, or an object mapping field to problem; at most five entries are
                // taken from each.
                foreach (string name in new[] { "errors", "details", "fields" })
                {
                    if (token[name] is JArray array)
                        parts.AddRange(array.Take(5).Select(e =>
                            e.Type == JTokenType.String ? e.ToString()
                            : string.Join(": ", new[] { e["field"]?.ToString(), e["message"]?.ToString() ?? e["description"]?.ToString() }
                                .Where(x => !string.IsNullOrWhiteSpace(x)))));
                    else if (token[name] is JObject map)
                        parts.AddRange(map.Properties().Take(5).Select(p => $"{p.Name}: {p.Value}"));
                }
                // Example: {"message":"Invalid","errors":[{"field":"sku","message":"missing"}]}
                // yields "Invalid — sku: missing"; a text that repeats appears only once.
                parts = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
                if (parts.Count > 0) return string.Join(" — ", parts);
            }
            catch { }
            // Reached when the body is not JSON, a lookup throws, or nothing usable was found.
            return content.Length <= 300 ? content : content[..300];
        }

        // ────────────────────────────────────────────────────────────────────
        // Orders
        // ────────────────────────────────────────────────────────────────────

        private static string Iso(DateTime local) =>
            local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lists the vendor's orders placed within the given LOCAL window, paging through up to 40 pages of 500.
        /// If a later page fails, the orders already received are returned with the error as message.
        /// </summary>
        public async Task<DhApiResult<List<DhOrder>>> ListOrdersAsync(DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
        {
            // The window is limited to the last 60 days; a wider window is clipped rather than failed.
            DateTime limit = DateTime.Now.AddDays(-60).AddMinutes(5);
            // Example: a request reaching 90 days back starts at now minus 60 days plus 5 minutes
            // instead; on the next line, an end time in the future becomes now.
            if (fromLocal < limit) fromLocal = limit;
            if (toLocal > DateTime.Now) toLocal = DateTime.Now;

            var all = new List<DhOrder>();
            // Pages are numbered from 1; at 500 per page, the 40-page cap stops at 20000 orders.
            for (int page = 1; page <= 40; page++)
            {
                var query = new Dictionary<string, string>
                {
                    ["start_time"] = Iso(fromLocal), ["end_time"] = Iso(toLocal),
                    ["page_size"]  = 500.ToString(CultureInfo.InvariantCulture),
                    ["page"]       = page.ToString(CultureInfo.InvariantCulture),
                };

                DhApiResult<string> raw = await SendAsync(HttpMethod.Get,
                    $"/v2/chains/{Chain}/vendors/{Vendor}/orders", null, query, ct);
                DhApiResult<DhOrdersPage> result = Read<DhOrdersPage>(raw);
                if (!result.IsSuccess)
                {
                    // A failure on the first page is a plain failure; a later one returns success
                    // with a message, so callers must check Message as well as IsSuccess.
                    if (page == 1) return DhApiResult<List<DhOrder>>.Fail(result.Message, result.StatusCode);
                    return new DhApiResult<List<DhOrder>>
                        { IsSuccess = true, Data = all, Message = result.Message }; // keep what already arrived
                }

                // A page without an orders field counts as empty and ends the loop.
                List<DhOrder> orders = result.Data.Orders ?? new List<DhOrder>();
                all.AddRange(orders);

                // Stops on an empty page or once the reported page count is reached; Math.Max
                // makes a missing or zero TotalPages mean a single page.
                if (orders.Count == 0 || page >= Math.Max(1, result.Data.TotalPages)) break;
            }

            // The same order can come back on more than one page; the last copy seen wins.
            List<DhOrder> keptOrders = all
                .Where(o => !string.IsNullOrWhiteSpace(o.OrderId))
                .GroupBy(o => o.OrderId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();
            // Orders with a blank ID were dropped before grouping; each order that remains is
            // marked with this platform's name.
            foreach (DhOrder o in keptOrders) o.PlatformName = Via;
            return DhApiResult<List<DhOrder>>.Ok(keptOrders);
        }

        /// <summary>
        /// Orders are addressed under the chain only, without the vendor segment.
        /// </summary>
        public async Task<DhApiResult<DhOrder>> GetOrderAsync(string orderId, CancellationToken ct = default)
        {
            DhApiResult<string> raw = await SendAsync(HttpMethod.Get,
                "/v2/chains/" + Chain + "/orders/" + Uri.EscapeDataString(orderId), null, null, ct);
            // Read fails on a body that is not an object; on success, Stamp sets PlatformName.
            return Stamp(Read<DhOrder>(raw));
        }

        /// <summary>
        /// Sets the platform name on the returned order if there is one; a failed result passes
        /// through unchanged.
        /// </summary>
        private DhApiResult<DhOrder> Stamp(DhApiResult<DhOrder> result) { if (result.Data != null) result.Data.PlatformName = Via; return result; }

        /// <summary>
        /// Turns each line into what the order update expects back. A line whose status is NOT_FOUND, REPLACED or
        /// ADDITION is sent as it came; anything else goes back IN_CART. A weighed line sends its quantity as a
        /// weight in KG, any other line as a unit quantity.
        /// </summary>
        internal static List<DhOrderItemUpdate> ItemsForUpdate(DhOrder order) =>
            order.Items.Select(item =>
            {
                // The status is matched case-insensitively, but the value sent is always the
                // upper-case form; a null status counts as IN_CART.
                string status = (item.Status ?? "").ToUpperInvariant() switch
                {
                    "NOT_FOUND" => "NOT_FOUND", "REPLACED" => "REPLACED", "ADDITION" => "ADDITION",
                    _ => "IN_CART"
                };

                // Blank IDs, SKUs and replaced IDs become null, and with NullValueHandling.Ignore
                // they are then left out of the JSON; a zero or negative unit price is left out
                // the same way.
                return new DhOrderItemUpdate
                {
                    Id = string.IsNullOrWhiteSpace(item.Id) ? null : item.Id,
                    Sku = string.IsNullOrWhiteSpace(item.Sku) ? null : item.Sku,
                    Status = status,
                    ReplacedId = string.IsNullOrWhiteSpace(item.ReplacedId) ? null : item.ReplacedId,
                    Pricing = new DhPricingUpdate
                    {
                        PricingType = item.ByWeight ? "KG" : "UNIT",
                        Quantity = item.ByWeight ? null : item.Quantity,
                        Weight = item.ByWeight ? item.Quantity : null,
                        UnitPrice = item.UnitPrice > 0 ? item.UnitPrice : null,
                    }
                };
            }).ToList();

        /// <summary>
        /// Sets the status of an order, sending every line back with it. A cancelling status carries a reason,
        /// ITEM_UNAVAILABLE when none is given. Returns the order as the platform sends it back.
        /// </summary>
        public async Task<DhApiResult<DhOrder>> UpdateOrderStatusAsync(DhOrder order, string status, string cancelReason = null, CancellationToken ct = default)
        {
            // The whole item list is always sent, built from the order as held locally.
            DhOrderUpdate update = new DhOrderUpdate
            {
                OrderId = order.OrderId,
                Status = status,
                Items = ItemsForUpdate(order),
                Cancellation = DhStatus.IsCancelled(status) ? new DhCancellationUpdate { Reason = cancelReason ?? "ITEM_UNAVAILABLE" } : null
            };

            // Sent as PUT to the same chain-level order path that GetOrderAsync reads.
            DhApiResult<string> raw = await SendAsync(HttpMethod.Put,
                "/v2/chains/" + Chain + "/orders/" + Uri.EscapeDataString(order.OrderId), update, null, ct);
            return Stamp(Read<DhOrder>(raw));
        }

        // ────────────────────────────────────────────────────────────────────
        // Outlet status
        // ────────────────────────────────────────────────────────────────────

        public async Task<DhApiResult<DhVendorStatus>> GetOutletStatusAsync(CancellationToken ct = default)
        {
            // Reads the vendor's current status; TestConnectionAsync uses this call as its probe.
            DhApiResult<string> raw = await SendAsync(HttpMethod.Get,
                $"/v2/chains/{Chain}/vendors/{Vendor}/status", null, null, ct);
            return Read<DhVendorStatus>(raw);
        }

        /// <summary>
        /// Opens or closes the outlet. A closed reason is sent for any status other than OPEN, and the reopening
        /// time only for CLOSED_UNTIL.
        /// </summary>
        public async Task<DhApiResult<DhVendorStatus>> SetOutletStatusAsync(string status, string closedReason = null,
            DateTime? closedUntilLocal = null, CancellationToken ct = default)
        {
            // The status is sent exactly as given, while the OPEN and CLOSED_UNTIL checks below
            // ignore case.
            var body = new JObject { ["status"] = status };
            // A blank reason is left out even for a closing status.
            if (!string.Equals(status, "OPEN", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(closedReason))
                body["closed_reason"] = closedReason;
            // A reopening time given with any other status is ignored; for CLOSED_UNTIL it is
            // converted from local time to UTC by Iso.
            if (string.Equals(status, "CLOSED_UNTIL", StringComparison.OrdinalIgnoreCase) && closedUntilLocal.HasValue)
                body["closed_until"] = Iso(closedUntilLocal.Value);

            DhApiResult<string> raw = await SendAsync(HttpMethod.Put,
                $"/v2/chains/{Chain}/vendors/{Vendor}/status", body, null, ct);
            return Read<DhVendorStatus>(raw);
        }

        // ────────────────────────────────────────────────────────────────────
        // Catalog
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Uploads the catalog in batches of 5000 products, one job per batch. On a failed batch the jobs already
        /// started are returned with the error.
        /// </summary>
        public async Task<DhApiResult<List<DhJob>>> UpdateCatalogAsync(IReadOnlyList<DhCatalogProduct> products, CancellationToken ct = default)
        {
            var jobs = new List<DhJob>();
            // An empty list sends nothing and succeeds with no jobs.
            if (products.Count == 0) return DhApiResult<List<DhJob>>.Ok(jobs);

            const int batch = 5000;
            // Example: 12000 products give batches 0–4999, 5000–9999 and 10000–11999, so three
            // PUTs and three jobs.
            for (int i = 0; i < products.Count; i += batch)
            {
                var update = new DhCatalogUpdate { Products = products.Skip(i).Take(batch).ToList() };
                DhApiResult<string> raw = await SendAsync(HttpMethod.Put,
                    $"/v2/chains/{Chain}/vendors/{Vendor}/catalog", update, null, ct);
                DhApiResult<DhJob> job = Read<DhJob>(raw);
                if (!job.IsSuccess)
                {
                    // Unlike ListOrdersAsync, a partial failure here is reported with IsSuccess
                    // false, with the jobs already started in Data.
                    if (jobs.Count == 0) return DhApiResult<List<DhJob>>.Fail(job.Message, job.StatusCode);
                    return new DhApiResult<List<DhJob>>
                        { IsSuccess = false, Data = jobs, Message = job.Message, StatusCode = job.StatusCode };
                }
                jobs.Add(job.Data);
            }
            return DhApiResult<List<DhJob>>.Ok(jobs);
        }

        /// <summary>Signs in afresh and reads the outlet status.</summary>
        public async Task<DhApiResult<string>> TestConnectionAsync()
        {
            // Dropping the token makes this test sign in with the current credentials instead of
            // reusing a cached token.
            ResetToken();
            DhApiResult<DhVendorStatus> status = await GetOutletStatusAsync();
            // Display comes from the vendor status; "reachable" is used when the response has
            // none.
            return status.IsSuccess
                ? DhApiResult<string>.Ok(status.Data?.Display ?? "reachable")
                : DhApiResult<string>.Fail(status.Message, status.StatusCode);
        }
    }
}
