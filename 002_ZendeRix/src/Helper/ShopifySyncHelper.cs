/*
 * Calls the Shopify Admin REST API for orders, products, variants, inventory, images, the shop
 * record and locations, and returns the results as ShopifyApiResponse objects. Every public
 * operation goes through ExecuteAsync. It reads the shared Shopify settings, refuses to send when
 * the integration is off or the shop domain is blank, gets a token from ShopifyAuthHelper, and
 * sends the request through SendRequestAsync. After a 401 it retries once with a forced token
 * refresh when client credentials exist. ParseWrapped then extracts the named JSON property
 * Shopify wraps each payload in, or ParseBare just reports success. Both parsers report failures
 * as an "error" Status with a Message instead of throwing.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Shopify Admin REST client transport.
    /// Attaches X-Shopify-Access-Token to every request and wraps responses into ShopifyApiResponse&lt;T&gt;.
    /// </summary>
    public class ShopifySyncHelper
    {
        /// <summary>
        /// BuildResource falls back to this whenever the settings leave the API version blank.
        /// </summary>
        public const string DefaultApiVersion = "2026-04";
        public const string HeaderAccessToken = "X-Shopify-Access-Token";
        public const string ContentTypeJson = "application/json";
        /// <summary>
        /// Status names matching the three values ChangeOrderStatusAsync accepts.
        /// </summary>
        public static string [] OrderStatus = ["open", "closed", "cancelled"];

        private static string NormalizeShop(string shopDomain)
        {
            if (string.IsNullOrWhiteSpace(shopDomain)) return "";
            var s = shopDomain.Trim().TrimEnd('/');
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "https://" + s;
            if (!s.Contains('.')) s += ".myshopify.com";
            return s.TrimEnd('/');
        }

        /// <summary>
        /// Builds the relative path under admin/api/{version}/. It appends .json unless the path
        /// already ends in .json or carries a '?'. Example: "/orders/5/cancel" becomes
        /// admin/api/{version}/orders/5/cancel.json, with the default version used when the setting
        /// is blank.
        /// </summary>
        private static string BuildResource(string apiVersion, string resourcePath)
        {
            var version = string.IsNullOrWhiteSpace(apiVersion) ? DefaultApiVersion : apiVersion;
            var path = resourcePath.TrimStart('/');
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !path.Contains('?'))
                path += ".json";
            return $"admin/api/{version}/{path}";
        }

        private static async Task<RestResponse> ExecuteAsync(Method method, string resourcePath, object? body = null,
            IReadOnlyDictionary<string, string>? queryParams = null, CancellationToken cancellationToken = default)
        {
            // The settings object is read on every call, so edited settings apply to the next
            // request.
            var set = SettingsModel._PelbevanSet.ecom.shopify;
            // Configuration problems come back as synthetic responses rather than exceptions, so
            // they pass through the same parsers. For the 400 cases the plain text is not JSON, so
            // ExtractErrorMessage hands it back unchanged and it becomes the Message.
            if (!set.Enable)
                return new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "Shopify integration is disabled in settings." };

            if (string.IsNullOrWhiteSpace(set.ShopDomain))
                return new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "Shopify shop domain is not configured. Please set it in the application settings." };

            // No request is sent when no token can be obtained.
            var token = await ShopifyAuthHelper.EnsureAccessTokenAsync(set, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "Shopify access token is not available. Configure Client ID/Secret (or paste an access token) in settings." };

            var response = await SendRequestAsync(set, token, method, resourcePath, body, queryParams, cancellationToken)
                .ConfigureAwait(false);

            // Recover once if the token was revoked/expired mid-flight and we can refresh.
            if (response.StatusCode == HttpStatusCode.Unauthorized
                && !string.IsNullOrWhiteSpace(set.ClientId) && !string.IsNullOrWhiteSpace(set.ClientSecret))
            {
                // The second attempt is made only when the refresh yields a non-empty token that
                // differs from the one just rejected. In every other case the original 401
                // response is returned. There is only one retry, so a second 401 goes back to the
                // caller as is.
                var refreshed = await ShopifyAuthHelper.ForceRefreshAsync(set, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(refreshed) && refreshed != token)
                    response = await SendRequestAsync(set, refreshed, method, resourcePath, body, queryParams, cancellationToken)
                        .ConfigureAwait(false);
            }

            return response;
        }

        private static async Task<RestResponse> SendRequestAsync(SettingsModel.Shopifysettings set, string accessToken, Method method,
            string resourcePath, object? body, IReadOnlyDictionary<string, string>? queryParams, CancellationToken cancellationToken)
        {
            // A new RestClient is created for each request from the normalized domain, so a
            // changed ShopDomain takes effect on the next call.
            var client = new RestClient(NormalizeShop(set.ShopDomain));
            var request = new RestRequest(BuildResource(set.ApiVersion, resourcePath), method);

            // Shopify authenticates Admin API calls by this header alone; no other credential is
            // attached.
            request.AddHeader(HeaderAccessToken, accessToken);
            // The JSON content type and accept headers are sent on every verb, including GETs and
            // DELETEs with no body.
            request.AddHeader("Content-Type", ContentTypeJson);
            request.AddHeader("Accept", ContentTypeJson);

            // Anonymous wrapper objects from the callers are serialized as the JSON body, giving
            // Shopify's {"product": {...}} style envelope.
            if (body != null)
                request.AddJsonBody(body);

            // Entries whose value is null are skipped, so they never reach the URL as empty
            // parameters.
            if (queryParams != null)
                foreach (var kvp in queryParams)
                    if (kvp.Value != null) request.AddQueryParameter(kvp.Key, kvp.Value);

            // POSTs go through ExecutePostAsync; every other verb uses ExecuteAsync with the
            // method already set on the request.
            return method == Method.Post
                ? await client.ExecutePostAsync(request, cancellationToken)
                : await client.ExecuteAsync(request, cancellationToken);
        }

        /// <summary>
        /// Shopify returns each payload under one named property, for example {"order": {...}}.
        /// This method reads that property and converts it to T. Checks run in this order: null
        /// response, unsuccessful status, blank or non-JSON body, missing key, then conversion. The
        /// first check that fails sets Status to "error" with a Message, and Data is set only on
        /// success.
        /// </summary>
        private static ShopifyApiResponse<T> ParseWrapped<T>(RestResponse response, string containerKey) where T : class
        {
            var result = new ShopifyApiResponse<T>();
            if (response is null)
            {
                result.Status = "error";
                result.Message = "No response.";
                return result;
            }

            var content = response.Content;

            if (!response.IsSuccessful)
            {
                result.Status = "error";
                // A 401 always gets this fixed message. Otherwise the text falls back from
                // ExtractErrorMessage, which yields null only for a null body, to RestSharp's
                // error message, then to the status code name.
                result.Message = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Invalid or missing Shopify access token."
                    : ExtractErrorMessage(content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
                return result;
            }

            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
            {
                result.Status = "error";
                result.Message = "Invalid response.";
                return result;
            }

            try
            {
                // A top-level JSON array, or a value that cannot convert to T, throws here. The
                // catch below turns that into the error Message.
                var jToken = JObject.Parse(content)[containerKey];
                if (jToken is null)
                {
                    result.Status = "error";
                    result.Message = $"Missing '{containerKey}' in response.";
                    return result;
                }
                result.Data = jToken.ToObject<T>();
                result.Status = "success";
            }
            catch (Exception ex)
            {
                result.Status = "error";
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Used where the response body is not needed, such as deleting a variant or switching on
        /// inventory tracking. Success carries no data, and failures get the same message rules as
        /// ParseWrapped.
        /// </summary>
        private static ShopifyApiResponse ParseBare(RestResponse response)
        {
            var result = new ShopifyApiResponse();
            if (response is null)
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
                ? "Invalid or missing Shopify access token."
                : ExtractErrorMessage(response.Content) ?? response.ErrorMessage ?? response.StatusCode.ToString();
            return result;
        }

        /// <summary>
        /// Returns the compact JSON of a top-level errors property when one exists. Example:
        /// {"errors":{"title":["can't be blank"]}} yields {"title":["can't be blank"]}. Blank or
        /// non-JSON bodies, bodies without errors, and parse failures all return the body
        /// unchanged.
        /// </summary>
        private static string? ExtractErrorMessage(string? content)
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
                return content;
            try
            {
                var jObj = JObject.Parse(content);
                var errors = jObj.SelectToken("errors");
                if (errors != null) return errors.ToString(Formatting.None);
            }
            catch { }
            return content;
        }

        #region ORDER

        /// <summary>
        /// Finds Shopify orders by invoice (order name e.g. "#1001"), phone, customer email or created date.
        /// </summary>
        public static async Task<ShopifyApiResponse<ShopifyOrdersListData>> CheckOrdersAsync(string? invoiceId = null,
            string? phone = null, string? email = null, string? dateFrom = null, string? dateTo = null,
            string? status = null, int? branchId = null, CancellationToken cancellationToken = default)
        {
            // A blank status or "All" in any case becomes Shopify's "any". Results come newest
            // first and at most 250 of them, because only a single request is made.
            var query = new Dictionary<string, string>
            {
                ["status"] = string.IsNullOrWhiteSpace(status) || string.Equals(status, "All", StringComparison.OrdinalIgnoreCase)
                    ? "any" : status,
                ["order"] = "created_at desc",
                ["limit"] = "250"
            };
            if (!string.IsNullOrWhiteSpace(email)) query["email"] = email!;
            // The date strings are used as given, with a start-of-day or end-of-day time appended.
            // Setting both to the same day covers that day from 00:00:00 to 23:59:59, and no
            // offset is added.
            if (!string.IsNullOrWhiteSpace(dateFrom))
            {
                query["created_at_min"] = dateFrom + "T00:00:00";
            }
            if (!string.IsNullOrWhiteSpace(dateTo))
            {
                query["created_at_max"] = dateTo + "T23:59:59";
            }
            // The invoice filter goes to Shopify's order name, e.g. "#1001".
            if (!string.IsNullOrWhiteSpace(invoiceId)) query["name"] = invoiceId!;

            var response = await ExecuteAsync(Method.Get, "orders", null, query, cancellationToken);
            var wrapped = ParseWrapped<List<ShopifyOrder>>(response, "orders");

            var result = new ShopifyApiResponse<ShopifyOrdersListData>
            {
                Status = wrapped.Status,
                Message = wrapped.Message,
                Errors = wrapped.Errors
            };
            if (wrapped.IsSuccess && wrapped.Data != null)
            {
                var list = wrapped.Data;
                // Phone has no server-side filter here. It narrows only the fetched page by
                // case-insensitive substring match on CustomerDisplayPhone, with a missing phone
                // treated as empty.
                if (!string.IsNullOrWhiteSpace(phone))
                    list = list.Where(o => (o.CustomerDisplayPhone ?? "").Contains(phone!, StringComparison.OrdinalIgnoreCase)).ToList();

                // TotalOrders counts the orders left after the phone filter, not Shopify's total.
                result.Data = new ShopifyOrdersListData
                {
                    Orders = list,
                    TotalOrders = list.Count
                };
            }
            return result;
        }

        public static async Task<ShopifyApiResponse<ShopifyOrder>> GetOrderDetailsAsync(long orderId, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(Method.Get, $"orders/{orderId}", null, null, cancellationToken);
            return ParseWrapped<ShopifyOrder>(response, "order");
        }

        /// <summary>
        /// Order status transition via the dedicated Shopify endpoints:
        ///   Cancelled -> POST /orders/{id}/cancel, Closed -> POST /orders/{id}/close,
        ///   Open -> POST /orders/{id}/open.
        /// </summary>
        public static async Task<ShopifyApiResponse<ShopifyOrder>> ChangeOrderStatusAsync(long orderId, string newStatus,
            string? reason = null, CancellationToken cancellationToken = default)
        {
            // Maps the status name, in any case, to its endpoint verb. Null counts as empty and,
            // like any unknown value, is rejected before a request is sent.
            var action = (newStatus ?? "").ToLowerInvariant() switch
            {
                "cancelled" => "cancel",
                "closed" => "close",
                "open" => "open",
                _ => ""
            };
            if (string.IsNullOrEmpty(action))
                return new ShopifyApiResponse<ShopifyOrder> { Status = "error", Message = $"Unsupported Shopify status transition: {newStatus}" };

            object? body = null;
            // Only cancellation sends a body, and only when a non-blank reason is given; close and
            // open post with no body.
            if (action == "cancel" && !string.IsNullOrWhiteSpace(reason))
                body = new { reason = reason };

            var response = await ExecuteAsync(Method.Post, $"orders/{orderId}/{action}", body, null, cancellationToken);
            return ParseWrapped<ShopifyOrder>(response, "order");
        }
        #endregion

        #region PRODUCT & VARIANT

        /// <summary>
        /// Catalog product list for the product mapper. When <paramref name="updatedAtMin"/> is
        /// given, only products updated on/after that instant are returned (incremental sync).
        /// </summary>
        public static async Task<ShopifyApiResponse<List<ShopifyProduct>>> ListProductsAsync(DateTime? updatedAtMin = null,
            int limit = 250, CancellationToken cancellationToken = default)
        {
            // The limit is clamped to 1..250, so 0 becomes 1 and 500 becomes 250.
            var query = new Dictionary<string, string> { ["limit"] = Math.Clamp(limit, 1, 250).ToString() };
            // The round-trip "o" format keeps fractional seconds and, for UTC or local kinds, the
            // offset.
            if (updatedAtMin.HasValue)
                query["updated_at_min"] = updatedAtMin.Value.ToString("o");

            var response = await ExecuteAsync(Method.Get, "products", null, query, cancellationToken);
            return ParseWrapped<List<ShopifyProduct>>(response, "products");
        }

        public static async Task<ShopifyApiResponse<ShopifyProduct>> AddProductAsync(ShopifyProduct product,
            CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(Method.Post, "products", new { product = product }, null, cancellationToken);
            return ParseWrapped<ShopifyProduct>(response, "product");
        }

        public static async Task<ShopifyApiResponse<ShopifyProduct>> EditProductAsync(long productId, ShopifyProduct product,
            CancellationToken cancellationToken = default)
        {
            // The id from the route overwrites any id on the caller's product object, so the path
            // and body always name the same product.
            product.Id = productId;
            var response = await ExecuteAsync(Method.Put, $"products/{productId}", new { product = product }, null, cancellationToken);
            return ParseWrapped<ShopifyProduct>(response, "product");
        }

        public static async Task<ShopifyApiResponse<ShopifyProduct>> UnpublishProductAsync(long productId,
            CancellationToken cancellationToken = default)
        {
            // Unpublishing only sets the status to draft, and PublishProductAsync sets it back to
            // active. The product itself stays in place.
            var response = await ExecuteAsync(Method.Put, $"products/{productId}",
                new { product = new { id = productId, status = "draft" } }, null, cancellationToken);
            return ParseWrapped<ShopifyProduct>(response, "product");
        }

        public static async Task<ShopifyApiResponse<ShopifyProduct>> PublishProductAsync(long productId,
            CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(Method.Put, $"products/{productId}",
                new { product = new { id = productId, status = "active" } }, null, cancellationToken);
            return ParseWrapped<ShopifyProduct>(response, "product");
        }

        public static async Task<ShopifyApiResponse<ShopifyVariant>> AddVariantAsync(long productId, ShopifyVariant variant,
            CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(Method.Post, $"products/{productId}/variants",
                new { variant = variant }, null, cancellationToken);
            return ParseWrapped<ShopifyVariant>(response, "variant");
        }

        public static async Task<ShopifyApiResponse<ShopifyVariant>> EditVariantAsync(long variantId, ShopifyVariant variant,
            CancellationToken cancellationToken = default)
        {
            // As with products, the route id is written into the caller's variant before sending.
            variant.Id = variantId;
            var response = await ExecuteAsync(Method.Put, $"variants/{variantId}", new { variant = variant }, null, cancellationToken);
            return ParseWrapped<ShopifyVariant>(response, "variant");
        }

        public static async Task<ShopifyApiResponse> DeleteVariantAsync(long productId, long variantId,
            CancellationToken cancellationToken = default)
        {
            // Shopify answers a delete without a variant payload, so only success or failure is
            // reported.
            var response = await ExecuteAsync(Method.Delete, $"products/{productId}/variants/{variantId}", null, null, cancellationToken);
            return ParseBare(response);
        }

        /// <summary>
        /// Pushes available inventory to Shopify. Uses the settings' primary location id (discovered
        /// during Test connection). If Shopify rejects the write because inventory tracking is off,
        /// we transparently enable tracking on the item and retry once.
        /// </summary>
        public static async Task<ShopifyApiResponse<ShopifyInventoryLevel>> UpdateStockAsync(long inventoryItemId, int _available,
            long? locationId = null, CancellationToken cancellationToken = default)
        {
            // An explicit location wins; otherwise the stored primary location is used. A value of
            // 0 means none is configured, and no request is sent.
            var loc = locationId ?? SettingsModel._PelbevanSet.ecom.shopify.PrimaryLocationId;
            if (loc == 0)
                return new ShopifyApiResponse<ShopifyInventoryLevel>
                {
                    Status = "error",
                    Message = "Shopify primary location is not configured. Open Settings → Shopify and run Test connection to auto-fill it."
                };

            var body = new { location_id = loc, inventory_item_id = inventoryItemId, available = _available };
            var response = await ExecuteAsync(Method.Post, "inventory_levels/set", body, null, cancellationToken);
            var result = ParseWrapped<ShopifyInventoryLevel>(response, "inventory_level");

            // Shopify refuses available writes while tracking is off. One friendly recovery path.
            if (!result.IsSuccess && result.Message is not null
                && result.Message.Contains("inventory tracking", StringComparison.OrdinalIgnoreCase))
            {
                var tracking = await EnableInventoryTrackingAsync(inventoryItemId, cancellationToken);
                if (tracking.IsSuccess)
                {
                    response = await ExecuteAsync(Method.Post, "inventory_levels/set", body, null, cancellationToken);
                    result = ParseWrapped<ShopifyInventoryLevel>(response, "inventory_level");
                }
            }

            return result;
        }

        public static async Task<ShopifyApiResponse> EnableInventoryTrackingAsync(long inventoryItemId,
            CancellationToken cancellationToken = default)
        {
            // Sets tracked to true on the inventory item, which UpdateStockAsync needs before its
            // retry.
            var body = new { inventory_item = new { id = inventoryItemId, tracked = true } };
            var response = await ExecuteAsync(Method.Put, $"inventory_items/{inventoryItemId}", body, null, cancellationToken);
            return ParseBare(response);
        }

        public static async Task<ShopifyApiResponse<ShopifyImage>> UploadProductImageAsync(long productId, string base64Attachment,
            string? filename = null, CancellationToken cancellationToken = default)
        {
            // The image is sent as base64 attachment data rather than as a URL.
            var image = new ShopifyImage { Attachment = base64Attachment, Filename = filename };
            var response = await ExecuteAsync(Method.Post, $"products/{productId}/images", new { image = image }, null, cancellationToken);
            return ParseWrapped<ShopifyImage>(response, "image");
        }
        #endregion

        #region AUTH & DIAGNOSTICS

        /// <summary>
        /// Validates the configured shop + token by hitting a read-only endpoint.
        /// Also back-fills the primary location id discovered from the shop payload.
        /// </summary>
        public static async Task<bool> ValidateAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // A 401 here has already survived ExecuteAsync's refresh attempt, so the credentials
            // are treated as invalid.
            var response = await ExecuteAsync(Method.Get, "shop", null, null, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;

            var wrapped = ParseWrapped<ShopifyShop>(response, "shop");
            if (!wrapped.IsSuccess || wrapped.Data is null) return false;

            var set = SettingsModel._PelbevanSet.ecom.shopify;
            // The primary location is filled in only when none is set, so a location that is
            // already stored is not replaced. The change is made on the in-memory settings object,
            // and nothing is saved here.
            if (set.PrimaryLocationId == 0 && wrapped.Data.PrimaryLocationId.HasValue)
                set.PrimaryLocationId = wrapped.Data.PrimaryLocationId.Value;
            return true;
        }

        public static async Task<ShopifyApiResponse<List<ShopifyLocation>>> ListLocationsAsync(CancellationToken cancellationToken = default)
        {
            // Returns the shop's locations, for example so one can be chosen for stock updates.
            var response = await ExecuteAsync(Method.Get, "locations", null, null, cancellationToken);
            return ParseWrapped<List<ShopifyLocation>>(response, "locations");
        }

        #endregion
    }
}
