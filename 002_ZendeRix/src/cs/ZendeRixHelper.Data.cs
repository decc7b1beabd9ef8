#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ClearTax;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>
    /// The ZendeRixHelper members that reach the database, the settings holders, the program's web
    /// service, the language resources or a serial device.
    /// </summary>
    public static partial class ZendeRixHelper
    {
        #region Document counters (invoiceno)

        /// <summary>
        /// The invoiceno row a counter is read from: this outlet's or lane's series
        /// (PelbeVanBranchScope.CounterPref) when that row exists, otherwise the base row ''.
        /// </summary>
        private static async Task<string> CounterRowAsync(VoucherRefMode mode)
        {
            string pref = PelbeVanBranchScope.CounterPref(mode) ?? "";
            if (pref.Length == 0) return "";
            return await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;",
                new Dictionary<string, object?> { ["@gp"] = pref }) == "1" ? pref : "";
        }

        /// <summary>The counter column of a mode: each VoucherRefMode is named after its column.</summary>
        private static string CounterColumn(VoucherRefMode mode) => "`" + mode.ToString().Replace("`", "``") + "`";

        /// <summary>
        /// The next running number of a document series, as digits. The counter holds the last
        /// number taken. With track the number is taken: the counter moves on by one in the same
        /// statement that reads it, so two tills never get the same number. Without track it is
        /// only shown (counter + 1) and a later save may take it first. "" when the series has no
        /// counter row or column.
        /// </summary>
        public static async Task<string> GetInvoiceNo(VoucherRefMode mode, bool track = false)
        {
            string col = CounterColumn(mode);
            var p = new Dictionary<string, object?> { ["@gp"] = await CounterRowAsync(mode) };
            if (!track)
                return await PelbeVanDb.MySQLStringAsync($"SELECT {col} + 1 FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;", p);
            // LAST_INSERT_ID(expr) stores the new value for this session, so the SELECT reads this
            // caller's number even while other tills take theirs. ROW_COUNT() 0 (no row) gives NULL.
            return await PelbeVanDb.MySQLStringAsync(
                $"UPDATE `invoiceno` SET {col} = LAST_INSERT_ID({col} + 1) WHERE `global_pref` = @gp; " +
                "SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), NULL);", p);
        }

        /// <summary>Starts a series again: the next number taken is 1.</summary>
        public static async Task<bool> ResetInvoiceNo(VoucherRefMode mode)
        {
            string col = CounterColumn(mode);
            return await PelbeVanDb.MySQLWorkAsync($"UPDATE `invoiceno` SET {col} = 0 WHERE `global_pref` = @gp;",
                new Dictionary<string, object?> { ["@gp"] = await CounterRowAsync(mode) });
        }

        /// <summary>
        /// A raw running number as the document shows and stores it, under the organisation's
        /// number format (OrgRules.invNoF) and this outlet's series code: see FormatInvoiceNo.
        /// </summary>
        public static string ApplyInvoiceNoPrefixSuffix(VoucherRefMode mode, string? number)
            => FormatInvoiceNo(PelbevanPref._orgRules?.invNoF, mode, number, PelbeVanBranchScope.CounterPref(mode));

        /// <summary>The running number inside a formatted one: see StripInvoiceNo.</summary>
        public static string RemoveInvoiceNoPrefixSuffix(VoucherRefMode mode, string? formatted)
            => StripInvoiceNo(PelbevanPref._orgRules?.invNoF, mode, formatted, PelbeVanBranchScope.CounterPref(mode));

        /// <summary>Takes the next number of a voucher series and formats it; "" when the series has no counter.</summary>
        public static async Task<string> AllocateVoucherEntryNoAsync(VoucherRefMode mode)
        {
            string raw = await GetInvoiceNo(mode, true);
            return string.IsNullOrEmpty(raw) ? "" : ApplyInvoiceNoPrefixSuffix(mode, raw);
        }

        #endregion

        #region Item UIDs

        private static async Task<bool> ItemUidUsedAsync(string uid)
            => await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `items` WHERE `UID` = @u LIMIT 1;",
                new Dictionary<string, object?> { ["@u"] = uid }) == "1";

        /// <summary>
        /// The UID a new item would get, without taking it: the next number of the item UID series,
        /// formatted, moved past every UID an item already has and every one in
        /// <paramref name="reserved"/> (those handed out earlier in the same import).
        /// </summary>
        public static async Task<string> GetNextItemUidAsync(IEnumerable<string>? reserved = null)
        {
            var held = new HashSet<string>(reserved ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!long.TryParse(await GetInvoiceNo(VoucherRefMode.itemuid), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
            {
                // No counter: one past the highest numeric UID.
                var used = await ItemUidSeriesNumbersAboveAsync(0);
                n = used.Count > 0 ? used[^1] + 1 : 1;
            }
            for (int i = 0; i < 100000; i++, n++)
            {
                string uid = ApplyInvoiceNoPrefixSuffix(VoucherRefMode.itemuid, n.ToString(CultureInfo.InvariantCulture));
                if (!held.Contains(uid) && !await ItemUidUsedAsync(uid)) return uid;
            }
            return "";
        }

        /// <summary>
        /// Takes a UID for a new item from the series. A number an item already holds (written by
        /// old imports past the counter) is skipped and the next one taken. "" when there is no
        /// counter.
        /// </summary>
        public static async Task<string> AllocateNewItemUidAsync()
        {
            for (int i = 0; i < 100000; i++)
            {
                string raw = await GetInvoiceNo(VoucherRefMode.itemuid, true);
                if (string.IsNullOrEmpty(raw)) return "";
                string uid = ApplyInvoiceNoPrefixSuffix(VoucherRefMode.itemuid, raw);
                if (!await ItemUidUsedAsync(uid)) return uid;
            }
            return "";
        }

        /// <summary>Raises the item UID counter (the last UID taken) to at least <paramref name="lastTaken"/>; never lowers it.</summary>
        public static async Task<bool> SetItemUidCounterAtLeastAsync(long lastTaken)
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `invoiceno` SET `itemuid` = GREATEST(`itemuid`, @v) WHERE `global_pref` = @gp;",
                new Dictionary<string, object?> { ["@v"] = lastTaken, ["@gp"] = await CounterRowAsync(VoucherRefMode.itemuid) });

        /// <summary>
        /// The numbers of the item UID series that items hold above <paramref name="above"/>,
        /// ascending and without repeats: each UID with the series prefix and suffix removed, kept
        /// when what is left is all digits.
        /// </summary>
        public static async Task<List<long>> ItemUidSeriesNumbersAboveAsync(long above)
        {
            var f = PelbevanPref._orgRules?.invNoF;
            string gp = PelbeVanBranchScope.CounterPref(VoucherRefMode.itemuid);
            var found = new SortedSet<long>();
            await foreach (string uid in PelbeVanDb.MySQLStreamAsync("SELECT `UID` FROM `items`;", r => r.SafeStr("UID"), "", null))
            {
                string core = StripInvoiceNo(f, VoucherRefMode.itemuid, uid, gp);
                if (long.TryParse(core, NumberStyles.None, CultureInfo.InvariantCulture, out long n) && n > above)
                    found.Add(n);
            }
            return found.ToList();
        }

        #endregion

        #region Logins and rights

        /// <summary>
        /// True when <paramref name="input"/> is the login's PWA PIN (moredetails.pwaPin) or its
        /// password: a 'v2' password is stored encrypted and compared after Decrypt, an older one
        /// as stored.
        /// </summary>
        public static async Task<bool> ValidateUserPinOrPassword(string? loginId, string? input)
        {
            if (string.IsNullOrEmpty(loginId) || string.IsNullOrEmpty(input)) return false;
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `pwd`, `log_v`, IF(JSON_VALID(`moredetails`), COALESCE(`moredetails`->>'$.pwaPin', ''), '') AS `pin` " +
                "FROM `login` WHERE `id` = @id LIMIT 1;",
                r => (Pwd: r.SafeStr("pwd"), Version: r.SafeStr("log_v"), Pin: r.SafeStr("pin")), "",
                new Dictionary<string, object?> { ["@id"] = loginId });
            if (rows.Count == 0) return false;
            var (pwd, version, pin) = rows[0];
            if (pin.Length > 0 && string.Equals(pin, input, StringComparison.Ordinal)) return true;
            if (version != "v2") return pwd.Length > 0 && string.Equals(pwd, input, StringComparison.Ordinal);
            try { return string.Equals(Decrypt(pwd), input, StringComparison.Ordinal); }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
        }

        /// <summary>Disabling or enabling staff and suppliers is for the admin login (power "admin", or the built-in login 1).</summary>
        public static bool HasDisableEnablePrivilege()
        {
            var login = PelbevanPref._runtime?.LoginData;
            if (login == null) return false;
            return string.Equals(login.userpower, "admin", StringComparison.OrdinalIgnoreCase) || login.userId == "1";
        }

        #endregion

        #region Online orders

        /// <summary>
        /// Which of the given marketplace order ids already have a bill or order here: those a
        /// saved document names in moredetails as Orderx.ViaRef.
        /// </summary>
        public static async Task<HashSet<string>> EcomOrdersInPelbeVan(IEnumerable<string>? orderIds)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            var ids = (orderIds ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            foreach (var chunk in ids.Chunk(400))
            {
                var p = new Dictionary<string, object?>();
                for (int i = 0; i < chunk.Length; i++) p["@o" + i] = chunk[i];
                string sql = "SELECT DISTINCT `MoreDetails`->>'$.Orderx.ViaRef' AS `ref` FROM `moredetails` " +
                             "WHERE JSON_VALID(`MoreDetails`) AND `MoreDetails`->>'$.Orderx.ViaRef' IN (" + string.Join(",", p.Keys) + ");";
                await foreach (string r in PelbeVanDb.MySQLStreamAsync(sql, r => r.SafeStr("ref"), "", p))
                    if (r.Length > 0) found.Add(r);
            }
            return found;
        }

        #endregion

        #region Web service

        /// <summary>
        /// The program's own web service, used when a call names no server. A setting: tests and
        /// local runs point it at this machine.
        /// </summary>
        public static string RestServer { get; set; } = "https://service.example:8081/";

        /// <summary>ClearTax HSN search endpoint; blank turns the lookup off.</summary>
        public static string HsnSearchUrl { get; set; } = "";

        /// <summary>Barcode product lookup endpoint ({0} is the barcode); blank turns the lookup off.</summary>
        public static string BarcodeLookupUrl { get; set; } = "";

        /// <summary>
        /// POSTs <paramref name="body"/> as JSON (a string is sent as it is) to
        /// <paramref name="resource"/> on <paramref name="server"/> (blank: RestServer) with the
        /// licence's api_key/api_secret headers, and reads the service's reply. A failed call comes
        /// back as success false with the reason in message; showmessage2 also shows it.
        /// timeout is in seconds, 0 for the client default.
        /// </summary>
        public static Task<Responsex> RestPost(string resource, object? body, string server = "", int timeout = 0, bool showmessage2 = false)
            => SendAsync(Method.Post, server, resource, body, timeout, showmessage2);

        /// <summary>GETs <paramref name="resource"/>, the properties of <paramref name="query"/> going as query parameters.</summary>
        public static Task<Responsex> RestGet(string resource, object? query, string server = "", int timeout = 0)
            => SendAsync(Method.Get, server, resource, query, timeout, false);

        /// <summary>RestPost to an explicit base address.</summary>
        public static Task<Responsex> RestPostUrl(string baseUrl, string resource, object? body)
            => SendAsync(Method.Post, baseUrl, resource, body, 0, false);

        private static RestClient NewClient(string baseUrl, int timeoutSeconds)
        {
            var options = new RestClientOptions(baseUrl);
            if (timeoutSeconds > 0) options.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            return new RestClient(options);
        }

        private static async Task<Responsex> SendAsync(Method method, string? server, string resource, object? payload, int timeout, bool show)
        {
            Responsex result;
            try
            {
                using var client = NewClient(string.IsNullOrWhiteSpace(server) ? RestServer : server, timeout);
                var request = new RestRequest(resource, method);
                var version = PelbevanPref._runtime?._pelbevanVersionFileData;
                if (!string.IsNullOrEmpty(version?.api_key))
                {
                    request.AddHeader("api_key", version.api_key);
                    request.AddHeader("api_secret", version.api_secret ?? "");
                }
                if (method == Method.Get)
                    AddQuery(request, payload);
                else if (payload != null)
                    request.AddStringBody(payload as string ?? JsonConvert.SerializeObject(payload), DataFormat.Json);

                RestResponse response = await client.ExecuteAsync(request);
                result = response.IsSuccessful && IsValidJson(response.Content)
                    ? TryDeserialize<Responsex>(response.Content) ?? new Responsex { success = false, message = "Unreadable reply" }
                    : new Responsex { success = false, message = response.ErrorMessage ?? ((int)response.StatusCode + " " + response.StatusCode) };
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException or InvalidOperationException or WebException)
            {
                result = new Responsex { success = false, message = ex.Message };
            }
            if (show && !result.success && !string.IsNullOrEmpty(result.message))
                MessageBox2.GetService().ShowE(result.message, resource);
            return result;
        }

        private static void AddQuery(RestRequest request, object? query)
        {
            if (query == null) return;
            var token = query as JToken ?? JToken.FromObject(query);
            if (token is JObject o)
            {
                foreach (var prop in o.Properties())
                    request.AddQueryParameter(prop.Name, prop.Value.Type == JTokenType.String ? (string?)prop.Value : prop.Value.ToString(Formatting.None));
            }
            else
                request.AddQueryParameter("data", token.ToString(Formatting.None));
        }

        /// <summary>HSN/SAC codes matching the text, from the ClearTax search; null when off or failed.</summary>
        public static async Task<HsnModel.HsnModelResponse?> RestPostClearTaxHsnSearch(string? text)
        {
            if (string.IsNullOrWhiteSpace(HsnSearchUrl) || string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using var client = NewClient(HsnSearchUrl, 15);
                var request = new RestRequest("", Method.Post);
                request.AddStringBody(JsonConvert.SerializeObject(new { query = text.Trim() }), DataFormat.Json);
                var response = await client.ExecuteAsync(request);
                return response.IsSuccessful ? TryDeserialize<HsnModel.HsnModelResponse>(response.Content) : null;
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException or InvalidOperationException) { return null; }
        }

        /// <summary>Product data for a barcode from the lookup service; null when off, unknown or failed.</summary>
        public static async Task<ScanBotBarcodeResult?> RestGetScanBotBarcode(string? barcode)
        {
            if (string.IsNullOrWhiteSpace(BarcodeLookupUrl) || string.IsNullOrWhiteSpace(barcode)) return null;
            try
            {
                string url = string.Format(CultureInfo.InvariantCulture, BarcodeLookupUrl, Uri.EscapeDataString(barcode.Trim()));
                using var client = NewClient(url, 15);
                var response = await client.ExecuteAsync(new RestRequest("", Method.Get));
                return response.IsSuccessful ? TryDeserialize<ScanBotBarcodeResult>(response.Content) : null;
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException or InvalidOperationException or FormatException) { return null; }
        }

        /// <summary>The authorization header for the local WhatsApp server: this licence's api key as a bearer token.</summary>
        public static string LocalWAHeader() => "Bearer " + (PelbevanPref._runtime?._pelbevanVersionFileData?.api_key ?? "");

        #endregion

        #region Language

        /// <summary>
        /// The text for a key in the language chosen (the lang resources under lang.Culture); the
        /// key itself when the resources hold no entry, so plain-English keys show as written.
        /// </summary>
        public static string SwitchLanguage(string? key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            try
            {
                string? text = ZendeRix.Properties.language.lang.ResourceManager.GetString(key, ZendeRix.Properties.language.lang.Culture);
                return string.IsNullOrEmpty(text) ? key : text;
            }
            catch (System.Resources.MissingManifestResourceException)
            {
                return key;
            }
        }

        #endregion

        #region Customer display

        /// <summary>
        /// Shows two lines on the customer pole display (Settings: Bcd on, a text-type display on
        /// BcdPort, BcdLength characters a line): the screen is cleared, then each line goes padded
        /// or cut to the width. Returns the text shown. The LED-type display has its own driver
        /// (LedCustomerDisplay) and is left alone here.
        /// </summary>
        public static string ToBCD(this string? line1, string? line2 = "")
        {
            var set = SettingsModel._PelbevanSet;
            int width = set != null && set.BcdLength > 0 ? set.BcdLength : 20;
            string text = Fit(line1, width) + Fit(line2, width);
            if (set == null || !set.Bcd || string.IsNullOrWhiteSpace(set.BcdPort)
                || string.Equals(set.BcdType, "led", StringComparison.OrdinalIgnoreCase))
                return text;
            try
            {
                using var port = new SerialPort(set.BcdPort.Trim(), 9600, Parity.None, 8, StopBits.One) { WriteTimeout = 500 };
                port.Open();
                port.Write(new byte[] { 0x0C }, 0, 1); // clear screen, cursor home
                port.Write(text);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or TimeoutException)
            {
                // A display that is off or unplugged never stops a sale.
            }
            return text;

            static string Fit(string? s, int w) => (s ?? "").Length > w ? s![..w] : (s ?? "").PadRight(w);
        }

        #endregion
    }
}
