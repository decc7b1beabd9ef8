/*
 * Drives a Paytm EDC card terminal through its ECR HTTP API. Each call builds a body object and
 * computes a checksum over its JSON with the merchant key. It wraps that in a head/body envelope
 * carrying the request time, channel and version "3.1", and posts it through PostJsonAsync, which
 * yields a parsed JObject or null. PayCardViaPosAsync sends the sale, then loops on
 * CheckStatusOnceAsync, which maps each reply to true, false or null (pending). CheckStatusAsync
 * makes a single enquiry and returns details. The sale's transactionDateTime and
 * merchantTransactionId are what tie an enquiry to its sale.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paytm.Checksum;
using ZendeRix.cs;
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper.Paytm
{
    public static class PaytmPosApiClient
    {
        private const string SaleRequestPath = "ecr/payment/request";
        private const string StatusEnquiryPath = "ecr/V2/payment/status";

        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Uses local time in 24-hour form with invariant digits, for both the sale's
        /// transactionDateTime and each request head.
        /// </summary>
        private static string NowTimestamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        private static string NormalizeBaseUrl(string baseUrl) => (baseUrl ?? string.Empty).Trim().TrimEnd('/');

        /// <summary>
        /// Sends a sale request to a Paytm EDC and then polls Status Enquiry until the EDC marks the
        /// transaction successful (i.e. the customer has tapped/inserted/swiped on the machine).
        /// Returns true on success, false on failure or timeout.
        /// </summary>
        public static async Task<bool> PayCardViaPosAsync(
            decimal amount,
            string merchantTransactionId,
            string merchantReferenceNo,
            string paytmMid,
            string paytmTid,
            string paytmKey,
            string baseUrl,
            string channelId,
            string paymentMode,
            TimeSpan? overallTimeout = null,
            TimeSpan? pollInterval = null,
            CancellationToken cancellationToken = default)
        {
            // A bad amount or blank credentials return false with no network call, while a blank
            // base URL throws; a caller sees the two cases differently.
            if (amount <= 0) return false;
            if (string.IsNullOrWhiteSpace(paytmMid)) return false;
            if (string.IsNullOrWhiteSpace(paytmTid)) return false;
            if (string.IsNullOrWhiteSpace(paytmKey)) return false;

            var baseNormalized = NormalizeBaseUrl(baseUrl);
            if (string.IsNullOrWhiteSpace(baseNormalized))
                throw new ArgumentException("Paytm base URL is required.", nameof(baseUrl));

            // A null or blank mode becomes "CARD", and " upi " becomes "UPI". The result is sent
            // as both cardType and balanceCheckSupportType.
            paymentMode = string.IsNullOrWhiteSpace(paymentMode) ? "CARD" : paymentMode.Trim().ToUpperInvariant();

            // The same transaction timestamp is used in the request head, its body and the subsequent
            // status enquiry.
            var txnDateTime = NowTimestamp();

            // The amount is sent in paise (amount * 100), as an integer.
            var transactionAmount = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
            // For example, 10.50 gives 1050, sent as "1050", and 12.345 gives 1234.5, which rounds
            // away from zero to 1235.
            var transactionAmountText = transactionAmount.ToString(CultureInfo.InvariantCulture);

            var request = new
            {
                mid = paytmMid,
                tid = paytmTid,
                transactionDateTime = txnDateTime,
                merchantTransactionId = merchantTransactionId,
                merchantReferenceNo = merchantReferenceNo,
                transactionAmount = transactionAmountText,
                paymentMode = new
                {
                    paymentMode = "True",
                    cardType = paymentMode,
                    balanceCheckSupportType = paymentMode
                }
            };

            // The checksum covers this exact serialization. PostJsonAsync serializes the same
            // object again with the same default settings, so the signed text and the sent body
            // match.
            var signature = CheckSum.GenerateCheckSumByJson(JsonConvert.SerializeObject(request), paytmKey);

            var envelope = new
            {
                head = new
                {
                    requestTimeStamp = txnDateTime,
                    channelId = channelId,
                    checksum = signature,
                    version = "3.1"
                },
                body = request
            };

            // Null means a non-2xx status or a non-JSON body. Any 2xx JSON reply counts as
            // accepted; its content is not inspected.
            var accepted = await PostJsonAsync(baseNormalized + "/" + SaleRequestPath, envelope, cancellationToken).ConfigureAwait(false);
            if (accepted == null) return false;

            // The EDC accepted the request; the customer may now tap/insert on it. Poll status until a
            // terminal result arrives or the overall timeout elapses.
            var overall = overallTimeout ?? TimeSpan.FromMinutes(2);
            // With the defaults of two minutes and three seconds, the loop makes roughly forty
            // enquiries. Elapsed time is measured in UTC.
            var poll = pollInterval ?? TimeSpan.FromSeconds(3);
            var start = DateTime.UtcNow;

            while (DateTime.UtcNow - start < overall)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A network or HTTP-client exception from the enquiry is not caught in
                // CheckStatusOnceAsync, so it leaves this method instead of returning false.
                var outcome = await CheckStatusOnceAsync(paytmMid, paytmTid, txnDateTime, merchantTransactionId, paytmKey, baseNormalized, channelId, cancellationToken).ConfigureAwait(false);
                if (outcome == true) return true;
                if (outcome == false) return false;

                // Cancellation here, or at the check above, throws OperationCanceledException
                // rather than returning false.
                await Task.Delay(poll, cancellationToken).ConfigureAwait(false);
            }

            // A timeout returns the same false as a declined payment. CheckStatusAsync with the
            // same transactionDateTime and merchantTransactionId can be used to ask again later.
            return false;
        }

        // true = success found, false = terminal fail/unknown definite, null = still pending
        private static async Task<bool?> CheckStatusOnceAsync(
            string paytmMid,
            string paytmTid,
            string transactionDateTime,
            string merchantTransactionId,
            string paytmKey,
            string baseNormalized,
            string channelId,
            CancellationToken cancellationToken)
        {
            // A fresh head timestamp is taken for each poll, while the body keeps the sale's
            // original transactionDateTime.
            var requestTime = NowTimestamp();

            var statusRequest = new
            {
                mid = paytmMid,
                tid = paytmTid,
                transactionDateTime = transactionDateTime,
                merchantTransactionId = merchantTransactionId
            };

            var signature = CheckSum.GenerateCheckSumByJson(JsonConvert.SerializeObject(statusRequest), paytmKey);

            var envelope = new
            {
                head = new
                {
                    requestTimeStamp = requestTime,
                    channelId = channelId,
                    checksum = signature,
                    version = "3.1"
                },
                body = statusRequest
            };

            var response = await PostJsonAsync(baseNormalized + "/" + StatusEnquiryPath, envelope, cancellationToken).ConfigureAwait(false);
            // A non-2xx or non-JSON reply is treated as pending, so the loop keeps polling.
            if (response == null) return null;

            try
            {
                var body = response["body"];
                // The JObject indexer is case-sensitive, so both spellings of the resultInfo key
                // are tried.
                var resultInfo = body?["resultInfo"] ?? body?["resultinfo"];
                var resultStatus = resultInfo?["resultStatus"]?.ToString();
                var resultCode = resultInfo?["resultCode"]?.ToString();
                var resultCodeId = resultInfo?["resultCodeId"]?.ToString();

                // Any one of these five markers means success. They are checked before the failure
                // markers, so a reply with resultCode SUCCESS and resultStatus F counts as paid.
                if (string.Equals(resultCode, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultCodeId, "0000", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultStatus, "S", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultStatus, "01", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Only these three markers end polling as a failure; any other status is treated
                // as still pending.
                if (string.Equals(resultStatus, "F", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultStatus, "FAILED", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultCode, "FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Pending / customer not finished yet: keep polling.
                return null;
            }
            catch
            {
                // An exception while reading the reply shape, such as indexing a non-object token,
                // counts as pending.
                return null;
            }
        }

        /// <summary>
        /// One status enquiry for a sale sent earlier (the same transactionDateTime and
        /// merchantTransactionId): Success is true only when the terminal reports the payment
        /// done, with its reference, card scheme, pay method and masked card number. Returns null
        /// when the reply is not a 2xx JSON reply.
        /// </summary>
        public static async Task<PaytmPosResult> CheckStatusAsync(
            string paytmMid,
            string paytmTid,
            string transactionDateTime,
            string merchantTransactionId,
            string paytmKey,
            string baseUrl,
            string channelId,
            CancellationToken cancellationToken = default)
        {
            // Unlike the sale, only the base URL is validated here; MID, TID and key go out as
            // given.
            var baseNormalized = NormalizeBaseUrl(baseUrl);
            if (string.IsNullOrWhiteSpace(baseNormalized))
                throw new ArgumentException("Paytm base URL is required.", nameof(baseUrl));

            var statusRequest = new
            {
                mid = paytmMid,
                tid = paytmTid,
                transactionDateTime = transactionDateTime,
                merchantTransactionId = merchantTransactionId
            };

            var signature = CheckSum.GenerateCheckSumByJson(JsonConvert.SerializeObject(statusRequest), paytmKey);

            var envelope = new
            {
                head = new
                {
                    requestTimeStamp = NowTimestamp(),
                    channelId = channelId,
                    checksum = signature,
                    version = "3.1"
                },
                body = statusRequest
            };

            var response = await PostJsonAsync(baseNormalized + "/" + StatusEnquiryPath, envelope, cancellationToken).ConfigureAwait(false);
            if (response == null) return null;

            // These reads sit outside any try/catch, so an unexpected reply shape throws to the
            // caller instead of being treated as pending.
            var body = response["body"];
            var resultInfo = body?["resultInfo"] ?? body?["resultinfo"];
            var resultStatus = resultInfo?["resultStatus"]?.ToString();
            var resultCode = resultInfo?["resultCode"]?.ToString();
            var resultCodeId = resultInfo?["resultCodeId"]?.ToString();

            // The same success test as the polling of PayCardViaPosAsync.
            bool success = string.Equals(resultCode, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resultCodeId, "0000", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resultStatus, "S", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resultStatus, "01", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resultStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase);

            // Every string field falls back to "". Reference prefers retrievalReferenceNo, then
            // the reply's merchantTransactionId, then the argument.
            return new PaytmPosResult
            {
                Success = success,
                Status = resultStatus ?? "",
                Message = resultInfo?["resultMsg"]?.ToString() ?? "",
                Reference = body?["retrievalReferenceNo"]?.ToString() ?? body?["merchantTransactionId"]?.ToString() ?? merchantTransactionId ?? "",
                CardScheme = body?["cardScheme"]?.ToString() ?? "",
                PayMethod = body?["payMethod"]?.ToString() ?? "",
                MaskedCardNo = body?["issuerMaskCardNo"]?.ToString() ?? ""
            };
        }

        // Returns null when the HTTP status is not successful or the body is not valid JSON.
        private static async Task<JObject> PostJsonAsync(string url, object request, CancellationToken cancellationToken)
        {
            // Serialized with Newtonsoft's default settings, the same ones used when computing the
            // checksum.
            var json = JsonConvert.SerializeObject(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // The body is read before the status check. A non-success status and an invalid JSON
            // body both return null, so callers cannot tell them apart.
            if (!response.IsSuccessStatusCode) return null;

            // IsValidJson decides whether parsing is attempted; a rejected body yields null rather
            // than an exception.
            if (!responseContent.IsValidJson()) return null;
            return JObject.Parse(responseContent);
        }
    }
}
