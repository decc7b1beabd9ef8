/*
 * Builds Shopify request URIs from a shop domain, API version and resource path, sends Admin API
 * (REST or GraphQL) and Storefront GraphQL calls through one shared HttpClient, and checks webhook
 * HMAC signatures. The product, order, order-polling and cart methods fill in a default API
 * version and wrap their payloads. They then call ExecuteRestAsync or
 * ExecuteStorefrontGraphQlAsync, which build the URI through NormalizeShopDomain and pass it to
 * SendAsync or SendStorefrontAsync. Exceptions raised while sending are caught and returned as
 * ShopifyResponse.Failed, so callers inspect the result instead of catching. A blank shop domain
 * still throws ArgumentException, because URI building happens before the senders' try blocks.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// Helper methods for interacting with Shopify Admin and Storefront APIs.
    /// </summary>
    public static class ShopifyHelper
    {
        /// <summary>
        /// One client is shared by every call in this class, so its 30-second timeout applies to
        /// all requests. A timeout surfaces as an exception inside the senders and becomes a Failed
        /// response.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Only the convenience methods fall back to this when apiVersion is null or whitespace.
        /// The Build and Execute methods insert whatever version string they are given.
        /// </summary>
        public const string DefaultApiVersion = "2024-10";

        /// <summary>
        /// Normalizes the shop domain so that both "store" and "https://store.myshopify.com" work.
        /// </summary>
        public static string NormalizeShopDomain(string shopDomain)
        {
            // Blank input throws rather than returning a failure, and this propagates out of every
            // Build and Execute method.
            if (string.IsNullOrWhiteSpace(shopDomain))
            {
                throw new ArgumentException("Shop domain is required.", nameof(shopDomain));
            }

            // Surrounding whitespace and trailing slashes are removed first, e.g. "  mystore/ "
            // becomes "mystore".
            var trimmed = shopDomain.Trim().TrimEnd('/');

            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = $"https://{trimmed}";
            }

            if (!trimmed.Contains('.', StringComparison.Ordinal))
            {
                // Treat bare subdomain as myshopify domain.
                trimmed = $"{trimmed.TrimEnd('/')}.myshopify.com";
            }

            // The result never ends in a slash, so the Build methods can append "/admin/..."
            // without producing a double slash.
            return trimmed.TrimEnd('/');
        }

        public static Uri BuildGraphQlUri(string shopDomain, string apiVersion) =>
            new($"{NormalizeShopDomain(shopDomain)}/admin/api/{apiVersion}/graphql.json");

        /// <summary>
        /// Storefront endpoint differs from the Admin one only by the missing "admin" segment.
        /// </summary>
        public static Uri BuildStorefrontGraphQlUri(string shopDomain, string apiVersion) =>
            new($"{NormalizeShopDomain(shopDomain)}/api/{apiVersion}/graphql.json");

        public static Uri BuildRestUri(
            string shopDomain,
            string apiVersion,
            string resourcePath,
            IDictionary<string, string>? queryParams = null)
        {
            var normalized = NormalizeShopDomain(shopDomain);
            // resourcePath must be non-null. The leading slash is stripped so "/orders" and
            // "orders" produce the same URI.
            var safePath = resourcePath.TrimStart('/');

            // The suffix check ignores case. "products/123" becomes "products/123.json", while
            // "orders.JSON" is left unchanged.
            if (!safePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                safePath += ".json";
            }

            var uriString = $"{normalized}/admin/api/{apiVersion}/{safePath}";
            // Query parameters are escaped and appended after the .json path, e.g.
            // ".../admin/api/v/orders.json?status=open".
            return new Uri(AppendQueryParams(uriString, queryParams));
        }

        /// <summary>
        /// Executes a GraphQL call against the Admin API.
        /// </summary>
        public static async Task<ShopifyResponse> ExecuteGraphQlAsync(
            string shopDomain,
            string accessToken,
            string apiVersion,
            string query,
            object? variables = null,
            CancellationToken cancellationToken = default)
        {
            // A blank query returns a failure before any URI is built, so a bad shop domain goes
            // unnoticed in that case.
            if (string.IsNullOrWhiteSpace(query))
            {
                return ShopifyResponse.Failed("GraphQL query is required.");
            }

            // Newtonsoft serializes this as {"query":...,"variables":...}; a null variables value
            // is written as null.
            var payload = new { query, variables };
            var uri = BuildGraphQlUri(shopDomain, apiVersion);

            return await SendAsync(HttpMethod.Post, uri, accessToken, payload, cancellationToken)
                .ConfigureAwait(false);
        }

        public static async Task<ShopifyResponse> ExecuteStorefrontGraphQlAsync(
            string shopDomain,
            string storefrontAccessToken,
            string apiVersion,
            string query,
            object? variables = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return ShopifyResponse.Failed("GraphQL query is required.");
            }

            var payload = new { query, variables };
            var uri = BuildStorefrontGraphQlUri(shopDomain, apiVersion);

            // Storefront calls use a separate token header and always POST through
            // SendStorefrontAsync.
            return await SendStorefrontAsync(uri, storefrontAccessToken, payload, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a REST Admin API call.
        /// </summary>
        public static async Task<ShopifyResponse> ExecuteRestAsync(
            HttpMethod method,
            string shopDomain,
            string accessToken,
            string apiVersion,
            string resourcePath,
            object? payload = null,
            IDictionary<string, string>? queryParams = null,
            CancellationToken cancellationToken = default)
        {
            // Unlike the convenience methods, this applies no default version. A null payload
            // means the request is sent with no body.
            var uri = BuildRestUri(shopDomain, apiVersion, resourcePath, queryParams);
            return await SendAsync(method, uri, accessToken, payload, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Creates or updates a product in Shopify.
        /// </summary>
        public static async Task<ShopifyResponse> UpsertProductAsync(
            string shopDomain,
            string accessToken,
            object productPayload,
            string? productId = null,
            string? apiVersion = null,
            CancellationToken cancellationToken = default)
        {
            if (productPayload is null)
            {
                return ShopifyResponse.Failed("Product payload is required.");
            }

            // A null or whitespace version falls back to DefaultApiVersion.
            var version = string.IsNullOrWhiteSpace(apiVersion) ? DefaultApiVersion : apiVersion!;
            // No productId means create: POST to products.json. Otherwise it is an update: PUT to
            // products/{productId}.json. The id is inserted into the path without escaping.
            var resource = string.IsNullOrWhiteSpace(productId) ? "products" : $"products/{productId}";
            // The caller's object is nested under a "product" key, giving {"product":{...}}.
            var payload = new { product = productPayload };

            return await ExecuteRestAsync(
                    string.IsNullOrWhiteSpace(productId) ? HttpMethod.Post : HttpMethod.Put,
                    shopDomain,
                    accessToken,
                    version,
                    resource,
                    payload,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a REST payload to the Admin API to process an order.
        /// Shopify does not expose a "process_order" endpoint, so the supplied
        /// payload should match the Order object accepted by POST /orders.json.
        /// </summary>
        public static async Task<ShopifyResponse> ProcessOrderAsync(
            string shopDomain,
            string accessToken,
            object orderPayload,
            string? apiVersion = null,
            CancellationToken cancellationToken = default)
        {
            if (orderPayload is null)
            {
                return ShopifyResponse.Failed("Order payload is required.");
            }

            var version = string.IsNullOrWhiteSpace(apiVersion) ? DefaultApiVersion : apiVersion!;
            // Nested as {"order":{...}} and posted to orders.json.
            var payload = new { order = orderPayload };

            return await ExecuteRestAsync(
                    HttpMethod.Post,
                    shopDomain,
                    accessToken,
                    version,
                    "orders",
                    payload,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Queries recent orders to detect new or updated ones.
        /// </summary>
        public static async Task<ShopifyResponse> CheckNewOrdersAsync(
            string shopDomain,
            string accessToken,
            DateTimeOffset? updatedAtMin = null,
            string? financialStatus = null,
            string? fulfillmentStatus = null,
            int? limit = null,
            string? pageInfo = null,
            string? apiVersion = null,
            CancellationToken cancellationToken = default)
        {
            var version = string.IsNullOrWhiteSpace(apiVersion) ? DefaultApiVersion : apiVersion!;
            // Only open orders are requested, oldest update first. The limit is clamped to 1–250
            // and defaults to 50, so 0 becomes 1 and 500 becomes 250.
            var queryParams = new Dictionary<string, string>
            {
                ["status"] = "open",
                ["order"] = "updated_at asc",
                ["limit"] = (limit.HasValue ? Math.Clamp(limit.Value, 1, 250) : 50).ToString()
            };

            if (updatedAtMin.HasValue)
            {
                // The round-trip "o" format keeps the offset. AppendQueryParams escapes it, so a
                // '+' offset is sent as %2B.
                queryParams["updated_at_min"] = updatedAtMin.Value.ToString("o");
            }

            if (!string.IsNullOrWhiteSpace(financialStatus))
            {
                queryParams["financial_status"] = financialStatus!;
            }

            if (!string.IsNullOrWhiteSpace(fulfillmentStatus))
            {
                queryParams["fulfillment_status"] = fulfillmentStatus!;
            }

            if (!string.IsNullOrWhiteSpace(pageInfo))
            {
                // page_info is added alongside the status, order and limit filters, not in place
                // of them.
                queryParams["page_info"] = pageInfo!;
            }

            return await ExecuteRestAsync(
                    HttpMethod.Get,
                    shopDomain,
                    accessToken,
                    version,
                    "orders",
                    payload: null,
                    queryParams: queryParams,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the Storefront API to fetch cart details for a given cart identifier.
        /// </summary>
        public static async Task<ShopifyResponse> CheckCartAsync(
            string shopDomain,
            string storefrontAccessToken,
            string cartId,
            string? apiVersion = null,
            CancellationToken cancellationToken = default)
        {
            // A blank cart ID returns a failure with no network call.
            if (string.IsNullOrWhiteSpace(cartId))
            {
                return ShopifyResponse.Failed("Cart ID is required.");
            }

            var version = string.IsNullOrWhiteSpace(apiVersion) ? DefaultApiVersion : apiVersion!;
            var variables = new { id = cartId };
            // Only the first 100 cart lines are requested; any further lines are absent from this
            // response.
            const string query = """

query getCart($id: ID!) {
  cart(id: $id) {
    id
    createdAt
    updatedAt
    checkoutUrl
    totalQuantity
    buyerIdentity {
      email
      phone
      customer {
        id
        email
        firstName
        lastName
      }
    }
    lines(first: 100) {
      edges {
        node {
          id
          quantity
          cost {
            amountPerQuantity {
              amount
              currencyCode
            }
            totalAmount {
              amount
              currencyCode
            }
          }
          merchandise {
            ... on ProductVariant {
              id
              title
              sku
              product {
                id
                title
              }
            }
          }
        }
      }
    }
    cost {
      subtotalAmount { amount currencyCode }
      totalAmount { amount currencyCode }
      totalTaxAmount { amount currencyCode }
    }
  }
}
""";

            // The response is returned as raw JSON text in Content; nothing here parses the cart
            // fields.
            return await ExecuteStorefrontGraphQlAsync(
                    shopDomain,
                    storefrontAccessToken,
                    version,
                    query,
                    variables,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the HMAC signature used by Shopify webhooks.
        /// </summary>
        public static bool VerifyWebhookHmac(string hmacHeader, string body, string webhookSecret)
        {
            // A missing header or secret yields false without hashing. A null body is hashed as an
            // empty string.
            if (string.IsNullOrWhiteSpace(hmacHeader) || string.IsNullOrEmpty(webhookSecret))
            {
                return false;
            }

            // The HMAC-SHA256 is keyed with the UTF-8 secret and taken over the UTF-8 body. The
            // body must be the exact text received, since any reformatting changes the bytes and
            // the result.
            var secretBytes = Encoding.UTF8.GetBytes(webhookSecret);
            var bodyBytes = Encoding.UTF8.GetBytes(body ?? string.Empty);

            using var hmac = new HMACSHA256(secretBytes);
            var hash = hmac.ComputeHash(bodyBytes);
            var computed = Convert.ToBase64String(hash);

            // The comparison is done on the decoded bytes, not the Base64 strings.
            return FixedTimeEquals(hmacHeader, computed);
        }

        /// <summary>
        /// Shared sender for Admin REST and GraphQL calls, authenticated with the Admin access
        /// token header.
        /// </summary>
        private static async Task<ShopifyResponse> SendAsync(
            HttpMethod method,
            Uri uri,
            string accessToken,
            object? payload,
            CancellationToken cancellationToken)
        {
            try
            {
                using var request = new HttpRequestMessage(method, uri);
                // Headers.Add runs inside the try block, so a header value it rejects becomes a
                // Failed result.
                request.Headers.Add("X-Shopify-Access-Token", accessToken);
                request.Headers.Add("Accept", "application/json");

                // Requests without a payload, such as the GET in CheckNewOrdersAsync, carry no
                // content or Content-Type.
                if (payload is not null)
                {
                    var json = JsonConvert.SerializeObject(payload);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // ResponseContentRead buffers the whole body before this await completes.
                using var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead,
                        cancellationToken)
                    .ConfigureAwait(false);

                // The body is read whatever the status, so error responses keep Shopify's error
                // text in Content with IsSuccessStatusCode false.
                var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                return new ShopifyResponse
                {
                    StatusCode = response.StatusCode,
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    Content = content
                };
            }
            catch (Exception ex)
            {
                // Every exception, including timeouts and caller cancellation, ends up here. The
                // caller sees StatusCode 0 and the exception message, not a thrown exception.
                return ShopifyResponse.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Mirrors SendAsync but always POSTs a body and authenticates with the Storefront token
        /// header.
        /// </summary>
        private static async Task<ShopifyResponse> SendStorefrontAsync(
            Uri uri,
            string storefrontAccessToken,
            object payload,
            CancellationToken cancellationToken)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Headers.Add("X-Shopify-Storefront-Access-Token", storefrontAccessToken);
                request.Headers.Add("Accept", "application/json");

                var json = JsonConvert.SerializeObject(payload);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead,
                        cancellationToken)
                    .ConfigureAwait(false);

                var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                return new ShopifyResponse
                {
                    StatusCode = response.StatusCode,
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    Content = content
                };
            }
            catch (Exception ex)
            {
                return ShopifyResponse.Failed(ex.Message);
            }
        }

        private static string AppendQueryParams(string baseUri, IDictionary<string, string>? queryParams)
        {
            // A null or empty dictionary returns the base URI unchanged.
            if (queryParams is null || queryParams.Count == 0)
            {
                return baseUri;
            }

            var builder = new StringBuilder(baseUri);
            // If the base already has a '?', every appended pair starts with '&'.
            var firstParam = !baseUri.Contains('?', StringComparison.Ordinal);

            foreach (var pair in queryParams)
            {
                // Pairs with an empty key or null value are skipped. An empty-string value is
                // still written as "key=".
                if (string.IsNullOrEmpty(pair.Key) || pair.Value is null)
                {
                    continue;
                }

                builder.Append(firstParam ? '?' : '&');
                firstParam = false;
                // Keys and values are percent-encoded, e.g. "updated_at asc" becomes
                // "updated_at%20asc".
                builder.Append(Uri.EscapeDataString(pair.Key));
                builder.Append('=');
                builder.Append(Uri.EscapeDataString(pair.Value));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Malformed Base64 on either side throws FormatException, which is caught and reported as
        /// false. Byte arrays of different lengths also compare false.
        /// </summary>
        private static bool FixedTimeEquals(string leftBase64, string rightBase64)
        {
            try
            {
                var left = Convert.FromBase64String(leftBase64);
                var right = Convert.FromBase64String(rightBase64);
                return CryptographicOperations.FixedTimeEquals(left, right);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Encapsulates the result of a Shopify API call.
    /// </summary>
    public sealed class ShopifyResponse
    {
        /// <summary>
        /// Failed results use 0, which no real HTTP response carries, so 0 marks a call that never
        /// got a response.
        /// </summary>
        public HttpStatusCode StatusCode { get; init; }
        public bool IsSuccessStatusCode { get; init; }
        /// <summary>
        /// Set only for calls that received a response; null on Failed results.
        /// </summary>
        public string? Content { get; init; }
        /// <summary>
        /// Set only by Failed; null when an HTTP response was received, even with an error status.
        /// </summary>
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Used both for input checks before sending and for exceptions caught while sending.
        /// </summary>
        public static ShopifyResponse Failed(string message) => new()
        {
            StatusCode = 0,
            IsSuccessStatusCode = false,
            ErrorMessage = message
        };
    }
}
