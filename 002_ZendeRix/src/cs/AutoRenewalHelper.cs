/*
 * Talks to a device registration API over RestSharp to read renewal status, create a renewal
 * payment order and page through past payments. Each public operation has a parameterless overload
 * that reads this device's licence id, key and secret and forwards them to an overload taking
 * explicit credentials. Those overloads reject a non-positive id or blank key before any request,
 * build a new client per call, and deserialize the body with Newtonsoft.Json only when it passes a
 * JSON check. On a non-JSON body or any exception they return a default result, with an error
 * message for orders and history. StartRenewalPaymentAsync chains order creation, opening the
 * returned pay_url in the browser and raising RenewalPageOpened.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Client helpers for the "Auto Renewal" feature: query the renewal status, create a renewal
    /// payment order for this device, and list past renewal payments.
    /// </summary>
    public class AutoRenewalHelper
    {
        /// <summary>
        /// Public and mutable; every request method reads it when it builds its client, so changing
        /// it redirects later calls, and each request names only a relative resource under it.
        /// </summary>
        public static string AdminBaseUrl = "https://registration.example/api/device/";

        /// <summary>
        /// Licence identity of this device:
        /// <c>PelbevanPref._runtime._pelbevanVersionFileData.id / .api_key / .api_secret</c>.
        /// </summary>
        private static (int id, string apiKey, string apiSecret) DeviceIdentity()
        {
            // The null-conditional reads turn missing version data into (0, "", ""), which every
            // credential overload's guard rejects, so no request is sent.
            var v = ZendeRix.Models.Sealed.PelbevanPref._runtime._pelbevanVersionFileData;
            return (v?.id ?? 0, v?.api_key ?? "", v?.api_secret ?? "");
        }

        /// <summary>
        /// Queries the server for whether this device is eligible for renewal, and the amount.
        /// <see cref="RenewalStatusResult.reason"/> is surfaced as-is.
        /// </summary>
        public static Task<RenewalStatusResult> GetRenewalStatusAsync()
        {
            var (id, apiKey, apiSecret) = DeviceIdentity();
            return GetRenewalStatusAsync(id, apiKey, apiSecret);
        }

        public static async Task<RenewalStatusResult> GetRenewalStatusAsync(int id, string apiKey, string apiSecret)
        {
            // An id of 0 or a blank key yields a default result with eligible false and no network
            // call; apiSecret is not checked, so an empty secret is still sent.
            if (id <= 0 || string.IsNullOrWhiteSpace(apiKey)) return new RenewalStatusResult();

            try
            {
                var client = new RestClient(AdminBaseUrl);
                var request = new RestRequest("renewal-status", Method.Get);
                request.AddQueryParameter("id", id.ToString());
                request.AddQueryParameter("api_key", apiKey);
                request.AddQueryParameter("api_secret", apiSecret);

                // The status code is not inspected: any body that passes the JSON check is
                // deserialized, and keys it lacks keep the result's defaults.
                var response = await client.ExecuteGetAsync(request);
                // A literal JSON null deserializes to null, hence the fallback to a fresh default
                // result.
                if (ZendeRixHelper.IsValidJson(response.Content!))
                    return JsonConvert.DeserializeObject<RenewalStatusResult>(response.Content!) ?? new RenewalStatusResult();
            }
            catch
            {
                // Surface a non-eligible result so the UI can show a friendly message.
            }

            // Reached both for a non-JSON body and after an exception, so callers get the same
            // ineligible default either way.
            return new RenewalStatusResult();
        }

        public static Task<RenewalOrderResult> CreateRenewalOrderAsync()
        {
            var (id, apiKey, apiSecret) = DeviceIdentity();
            return CreateRenewalOrderAsync(id, apiKey, apiSecret);
        }

        public static async Task<RenewalOrderResult> CreateRenewalOrderAsync(int id, string apiKey, string apiSecret)
        {
            if (id <= 0 || string.IsNullOrWhiteSpace(apiKey))
                return new RenewalOrderResult { success = false, error = "This account is not configured with a valid PelbeVan licence." };

            try
            {
                var client = new RestClient(AdminBaseUrl);
                var request = new RestRequest("renewal-order", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                // Sends the same three fields, under the same names, that the GET calls pass as
                // query parameters.
                request.AddJsonBody(new { id, api_key = apiKey, api_secret = apiSecret });

                var response = await client.ExecutePostAsync(request);
                if (ZendeRixHelper.IsValidJson(response.Content!))
                    return JsonConvert.DeserializeObject<RenewalOrderResult>(response.Content!) ?? new RenewalOrderResult { success = false, error = "Invalid response" };
            }
            catch
            {
                // Fall through to a friendly error below.
            }

            // Also reached when a server answers with non-JSON, so this message can appear even
            // though the connection succeeded.
            return new RenewalOrderResult { success = false, error = "Connection error. Please try again." };
        }

        /// <summary>Raised after the renewal payment page has been opened in the browser.</summary>
        public static event System.Action? RenewalPageOpened;

        /// <summary>
        /// Shared "Pay Renewal Now" flow: creates a renewal order (<see cref="CreateRenewalOrderAsync"/>),
        /// opens the returned <c>pay_url</c> in the browser, then raises <see cref="RenewalPageOpened"/>.
        /// </summary>
        public static async System.Threading.Tasks.Task StartRenewalPaymentAsync()
        {
            try
            {
                var order = await CreateRenewalOrderAsync();
                // A success flag alone is not enough, because without pay_url there is nothing to
                // open; an empty server error falls back to the generic text.
                if (!order.success || string.IsNullOrEmpty(order.pay_url))
                {
                    MessageBox2.GetService().ShowN(string.IsNullOrEmpty(order.error) ? "Could not start the renewal payment." : order.error, "Auto Renewal");
                    return;
                }

                // UseShellExecute must be true so the URL goes to the default browser instead of
                // being started as an executable, which is the .NET Core default behaviour.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(order.pay_url) { UseShellExecute = true });
                // Raised only after Process.Start returns; if opening the page throws, the catch
                // below shows the message and subscribers are never notified.
                RenewalPageOpened?.Invoke();
            }
            catch (System.Exception ex)
            {
                // Catches what escapes order creation's own try (such as reading the device
                // identity), browser launch failures and exceptions from RenewalPageOpened
                // handlers.
                MessageBox2.GetService().ShowN(ex.Message, "Auto Renewal");
            }
        }

        /// <summary>
        /// Failed requests return a default instance of this class, so a failure and an ineligible
        /// reply differ only in what the server put in reason.
        /// </summary>
        public class RenewalStatusResult
        {
            public bool eligible { get; set; }
            public double amount { get; set; }
            public string currency { get; set; } = "INR";
            public string name { get; set; } = "";
            public string package_name { get; set; } = "";
            public string reason { get; set; } = "";
            public string exp_date { get; set; } = "";
            public string expected_exp_date_after_payment { get; set; } = "";
            /// <summary>
            /// Nullable so a missing value stays distinguishable from zero days.
            /// </summary>
            public int? days_remaining { get; set; }
        }

        /// <summary>
        /// success defaults to false, so a JSON reply without that key is treated as a failure by
        /// StartRenewalPaymentAsync.
        /// </summary>
        public class RenewalOrderResult
        {
            public bool success { get; set; }
            public int id { get; set; }
            public string order_id { get; set; } = "";
            public long amount { get; set; }
            public string currency { get; set; } = "INR";
            public string key_id { get; set; } = "";
            public string name { get; set; } = "";
            public string contact { get; set; } = "";
            public string pay_url { get; set; } = "";
            public string error { get; set; } = "";
        }

        /// <summary>
        /// date defaults to the local time at construction, so an item whose JSON lacks a date
        /// shows the moment it was parsed.
        /// </summary>
        public class PaymentHistoryItem
        {
            public int id { get; set; }
            public double amount { get; set; }
            public string currency { get; set; } = "INR";
            public string paymentStatus { get; set; } = "";
            public string invoice { get; set; } = "";
            public string description { get; set; } = "";
            public int nodeId { get; set; }
            public string nodeName { get; set; } = "";
            public System.DateTime date { get; set; } = System.DateTime.Now;
        }

        /// <summary>
        /// Defaults match the request defaults of page 1 and limit 10.
        /// </summary>
        public class PaymentHistoryPagination
        {
            public int total { get; set; }
            public int page { get; set; } = 1;
            public int limit { get; set; } = 10;
            public int pages { get; set; } = 1;
        }

        /// <summary>
        /// data and pagination start non-null so failure results can be bound or iterated directly,
        /// unless a reply explicitly sets them to null.
        /// </summary>
        public class PaymentHistoryResult
        {
            public bool success { get; set; }
            public System.Collections.Generic.List<PaymentHistoryItem> data { get; set; } = new();
            public PaymentHistoryPagination pagination { get; set; } = new();
            public string error { get; set; } = "";
        }

        /// <summary>
        /// page and limit are passed on unvalidated; zero or negative values reach the server as
        /// given.
        /// </summary>
        public static Task<PaymentHistoryResult> GetPaymentHistoryAsync(int page = 1, int limit = 10)
        {
            var (id, apiKey, apiSecret) = DeviceIdentity();
            return GetPaymentHistoryAsync(id, apiKey, apiSecret, page, limit);
        }

        public static async Task<PaymentHistoryResult> GetPaymentHistoryAsync(int id, string apiKey, string apiSecret, int page = 1, int limit = 10)
        {
            if (id <= 0 || string.IsNullOrWhiteSpace(apiKey))
                return new PaymentHistoryResult { success = false, error = "Invalid account credentials." };

            try
            {
                var client = new RestClient(AdminBaseUrl);
                var request = new RestRequest("payment-history", Method.Get);
                request.AddQueryParameter("id", id.ToString());
                request.AddQueryParameter("api_key", apiKey);
                request.AddQueryParameter("api_secret", apiSecret);
                // For example, page 2 with limit 10 adds page=2 and limit=10 alongside the three
                // credential parameters.
                request.AddQueryParameter("page", page.ToString());
                request.AddQueryParameter("limit", limit.ToString());

                var response = await client.ExecuteGetAsync(request);
                if (ZendeRixHelper.IsValidJson(response.Content!))
                    return JsonConvert.DeserializeObject<PaymentHistoryResult>(response.Content!) ?? new PaymentHistoryResult { success = false, error = "Invalid response" };
            }
            catch
            {
                // Fall through to a friendly error below.
            }

            // Same fallback as the order call, covering both exceptions and non-JSON bodies.
            return new PaymentHistoryResult { success = false, error = "Connection error. Please try again." };
        }
    }
}
