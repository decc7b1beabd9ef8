using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The client of the PelneNex website (Jalrarix Galleria) API set up in the e-commerce settings
    /// (SettingsModel._PelbevanSet.ecom.pelneNex: BaseUrl, KeyId, Secret): the catalogue (products,
    /// gift boxes, brands), product upserts, stock and price updates, image uploads and the orders
    /// with their status. Every request is signed with the key pair: X-Key-Id, X-Timestamp (Unix
    /// seconds) and X-Signature = hex HMAC-SHA256(Secret, timestamp \n METHOD \n path?query \n
    /// hex SHA-256 of the body). A call never throws: failures come back as a result with
    /// IsSuccess false and the message.
    /// </summary>
    public static class PelneNexHelper
    {
        /// <summary>The order statuses the website knows, in their workflow order.</summary>
        public static readonly IReadOnlyList<string> OrderStatuses = new[]
        {
            "Pending", "Confirmed", "Processing", "Packed", "Shipped", "Delivered", "Cancelled", "Returned"
        };

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

        private static SettingsModel.PelneNexSettings? Settings => SettingsModel._PelbevanSet?.ecom?.pelneNex;

        /// <summary>Why the website can't be called (not enabled, no address or no key pair); null when it can.</summary>
        public static string? ConfigError()
        {
            var s = Settings;
            if (s == null || !s.Enable) return "PelneNex is not enabled.";
            if (string.IsNullOrWhiteSpace(s.BaseUrl) || !Uri.TryCreate(s.BaseUrl.Trim(), UriKind.Absolute, out _))
                return "PelneNex API address is not set.";
            if (string.IsNullOrWhiteSpace(s.KeyId) || string.IsNullOrWhiteSpace(s.Secret))
                return "PelneNex key id and secret are not set.";
            return null;
        }

        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        private static async Task<JalrarixApiResult<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? content = null,
            byte[]? bodyForSignature = null, CancellationToken ct = default)
        {
            var error = ConfigError();
            if (error != null) return JalrarixApiResult<T>.Fail(error);
            var s = Settings!;
            try
            {
                var baseUri = new Uri(s.BaseUrl.Trim().EndsWith('/') ? s.BaseUrl.Trim() : s.BaseUrl.Trim() + "/");
                var uri = new Uri(baseUri, path.TrimStart('/'));
                using var req = new HttpRequestMessage(method, uri) { Content = content };

                byte[] body = bodyForSignature ?? (content == null ? Array.Empty<byte>() : await content.ReadAsByteArrayAsync(ct));
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string canonical = timestamp + "\n" + method.Method.ToUpperInvariant() + "\n" + uri.PathAndQuery + "\n" + Hex(SHA256.HashData(body));
                using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(s.Secret));
                req.Headers.Add("X-Key-Id", s.KeyId);
                req.Headers.Add("X-Timestamp", timestamp);
                req.Headers.Add("X-Signature", Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))));
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using var resp = await _http.SendAsync(req, ct);
                string text = await resp.Content.ReadAsStringAsync(ct);
                JToken? json = null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try { json = JToken.Parse(text); } catch (JsonException) { }
                }
                string message = json is JObject o ? (string?)o["message"] ?? (string?)o["error"] ?? "" : "";
                if (!resp.IsSuccessStatusCode)
                    return JalrarixApiResult<T>.Fail(string.IsNullOrEmpty(message) ? $"PelneNex returned {(int)resp.StatusCode} {resp.ReasonPhrase}" : message, (int)resp.StatusCode);

                // The data is the "data" member of the reply when it has one, else the reply itself.
                JToken? data = json is JObject env && env.TryGetValue("data", StringComparison.OrdinalIgnoreCase, out var d) ? d : json;
                T value = data == null || data.Type == JTokenType.Null ? default! : data.ToObject<T>()!;
                var ok = JalrarixApiResult<T>.Ok(value, (int)resp.StatusCode);
                ok.Message = message;
                return ok;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return JalrarixApiResult<T>.Fail("Cancelled.");
            }
            catch (Exception ex)
            {
                return JalrarixApiResult<T>.Fail(ex.Message);
            }
        }

        private static StringContent JsonBody(object body, out byte[] bytes)
        {
            string json = JsonConvert.SerializeObject(body);
            bytes = Encoding.UTF8.GetBytes(json);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>Reads every page of a list endpoint (page, pageSize=100) until a short page.</summary>
        private static async Task<JalrarixApiResult<List<T>>> ListAllAsync<T>(string path, CancellationToken ct = default)
        {
            var all = new List<T>();
            for (int page = 1; page <= 1000; page++)
            {
                string sep = path.Contains('?') ? "&" : "?";
                var r = await SendAsync<List<T>>(HttpMethod.Get, $"{path}{sep}page={page}&pageSize=100", ct: ct);
                if (!r.IsSuccess) return JalrarixApiResult<List<T>>.Fail(r.Message, r.StatusCode);
                var chunk = r.Data ?? new List<T>();
                all.AddRange(chunk);
                if (chunk.Count < 100) break;
            }
            return JalrarixApiResult<List<T>>.Ok(all);
        }

        /// <summary>Every product of the website with its variants.</summary>
        public static Task<JalrarixApiResult<List<JalrarixProduct>>> ListAllProductsAsync(CancellationToken ct = default)
            => ListAllAsync<JalrarixProduct>("products", ct);

        /// <summary>Every gift box of the website (sold like products).</summary>
        public static Task<JalrarixApiResult<List<JalrarixProduct>>> ListAllGiftboxesAsync(CancellationToken ct = default)
            => ListAllAsync<JalrarixProduct>("giftboxes", ct);

        /// <summary>Every brand of the website.</summary>
        public static Task<JalrarixApiResult<List<JalrarixBrand>>> ListAllBrandsAsync(CancellationToken ct = default)
            => ListAllAsync<JalrarixBrand>("brands", ct);

        /// <summary>The whole catalogue an order line can refer to: the products and the gift boxes.</summary>
        public static async Task<JalrarixApiResult<List<JalrarixProduct>>> ListCatalogueAsync(CancellationToken ct = default)
        {
            var products = await ListAllProductsAsync(ct);
            if (!products.IsSuccess) return products;
            var boxes = await ListAllGiftboxesAsync(ct);
            var all = products.Data ?? new List<JalrarixProduct>();
            if (boxes.IsSuccess && boxes.Data != null) all.AddRange(boxes.Data);
            return JalrarixApiResult<List<JalrarixProduct>>.Ok(all);
        }

        /// <summary>Checks the address and the key pair by reading the catalogue; Data is the number of products read.</summary>
        public static async Task<JalrarixApiResult<int>> TestConnectionAsync()
        {
            var r = await ListAllProductsAsync();
            return r.IsSuccess
                ? JalrarixApiResult<int>.Ok(r.Data?.Count ?? 0)
                : JalrarixApiResult<int>.Fail(r.Message, r.StatusCode);
        }

        /// <summary>Creates the product or updates it (matched by its variants' SKUs); Data is the website product.</summary>
        public static Task<JalrarixApiResult<JalrarixProduct>> UpsertProductAsync(JalrarixProductUpsertRequest request, CancellationToken ct = default)
        {
            var content = JsonBody(request, out var bytes);
            return SendAsync<JalrarixProduct>(HttpMethod.Post, "products/upsert", content, bytes, ct);
        }

        /// <summary>Sets the stock of a SKU.</summary>
        public static Task<JalrarixApiResult<JToken>> UpdateStockAsync(string sku, double stock, CancellationToken ct = default)
        {
            var content = JsonBody(new { sku, stock }, out var bytes);
            return SendAsync<JToken>(HttpMethod.Put, $"products/sku/{Uri.EscapeDataString(sku ?? "")}/stock", content, bytes, ct);
        }

        /// <summary>Sets the offer and actual price of a SKU.</summary>
        public static Task<JalrarixApiResult<JToken>> UpdatePriceAsync(string sku, JalrarixPriceUpdateRequest request, CancellationToken ct = default)
        {
            var content = JsonBody(request, out var bytes);
            return SendAsync<JToken>(HttpMethod.Put, $"products/sku/{Uri.EscapeDataString(sku ?? "")}/price", content, bytes, ct);
        }

        /// <summary>Uploads an image (multipart field "file"); Data is the URL the website serves it at.</summary>
        public static async Task<JalrarixApiResult<string>> UploadImageBytesAsync(byte[] bytes, string name, CancellationToken ct = default)
        {
            if (bytes == null || bytes.Length == 0) return JalrarixApiResult<string>.Fail("The image is empty.");
            string fileName = string.IsNullOrWhiteSpace(name) ? "image.jpg" : (Path.HasExtension(name) ? name : name + ".jpg");
            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(fileName));
            form.Add(file, "file", fileName);
            var r = await SendAsync<JToken>(HttpMethod.Post, "images", form, bytes, ct);
            if (!r.IsSuccess) return JalrarixApiResult<string>.Fail(r.Message, r.StatusCode);
            string? url = r.Data switch
            {
                JValue v => (string?)v,
                JObject o => (string?)o["url"] ?? (string?)o["imageUrl"],
                _ => null
            };
            return string.IsNullOrWhiteSpace(url)
                ? JalrarixApiResult<string>.Fail("PelneNex did not return an image URL.", r.StatusCode)
                : JalrarixApiResult<string>.Ok(url!, r.StatusCode);
        }

        /// <summary>Uploads the image file at filePath; Data is the URL the website serves it at.</summary>
        public static async Task<JalrarixApiResult<string>> UploadImageAsync(string filePath, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return JalrarixApiResult<string>.Fail("Image file not found.");
            var bytes = await File.ReadAllBytesAsync(filePath, ct);
            return await UploadImageBytesAsync(bytes, Path.GetFileName(filePath), ct);
        }

        private static string MimeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };

        /// <summary>The orders placed from orderApiStartDate on, of one status (null: every status).</summary>
        public static Task<JalrarixApiResult<List<JalrarixOrder>>> ListOrdersAsync(DateTime orderApiStartDate, string? status = null,
            CancellationToken cancellationToken = default)
        {
            string path = "orders?from=" + Uri.EscapeDataString(orderApiStartDate.ToString("yyyy-MM-dd"));
            if (!string.IsNullOrWhiteSpace(status))
                path += "&status=" + Uri.EscapeDataString(status);
            return ListAllAsync<JalrarixOrder>(path, cancellationToken);
        }

        /// <summary>One order with its lines.</summary>
        public static Task<JalrarixApiResult<JalrarixOrder>> GetOrderAsync(string orderId, CancellationToken ct = default)
            => SendAsync<JalrarixOrder>(HttpMethod.Get, "orders/" + Uri.EscapeDataString(orderId ?? ""), ct: ct);

        /// <summary>Sends an order's new status (with the PelbeVan invoice and the tracking number when known).</summary>
        public static Task<JalrarixApiResult<JToken>> SendOrderStatusAsync(JalrarixOrderStatusEvent ev, CancellationToken ct = default)
        {
            var content = JsonBody(ev, out var bytes);
            return SendAsync<JToken>(HttpMethod.Post, "orders/" + Uri.EscapeDataString(ev?.OrderId ?? "") + "/status", content, bytes, ct);
        }
    }
}
