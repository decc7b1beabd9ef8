/*
 * Creates a Geidea hosted-payment session from the server. CreateSessionAsync checks the base URL
 * and credentials, then takes one timestamp from BuildTimestamp. It passes that same value to
 * GenerateSignature and to the request body, so the signed text and the sent fields agree. The
 * JSON body is posted with Basic authentication built from the public key and API password. The
 * parsed reply is returned only when its response code is "000" and a session id is present; every
 * other outcome throws.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper.Geidea
{
    /// <summary>Server-side Geidea HTTP API: Create Session and signature helpers.</summary>
    public static class GeideaApiClient
    {
        /// <summary>
        /// Shared by every call. A request that runs past 60 seconds is cancelled by the client,
        /// and the exception reaches the caller of CreateSessionAsync.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Geidea Create Session signature (HMAC-SHA256, Base64). Message:
        /// merchantPublicKey + amount(2 decimals) + currency + merchantReferenceId + timestamp.
        /// HMAC key = API password (Operator/API password).
        /// </summary>
        public static string GenerateSignature(
            string merchantPublicKey,
            decimal orderAmount,
            string orderCurrency,
            string orderMerchantReferenceId,
            string apiPassword,
            string timeStamp)
        {
            // Invariant culture and F2 fix the amount text whatever the machine locale: 12.5
            // becomes "12.50" and 7 becomes "7.00", never "12,50".
            var amountString = orderAmount.ToString("F2", CultureInfo.InvariantCulture);
            var refId = orderMerchantReferenceId ?? "";
            // With key PK, amount 12.5, currency SAR, reference R1 and timestamp T, the signed
            // text is "PK12.50SARR1T"; a null reference simply drops out.
            var raw = $"{merchantPublicKey}{amountString}{orderCurrency}{refId}{timeStamp}";
            var keyBytes = Encoding.UTF8.GetBytes(apiPassword);
            var rawBytes = Encoding.UTF8.GetBytes(raw);

            // The API password is the HMAC key, and the 32-byte hash is returned as Base64.
            using var hmac = new HMACSHA256(keyBytes);
            var hash = hmac.ComputeHash(rawBytes);
            return Convert.ToBase64String(hash);
        }

        /// <summary>Geidea expects M/d/yyyy h:mm:ss tt (e.g. 7/16/2022 8:33:40 PM).</summary>
        public static string BuildTimestamp() => DateTime.Now.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);

        /// <summary>POST Create Session: server-to-server, returns session id for HPP.</summary>
        public static async Task<GeideaCreateSessionResponse> CreateSessionAsync(
            string apiBase,
            string merchantPublicKey,
            string apiPassword,
            decimal amount,
            string currency,
            string merchantReferenceId,
            string callbackUrl,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(apiBase)) throw new ArgumentException("API base is required.", nameof(apiBase));
            if (string.IsNullOrWhiteSpace(merchantPublicKey)) throw new ArgumentException("Merchant public key is required.", nameof(merchantPublicKey));
            if (string.IsNullOrWhiteSpace(apiPassword)) throw new ArgumentException("API password is required.", nameof(apiPassword));

            var timestamp = BuildTimestamp();
            var signature = GenerateSignature(merchantPublicKey, amount, currency, merchantReferenceId, apiPassword, timestamp);

            var body = new GeideaCreateSessionRequest
            {
                Amount = amount,
                Currency = currency,
                Timestamp = timestamp,
                MerchantReferenceId = merchantReferenceId,
                Signature = signature,
                CallbackUrl = string.IsNullOrWhiteSpace(callbackUrl) ? "https://www.geidea.net" : callbackUrl
            };

            var url = apiBase.TrimEnd('/') + GeideaEndpoints.CreateSessionPath;
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The Basic credential is the Base64 of "publicKey:apiPassword" encoded as UTF-8.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantPublicKey + ":" + apiPassword));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            req.Content = new StringContent(JsonConvert.SerializeObject(body, ZendeRixHelper.JsonSettings), Encoding.UTF8, "application/json");

            // A non-success HTTP status does not throw here. The body is still parsed, and the
            // failure shows through the response code check below, with ReasonPhrase used when the
            // reply has no message.
            using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var responseContent = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty body deserializes to null and is caught by the next check.
            var dto = JsonConvert.DeserializeObject<GeideaCreateSessionResponse>(responseContent);
            if (dto == null) throw new InvalidOperationException("Invalid response from Geidea Create Session.");
            // This is an ordinal match on exactly "000". A null code or a missing session id both
            // fail, and the raw reply text is appended to the exception message.
            if (!string.Equals(dto.ResponseCode, "000", StringComparison.Ordinal) || dto.Session?.Id == null)
                throw new InvalidOperationException(
                    $"Geidea Create Session failed: {dto.ResponseMessage ?? resp.ReasonPhrase} ({dto.ResponseCode}). {dto.DetailedResponseMessage} — {responseContent}");

            return dto;
        }
    }
}
