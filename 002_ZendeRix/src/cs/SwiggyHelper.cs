/*
 * Talks to the Swiggy partner order endpoints through one shared RestClient, and reads the access
 * token from a database preference row before every request. SwiggyPost and SwiggyGet return a
 * freshly constructed RestResponse when the Swiggy setting is off or an exception is caught, and
 * callers only act on OK or Accepted status codes. CheckOrders runs one fetch to set the login
 * state in the view model, then may start SwiggyCheckOrders. That method is a polling loop that
 * runs until StopOrderPolling cancels the shared CancellationTokenSource or a newer loop replaces
 * it. OrderHistoryPage pages through history using the static HistoryFrom and HistoryTo range.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static ZendeRix.Models.SwiggyModel;

namespace ZendeRix.cs
{
    public class SwiggyHelper
    {
        public const string BASE_URL = "https://rms.swiggy.com/orders/v1/";
        /// <summary>
        /// One client is shared by all calls; each endpoint name such as ORDERS is resolved
        /// relative to BASE_URL.
        /// </summary>
        private static readonly RestClient _restClient = new RestClient(BASE_URL);

        public const string ORDERS = "fetchOrders";
        public const string ORDER_ACCEPT = "confirmOrder";
        public const string HISTORY = "history";

        /// <summary>
        /// Holds the cancellation source of the polling loop currently running, so a new loop or
        /// StopOrderPolling can end it.
        /// </summary>
        private static CancellationTokenSource? _ordersCts;

        public enum ShopStatus { Online, Offline }

        /// <summary>
        /// Computed on each read, for example a call on day 17 of a month yields day 1 of that same
        /// month and year at midnight.
        /// </summary>
        public static DateTime FirstOfCurrentMonth =>
            new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        public static void ResetHistoryDates()
        {
            HistoryFrom = FirstOfCurrentMonth;
            HistoryTo = DateTime.Today;
        }

        /// <summary>
        /// These initializers run once, when the class is first used, so the range does not follow
        /// the clock afterwards; ResetHistoryDates is what moves it back to month-to-date.
        /// </summary>
        public static DateTime HistoryFrom { get; set; } = FirstOfCurrentMonth;
        public static DateTime HistoryTo { get; set; } = DateTime.Today;

        /// <summary>
        /// Overwritten by every LoadToken call, including the empty string when no usable token is
        /// stored.
        /// </summary>
        public static string token { get; set; } = "";

        /// <summary>
        /// Queries the preference row on each call, with no caching. A JSON value yields its
        /// access_token field, or "" if that field is absent, and any other text is used trimmed as
        /// the raw token.
        /// </summary>
        private static async Task<string> LoadToken()
        {
            var json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'Swiggy_token';", "", false);

            if (string.IsNullOrWhiteSpace(json))
            {
                token = "";
                return token;
            }

            if (ZendeRixHelper.IsValidJson(json))
            {
                var obj = JsonConvert.DeserializeObject<JObject>(json);
                token = obj?["access_token"]?.ToString() ?? "";

            }
            else
            {
                token = json.Trim();
            }

            return token;
        }

        /// <summary>
        /// With no token the request is returned without any headers and is still sent by the
        /// caller; the message appears only in debug mode. The same token is sent under two header
        /// names.
        /// </summary>
        public static async Task<RestRequest> SwiggyHeader(RestRequest request)
        {
            var _token = await LoadToken();

            if (string.IsNullOrWhiteSpace(_token))
            {
                if (SettingsModel._PelbevanSet.Debug)
                {
                    MessageBox2.GetService().ShowI("No Swiggy access token found! Please log in to Swiggy again.", "Swiggy");
                }
                return request;
            }

            request.AddHeader("accept", "application/json");
            request.AddHeader("content-type", "application/json");
            request.AddHeader("access_token", _token);
            request.AddHeader("accesstoken", _token);
            request.AddHeader("origin", "https://partner.swiggy.com");
            request.AddHeader("referer", "https://partner.swiggy.com/");

            return request;
        }

        public static async Task<RestResponse> SwiggyPost(string api, object obj)
        {
            // Despite its name this holds the response, and it is returned unchanged on the
            // disabled and exception paths.
            var request = new RestResponse();
            try
            {
                if (!SettingsModel._PelbevanSet.ecom.Swiggy)
                {
                    return request;
                }

                var client = _restClient;
                var swiggy = new RestRequest(api, Method.Post);
                swiggy.Method = Method.Post;
                swiggy.AddJsonBody(obj);

                // The headers, and so the database token lookup, are applied before the request
                // executes.
                request = await client.ExecutePostAsync(await SwiggyHeader(swiggy));
                return request;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowN(ex.Message);
                return request;
            }
        }

        /// <summary>
        /// Each public property of queryParams becomes a query parameter of the same name via
        /// reflection and ToString; for example new { limit = 20, offset = 0 } adds limit=20 and
        /// offset=0.
        /// </summary>
        public static async Task<RestResponse> SwiggyGet(string api, object? queryParams = null)
        {
            var request = new RestResponse();
            try
            {
                if (!SettingsModel._PelbevanSet.ecom.Swiggy)
                {
                    return request;
                }

                var client = _restClient;

                var sw_request = new RestRequest(api, Method.Get);

                // Headers are added before the query parameters, which is harmless because they
                // are independent parts of the request.
                sw_request = await SwiggyHeader(sw_request);

                if (queryParams != null)
                {
                    foreach (PropertyInfo pi in queryParams.GetType().GetProperties())
                    {
                        sw_request.AddQueryParameter(pi.Name, pi.GetValue(queryParams)?.ToString());
                    }
                }

                request = await client.ExecuteAsync(sw_request);

                return request;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowN(ex.Message);
                return request;
            }
        }

        /// <summary>
        /// Returns null for any status other than OK or Accepted, or for content that is not valid
        /// JSON. Dates are sent as yyyy-MM-dd.
        /// </summary>
        public static async Task<SwiggyHistoryRes?> OrderHistoryPage(int offset, int limit)
        {
            var queryParams = new
            {
                limit = limit,
                offset = offset,
                fcd = HistoryFrom.ToString("yyyy-MM-dd"),
                tcd = HistoryTo.ToString("yyyy-MM-dd"),
                restaurant_id = SettingsModel._PelbevanSet.ecom.SwiggyResId
            };

            var result = await SwiggyGet(HISTORY, queryParams);

            if (result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                if (ZendeRixHelper.IsValidJson(result.Content))
                    return JsonConvert.DeserializeObject<SwiggyHistoryRes>(result.Content);
            }

            return null;
        }

        /// <summary>
        /// Only checks that a token is stored and makes no network call; the local token hides the
        /// static property, but LoadToken has already updated that property.
        /// </summary>
        public static async Task<bool> CheckServerStatus()
        {
            string token = await LoadToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                if (SettingsModel._PelbevanSet.Debug)
                {
                    MessageBox2.GetService().ShowI("No Swiggy access token found! Please log in to Swiggy again.", "Swiggy");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts to the fetchOrders endpoint, not history. A SwiggyResId that fails to parse sends
        /// restaurant_id 0, and true is returned only after the view model's OrderSummary is
        /// replaced and OrderStatus has run.
        /// </summary>
        public static async Task<bool> OrderHistory()
        {
            int.TryParse(SettingsModel._PelbevanSet.ecom.SwiggyResId, out int restest);
            var dev_det = new
            {
                restaurantList = new[]
                    {
                            new
                            {
                                restaurant_id = restest,
                                last_updated_time = (string?)null
                            }
                        },
                filters = new
                {
                    state = "POLLING_SERVICE"
                }
            };

            RestResponse result = await SwiggyPost(ORDERS, dev_det);

            if (result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                if (ZendeRixHelper.IsValidJson(result.Content))
                {
                    // If deserialization yields null, an empty SwiggyResOrdes is used, so later
                    // reads such as statusMessage do not hit a null summary.
                    _SwiggyVM.OrderSummary = JsonConvert.DeserializeObject<SwiggyResOrdes>(result.Content ?? "{}") ?? new SwiggyResOrdes();
                    _SwiggyVM.OrderStatus();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the order string unchanged inside the confirmOrder body and shows the raw response
        /// content only on OK or Accepted; other outcomes show nothing.
        /// </summary>
        public static async Task OrderAccept(string selectedOrder)
        {
            int.TryParse(SettingsModel._PelbevanSet.ecom.SwiggyResId, out int restest);
            var dev_det = new
            {
                restaurantList = new[]
                {
                    new
                    {
                        restaurant_id = restest,
                        orders = selectedOrder
                    }
                },
                filters = new
                {
                    state = "POLLING_SERVICE"
                }
            };

            RestResponse result = await SwiggyPost(ORDER_ACCEPT, dev_det);

            if (result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                MessageBox2.GetService().ShowMD(result.Content ?? "");
            }
        }

        /// <summary>
        /// Does nothing unless logged in. A failed fetch shows the password grid, and a fetched
        /// summary whose statusMessage is not "success" in any letter case counts as a failed
        /// login.
        /// </summary>
        public static async Task CheckOrders()
        {
            if (!PelbevanPref._runtime.IsLoggedIn)
            {
                return;
            }

            try
            {
                _SwiggyVM.PasswordGrid = false;
                _SwiggyVM.prgrss = true;
                _SwiggyRequest.system_id = SwiggyModel.sysId;

                if (!await OrderHistory())
                {
                    _SwiggyVM.prgrss = false;
                    _SwiggyVM.PasswordGrid = true;
                    _SwiggyVM.LoginSuccess = false;
                    return;
                }

                _SwiggyVM.prgrss = false;

                if (_SwiggyVM.OrderSummary.statusMessage?.ToLower() == "success")
                {
                    _SwiggyVM.PasswordGrid = false;
                    _SwiggyVM.LoginSuccess = true;
                    EcomUnattendedHelper.CheckSwiggy();
                    // WhileAlreadyActive is set only inside the loop after a successful poll, so
                    // once a loop is running a repeated CheckOrders does not start a second one.
                    if (!_SwiggyVM.WhileAlreadyActive)
                    {
                        // This await completes only when the loop ends, so CheckOrders stays
                        // pending while polling runs.
                        await SwiggyCheckOrders();
                    }
                }
                else
                {
                    _SwiggyVM.PasswordGrid = true;
                    _SwiggyVM.LoginSuccess = false;
                }
            }
            catch (Exception ex)
            {
                _SwiggyVM.prgrss = false;
                // Clearing the flag lets a later CheckOrders start the loop again.
                _SwiggyVM.WhileAlreadyActive = false;
                MessageBox2.GetService().ShowN(ex.Message);
            }
        }

        /// <summary>
        /// Stops before starting if no token is stored. Each pass fetches orders, then refreshes
        /// the unattended list and alerts new orders, but only when the fetch succeeded.
        /// </summary>
        public static async Task SwiggyCheckOrders()
        {
            if (!await CheckServerStatus()) return;

            if (SettingsModel._PelbevanSet.ecom.Swiggy == true)
            {
                // Cancel any previous running loop
                _ordersCts?.Cancel();
                // Cancelling the old source first ends any earlier loop at its next delay or
                // check, so only the newest loop keeps polling.
                _ordersCts = new CancellationTokenSource();
                CancellationToken token = _ordersCts.Token;

                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        _SwiggyVM.prgrss = true;
                        if (!await SwiggyHelper.OrderHistory())
                        {
                            _SwiggyVM.prgrss = false;
                        }
                        else
                        {
                            _SwiggyVM.prgrss = false;
                            _SwiggyVM.WhileAlreadyActive = true;
                            await EcomUnattendedHelper.RefreshUnattended();
                            await EcomUnattendedHelper.AlertNewSwiggyOrders();
                        }
                        _SwiggyVM.prgrss = false;

                        // The setting is in seconds, so a value of 30 waits 30000 ms. Cancellation
                        // during the wait throws OperationCanceledException, which ends the loop
                        // at once instead of after the full interval.
                        await Task.Delay(SettingsModel._PelbevanSet.ecom.SwiggyIntervel * 1000, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected on cancellation
                }
            }
        }

        /// <summary>
        /// Only cancels; the source stays assigned until the next SwiggyCheckOrders replaces it.
        /// </summary>
        public static void StopOrderPolling()
        {
            _ordersCts?.Cancel();
        }
    }
}
