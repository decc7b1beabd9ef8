/*
 * Client for the Flipkart seller REST API. Each public call builds its request through
 * ExecuteAsync, which reads the flipkart settings, gets a bearer token from GetAccessTokenAsync
 * and sends JSON. The RestResponse is then mapped by ParseWrapped (typed data) or ParseBare
 * (status only) into a FlipkartApiResponse. The token and its expiry sit in static fields shared
 * by every caller; they are refreshed under a one-slot semaphore and cleared by ResetAccessToken.
 * Settings problems, a missing token and HTTP failures come back as real or hand-built responses,
 * which the parsers turn into Status "error" with a message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Flipkart Seller API client.
    /// Auth: Basic (app id + secret) against OAuth token endpoint.
    /// Non-2xx responses are surfaced as Status="error" instead of throwing.
    /// </summary>
    public class FlipkartHelper
    {
        /// <summary>
        /// Public list of shipment state names. Only the state given to CheckOrdersAsync is sent to
        /// the API, and ChangeOrderStatusAsync acts on PACKED and CANCELLED alone.
        /// </summary>
        public static string[] OrderStatus = { "APPROVED", "PACKING_IN_PROGRESS", "PACKED", "READY_TO_DISPATCH", "FORM_GENERATED", "PICKUP_COMPLETE", "SHIPPED", "DELIVERED", "CANCELLED", "RETURN_REQUESTED", "RETURNED" };

        public const string ContentTypeJson = "application/json";

        /// <summary>
        /// Token cache shared across all threads. The expiry is in UTC and starts at MinValue, so
        /// the first call always fetches a token.
        /// </summary>
        private static string _cachedAccessToken;
        private static DateTime _accessTokenExpiresAt = DateTime.MinValue;
        /// <summary>
        /// Lets one token fetch run at a time. The unlocked cache check before it keeps the common
        /// path free of waiting.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The Sandbox setting picks the host here and in ApiBase, so token and API calls go to the
        /// same environment.
        /// </summary>
        private static string TokenUrl(bool sandbox) =>
            sandbox ? "https://sandbox-api.flipkart.net/oauth-service/oauth/token"
                    : "https://api.flipkart.net/oauth-service/oauth/token";

        private static string ApiBase(bool sandbox) =>
            sandbox ? "https://sandbox-api.flipkart.net/sellers/" : "https://api.flipkart.net/sellers/";

        #region OAuth

        /// <summary>
        /// Returns the cached token while it has more than 60 seconds left; otherwise it requests a
        /// client-credentials token with Basic auth. It returns null on missing credentials, a
        /// failed request, an empty or unusable body, or any exception inside the try. ExecuteAsync
        /// turns that null into a 401 response.
        /// </summary>
        private static async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            var settings = SettingsModel._PelbevanSet.ecom.flipkart;
            if (string.IsNullOrWhiteSpace(settings.AppId) || string.IsNullOrWhiteSpace(settings.AppSecret))
                return null;

            // Example: a token fetched at 10:00 with ExpiresIn 3600 is reused until 10:59:00, and
            // the next call after that refreshes it.
            if (!string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _accessTokenExpiresAt - TimeSpan.FromSeconds(60))
                return _cachedAccessToken;

            // WaitAsync is outside the try, so a cancelled wait propagates without reaching the
            // finally and releasing a slot it never took.
            await _tokenLock.WaitAsync(cancellationToken);
            try
            {
                // Checked again after acquiring the lock, because another caller may have stored a
                // fresh token during the wait.
                if (!string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _accessTokenExpiresAt - TimeSpan.FromSeconds(60))
                    return _cachedAccessToken;

                var client = new RestClient(TokenUrl(settings.Sandbox));
                var request = new RestRequest("", Method.Get);
                // The Basic credential is base64 of the UTF-8 text "AppId:AppSecret". Grant type
                // and scope go in the query string, and the true flag has RestSharp encode them.
                var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.AppId + ":" + settings.AppSecret));
                request.AddHeader("Authorization", "Basic " + auth);
                request.AddQueryParameter("grant_type", "client_credentials", true);
                request.AddQueryParameter("scope", "Seller_Api", true);

                var response = await client.ExecuteAsync(request, cancellationToken);
                if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
                    return null;

                var tokenResponse = JsonConvert.DeserializeObject<FlipkartTokenResponse>(response.Content);
                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                    return null;

                _cachedAccessToken = tokenResponse.AccessToken;
                // An ExpiresIn of zero or below falls back to 86000 seconds. With the 60-second
                // margin, such a token is reused for 85940 seconds.
                _accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn > 0 ? tokenResponse.ExpiresIn : 86000);
                return _cachedAccessToken;
            }
            catch
            {
                // Any exception inside the try, including a token body that is not JSON, yields
                // null rather than reaching the caller.
                return null;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns of the cached or
                // failed token.
                _tokenLock.Release();
            }
        }

        /// <summary>Forces the next request to fetch a fresh token.</summary>
        public static void ResetAccessToken()
        {
            // Clearing the token and resetting the expiry makes both cache checks fail, so the
            // next call goes to the token endpoint. This is done without taking _tokenLock.
            _cachedAccessToken = null;
            _accessTokenExpiresAt = DateTime.MinValue;
        }

        #endregion

        #region HTTP

        /// <summary>
        /// Checks Enable and the credentials first and returns hand-built responses: 400 when
        /// disabled, 401 for missing credentials or token. Callers parse these the same way as real
        /// replies. A leading slash on resourcePath is trimmed so the path appends to the sellers
        /// base.
        /// </summary>
        private static async Task<RestResponse> ExecuteAsync(Method method, string resourcePath, object body = null,
            IReadOnlyDictionary<string, string> queryParams = null, CancellationToken cancellationToken = default)
        {
            var settings = SettingsModel._PelbevanSet.ecom.flipkart;
            if (!settings.Enable)
                return new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "Flipkart integration is disabled in settings." };
            if (string.IsNullOrWhiteSpace(settings.AppId) || string.IsNullOrWhiteSpace(settings.AppSecret))
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "Flipkart application id/secret is not configured." };

            var accessToken = await GetAccessTokenAsync(cancellationToken);
            if (string.IsNullOrEmpty(accessToken))
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "Unable to obtain Flipkart access token. Verify application id and secret." };

            // A new RestClient is made per call, against the base that matches the sandbox
            // setting.
            var client = new RestClient(ApiBase(settings.Sandbox));
            var request = new RestRequest(resourcePath.TrimStart('/'), method);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("Content-Type", ContentTypeJson);
            request.AddHeader("Accept", ContentTypeJson);
            // The body is serialized as JSON only when given; the GET calls pass null.
            if (body != null)
                request.AddJsonBody(body);
            if (queryParams != null)
            {
                foreach (var kv in queryParams)
                {
                    // Entries with null values are skipped, so optional filters can be passed in
                    // without checks.
                    if (kv.Value != null) request.AddQueryParameter(kv.Key, kv.Value);
                }
            }

            // POST goes through ExecutePostAsync; every other verb goes through ExecuteAsync, with
            // the method already set on the request.
            return method == Method.Post
                ? await client.ExecutePostAsync(request, cancellationToken)
                : await client.ExecuteAsync(request, cancellationToken);
        }

        /// <summary>
        /// Returns error on a null response, a failed status, or an empty or non-JSON body.
        /// Otherwise it deserializes the whole body when payloadPath is empty, or the token
        /// selected by that path (for example "payload" selects root.payload). Deserialization
        /// exceptions become the message.
        /// </summary>
        private static FlipkartApiResponse<T> ParseWrapped<T>(RestResponse response, string payloadPath = "") where T : class
        {
            var wrapper = new FlipkartApiResponse<T>();
            if (response == null) { wrapper.Status = "error"; wrapper.Message = "No response."; return wrapper; }

            if (!response.IsSuccessful)
            {
                wrapper.Status = "error";
                // A 401 gets a fixed credentials message. Otherwise the API's error text comes
                // first; because ExtractErrorMessage returns null only for a null body,
                // RestSharp's ErrorMessage and then the status name are reached only in that case.
                wrapper.Message = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Flipkart auth failed. Verify app id/secret."
                    : ExtractErrorMessage(response.Content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
                return wrapper;
            }

            // A successful reply with an empty body is still reported as an error here.
            if (string.IsNullOrWhiteSpace(response.Content) || !ZendeRixHelper.IsValidJson(response.Content))
            {
                wrapper.Status = "error"; wrapper.Message = "Invalid response."; return wrapper;
            }

            try
            {
                if (string.IsNullOrEmpty(payloadPath))
                {
                    wrapper.Data = JsonConvert.DeserializeObject<T>(response.Content);
                }
                else
                {
                    var root = JObject.Parse(response.Content);
                    var payload = root.SelectToken(payloadPath);
                    // A missing path ends as an error naming the path, instead of leaving Data
                    // null with Status success.
                    if (payload == null) { wrapper.Status = "error"; wrapper.Message = "Missing '" + payloadPath + "' in response."; return wrapper; }
                    wrapper.Data = payload.ToObject<T>();
                }
                wrapper.Status = "success";
                return wrapper;
            }
            catch (Exception ex)
            {
                wrapper.Status = "error"; wrapper.Message = ex.Message; return wrapper;
            }
        }

        /// <summary>
        /// Used where the reply body is not needed: any response RestSharp marks successful counts,
        /// whatever its content. Failure messages follow the same order as in ParseWrapped.
        /// </summary>
        private static FlipkartApiResponse ParseBare(RestResponse response)
        {
            var wrapper = new FlipkartApiResponse();
            if (response == null) { wrapper.Status = "error"; wrapper.Message = "No response."; return wrapper; }
            if (response.IsSuccessful) { wrapper.Status = "success"; return wrapper; }
            wrapper.Status = "error";
            wrapper.Message = response.StatusCode == HttpStatusCode.Unauthorized
                ? "Flipkart auth failed. Verify app id/secret."
                : ExtractErrorMessage(response.Content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
            return wrapper;
        }

        /// <summary>
        /// Returns the errorMessage value, or else errors, as compact JSON text, so a string keeps
        /// its quotes: {"errorMessage":"x"} gives "x" with the quotes. Non-JSON text, JSON without
        /// those keys, or a top-level array (JObject.Parse throws) comes back as the raw content.
        /// </summary>
        private static string ExtractErrorMessage(string content)
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
                return content;
            try
            {
                var errorToken = JObject.Parse(content);
                var msg = errorToken["errorMessage"] ?? errorToken["errors"];
                if (msg != null) return msg.ToString(Formatting.None);
            }
            catch { }
            return content;
        }

        #endregion

        #region Orders

        /// <summary>
        /// Search/filter orders. Status and order date are sent to the API (50 most recent, newest first);
        /// order id, phone and email are filtered locally.
        /// </summary>
        public static async Task<FlipkartApiResponse<FlipkartShipmentsSearchData>> CheckOrdersAsync(string invoiceId = null,
            string phone = null, string email = null, string dateFrom = null, string dateTo = null,
            string status = null, int? branchId = null, CancellationToken cancellationToken = default)
        {
            // A blank status or "All" adds no state filter, and orderDate is added only when a
            // date is given. Example: status "PACKED" with no dates sends filter
            // {shipmentStates:["PACKED"]}, pageSize 50 and orderDate descending.
            var filterDict = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
                filterDict["shipmentStates"] = new[] { status };

            var orderDate = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(dateFrom))
                orderDate["fromDate"] = dateFrom;
            if (!string.IsNullOrWhiteSpace(dateTo))
                orderDate["toDate"] = dateTo;
            if (orderDate.Count > 0)
                filterDict["orderDate"] = orderDate;

            var shipmentsFilter = new Dictionary<string, object>
            {
                { "filter", filterDict },
                { "pagination", new { pageSize = 50 } },
                { "sort", new { field = "orderDate", order = "desc" } }
            };

            // Only one page of up to 50 shipments is requested, so the local filters below search
            // within those results only.
            var response = await ExecuteAsync(Method.Post, "v3/shipments/filter", shipmentsFilter, null, cancellationToken);
            var result = ParseWrapped<FlipkartShipmentsSearchData>(response, "");

            // Each filter is a case-insensitive substring match applied in turn; invoiceId matches
            // either OrderId or ShipmentId. TotalCount is replaced by the number left after
            // filtering.
            if (result.IsSuccess && result.Data != null)
            {
                // Client-side filtering by order id, phone and email.
                if (!string.IsNullOrWhiteSpace(invoiceId)) result.Data.Shipments = result.Data.Shipments.Where(s => (s.OrderId ?? "").Contains(invoiceId, StringComparison.OrdinalIgnoreCase) || (s.ShipmentId ?? "").Contains(invoiceId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (!string.IsNullOrWhiteSpace(phone)) result.Data.Shipments = result.Data.Shipments.Where(s => (s.CustomerDisplayPhone ?? "").Contains(phone, StringComparison.OrdinalIgnoreCase)).ToList();
                if (!string.IsNullOrWhiteSpace(email)) result.Data.Shipments = result.Data.Shipments.Where(s => (s.BuyerEmail ?? "").Contains(email, StringComparison.OrdinalIgnoreCase)).ToList();
                result.Data.TotalCount = result.Data.Shipments.Count;
            }

            return result;
        }

        public static async Task<FlipkartApiResponse<FlipkartShipment>> GetOrderDetailsAsync(string shipmentId,
            CancellationToken cancellationToken = default)
        {
            // The whole response body is deserialized as a single shipment.
            var response = await ExecuteAsync(Method.Get, "v3/shipments/" + shipmentId, null, null, cancellationToken);
            return ParseWrapped<FlipkartShipment>(response, "");
        }

        /// <summary>
        /// Update shipment status. Supported states:
        /// PACKED (pack API), CANCELLED (cancel API). Any other state returns an error.
        /// </summary>
        public static async Task<FlipkartApiResponse> ChangeOrderStatusAsync(string shipmentId, string newStatus,
            string reason = null, CancellationToken cancellationToken = default)
        {
            // Matching ignores case. A null status becomes empty and falls to the default error
            // without any HTTP call. A cancel sends the reason, or SELLER_CANCELLED, as
            // reasonCode.
            switch ((newStatus ?? "").ToUpperInvariant())
            {
                case "CANCELLED":
                    var cancelReq = new { shipments = new[] { new { shipmentId = shipmentId, reasonCode = reason ?? "SELLER_CANCELLED" } } };
                    return ParseBare(await ExecuteAsync(Method.Post, "v3/shipments/cancellations", cancelReq, null, cancellationToken));
                case "PACKED":
                    var packReq = new { shipments = new[] { new { shipmentId = shipmentId } } };
                    return ParseBare(await ExecuteAsync(Method.Post, "v3/shipments/packs", packReq, null, cancellationToken));
                default:
                    return new FlipkartApiResponse { Status = "error", Message = "Flipkart does not support a direct API transition to '" + newStatus + "'. Use Seller Dashboard for that state." };
            }
        }

        #endregion

        #region Listings

        public static async Task<FlipkartApiResponse> UpdateListingAsync(FlipkartListingUpdateRequest request,
            CancellationToken cancellationToken = default)
        {
            // Sent as PUT, with the single request wrapped in a one-item listings array.
            var response = await ExecuteAsync(Method.Put, "listings/v3/update", new { listings = new[] { request } }, null, cancellationToken);
            return ParseBare(response);
        }

        public static async Task<FlipkartApiResponse> UnpublishListingAsync(string sku, CancellationToken cancellationToken = default)
        {
            // Moves one SKU to state ARCHIVED through the archive endpoint.
            var request = new { updates = new[] { new { sku = sku, state = "ARCHIVED" } } };
            return ParseBare(await ExecuteAsync(Method.Post, "listings/v3/archive", request, null, cancellationToken));
        }

        public static async Task<FlipkartApiResponse> UpdateStockAsync(string sku, int quantity,
            string locationId = null, CancellationToken cancellationToken = default)
        {
            // An explicit locationId takes precedence over the configured one. An empty string
            // argument is not replaced by the setting, so it reaches the error below. Example: a
            // null argument with setting "L1" sends locationId "L1" with a single sku and quantity
            // entry.
            var loc = locationId ?? SettingsModel._PelbevanSet.ecom.flipkart.LocationId ?? "";
            if (string.IsNullOrWhiteSpace(loc))
                return new FlipkartApiResponse { Status = "error", Message = "Flipkart location id is not configured." };
            var request = new { inventories = new[] { new { locationId = loc, inventory = new[] { new { sku = sku, quantity = quantity } } } } };
            return ParseBare(await ExecuteAsync(Method.Post, "skus/inventory", request, null, cancellationToken));
        }

        #endregion

        #region Health

        /// <summary>Cheap round-trip that confirms the OAuth app credentials are valid.</summary>
        public static async Task<bool> ValidateAccessAsync(CancellationToken cancellationToken = default)
        {
            // Only shows that a token is cached or can be fetched; unlike ExecuteAsync, it does
            // not check the Enable setting.
            var token = await GetAccessTokenAsync(cancellationToken);
            return !string.IsNullOrEmpty(token);
        }

        #endregion
    }
}
