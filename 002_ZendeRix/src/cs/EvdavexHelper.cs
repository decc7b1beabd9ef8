/*
 * Wraps the Evdavex v1 REST endpoints in async methods that return typed response envelopes. Each
 * public method builds a JSON body or a query dictionary and sends it through ExecuteAsync, which
 * adds the API key and JSON headers on one shared RestClient. The raw content then goes to
 * TryParseResponse. When that yields null, the method builds its own error envelope, so a bad or
 * unparseable reply comes back as Status "error" and is never thrown. The key is checked and
 * trimmed once in the constructor and reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Evdavex API v1 helper.
    /// Auth: header X-API-Key.
    /// </summary>
    public class EvdavexHelper
    {
        /// <summary>
        /// Every resource string below is relative, so each request URL is this base followed by
        /// the resource, for example "stock/update" or "orders/42/status".
        /// </summary>
        public const string BaseUrl = "https://shop.example/api/v1/";
        public const string HeaderApiKey = "X-API-Key";
        public const string ContentTypeJson = "application/json";

        private readonly RestClient _client;
        private readonly string _apiKey;

        public EvdavexHelper(string apiKey)
        {
            // Null, empty and whitespace-only keys are rejected here, so no request can go out
            // without a key header.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Evdavex API key is required.", nameof(apiKey));
            // Trimming keeps stray spaces from copy-pasted keys out of the X-API-Key header value.
            _apiKey = apiKey.Trim();
            // One client per helper instance is reused for every request this helper makes.
            _client = new RestClient(BaseUrl);
        }

        /// <summary>
        /// Returns the raw response without looking at the status code; each caller decides between
        /// the parsed envelope and a fallback. The body is attached only when non-null, so GET
        /// calls send none.
        /// </summary>
        private async Task<RestResponse> ExecuteAsync(Method method, string resource, object? body = null, IReadOnlyDictionary<string, string>? queryParams = null, CancellationToken cancellationToken = default)
        {
            var request = new RestRequest(resource, method);
            request.AddHeader(HeaderApiKey, _apiKey);
            request.AddHeader("Content-Type", ContentTypeJson);

            if (body != null)
            {
                request.AddJsonBody(body);
            }

            if (queryParams != null)
            {
                foreach (var kv in queryParams)
                {
                    // Pairs with a null value are dropped. Empty strings would still be sent,
                    // which is why CheckOrdersAsync filters out blank values before building the
                    // dictionary.
                    if (kv.Value != null)
                        request.AddQueryParameter(kv.Key, kv.Value);
                }
            }

            // ConfigureAwait(false) avoids resuming on the caller's synchronization context, so a
            // caller that blocks on the task does not deadlock.
            return await _client.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private static EvdavexApiResponse<T>? TryParseResponse<T>(string? content) where T : class
        {
            // Blank content and content that ZendeRixHelper.IsValidJson rejects short-circuit to
            // null before any deserialization is attempted.
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
                return null;
            // Any exception from shape mismatches is swallowed into null. Null is the single
            // signal the public methods use to build their fallback error.
            try
            {
                return JsonConvert.DeserializeObject<EvdavexApiResponse<T>>(content);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Untyped twin of the generic parser, used only by EditItemAsync, whose Data has no
        /// dedicated model.
        /// </summary>
        private static EvdavexApiResponse? TryParseResponse(string? content)
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<EvdavexApiResponse>(content);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 1. Inventory sync — update stock for one product.
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexStockUpdateData>> UpdateStockAsync(EvdavexStockUpdateRequest request, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(Method.Post, $"stock/update", request, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexStockUpdateData>(response.Content);
            if (parsed != null) return parsed;
            // Fallback message order: a 401 gets a fixed key message; otherwise the raw body is
            // used, such as an HTML error page that failed the JSON check. Next comes the
            // transport ErrorMessage, then the status code name, such as "InternalServerError". An
            // empty but non-null body becomes an empty message, because ?? only skips null.
            return new EvdavexApiResponse<EvdavexStockUpdateData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 2. Product injection — add new product.
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexAddItemData>> AddItemAsync(EvdavexAddItemRequest request, CancellationToken cancellationToken = default)
        {
            // Same flow as UpdateStockAsync: POST the request model, then use the parsed envelope
            // or the fallback error.
            var response = await ExecuteAsync(Method.Post, $"items/add", request, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexAddItemData>(response.Content);
            if (parsed != null) return parsed;
            return new EvdavexApiResponse<EvdavexAddItemData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 3. Edit product details — updates one or more attributes.
        /// </summary>
        public async Task<EvdavexApiResponse<object>> EditItemAsync(int productId, EvdavexEditItemRequest request, CancellationToken cancellationToken = default)
        {
            // The product id is interpolated into the path unchecked, so productId 7 targets
            // "items/7".
            var response = await ExecuteAsync(Method.Put, $"items/{productId}", request, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse(response.Content);
            // The untyped envelope's fields are copied into an EvdavexApiResponse<object>, so this
            // method's return type matches the generic envelope the other methods return.
            if (parsed != null)
                return new EvdavexApiResponse<object> { Status = parsed.Status, Message = parsed.Message, Data = parsed.Data, Errors = parsed.Errors };
            return new EvdavexApiResponse<object>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 4. Order status report — get order history.
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexOrdersCheckData>> CheckOrdersAsync(string? invoiceId = null, string? phone = null, string? email = null, string? dateFrom = null, string? dateTo = null, string? status = null, int? branchId = null, CancellationToken cancellationToken = default)
        {
            var query = new Dictionary<string, string>();
            // Only non-blank filters become query keys; the ! suppresses nullable warnings already
            // ruled out by IsNullOrWhiteSpace.
            if (!string.IsNullOrWhiteSpace(invoiceId)) query["invoice_id"] = invoiceId!;
            if (!string.IsNullOrWhiteSpace(phone)) query["phone"] = phone!;
            if (!string.IsNullOrWhiteSpace(email)) query["email"] = email!;
            if (!string.IsNullOrWhiteSpace(dateFrom)) query["date_from"] = dateFrom!;
            if (!string.IsNullOrWhiteSpace(dateTo)) query["date_to"] = dateTo!;
            if (!string.IsNullOrWhiteSpace(status)) query["status"] = status!;
            // The optional branch id is added only when it has a value, formatted with ToString(),
            // so 3 becomes "3".
            if (branchId.HasValue) query["branch_id"] = branchId.Value.ToString();
            // An empty dictionary is passed as null, so a call with no filters sends a bare
            // "orders/check", the same request ValidateApiKeyAsync makes.
            var response = await ExecuteAsync(Method.Get, "orders/check", null, query.Count > 0 ? query : null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexOrdersCheckData>(response.Content);
            if (parsed != null) return parsed;
            return new EvdavexApiResponse<EvdavexOrdersCheckData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 5. Order details — get full details for one order.
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexOrderDetailData>> GetOrderDetailsAsync(int orderId, CancellationToken cancellationToken = default)
        {
            // GET with neither body nor query; orderId 42 becomes "orders/42".
            var response = await ExecuteAsync(Method.Get, $"orders/{orderId}", null, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexOrderDetailData>(response.Content);
            if (parsed != null) return parsed;
            return new EvdavexApiResponse<EvdavexOrderDetailData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 6. Order status change — update status.
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexChangeOrderStatusData>> ChangeOrderStatusAsync(int orderId, EvdavexChangeOrderStatusRequest request, CancellationToken cancellationToken = default)
        {
            // Status changes use PUT on the order's status sub-resource with the request model as
            // the JSON body.
            var response = await ExecuteAsync(Method.Put, $"orders/{orderId}/status", request, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexChangeOrderStatusData>(response.Content);
            if (parsed != null) return parsed;
            return new EvdavexApiResponse<EvdavexChangeOrderStatusData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// 7. Images upload — upload image (base64 or data URI).
        /// </summary>
        public async Task<EvdavexApiResponse<EvdavexImageUploadData>> UploadImageAsync(string imageBase64OrDataUrl, string type = "product", CancellationToken cancellationToken = default)
        {
            // The caller passes raw strings and the body model is built here. Type defaults to
            // "product" when omitted.
            var request = new EvdavexImageUploadRequest { Image = imageBase64OrDataUrl, Type = type };
            var response = await ExecuteAsync(Method.Post, $"images/upload", request, null, cancellationToken).ConfigureAwait(false);
            var parsed = TryParseResponse<EvdavexImageUploadData>(response.Content);
            if (parsed != null) return parsed;
            return new EvdavexApiResponse<EvdavexImageUploadData>
            {
                Status = "error",
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString())
            };
        }

        /// <summary>
        /// Validates API key by calling orders/check with no filters (returns success if key is valid).
        /// </summary>
        public async Task<bool> ValidateApiKeyAsync(CancellationToken cancellationToken = default)
        {
            // Uses the same unfiltered orders query as a probe. It returns false at once on 401,
            // without parsing.
            var response = await ExecuteAsync(Method.Get, "orders/check", null, null, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            // Any other outcome counts as valid only if the body parses as an orders envelope
            // whose IsSuccess is true. Network failures or non-JSON bodies therefore also yield
            // false.
            var parsed = TryParseResponse<EvdavexOrdersCheckData>(response.Content);
            return parsed != null && parsed.IsSuccess;
        }
    }
}
