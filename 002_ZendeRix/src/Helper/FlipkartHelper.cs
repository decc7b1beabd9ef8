/*
 * Wraps the Flipkart seller REST API for orders, listings and stock. Each public call builds a
 * JSON body and hands it to ExecuteAsync, which checks the settings at _PelbevanSet.ecom.flipkart,
 * gets a bearer token through GetAccessTokenAsync and sends the request on a RestClient cached per
 * base URL. ParseWrapped turns the raw response into a FlipkartApiResponse and deserializes a
 * payload; ParseBare only reports success or an error text built by ExtractErrorMessage. The token
 * and its expiry are static, shared by all callers and refreshed under a one-slot semaphore, and
 * the Sandbox setting picks the host for every request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.Helper
{
    public class FlipkartHelper
    {
        /// <summary>
        /// Shipment state names; ChangeOrderStatusAsync can request only CANCELLED and PACKED
        /// directly, and CheckOrdersAsync passes its status argument through as one shipmentStates
        /// entry.
        /// </summary>
        public static string[] OrderStatus = new string[]
        {
            "APPROVED",
            "PACKING_IN_PROGRESS",
            "PACKED",
            "READY_TO_DISPATCH",
            "FORM_GENERATED",
            "PICKUP_COMPLETE",
            "SHIPPED",
            "DELIVERED",
            "CANCELLED",
            "RETURN_REQUESTED",
            "RETURNED"
        };

        public const string ContentTypeJson = "application/json";

        /// <summary>
        /// Shared by every caller in the process; stays null until a token fetch succeeds and is
        /// cleared by ResetAccessToken.
        /// </summary>
        private static string _cachedAccessToken;
        /// <summary>
        /// DateTime.MinValue marks the token as already expired, so the first call always fetches.
        /// </summary>
        private static DateTime _accessTokenExpiresAt = DateTime.MinValue;
        /// <summary>
        /// One slot, so at most one token request is in flight at a time.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One client per base URL, reused across calls, so the token host and the API host each
        /// get a single instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RestClient> _restClients = new ConcurrentDictionary<string, RestClient>();

        private static string TokenUrl(bool sandbox)
        {
            return sandbox
                ? "https://sandbox-api.flipkart.net/oauth-service/oauth/token"
                : "https://api.flipkart.net/oauth-service/oauth/token";
        }

        private static string ApiBase(bool sandbox)
        {
            return sandbox
                ? "https://sandbox-api.flipkart.net/sellers/"
                : "https://api.flipkart.net/sellers/";
        }

        private static RestClient GetRestClient(string baseUrl)
        {
            return _restClients.GetOrAdd(baseUrl, url => new RestClient(url));
        }

        /// <summary>
        /// Returns the cached token while it is still fresh, otherwise fetches a new one with the
        /// client-credentials grant; any failure gives null, which ExecuteAsync and
        /// ValidateAccessAsync treat as no access.
        /// </summary>
        private static async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            Flipkartsettings flip = _PelbevanSet.ecom.flipkart;
            if (string.IsNullOrWhiteSpace(flip.AppId) || string.IsNullOrWhiteSpace(flip.AppSecret))
                return null;

            // Fast path without the lock, with a 60-second margin: a token that expires in 3600 s
            // is reused for 3540 s, then refreshed.
            if (!string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _accessTokenExpiresAt.AddSeconds(-60))
                return _cachedAccessToken;

            await _tokenLock.WaitAsync(cancellationToken);
            try
            {
                // Checked again inside the lock, so callers that queued behind a refresh reuse the
                // token it stored instead of fetching again.
                if (!string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _accessTokenExpiresAt.AddSeconds(-60))
                    return _cachedAccessToken;

                RestClient client = GetRestClient(TokenUrl(flip.Sandbox));
                RestRequest request = new RestRequest("", Method.Get);
                // Basic auth value is base64 of "AppId:AppSecret" in UTF-8.
                string credentialsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(flip.AppId + ":" + flip.AppSecret));
                request.AddHeader("Authorization", "Basic " + credentialsBase64);
                request.AddQueryParameter("grant_type", "client_credentials", true);
                request.AddQueryParameter("scope", "Seller_Api", true);

                RestResponse response = await client.ExecuteAsync(request, cancellationToken);
                if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
                    return null;

                FlipkartTokenResponse tokenResponse = JsonConvert.DeserializeObject<FlipkartTokenResponse>(response.Content);
                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                    return null;

                _cachedAccessToken = tokenResponse.AccessToken;
                // A missing or non-positive expires_in falls back to 86000 seconds; e.g. 3600 sets
                // the expiry to now plus one hour.
                int expiresIn = tokenResponse.ExpiresIn <= 0 ? 86000 : tokenResponse.ExpiresIn;
                _accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
                return _cachedAccessToken;
            }
            catch { return null; }
            finally
            {
                // Runs on every exit, including the early returns and the catch, so the semaphore
                // is never left taken.
                _tokenLock.Release();
            }
        }

        /// <summary>
        /// Discards any cached access token so the next API call fetches a fresh one.
        /// </summary>
        public static void ResetAccessToken()
        {
            // Clearing both fields makes the freshness check in GetAccessTokenAsync fail on the
            // next call.
            _cachedAccessToken = null;
            _accessTokenExpiresAt = DateTime.MinValue;
        }

        /// <summary>
        /// Shared request path for all API calls. Failed preconditions return a built RestResponse
        /// with a non-success status code and the reason in Content, so callers can pass it to
        /// ParseWrapped or ParseBare like a real reply.
        /// </summary>
        private static async Task<RestResponse> ExecuteAsync(Method method, string resourcePath, object body = null, IReadOnlyDictionary<string, string> queryParams = null, CancellationToken cancellationToken = default)
        {
            Flipkartsettings flip = _PelbevanSet.ecom.flipkart;
            // Disabled integration is checked before any network call, including the token
            // request.
            if (!flip.Enable)
            {
                return new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "Flipkart integration is disabled in settings." };
            }
            if (string.IsNullOrWhiteSpace(flip.AppId) || string.IsNullOrWhiteSpace(flip.AppSecret))
            {
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "Flipkart application id/secret is not configured." };
            }

            string accessToken = await GetAccessTokenAsync(cancellationToken);
            if (string.IsNullOrEmpty(accessToken))
            {
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "Unable to obtain Flipkart access token. Verify application id and secret." };
            }

            RestClient client = GetRestClient(ApiBase(flip.Sandbox));
            // Leading slashes are trimmed so the path is appended to the base URL, which ends with
            // "/sellers/".
            RestRequest request = new RestRequest(resourcePath.TrimStart('/'), method);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("Content-Type", ContentTypeJson);
            request.AddHeader("Accept", ContentTypeJson);

            if (body != null)
                request.AddJsonBody(body);
            if (queryParams != null)
            {
                foreach (KeyValuePair<string, string> param in queryParams)
                {
                    // Entries with a null value are left out of the query string rather than sent
                    // empty.
                    if (param.Value != null)
                        request.AddQueryParameter(param.Key, param.Value, true);
                }
            }

            return method == Method.Post
                ? await client.ExecutePostAsync(request, cancellationToken)
                : await client.ExecuteAsync(request, cancellationToken);
        }

        /// <summary>
        /// Builds a typed result from a response. With an empty payloadPath the whole body is
        /// deserialized into T; otherwise only the token at that JSON path is, e.g. a path of
        /// "data" reads root["data"]. Every failure sets Status to "error" and a Message instead of
        /// throwing.
        /// </summary>
        private static FlipkartApiResponse<T> ParseWrapped<T>(RestResponse response, string payloadPath = "") where T : class
        {
            FlipkartApiResponse<T> result = new FlipkartApiResponse<T>();
            if (response == null)
            {
                result.Status = "error";
                result.Message = "No response.";
                return result;
            }
            if (!response.IsSuccessful)
            {
                result.Status = "error";
                // A 401 always gets the fixed credentials message; other failures use the API's
                // error text, then the transport error, then the status code name.
                result.Message = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Flipkart auth failed. Verify app id/secret."
                    : ExtractErrorMessage(response.Content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
                return result;
            }
            // Content that is not JSON is rejected before deserializing even when the HTTP status
            // was a success.
            if (string.IsNullOrWhiteSpace(response.Content) || !ZendeRixHelper.IsValidJson(response.Content))
            {
                result.Status = "error";
                result.Message = "Invalid response.";
                return result;
            }
            try
            {
                if (string.IsNullOrEmpty(payloadPath))
                {
                    result.Data = JsonConvert.DeserializeObject<T>(response.Content);
                }
                else
                {
                    JObject root = JObject.Parse(response.Content);
                    JToken payloadToken = root.SelectToken(payloadPath);
                    // A missing path is reported as an error rather than returning success with
                    // null Data.
                    if (payloadToken == null)
                    {
                        result.Status = "error";
                        result.Message = "Missing '" + payloadPath + "' in response.";
                        return result;
                    }
                    result.Data = payloadToken.ToObject<T>();
                }
                result.Status = "success";
                return result;
            }
            catch (Exception ex)
            {
                result.Status = "error";
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// For calls whose success carries no needed payload: any successful status is "success"
        /// without reading the body.
        /// </summary>
        private static FlipkartApiResponse ParseBare(RestResponse response)
        {
            FlipkartApiResponse result = new FlipkartApiResponse();
            if (response == null)
            {
                result.Status = "error";
                result.Message = "No response.";
                return result;
            }
            if (response.IsSuccessful)
            {
                result.Status = "success";
                return result;
            }
            result.Status = "error";
            result.Message = response.StatusCode == HttpStatusCode.Unauthorized
                ? "Flipkart auth failed. Verify app id/secret."
                : ExtractErrorMessage(response.Content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
            return result;
        }

        /// <summary>
        /// Prefers the errorMessage field, then errors, written as compact JSON; non-JSON content
        /// or JSON with neither field is returned unchanged, and null content returns null so the
        /// caller's ?? chain moves on.
        /// </summary>
        private static string ExtractErrorMessage(string content)
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
                return content;
            try
            {
                JObject root = JObject.Parse(content);
                JToken errorToken = root["errorMessage"] ?? root["errors"];
                if (errorToken != null)
                    return errorToken.ToString(Formatting.None);
            }
            catch
            {
                // fall through
            }
            return content;
        }

        #region Orders
        /// <summary>
        /// Searches shipments on the server by state and order date, then narrows the returned page
        /// locally by invoice id, phone and email.
        /// </summary>
        public static async Task<FlipkartApiResponse<FlipkartShipmentsSearchData>> CheckOrdersAsync(string invoiceId = null, string phone = null, string email = null, string dateFrom = null, string dateTo = null, string status = null, int? branchId = null, CancellationToken cancellationToken = default)
        {
            Dictionary<string, object> filter = new Dictionary<string, object>();
            // "All" or a blank status sends no state filter, so every state is returned.
            if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
                filter["shipmentStates"] = new[] { status };

            Dictionary<string, string> orderDateFilter = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(dateFrom))
                orderDateFilter["fromDate"] = dateFrom;
            if (!string.IsNullOrWhiteSpace(dateTo))
                orderDateFilter["toDate"] = dateTo;
            if (orderDateFilter.Count > 0)
                filter["orderDate"] = orderDateFilter;

            // Only one page of 50 shipments, newest order date first, is requested; local filters
            // below work on that page only.
            Dictionary<string, object> requestBody = new Dictionary<string, object>
            {
                { "filter", filter },
                { "pagination", new { pageSize = 50 } },
                { "sort", new { field = "orderDate", sortingOrder = "desc" } }
            };

            FlipkartApiResponse<FlipkartShipmentsSearchData> response = ParseWrapped<FlipkartShipmentsSearchData>(await ExecuteAsync(Method.Post, "v3/shipments/filter", requestBody, null, cancellationToken));
            if (response.IsSuccess && response.Data != null)
            {
                // Matches are case-insensitive substrings of either the order id or the shipment
                // id, e.g. "od12" matches an order id "OD123".
                if (!string.IsNullOrWhiteSpace(invoiceId))
                {
                    response.Data.Shipments = response.Data.Shipments.Where(s =>
                        (s.OrderId ?? "").Contains(invoiceId, StringComparison.OrdinalIgnoreCase) ||
                        (s.ShipmentId ?? "").Contains(invoiceId, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (!string.IsNullOrWhiteSpace(phone))
                    response.Data.Shipments = response.Data.Shipments.Where(s => (s.CustomerDisplayPhone ?? "").Contains(phone, StringComparison.OrdinalIgnoreCase)).ToList();
                if (!string.IsNullOrWhiteSpace(email))
                    response.Data.Shipments = response.Data.Shipments.Where(s => (s.BuyerEmail ?? "").Contains(email, StringComparison.OrdinalIgnoreCase)).ToList();
                // TotalCount is overwritten with the count after local filtering, so it reflects
                // this page, not the server total.
                response.Data.TotalCount = response.Data.Shipments.Count;
            }

            return response;
        }

        public static async Task<FlipkartApiResponse<FlipkartShipment>> GetOrderDetailsAsync(string shipmentId, CancellationToken cancellationToken = default)
        {
            return ParseWrapped<FlipkartShipment>(await ExecuteAsync(Method.Get, "v3/shipments/" + shipmentId, null, null, cancellationToken));
        }

        public static async Task<FlipkartApiResponse> ChangeOrderStatusAsync(string shipmentId, string newStatus, string reason = null, CancellationToken cancellationToken = default)
        {
            string resourcePath;
            object body;
            // Matching is case-insensitive and a null status becomes "", which falls to the
            // default branch.
            switch ((newStatus ?? "").ToUpperInvariant())
            {
                case "CANCELLED":
                    // A missing reason is sent as SELLER_CANCELLED.
                    resourcePath = "v3/shipments/cancellations";
                    body = new
                    {
                        shipments = new[]
                        {
                            new { shipmentId, reason = reason ?? "SELLER_CANCELLED" }
                        }
                    };
                    break;
                case "PACKED":
                    resourcePath = "v3/shipments/packs";
                    body = new { shipments = new[] { new { shipmentId } } };
                    break;
                default:
                    // Any other state returns an error without contacting the API.
                    return new FlipkartApiResponse { Status = "error", Message = "Flipkart does not support a direct API transition to '" + newStatus + "'. Use Seller Dashboard for that state." };
            }
            return ParseBare(await ExecuteAsync(Method.Post, resourcePath, body, null, cancellationToken));
        }
        #endregion

        #region Catalog and Inventory
        public static async Task<FlipkartApiResponse> UpdateListingAsync(FlipkartListingUpdateRequest request, CancellationToken cancellationToken = default)
        {
            // A single listing is wrapped in a one-element listings array and sent with PUT.
            return ParseBare(await ExecuteAsync(Method.Put, "listings/v3/update", new { listings = new[] { request } }, null, cancellationToken));
        }

        public static async Task<FlipkartApiResponse> UnpublishListingAsync(string sku, CancellationToken cancellationToken = default)
        {
            // Each SKU is sent with state ARCHIVED to the archive endpoint.
            object body = new
            {
                skus = new[]
                {
                    new { sku, state = "ARCHIVED" }
                }
            };
            return ParseBare(await ExecuteAsync(Method.Post, "listings/v3/archive", body, null, cancellationToken));
        }

        public static async Task<FlipkartApiResponse> UpdateStockAsync(string sku, int quantity, string locationId = null, CancellationToken cancellationToken = default)
        {
            // The argument wins over the configured location; only when both are null does ""
            // reach the check below, which rejects blank ids before any request.
            string effectiveLocationId = locationId ?? _PelbevanSet.ecom.flipkart.LocationId ?? "";
            if (string.IsNullOrWhiteSpace(effectiveLocationId))
            {
                return new FlipkartApiResponse { Status = "error", Message = "Flipkart location id is not configured." };
            }
            object body = new
            {
                locationInventories = new[]
                {
                    new
                    {
                        locationId = effectiveLocationId,
                        skuInventories = new[] { new { sku = sku, inventory = quantity } }
                    }
                }
            };
            return ParseBare(await ExecuteAsync(Method.Post, "skus/inventory", body, null, cancellationToken));
        }
        #endregion

        public static async Task<bool> ValidateAccessAsync(CancellationToken cancellationToken = default)
        {
            // True only when a token can be obtained; unlike ExecuteAsync this does not look at
            // the Enable setting.
            return !string.IsNullOrEmpty(await GetAccessTokenAsync(cancellationToken));
        }
    }
}
