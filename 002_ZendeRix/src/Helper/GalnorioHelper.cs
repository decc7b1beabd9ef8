using Newtonsoft.Json;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// GalnoRio REST API client.
    ///
    /// Calls authenticate with the API key stored in
    /// <c>SettingsModel._PelbevanSet.ecom.galnorio.ApiKey</c>.
    /// Responses are mapped into <see cref="GalnorioCallResult{T}"/>.
    ///
    ///   • Every call checks the <c>Enable</c> flag and returns a failed
    ///     result if the module is off or no API key is configured.
    ///   • Error responses are turned into <c>Ok == false</c> results
    ///     carrying the server's error message where available.
    /// </summary>
    public static class GalnorioHelper
    {
        /// <summary>
        /// Every request carries the configured API key under this header.
        /// </summary>
        public const string HeaderApiKey = "X-PelbeVan-Api-Key";
        public const string ContentTypeJson = "application/json";
        private const string BaseUrl = "https://api.storefront.example";

        // Per-request batch caps for the bulk endpoints.
        public const int MaxBulkBatch = 200;
        public const int MaxBulkStockBatch = 1000;

        private static RestClient BuildClient()
        {
            // A new RestClient is built for each request; none is shared between calls.
            return new RestClient(BaseUrl);
        }

        /// <summary>The fixed base URL used by <c>GalnorioHelper</c>. Exposed for UI display.</summary>
        public static string ApiBaseUrl => BaseUrl;

        /// <summary>
        /// Resolves a server-relative URL (e.g. <c>/uploads/products/abc.webp</c>) to an
        /// absolute URL by prepending the API host. Passes through already-absolute URLs
        /// unchanged.
        /// </summary>
        public static string AbsoluteUrl(string url)
        {
            // Null or blank input returns an empty string, never null.
            if (string.IsNullOrWhiteSpace(url)) return "";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            // Both sides are trimmed so exactly one slash joins them. "/uploads/a.webp" and
            // "uploads/a.webp" give the same result.
            return BaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        /// <summary>
        /// Builds a RestRequest with the API key + JSON Content-Type + Accept headers
        /// and the supplied optional body. URL is a relative path appended to
        /// <see cref="BaseUrl"/> by the RestClient.
        /// </summary>
        private static async Task<RestResponse> ExecuteAsync(
            Method method,
            string resource,
            object body = null,
            IReadOnlyDictionary<string, string> queryParams = null,
            CancellationToken cancellationToken = default)
        {
            var settings = SettingsModel._PelbevanSet.ecom.galnorio;
            // No network call is made. Status 400 is not a success code, so Wrap reports Ok =
            // false, and because this text is not JSON it becomes Error.
            if (!settings.Enable)
            {
                return new RestResponse { StatusCode = HttpStatusCode.BadRequest, Content = "GalnoRio integration is disabled in settings." };
            }
            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                // A synthetic 401 for a blank key. The credit push treats only 403 specially, so
                // this ends up as an ordinary failure.
                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = "GalnoRio API key is not configured." };
            }

            var client = BuildClient();
            // The resource is relative. The client joins it to BaseUrl, so it must not start with
            // a host.
            var request = new RestRequest(resource, method);
            request.AddHeader(HeaderApiKey, settings.ApiKey);
            request.AddHeader("Content-Type", ContentTypeJson);
            request.AddHeader("Accept", ContentTypeJson);
            if (body != null)
            {
                request.AddJsonBody(body);
            }
            if (queryParams != null)
            {
                foreach (var kv in queryParams)
                {
                    // Null values are skipped, but empty strings are still sent as parameters.
                    if (kv.Value != null) request.AddQueryParameter(kv.Key, kv.Value, encode: true);
                }
            }

            return await client.ExecuteAsync(request, cancellationToken);
        }

        /// <summary>
        /// Generic call wrapper used by every endpoint: maps the response into a
        /// <see cref="GalnorioCallResult{T}"/>.
        /// </summary>
        private static GalnorioCallResult<T> Wrap<T>(RestResponse resp) where T : class
        {
            // Success needs a 2xx response with a non-blank body that passes IsValidJson. A 2xx
            // with an empty body falls through to the error path with Ok = false.
            if (resp.IsSuccessful && !string.IsNullOrWhiteSpace(resp.Content) && resp.Content.IsValidJson())
            {
                try
                {
                    var parsed = JsonConvert.DeserializeObject<T>(resp.Content);
                    // A body that deserialises to null, such as the JSON literal null, also falls
                    // through to the error path.
                    if (parsed != null)
                    {
                        return new GalnorioCallResult<T>
                        {
                            Ok = true,
                            Status = resp.StatusCode,
                            Data = parsed,
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Keeps the 2xx Status even though Ok is false, so callers must check Ok
                    // rather than Status.
                    return new GalnorioCallResult<T>
                    {
                        Ok = false,
                        Status = resp.StatusCode,
                        Error = $"Parse error: {ex.Message}",
                    };
                }
            }

            // 4xx/5xx with JSON error body — surface a friendly message either way.
            var errMessage = resp.ErrorMessage ?? "";
            // A non-blank "error" field in the server's JSON envelope replaces the transport error
            // message.
            if (!string.IsNullOrWhiteSpace(resp.Content) && resp.Content.IsValidJson())
            {
                try
                {
                    var env = JsonConvert.DeserializeObject<GalnorioErrorEnvelope>(resp.Content);
                    if (env != null && !string.IsNullOrWhiteSpace(env.Error)) errMessage = env.Error;
                }
                catch { }
            }
            if (string.IsNullOrWhiteSpace(errMessage))
            {
                // Last fallback: the raw body, or the status name (such as "Forbidden") when the
                // body is null.
                errMessage = resp.Content ?? resp.StatusCode.ToString();
            }

            return new GalnorioCallResult<T>
            {
                Ok = false,
                Status = resp.StatusCode,
                Error = errMessage,
            };
        }

        /// <summary>Pull next page of orders. Maps to <c>GET /api/sync/pull</c>.</summary>
        public static async Task<GalnorioCallResult<GalnorioPullResponse>> PullAsync(CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Get, "api/sync/pull", null, null, cancellationToken);
            return Wrap<GalnorioPullResponse>(resp);
        }

        /// <summary>Pull the canonical QR code list. <paramref name="kind"/> optional filter.</summary>
        public static async Task<GalnorioCallResult<GalnorioQrListResponse>> GetQrCodesAsync(string kind = null, CancellationToken cancellationToken = default)
        {
            // The filter value is escaped, so characters like "&" or spaces can't add or break
            // query parameters.
            var url = string.IsNullOrWhiteSpace(kind) ? "api/sync/qr-codes" : "api/sync/qr-codes?kind=" + Uri.EscapeDataString(kind);
            var resp = await ExecuteAsync(Method.Get, url, null, null, cancellationToken);
            return Wrap<GalnorioQrListResponse>(resp);
        }

        /// <summary>
        /// Acknowledge pulled orders. Pass the GalnoRio <c>id</c> values.
        /// An empty list succeeds without calling the server.
        /// </summary>
        public static async Task<GalnorioCallResult<AckResult>> AckAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
        {
            // A null sequence is treated as empty.
            var req = new GalnorioAckRequest { Ids = ids?.ToList() ?? new List<string>() };
            // No request is sent. The caller gets Ok = true with status 200.
            if (req.Ids.Count == 0)
            {
                return new GalnorioCallResult<AckResult>
                {
                    Ok = true,
                    Status = HttpStatusCode.OK,
                    Data = new AckResult { Ok = true },
                };
            }
            var resp = await ExecuteAsync(Method.Post, "api/sync/ack", req, null, cancellationToken);
            return Wrap<AckResult>(resp);
        }

        /// <summary>
        /// Accept an incoming GalnoRio order. <paramref name="pelbevanOrderId"/> is the local
        /// order id sent along with the acceptance; null if none.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioOrderAcceptResponse>> AcceptOrderAsync(string galnorioOrderId, string pelbevanOrderId = null, CancellationToken cancellationToken = default)
        {
            var req = new GalnorioAcceptOrderRequest { PelbevanOrderId = pelbevanOrderId };
            // The id is escaped so a "/" or "?" in it stays inside one path segment.
            var resp = await ExecuteAsync(Method.Post, "api/sync/orders/" + Uri.EscapeDataString(galnorioOrderId) + "/accept", req, null, cancellationToken);
            return Wrap<GalnorioOrderAcceptResponse>(resp);
        }

        /// <summary>Entity-scoped product push. Maps to <c>POST /api/sync/products/upsert</c>.</summary>
        public static async Task<GalnorioCallResult<GalnorioProductPushResponse>> UpsertProductAsync(
            GalnorioProductPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/upsert", request, null, cancellationToken);
            return Wrap<GalnorioProductPushResponse>(resp);
        }

        /// <summary>
        /// Bulk product upsert. Maps to <c>POST /api/sync/products/bulk-upsert</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioBulkProductPushResponse>> BulkUpsertProductsAsync(
            GalnorioBulkProductPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/bulk-upsert", request, null, cancellationToken);
            return Wrap<GalnorioBulkProductPushResponse>(resp);
        }

        /// <summary>
        /// Targeted stock update. Maps to <c>POST /api/sync/products/stock</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioProductStockPushResponse>> SetProductStockAsync(
            GalnorioProductStockPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/stock", request, null, cancellationToken);
            return Wrap<GalnorioProductStockPushResponse>(resp);
        }

        /// <summary>
        /// Targeted active/visible update for one product, identified by its GalnoRio id
        /// and/or its local uid. Maps to <c>POST /api/sync/products/active</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioProductActivePushResponse>> SetProductActiveAsync(
            string galnorioId, string pelbevanUid, bool isActive, CancellationToken cancellationToken = default)
        {
            var req = new GalnorioProductActivePushRequest
            {
                Id = string.IsNullOrWhiteSpace(galnorioId) ? null : galnorioId,
                PelbevanUid = string.IsNullOrWhiteSpace(pelbevanUid) ? null : pelbevanUid,
                IsActive = isActive,
            };
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/active", req, null, cancellationToken);
            return Wrap<GalnorioProductActivePushResponse>(resp);
        }

        /// <summary>Bulk variant of <see cref="SetProductStockAsync"/>.</summary>
        public static async Task<GalnorioCallResult<GalnorioBulkProductStockPushResponse>> BulkSetProductStockAsync(
            GalnorioBulkProductStockPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/stock/bulk", request, null, cancellationToken);
            return Wrap<GalnorioBulkProductStockPushResponse>(resp);
        }

        /// <summary>
        /// Paginated GET of the products GalnoRio holds for this account.
        /// <paramref name="cursor"/> is the opaque value from a prior response;
        /// pass null for the first page.
        /// Maps to <c>GET /api/sync/products?limit=…&amp;cursor=…</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioProductListResponse>> ListProductsAsync(
            string cursor = null, int limit = 200, CancellationToken cancellationToken = default)
        {
            // Invariant culture keeps the number free of locale digits or separators.
            var q = new Dictionary<string, string> { ["limit"] = limit.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            // A blank cursor is omitted entirely, which requests the first page.
            if (!string.IsNullOrWhiteSpace(cursor)) q["cursor"] = cursor;
            var resp = await ExecuteAsync(Method.Get, "api/sync/products", null, q, cancellationToken);
            return Wrap<GalnorioProductListResponse>(resp);
        }

        /// <summary>
        /// Remove one product by its GalnoRio record id.
        /// Maps to <c>DELETE /api/sync/products/{id}</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioProductPushResponse>> DeleteProductAsync(
            string galnorioProductId, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Delete, "api/sync/products/" + Uri.EscapeDataString(galnorioProductId), null, null, cancellationToken);
            return Wrap<GalnorioProductPushResponse>(resp);
        }

        /// <summary>Entity-scoped category push. Maps to <c>POST /api/sync/categories/upsert</c>.</summary>
        public static async Task<GalnorioCallResult<GalnorioCategoryPushResponse>> UpsertCategoryAsync(
            GalnorioCategoryPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/categories/upsert", request, null, cancellationToken);
            return Wrap<GalnorioCategoryPushResponse>(resp);
        }

        /// <summary>
        /// Upload an image given as base64 data.
        /// Maps to <c>POST /api/sync/products/upload-image</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioImageUploadResponse>> UploadImageAsync(
            string imageBase64, string kind = "product", CancellationToken cancellationToken = default)
        {
            var req = new GalnorioImageUploadRequest { ImageBase64 = imageBase64, Kind = kind };
            var resp = await ExecuteAsync(Method.Post, "api/sync/products/upload-image", req, null, cancellationToken);
            return Wrap<GalnorioImageUploadResponse>(resp);
        }

        /// <summary>
        /// Remove one category by its GalnoRio record id.
        /// Maps to <c>DELETE /api/sync/categories/{id}</c>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioCategoryPushResponse>> DeleteCategoryAsync(
            string galnorioCategoryId, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Delete, "api/sync/categories/" + Uri.EscapeDataString(galnorioCategoryId), null, null, cancellationToken);
            return Wrap<GalnorioCategoryPushResponse>(resp);
        }

        /// <summary>
        /// Explicit rejection of a pulled order, with an optional reason.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioOrderRejectResponse>> RejectOrderAsync(
            string galnorioOrderId, string reason = null, CancellationToken cancellationToken = default)
        {
            var req = new GalnorioRejectOrderRequest { Reason = reason };
            var resp = await ExecuteAsync(
                Method.Post,
                "api/sync/orders/" + Uri.EscapeDataString(galnorioOrderId) + "/reject",
                req, null, cancellationToken);
            return Wrap<GalnorioOrderRejectResponse>(resp);
        }

        /// <summary>
        /// Push a POS-side status transition of an order back to GalnoRio, with an optional note.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioOrderStatusResponse>> UpdateOrderStatusAsync(
            string galnorioOrderId, string status, string note = null, CancellationToken cancellationToken = default)
        {
            var req = new GalnorioOrderStatusRequest { Status = status, Note = note };
            var resp = await ExecuteAsync(
                Method.Post,
                "api/sync/orders/" + Uri.EscapeDataString(galnorioOrderId) + "/status",
                req, null, cancellationToken);
            return Wrap<GalnorioOrderStatusResponse>(resp);
        }

        /// <summary>List the couriers available to this account.</summary>
        public static async Task<GalnorioCallResult<GalnorioCourierListResponse>> ListCouriersAsync(CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Get, "api/sync/couriers", null, null, cancellationToken);
            return Wrap<GalnorioCourierListResponse>(resp);
        }

        /// <summary>
        /// Assign (or clear, with a null/empty <paramref name="courierId"/>) the courier on an
        /// incoming GalnoRio order.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioAssignCourierResponse>> AssignOrderCourierAsync(
            string galnorioOrderId, string courierId, CancellationToken cancellationToken = default)
        {
            // Blank input becomes null, which is the clearing case.
            var req = new GalnorioAssignCourierRequest { CourierId = string.IsNullOrWhiteSpace(courierId) ? null : courierId };
            var resp = await ExecuteAsync(
                Method.Post,
                "api/sync/orders/" + Uri.EscapeDataString(galnorioOrderId) + "/courier",
                req, null, cancellationToken);
            return Wrap<GalnorioAssignCourierResponse>(resp);
        }

        /// <summary>
        /// Quick connectivity + key validation via a regular pull — used by the settings page Test button.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioPullResponse>> ValidateApiKeyAsync(CancellationToken cancellationToken = default)
        {
            // Performs a real pull. The returned page is the pull result itself, not a separate
            // validation response.
            return await PullAsync(cancellationToken);
        }

        /// <summary>
        /// POST a batch of credit accounts to <code>POST /api/sync/credit/push</code>.
        /// Caller supplies a fully-populated <see cref="GalnorioCreditPushRequest"/> — this
        /// method only handles the call and the result wrap.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioCreditPushResponse>> PushCreditAsync(
            GalnorioCreditPushRequest request, CancellationToken cancellationToken = default)
        {
            var resp = await ExecuteAsync(Method.Post, "api/sync/credit/push", request, null, cancellationToken);
            return Wrap<GalnorioCreditPushResponse>(resp);
        }

        /// <summary>
        /// Disable one credit account on GalnoRio via
        /// <code>POST /api/sync/credit/accounts/{id}/disable</code>.
        /// </summary>
        public static async Task<GalnorioCallResult<GalnorioCreditDisableResponse>> DisableCreditAccountAsync(
            string pelbevanCustomerId, CancellationToken cancellationToken = default)
        {
            // The customer id is escaped into the path so a "/" or "?" in it stays inside one
            // segment.
            return Wrap<GalnorioCreditDisableResponse>(await ExecuteAsync(Method.Post,
                $"api/sync/credit/accounts/{Uri.EscapeDataString(pelbevanCustomerId)}/disable", null, null, cancellationToken));
        }

        /// <summary>
        /// Call result: <see cref="Ok"/> with parsed <see cref="Data"/>, or an
        /// <see cref="Error"/> message, plus the HTTP <see cref="Status"/>.
        /// </summary>
        public class GalnorioCallResult<T>
        {
            /// <summary>
            /// Init-only, so a result can't be changed after Wrap or a caller has built it.
            /// </summary>
            public bool Ok { get; init; }
            public HttpStatusCode Status { get; init; }
            public T Data { get; init; }
            public string Error { get; init; }
        }

        /// <summary>Body shape returned by the ack endpoint on success.</summary>
        public class AckResult
        {
            /// <summary>
            /// Maps the JSON "ok" field of the ack response body.
            /// </summary>
            [JsonProperty("ok")]
            public bool Ok { get; set; }
        }
    }
}
