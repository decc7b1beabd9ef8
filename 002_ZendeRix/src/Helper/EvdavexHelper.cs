/*
 * Wraps the Evdavex REST API in static async methods that each build a resource path, send it
 * through one shared request helper and turn the reply into an EvdavexApiResponse. ExecuteAsync
 * first checks the enable flag, base URL and API key in the application settings and, if any check
 * fails, returns a made-up response with a plain-text message instead of calling the network.
 * Otherwise it adds the key header, an optional JSON body and non-null query parameters to a
 * request on the shared static RestClient. Each public method then tries to parse the content as
 * JSON; when that fails it builds an error response whose message falls back from a fixed key
 * message on 401 to the raw content, the transport error and the status code.
 */
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Helper for the Evdavex ERP and Inventory Ecommerce Interface (REST API v1).
    /// Provides methods to interact with the Evdavex API for:
    /// - Listing products
    /// - Updating stock
    /// - Adding new menus (products)
    /// - Editing existing menus
    /// - Adding variants
    /// - Getting variants
    /// - Editing variants
    /// - Deleting variants
    /// - Checking orders
    /// - Getting order details
    /// - Changing order status
    /// - Uploading images
    /// </summary>
    public class EvdavexHelper
    {
        /// <summary>
        /// The client is created once, with the base URL read on the first request that passes the
        /// settings checks. A later change to EvdavexBaseUrl does not reach this client, even though
        /// ExecuteAsync checks the current setting.
        /// </summary>
        private static RestClient _client = null!;

        #region Constants
        /// <summary>
        /// Header name that carries the API key on every request built by ExecuteAsync.
        /// </summary>
        public const string HeaderApiKey = "X-API-Key";
        public const string ContentTypeJson = "application/json";
        /// <summary>
        /// Prefix for most resource paths, which are relative to the configured base URL; some
        /// methods write "v1/" literally instead, and the product listing path has no prefix.
        /// </summary>
        public const string ApiVersion = "v1/";
        /// <summary>
        /// Status names in lower-case, underscore-separated form, from pending through delivered,
        /// with canceled last.
        /// </summary>
        public static string[] OrderStatus = [
                "pending",
                "processed",
                "shipped",
                "out_for_delivery",
                "delivered",
                "canceled"
            ];
        #endregion

        #region Private Helpers

        /// <summary>
        /// Returns a response instead of throwing for missing settings: BadRequest when the
        /// integration is off or the base URL is blank, Unauthorized when the key is blank. These
        /// bodies are plain text, so TryParseResponse rejects them and callers build their own
        /// error response, which for the Unauthorized case carries the fixed key message rather
        /// than this text.
        /// </summary>
        private static async Task<RestResponse> ExecuteAsync(Method method, string resource, object? body = null, IReadOnlyDictionary<string, string>? queryParams = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Check if Evdavex is enabled
            if (!SettingsModel._PelbevanSet.ecom.EvdavexEnable)
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Content = "Evdavex integration is disabled in settings."
                };
            }

            // Check if Base URL is configured
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.EvdavexBaseUrl))
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Content = "Evdavex Base URL is not configured. Please set it in the application settings."
                };
            }

            // Check if API Key is configured
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.EvdavexApiKey))
            {
                return new RestResponse
                {
                    StatusCode = HttpStatusCode.Unauthorized,
                    Content = "Evdavex API key is not configured. Please set it in the application settings."
                };
            }

            // Reached only after all three checks pass, so a disabled or unconfigured integration
            // never creates the client.
            _client ??= new RestClient(SettingsModel._PelbevanSet.ecom.EvdavexBaseUrl);
            var request = new RestRequest(resource, method);
            // The key is read from settings on every call, so unlike the base URL a changed key
            // takes effect on the next request.
            request.AddHeader(HeaderApiKey, SettingsModel._PelbevanSet.ecom.EvdavexApiKey);
            request.AddHeader("Content-Type", ContentTypeJson);

            if (body != null)
            {
                // Serialized as the JSON request body; methods that send their data as query
                // parameters pass null here.
                request.AddJsonBody(body);
            }

            if (queryParams != null)
            {
                foreach (var kvp in queryParams)
                {
                    // Entries with a null value are skipped rather than sent as empty parameters.
                    if (kvp.Value is null) continue;
                    request.AddQueryParameter(kvp.Key, kvp.Value);
                }
            }

            // POST goes through ExecutePostAsync and every other verb through the general
            // ExecuteAsync, which uses the method already set on the request.
            return method switch
            {
                Method.Post => await _client.ExecutePostAsync(request, cancellationToken),
                _ => await _client.ExecuteAsync(request, cancellationToken),
            };
        }

        /// <summary>
        /// Gives null for empty or non-JSON content and for JSON that fails to deserialize, which
        /// is the cue for every caller to build its own error response. A well-formed JSON reply is
        /// returned as parsed even when the status code is 401, so the fixed key message is not
        /// used then.
        /// </summary>
        private static EvdavexApiResponse<T>? TryParseResponse<T>(string? content) where T : class
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
            {
                return null;
            }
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
        /// Same as the generic overload, for replies whose data part is not read, such as variant
        /// deletion.
        /// </summary>
        private static EvdavexApiResponse? TryParseResponse(string? content)
        {
            if (string.IsNullOrWhiteSpace(content) || !ZendeRixHelper.IsValidJson(content))
            {
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<EvdavexApiResponse>(content);
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Product Management

        /// <summary>
        /// GET branch/{branchId}/products
        /// List products from a specific branch.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexProductListData>?> ListProductsAsync(int branchId = 1, int page = 1, System.Threading.CancellationToken cancellationToken = default)
        {
            // The page number goes in the query string; ListProductsAsync(1, 2) requests
            // branch/1/products with page=2.
            var queryParams = new Dictionary<string, string> { ["page"] = page.ToString() };
            var response = await ExecuteAsync(Method.Get, $"branch/{branchId}/products", null, queryParams, cancellationToken);
            // This fallback applies when no JSON came back. A 401 gives the fixed key message;
            // otherwise the raw content, then the transport error message, then the status code
            // name. With the integration disabled, the message is "Evdavex integration is
            // disabled in settings."
            return TryParseResponse<EvdavexProductListData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexProductListData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// POST /v1/stock/update
        /// Update stock quantity for a product.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexStockUpdateData>?> UpdateStockAsync(EvdavexStockUpdateRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // The request object is sent as the JSON body of the POST.
            var response = await ExecuteAsync(Method.Post, "v1/stock/update", request, null, cancellationToken);
            return TryParseResponse<EvdavexStockUpdateData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexStockUpdateData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// POST /v1/items/add
        /// Add new product/menu. The product details are sent as query parameters.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexAddItemData>?> AddItemAsync(EvdavexAddItemRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // No body is sent; the request's fields become query parameters through
            // GetQueryParams, and null values among them are dropped in ExecuteAsync.
            var response = await ExecuteAsync(Method.Post, "v1/items/add", null, request.GetQueryParams(), cancellationToken);
            return TryParseResponse<EvdavexAddItemData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexAddItemData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// PUT /v1/items/{id}
        /// Edit existing menu/product.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexEditItemData>?> EditItemAsync(int productId, EvdavexEditItemRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // The path is built from ApiVersion, so productId 15 gives v1/items/15, sent as PUT
            // with the request as JSON body.
            var response = await ExecuteAsync(Method.Put, $"{ApiVersion}items/{productId}", request, null, cancellationToken);
            return TryParseResponse<EvdavexEditItemData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexEditItemData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// POST /v1/products/{id}/variants/add
        /// Add a new variant to a product.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexVariantData>?> AddVariantAsync(int productId, EvdavexAddVariantRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // productId 7 gives v1/products/7/variants/add, posted with the request as the JSON
            // body.
            var response = await ExecuteAsync(Method.Post, $"{ApiVersion}products/{productId}/variants/add", request, null, cancellationToken);
            return TryParseResponse<EvdavexVariantData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexVariantData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// GET /v1/products/{id}/variants
        /// Get all variants of a product.
        /// </summary>
        public static async Task<EvdavexApiResponse<List<EvdavexVariantData>>?> GetVariantsAsync(int productId, System.Threading.CancellationToken cancellationToken = default)
        {
            // The path ends with a slash, and the data part of the reply is parsed as a list of
            // variants.
            var response = await ExecuteAsync(Method.Get, $"{ApiVersion}products/{productId}/variants/", null, null, cancellationToken);
            return TryParseResponse<List<EvdavexVariantData>>(response.Content)
                   ?? new EvdavexApiResponse<List<EvdavexVariantData>>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// PUT /v1/variants/{id}
        /// Edit an existing variant.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexVariantData>?> EditVariantAsync(int variantId, EvdavexEditVariantRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // Unlike EditItemAsync, this PUT sends no body; the changes travel as query parameters
            // from GetQueryParams.
            var response = await ExecuteAsync(Method.Put, $"{ApiVersion}variants/{variantId}", null, request.GetQueryParams(), cancellationToken);
            return TryParseResponse<EvdavexVariantData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexVariantData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// DELETE /v1/variants/{id}
        /// Delete a variant.
        /// </summary>
        public static async Task<EvdavexApiResponse?> DeleteVariantAsync(int variantId, System.Threading.CancellationToken cancellationToken = default)
        {
            // Uses the non-generic response type, so only the status and message of the reply are
            // read.
            var response = await ExecuteAsync(Method.Delete, $"{ApiVersion}variants/{variantId}", null, null, cancellationToken);
            return TryParseResponse(response.Content)
                   ?? new EvdavexApiResponse
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        #endregion

        #region Order Management

        /// <summary>
        /// GET /v1/orders/check
        /// Check orders by invoice_id OR phone OR email.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexOrdersCheckData>?> CheckOrdersAsync(
            string? invoiceId = null,
            string? phone = null,
            string? email = null,
            string? dateFrom = null,
            string? dateTo = null,
            string? status = null,
            int? branchId = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Only non-blank filters are sent; with invoiceId "INV-9" and branchId 3 the query
            // holds invoice_id=INV-9 and branch_id=3, and the other parameters are left out.
            var queryParams = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(invoiceId)) queryParams["invoice_id"] = invoiceId;
            if (!string.IsNullOrWhiteSpace(phone)) queryParams["phone"] = phone;
            if (!string.IsNullOrWhiteSpace(email)) queryParams["email"] = email;
            if (!string.IsNullOrWhiteSpace(dateFrom)) queryParams["date_from"] = dateFrom;
            if (!string.IsNullOrWhiteSpace(dateTo)) queryParams["date_to"] = dateTo;
            if (!string.IsNullOrWhiteSpace(status)) queryParams["status"] = status;
            // Only absence is checked, so a branchId of 0 is still sent as "0".
            if (branchId.HasValue) queryParams["branch_id"] = branchId.Value.ToString();

            // An empty dictionary is passed as null, so the request carries no query parameters at
            // all.
            var response = await ExecuteAsync(Method.Get, "v1/orders/check", null, queryParams.Count > 0 ? queryParams : null, cancellationToken);
            return TryParseResponse<EvdavexOrdersCheckData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexOrdersCheckData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// GET /v1/orders/{id}
        /// Get detailed order information.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexOrderDetailData>?> GetOrderDetailsAsync(int orderId, System.Threading.CancellationToken cancellationToken = default)
        {
            // orderId 42 gives v1/orders/42.
            var response = await ExecuteAsync(Method.Get, $"{ApiVersion}orders/{orderId}", null, null, cancellationToken);

            return TryParseResponse<EvdavexOrderDetailData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexOrderDetailData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        /// <summary>
        /// PUT /v1/orders/{id}/status
        /// Change order status and optionally cancel with reason.
        /// </summary>
        public static async Task<EvdavexApiResponse<EvdavexChangeOrderStatusData>?> ChangeOrderStatusAsync(int orderId, EvdavexChangeOrderStatusRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // Sent as PUT to v1/orders/{orderId}/status with the status request as JSON body.
            var response = await ExecuteAsync(Method.Put, $"{ApiVersion}orders/{orderId}/status", request, null, cancellationToken);

            return TryParseResponse<EvdavexChangeOrderStatusData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexChangeOrderStatusData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        #endregion

        #region Image Management

        /// <summary>
        /// POST /v1/images/upload
        /// Upload a product/combo/comboCategory image. 
        /// Images can be uploaded as Base64 or as Data URL (data:image/...;base64,...). 
        /// The server returns the saved file path.
        /// </summary>
        /// <param name="imageBase64OrDataUrl">Base64 string or data URL of the image</param>
        /// <param name="type">Image type: "product", "combo", or "comboCategory" (default: "product")</param>
        public static async Task<EvdavexApiResponse<EvdavexImageUploadData>?> UploadImageAsync(string imageBase64OrDataUrl, string type = "product", System.Threading.CancellationToken cancellationToken = default)
        {
            // The image string is passed through unchanged, whether plain Base64 or a data URL,
            // together with its type.
            var request = new EvdavexImageUploadRequest
            {
                Image = imageBase64OrDataUrl,
                Type = type
            };

            // Posted as a JSON body; the saved path comes back in the data part of the parsed
            // reply.
            var response = await ExecuteAsync(Method.Post, "v1/images/upload", request, null, cancellationToken);

            return TryParseResponse<EvdavexImageUploadData>(response.Content)
                   ?? new EvdavexApiResponse<EvdavexImageUploadData>
                   {
                       Status = "error",
                       Message = response.StatusCode == HttpStatusCode.Unauthorized ? "Invalid or missing API key" : response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()
                   };
        }

        #endregion

        #region Health Check

        /// <summary>
        /// Validate API key by making a low-cost probe request.
        /// </summary>
        public static async Task<bool> ValidateApiKeyAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Probes the order check endpoint with no filters. The result is false on 401, on any
            // reply that is not parseable JSON, including the plain-text responses ExecuteAsync
            // returns when the integration is disabled or unconfigured, and on parsed replies that
            // do not report success.
            var response = await ExecuteAsync(Method.Get, "v1/orders/check", null, null, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
            var result = TryParseResponse<EvdavexOrdersCheckData>(response.Content);
            return result != null && result.IsSuccess;
        }

        #endregion
    }
}
