/*
 * Runs a card payment on a Pine Labs terminal through its Cloud-to-Cloud HTTP API and defines the
 * records used around it. Each endpoint method builds an anonymous JSON body from the same
 * merchant, token, client and store values and passes it to PostAsync. PostAsync serializes the
 * body, posts it on one shared HttpClient and reads the reply into a PineLabsCloudResult, using
 * ResponseCode -1 for a non-success status or a non-JSON body. UploadAndWaitAsync chains the
 * calls: upload, cancel a stale transaction and upload again if needed, then poll status by the
 * returned reference ID until a deciding code or the deadline.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper.PineLabs
{
    /// <summary>
    /// Client for the Pine Labs Cloud-to-Cloud endpoints.
    /// <list type="bullet">
    /// <item>Build the Pine Labs request payloads.</item>
    /// <item>POST to <c>{baseUrl}/API/CloudBasedIntegration/V1/…</c>.</item>
    /// <item>Surface the parsed response back to the caller.</item>
    /// <item>Cancel/reversal when a checkout result needs to be undone.</item>
    /// </list>
    ///
    /// Endpoints:
    /// <code>
    ///   POST /API/CloudBasedIntegration/V1/UploadBilledTransaction
    ///   POST /API/CloudBasedIntegration/V1/GetCloudBasedTxnStatus
    ///   POST /API/CloudBasedIntegration/V1/CancelTransaction
    ///   POST /API/CloudBasedIntegration/V1/CancelTransactionForced
    /// </code>
    /// </summary>
    public static class PineLabsCloudApiClient
    {
        // One shared HttpClient — Pine Labs hits the same dev/prod hosts on
        // every call, so connection pooling helps the cashier-facing latency.
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static string NormalizeBaseUrl(string baseUrl) => (baseUrl ?? string.Empty).Trim().TrimEnd('/');

        // ── The four endpoints ────────────────────────────────────────────────

        public static async Task<PineLabsCloudResult> UploadTransactionAsync(
            string baseUrl, string merchantId, string securityToken, string clientId, string storeId,
            string transactionNumber, long amountInPaisa,
            int sequenceNumber = 1, string allowedPaymentMode = "10", int autoCancelMinutes = 5,
            CancellationToken ct = default)
        {
            // Amount is sent as an invariant-culture string of whole paisa, so 12550 goes out as
            // "12550" with no separators in any locale. The customer mobile number is always empty
            // and brand info is always off.
            var url = NormalizeBaseUrl(baseUrl) + "/API/CloudBasedIntegration/V1/UploadBilledTransaction";
            var body = new
            {
                TransactionNumber = transactionNumber,
                SequenceNumber = sequenceNumber,
                AllowedPaymentMode = allowedPaymentMode,
                Amount = amountInPaisa.ToString(CultureInfo.InvariantCulture),
                CustomerMobileNumber = "",
                MerchantID = merchantId,
                SecurityToken = securityToken,
                ClientID = clientId,
                StoreID = storeId,
                AutoCancelDurationInMinutes = autoCancelMinutes,
                AddBrandInfoToBill = false,
            };
            // PostAsync catches nothing, so network failures, the 30-second client timeout and
            // cancellation reach the caller as exceptions rather than as a -1 result.
            return await PostAsync(url, body, ct).ConfigureAwait(false);
        }

        public static async Task<PineLabsCloudResult> GetStatusAsync(
            string baseUrl, string merchantId, string securityToken, string clientId, string storeId,
            long plutusTransactionReferenceId,
            CancellationToken ct = default)
        {
            var url = NormalizeBaseUrl(baseUrl) + "/API/CloudBasedIntegration/V1/GetCloudBasedTxnStatus";
            // The reference ID is serialized as a JSON number here, unlike the forced cancel,
            // which sends it as a string.
            var body = new
            {
                MerchantID = merchantId,
                SecurityToken = securityToken,
                ClientID = clientId,
                StoreID = storeId,
                PlutusTransactionReferenceID = plutusTransactionReferenceId
            };
            return await PostAsync(url, body, ct).ConfigureAwait(false);
        }

        public static async Task<PineLabsCloudResult> CancelTransactionAsync(
            string baseUrl, string merchantId, string securityToken, string clientId, string storeId,
            long plutusTransactionReferenceId, long amountInPaisa,
            CancellationToken ct = default)
        {
            var url = NormalizeBaseUrl(baseUrl) + "/API/CloudBasedIntegration/V1/CancelTransaction";
            var body = new
            {
                MerchantID = merchantId,
                SecurityToken = securityToken,
                ClientID = clientId,
                StoreID = storeId,
                PlutusTransactionReferenceID = plutusTransactionReferenceId,
                Amount = amountInPaisa.ToString(CultureInfo.InvariantCulture)
            };
            return await PostAsync(url, body, ct).ConfigureAwait(false);
        }

        public static async Task<PineLabsCloudResult> ForceCancelTransactionAsync(
            string baseUrl, string merchantId, string securityToken, string clientId, string storeId,
            long plutusTransactionReferenceId, long amountInPaisa,
            bool takeToHomeScreen = true, bool confirmationRequired = false,
            CancellationToken ct = default)
        {
            // TakeToHomeScreen and ConfirmationRequired are sent as given. The reference ID and
            // amount are sent as invariant-culture strings.
            var url = NormalizeBaseUrl(baseUrl) + "/API/CloudBasedIntegration/V1/CancelTransactionForced";
            // ClientID/StoreID go out as JSON numbers when they parse as one,
            // otherwise as strings.
            var body = new
            {
                StoreID = NumericIdOrString(storeId),
                ClientID = NumericIdOrString(clientId),
                MerchantID = merchantId,
                SecurityToken = securityToken,
                PlutusTransactionReferenceID = plutusTransactionReferenceId.ToString(CultureInfo.InvariantCulture),
                Amount = amountInPaisa.ToString(CultureInfo.InvariantCulture),
                TakeToHomeScreen = takeToHomeScreen,
                ConfirmationRequired = confirmationRequired
            };
            return await PostAsync(url, body, ct).ConfigureAwait(false);
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        static object NumericIdOrString(string value)
        {
            // Numeric values are sent as numbers; anything else falls back to
            // a string and Pine Labs surfaces the error.
            if (long.TryParse(value, out var l)) return l;
            // Surrounding whitespace is accepted, so " 12 " becomes 12. Values outside the long
            // range, such as a 20-digit ID, are sent as strings. Null is sent as "".
            return value ?? string.Empty;
        }

        /// <summary>
        /// Sends UploadBilledTransaction, then polls GetCloudBasedTxnStatus
        /// until the device reports a result. Cancels the dangling PTRN on
        /// timeout before returning.
        /// </summary>
        public static async Task<PineLabsCloudResult?> UploadAndWaitAsync(
            string baseUrl,
            string merchantId,
            string securityToken,
            string clientId,
            string storeId,
            string transactionNumber,
            long amountInPaisa,
            TimeSpan? overallTimeout = null,
            TimeSpan? pollInterval = null,
            CancellationToken ct = default)
        {
            // The first upload always uses sequence 1, payment mode "10" and a 5-minute
            // auto-cancel, whatever defaults UploadTransactionAsync has.
            var upload = await UploadTransactionAsync(
                baseUrl, merchantId, securityToken, clientId, storeId,
                transactionNumber, amountInPaisa,
                sequenceNumber: 1, allowedPaymentMode: "10" /* CARDS */, autoCancelMinutes: 5,
                ct: ct).ConfigureAwait(false);

            // Pine Labs's "approve open txn" response means a previous, unfinished
            // transaction is still occupying the device. Pull the existing PTRN
            // out of the response tags, cancel it and retry the upload.
            if (upload.ResponseCode != 0
                && upload.ResponseCode == 1
                && upload.ResponseMessage.Contains("APPROVE OPEN TXN", StringComparison.OrdinalIgnoreCase))
            {
                // GetTag searches TransactionData, or AdditionalInfo when that is null. A missing
                // or non-numeric value ends the checkout with null and sends no cancel.
                var staleStr = upload.GetTag("ExistingReferenceId");
                if (long.TryParse(staleStr, out var stale))
                {
                    // The cancel result is not checked, so the second upload runs whether or not
                    // the cancel succeeded. The stale transaction is cancelled with the current
                    // amount.
                    await CancelTransactionAsync(
                        baseUrl, merchantId, securityToken, clientId, storeId, stale, amountInPaisa,
                        ct).ConfigureAwait(false);
                    upload = await UploadTransactionAsync(
                        baseUrl, merchantId, securityToken, clientId, storeId,
                        transactionNumber, amountInPaisa,
                        1, "10", 5, ct).ConfigureAwait(false);
                    // Only one retry is made. A second failure, including another open
                    // transaction, returns null.
                    if (upload.ResponseCode != 0) return null;
                }
                else
                {
                    return null;
                }
            }
            else if (upload.ResponseCode != 0)
            {
                // Any other non-zero code, including -1 from a transport or parse failure, returns
                // null. No reference exists yet, so nothing needs cancelling.
                return null;
            }

            var ptrn = upload.PlutusTransactionReferenceID;
            // A reply without the field deserializes it to 0, which is treated as a failure here.
            if (ptrn <= 0) return null;

            // With the defaults, the loop makes about 180 / 4 = 45 status calls. Elapsed time is
            // only checked before each delay, so the last poll can finish a few seconds past the
            // timeout.
            var timeout = overallTimeout ?? TimeSpan.FromMinutes(3);
            var poll = pollInterval ?? TimeSpan.FromSeconds(4);

            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < timeout)
            {
                ct.ThrowIfCancellationRequested();
                // The delay comes before each status call, so the first check happens one interval
                // after the upload. A cancelled token throws out of the method here or on the line
                // above, so the cancel after the loop is skipped.
                await Task.Delay(poll, ct).ConfigureAwait(false);

                var status = await GetStatusAsync(
                    baseUrl, merchantId, securityToken, clientId, storeId, ptrn, ct).ConfigureAwait(false);

                if (status.ResponseCode == 0)
                {
                    // The approved status result, with its tags, is returned to the caller
                    // unchanged.
                    return status;
                }
                if (status.ResponseCode == 1001 || status.ResponseCode == 1052)
                {
                    // Keep polling — the device is mid-transaction.
                    continue;
                }
                // Codes 1008 and 1 stop the wait with null and send no cancel, unlike the timeout
                // path.
                if (status.ResponseCode == 1008)
                {
                    return null;
                }
                // A -1 status from PostAsync does not stop polling. Only an exception from
                // GetStatusAsync ends the loop early.
                if (status.ResponseCode == 1)
                {
                    return null;
                }
                // Any other code is soft-fail; keep polling until timeout.
            }

            // Timed out — kill the dangling PTRN so the counter
            // doesn't stay stuck on this tap.
            try
            {
                // Exceptions are swallowed and the result is ignored. The method returns null
                // either way, so callers cannot tell a timeout apart from the other failures by
                // the return value alone.
                await CancelTransactionAsync(
                    baseUrl, merchantId, securityToken, clientId, storeId, ptrn, amountInPaisa, ct).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort cancel.
            }
            return null;
        }

        static async Task<PineLabsCloudResult> PostAsync(string url, object body, CancellationToken ct)
        {
            // Default Newtonsoft settings write the anonymous type's property names verbatim as
            // JSON keys, so renaming a property changes the wire field.
            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A 2xx reply whose body fails the JSON check is also reported as -1, with the status
            // code and raw body in the message, for example "HTTP 200: <body>".
            if (!resp.IsSuccessStatusCode || !ZendeRixHelper.IsValidJson(text))
            {
                return new PineLabsCloudResult { ResponseCode = -1, ResponseMessage = $"HTTP {(int)resp.StatusCode}: {text}" };
            }
            // Top-level JSON properties are mapped onto the result by name. A null deserialization
            // result becomes -1 "Null response", so callers never receive null from this method.
            return JsonConvert.DeserializeObject<PineLabsCloudResult>(text)
                ?? new PineLabsCloudResult { ResponseCode = -1, ResponseMessage = "Null response" };
        }
    }

    /// <summary>
    /// Pine Labs credentials passed through every service method.
    /// </summary>
    public sealed class PineLabsCreds
    {
        /// <summary>
        /// Every field defaults to an empty string and can only be set at construction.
        /// </summary>
        public string BaseUrl { get; init; } = "";
        public string MerchantId { get; init; } = "";
        public string SecurityToken { get; init; } = "";
        public string ClientId { get; init; } = "";
        public string StoreId { get; init; } = "";
    }

    /// <summary>
    /// Final outcome of a card checkout.
    /// </summary>
    public enum PineLabsOutcome
    {
        /// <summary>
        /// Members take the values 0 to 9 in declaration order, so reordering them changes any
        /// stored or serialized integer.
        /// </summary>
        Approved,
        Declined,
        Cancelled,
        TimedOut,
        TransportError,
        AlreadyApproved,
        Voided,
        Failed,
        NetworkError,
        Error
    }

    /// <summary>
    /// Result of a card checkout.
    /// </summary>
    public sealed class PineLabsCheckoutResult
    {
        /// <summary>
        /// Approved is the zero value, so a result built without setting Outcome reads as Approved.
        /// </summary>
        public PineLabsOutcome Outcome { get; init; }
        public string Message { get; init; } = "";
        public PineLabsCloudResult? Status { get; init; }
        public long Ptrn { get; init; }
        public long CapturedPaisa { get; init; }
        /// <summary>
        /// This defaults to true, so it reads as true unless it is explicitly set to false.
        /// </summary>
        public bool TerminalCleared { get; init; } = true;
    }
}
