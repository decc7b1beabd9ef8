/*
 * Reads and updates the seller's Amazon orders over HTTP. Every API call goes through SendAsync,
 * which checks the settings, gets an access token from AccessTokenAsync and turns any HTTP error,
 * unreadable body or exception into a failed result. The token, the account it belongs to and its
 * expiry are static, shared by every call and guarded by a one-slot semaphore. CheckOrdersAsync
 * either hands a single order id to GetOrderDetailsAsync or pages through the order search, and
 * ChangeOrderStatusAsync reuses GetOrderDetailsAsync to build a shipment confirmation.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The seller's Amazon orders through the Selling Partner API, with the account in the
    /// e-commerce settings (SettingsModel._PelbevanSet.ecom.amazon: RefreshToken, LwaClientId,
    /// LwaClientSecret, MarketplaceIds, Region). The refresh token is exchanged for an access token
    /// (kept until shortly before it runs out) that goes with every call as x-amz-access-token. A
    /// call never throws: failures come back as a result with IsSuccess false and the message.
    /// </summary>
    public static class AmazonSpApiHelper
    {
        /// <summary>
        /// The Login with Amazon endpoint where the refresh token is traded for an access token.
        /// </summary>
        private const string LwaTokenUrl = "https://api.amazon.com/auth/o2/token";

        /// <summary>The order statuses Amazon reports.</summary>
        public static readonly IReadOnlyList<string> OrderStatus = new[]
        {
            AmazonOrderStatus.Pending, AmazonOrderStatus.Unshipped, AmazonOrderStatus.PartiallyShipped,
            AmazonOrderStatus.Shipped, AmazonOrderStatus.Canceled, AmazonOrderStatus.Unfulfillable,
            AmazonOrderStatus.InvoiceUnconfirmed, AmazonOrderStatus.PendingAvailability
        };

        /// <summary>
        /// One client for every request; a request running past 60 seconds throws, and SendAsync
        /// reports that as a failure.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Lets only one caller check or refresh the token at a time, so concurrent calls do not
        /// each sign in.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new(1, 1);
        private static string _accessToken = "";
        private static DateTime _tokenExpiresUtc = DateTime.MinValue;
        /// <summary>
        /// The client id and refresh token the cached token was issued for; changing either in the
        /// settings forces a new sign-in.
        /// </summary>
        private static string _tokenFor = "";

        /// <summary>
        /// Null when any step of the settings chain is missing.
        /// </summary>
        private static SettingsModel.Amazonsettings? Settings => SettingsModel._PelbevanSet?.ecom?.amazon;

        /// <summary>
        /// The region is trimmed and upper-cased, so " eu" picks the EU host; any other value gives
        /// null, which ConfigError reports.
        /// </summary>
        private static string? EndpointOf(string? region) => (region ?? "").Trim().ToUpperInvariant() switch
        {
            "NA" => "https://sellingpartnerapi-na.amazon.com",
            "EU" => "https://sellingpartnerapi-eu.amazon.com",
            "FE" => "https://sellingpartnerapi-fe.amazon.com",
            _ => null
        };

        /// <summary>
        /// Comma-separated ids with blank entries dropped: "A1, ,B2" gives two ids.
        /// </summary>
        private static List<string> Marketplaces(SettingsModel.Amazonsettings s)
            => (s.MarketplaceIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>Why Amazon can't be called; null when it can.</summary>
        public static string? ConfigError()
        {
            // Checks run in order and the first failure is the message returned.
            var s = Settings;
            if (s == null || !s.Enable) return "Amazon is not enabled.";
            if (string.IsNullOrWhiteSpace(s.RefreshToken) || string.IsNullOrWhiteSpace(s.LwaClientId) || string.IsNullOrWhiteSpace(s.LwaClientSecret))
                return "Amazon refresh token, client id and client secret must be set.";
            if (Marketplaces(s).Count == 0) return "Amazon marketplace id is not set.";
            if (EndpointOf(s.Region) == null) return "Amazon region must be NA, EU or FE.";
            return null;
        }

        private static async Task<(string? Token, string Error)> AccessTokenAsync(SettingsModel.Amazonsettings s, CancellationToken ct)
        {
            await _tokenLock.WaitAsync(ct);
            try
            {
                string key = s.LwaClientId + "|" + s.RefreshToken;
                // The cached token is reused only when it was issued for the same account and has
                // not passed its expiry.
                if (_tokenFor == key && _accessToken.Length > 0 && DateTime.UtcNow < _tokenExpiresUtc)
                    return (_accessToken, "");
                using var req = new HttpRequestMessage(HttpMethod.Post, LwaTokenUrl)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = s.RefreshToken.Trim(),
                        ["client_id"] = s.LwaClientId.Trim(),
                        ["client_secret"] = s.LwaClientSecret.Trim()
                    })
                };
                using var resp = await _http.SendAsync(req, ct);
                string text = await resp.Content.ReadAsStringAsync(ct);
                JObject? json = null;
                // A body that is not JSON leaves json null, and the failure message then falls
                // back to the status code.
                try { json = JObject.Parse(text); } catch (JsonException) { }
                string? token = (string?)json?["access_token"];
                if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(token))
                    return (null, (string?)json?["error_description"] ?? $"Amazon sign-in failed ({(int)resp.StatusCode}).");
                // A missing expires_in counts as an hour.
                int seconds = (int?)json?["expires_in"] ?? 3600;
                _accessToken = token;
                _tokenFor = key;
                // Expiry is brought forward by a minute so a token is not used at its very end,
                // but never to less than 60 seconds: 3600 gives 3540 seconds, 90 gives 60.
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, seconds - 60));
                return (token, "");
            }
            finally
            {
                // Released in finally so a failed or cancelled sign-in does not block later calls.
                _tokenLock.Release();
            }
        }

        private static async Task<AmazonApiResult<JToken>> SendAsync(HttpMethod method, string pathAndQuery, object? body = null, CancellationToken ct = default)
        {
            // The settings are checked before any token request, so a missing setting never causes
            // a sign-in call.
            var error = ConfigError();
            if (error != null) return AmazonApiResult<JToken>.Fail(error);
            // Not null here, since ConfigError returned null.
            var s = Settings!;
            try
            {
                var (token, tokenError) = await AccessTokenAsync(s, ct);
                if (token == null) return AmazonApiResult<JToken>.Fail(tokenError);
                using var req = new HttpRequestMessage(method, EndpointOf(s.Region) + pathAndQuery);
                req.Headers.Add("x-amz-access-token", token);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                    req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(req, ct);
                string text = await resp.Content.ReadAsStringAsync(ct);
                JToken? json = null;
                // An empty body leaves json null; a successful call then yields an empty JObject.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try { json = JToken.Parse(text); } catch (JsonException) { }
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // Uses the first message in Amazon's errors array when there is one, else the
                    // status code and reason.
                    string msg = json?["errors"]?.FirstOrDefault()?["message"]?.ToString() ?? $"Amazon returned {(int)resp.StatusCode} {resp.ReasonPhrase}";
                    return AmazonApiResult<JToken>.Fail(msg);
                }
                // A success returns the payload member when the body has one, else the whole body.
                return AmazonApiResult<JToken>.Ok(json?["payload"] ?? json ?? new JObject());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation asked for by the caller counts as Cancelled; an HttpClient
                // timeout falls to the general handler below.
                return AmazonApiResult<JToken>.Fail("Cancelled.");
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and token failures all end here as their message.
                return AmazonApiResult<JToken>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Local midnight of the given day converted to UTC; "" when the day does not parse.
        /// </summary>
        private static string IsoStart(string? day) => DateTime.TryParse(day, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : "";

        /// <summary>
        /// The orders placed from purchasedAfter (a day, "yyyy-MM-dd") to the end of purchasedBefore,
        /// of one status (null: every status), narrowed to one order id, a buyer phone or e-mail when
        /// given. Every page of the search is read.
        /// </summary>
        public static async Task<AmazonApiResult<AmazonOrdersResponse>> CheckOrdersAsync(
            string? invoiceId = null, string? phone = null, string? email = null,
            string? purchasedAfter = null, string? purchasedBefore = null, string? status = null,
            CancellationToken cancellationToken = default)
        {
            // An order id skips the search altogether: phone, e-mail, dates and status are
            // ignored, and the single order comes back as a one-item list.
            if (!string.IsNullOrWhiteSpace(invoiceId))
            {
                var one = await GetOrderDetailsAsync(invoiceId.Trim(), cancellationToken);
                if (!one.IsSuccess) return AmazonApiResult<AmazonOrdersResponse>.Fail(one.Message);
                var list = one.Data == null ? new List<AmazonOrder>() : new List<AmazonOrder> { one.Data };
                return AmazonApiResult<AmazonOrdersResponse>.Ok(new AmazonOrdersResponse { Orders = list, TotalOrders = list.Count });
            }

            var s = Settings;
            string after = IsoStart(purchasedAfter);
            // Without a valid start day the search starts from local midnight yesterday.
            if (after.Length == 0) after = DateTime.Today.AddDays(-1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The marketplace entry must stay first, because later pages rebuild their path from
            // query[0].
            var query = new List<string>
            {
                "MarketplaceIds=" + Uri.EscapeDataString(string.Join(",", s == null ? new List<string>() : Marketplaces(s))),
                "CreatedAfter=" + Uri.EscapeDataString(after)
            };
            // The end bound is midnight after the given day and is sent only when at least three
            // minutes old, leaving a margin over Amazon's limit; otherwise the search has no upper
            // bound.
            if (DateTime.TryParse(purchasedBefore, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var before))
            {
                // Amazon refuses a bound less than two minutes in the past.
                var end = before.Date.AddDays(1).ToUniversalTime();
                var latest = DateTime.UtcNow.AddMinutes(-3);
                if (end < latest)
                    query.Add("CreatedBefore=" + Uri.EscapeDataString(end.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            }
            if (!string.IsNullOrWhiteSpace(status)) query.Add("OrderStatuses=" + Uri.EscapeDataString(status));
            // E-mail goes to Amazon as a filter, but phone is not sent and is matched only after
            // all pages are read.
            if (!string.IsNullOrWhiteSpace(email)) query.Add("BuyerEmail=" + Uri.EscapeDataString(email.Trim()));

            var orders = new List<AmazonOrder>();
            string? next = null;
            // At most 50 pages are read; orders beyond them are not fetched.
            for (int page = 0; page < 50; page++)
            {
                // The first page sends every filter; later pages send only the marketplace ids and
                // the NextToken from the previous answer.
                string path = "/orders/v0/orders?" + (next == null ? string.Join("&", query)
                    : "MarketplaceIds=" + query[0].Substring("MarketplaceIds=".Length) + "&NextToken=" + Uri.EscapeDataString(next));
                var r = await SendAsync(HttpMethod.Get, path, ct: cancellationToken);
                // A failed page fails the whole search, and the orders read so far are dropped.
                if (!r.IsSuccess) return AmazonApiResult<AmazonOrdersResponse>.Fail(r.Message);
                orders.AddRange(r.Data?["Orders"]?.ToObject<List<AmazonOrder>>() ?? new List<AmazonOrder>());
                next = (string?)r.Data?["NextToken"];
                if (string.IsNullOrEmpty(next)) break;
            }

            if (!string.IsNullOrWhiteSpace(phone))
            {
                // Phones are compared by digits only, matching when the buyer's digits end with
                // the typed ones: "12-34" matches "+9 1234". A typed phone with no digits matches
                // no order.
                string digits = new string(phone.Where(char.IsDigit).ToArray());
                orders = orders.Where(o => digits.Length > 0 && new string((o.BuyerPhone ?? "").Where(char.IsDigit).ToArray()).EndsWith(digits)).ToList();
            }
            return AmazonApiResult<AmazonOrdersResponse>.Ok(new AmazonOrdersResponse { Orders = orders, TotalOrders = orders.Count });
        }

        /// <summary>One order with its lines.</summary>
        public static async Task<AmazonApiResult<AmazonOrder>> GetOrderDetailsAsync(string amazonOrderId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(amazonOrderId)) return AmazonApiResult<AmazonOrder>.Fail("No Amazon order id.");
            string id = Uri.EscapeDataString(amazonOrderId.Trim());
            var r = await SendAsync(HttpMethod.Get, "/orders/v0/orders/" + id, ct: cancellationToken);
            if (!r.IsSuccess) return AmazonApiResult<AmazonOrder>.Fail(r.Message);
            var order = r.Data?.ToObject<AmazonOrder>();
            // An answer with no AmazonOrderId counts as no order.
            if (order == null || string.IsNullOrEmpty(order.AmazonOrderId)) return AmazonApiResult<AmazonOrder>.Fail("Amazon returned no order.");
            // Lines come from a second call; if it fails the order is still returned, just without
            // lines from it.
            var items = await SendAsync(HttpMethod.Get, "/orders/v0/orders/" + id + "/orderItems", ct: cancellationToken);
            if (items.IsSuccess)
                order.Items = items.Data?["OrderItems"]?.ToObject<List<AmazonOrderItem>>() ?? new List<AmazonOrderItem>();
            return AmazonApiResult<AmazonOrder>.Ok(order);
        }

        /// <summary>
        /// Changes an order's status. Amazon lets a seller change it only by confirming the
        /// shipment of an unshipped order (Shipped: its unshipped lines, shipped now); every other
        /// status is Amazon's to set, so it is refused with the reason.
        /// </summary>
        public static async Task<AmazonApiResult<bool>> ChangeOrderStatusAsync(string amazonOrderId, string newStatus)
        {
            if (string.IsNullOrWhiteSpace(amazonOrderId)) return AmazonApiResult<bool>.Fail("No Amazon order id.");
            string id = Uri.EscapeDataString(amazonOrderId.Trim());
            var s = Settings;
            // Used when the fetched order carries no marketplace id of its own.
            string marketplace = s == null ? "" : Marketplaces(s).FirstOrDefault() ?? "";
            if (string.Equals(newStatus, AmazonOrderStatus.Shipped, StringComparison.OrdinalIgnoreCase))
            {
                // The order is read again for its lines and marketplace.
                var order = await GetOrderDetailsAsync(amazonOrderId);
                if (!order.IsSuccess || order.Data == null) return AmazonApiResult<bool>.Fail(order.Message);
                // Each line ships what is ordered minus already shipped, and lines with nothing
                // left are left out: 3 ordered and 1 shipped sends 2. The order id stands as the
                // tracking number with carrier Other.
                var body = new
                {
                    marketplaceId = string.IsNullOrEmpty(order.Data.MarketplaceId) ? marketplace : order.Data.MarketplaceId,
                    packageDetail = new
                    {
                        packageReferenceId = "1",
                        carrierCode = "Other",
                        trackingNumber = order.Data.AmazonOrderId,
                        shipDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        orderItems = order.Data.Items.Select(i => new { orderItemId = i.OrderItemId, quantity = Math.Max(0, i.QuantityOrdered - i.QuantityShipped) })
                            .Where(i => i.quantity > 0).ToList()
                    }
                };
                // Sent without a cancellation token, so this call can only end by finishing,
                // failing or timing out.
                var r = await SendAsync(HttpMethod.Post, "/orders/v0/orders/" + id + "/shipmentConfirmation", body);
                return r.IsSuccess ? AmazonApiResult<bool>.Ok(true) : AmazonApiResult<bool>.Fail(r.Message);
            }
            // Any status other than Shipped is refused without contacting Amazon.
            return AmazonApiResult<bool>.Fail($"Amazon does not let a seller set an order to {newStatus}; only Shipped can be set from here.");
        }
    }
}
