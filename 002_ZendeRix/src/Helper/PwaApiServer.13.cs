/*
 * Serves a restaurant front-end's JSON API from the counter's MySQL database. HandleAsync splits
 * the path and lets the login routes and GET settings through. For the rest it checks an
 * HMAC-signed bearer token, then dispatches to handlers that build SQL text and run it through
 * QueryAsync, ScalarAsync or ExecAsync, each on its own connection. Order writes store item rows
 * in `orders` and an Orderx JSON object in `moredetails`, then route kitchen tickets to the
 * print_queue table or to host print delegates. Each client change appends a pending event to
 * Orderx.History, which a counter can claim, settle or reject to undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The PelbeVan side of the PelbeVan Restaurant PWA: staff login, floor plan, menu, orders, bills,
    /// customers and offline sync, served as JSON straight off the counter database.
    /// </summary>
    public static class PwaApiServer
    {
        /// <summary>
        /// Written into `invoicetype` of every row InsertOrderRows creates. It is also the fallback
        /// ref mode when an order's type cannot be read back before printing.
        /// </summary>
        private const string OrderMode = "PosOrder";
        /// <summary>
        /// SQL tuple text pasted straight into `IN` clauses, so it must stay a valid parenthesised
        /// list. Orders and Bills repeat the same five modes inline instead of using this constant,
        /// so a change here must be made there too.
        /// </summary>
        private const string OrderModes = "('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder')";

        /// <summary>
        /// Staff id to display name map built by StaffNamesAsync. All requests share it, and it is
        /// replaced whole, never edited in place; _staffNameCacheAt holds the UTC time it was
        /// built.
        /// </summary>
        private static Dictionary<string, string> _staffNameCache;
        private static DateTime _staffNameCacheAt;

        public const string PwaEventBusType = "PwaOrder";
        /// <summary>
        /// The `mode` written on History entries that QueuePwaEventAsync appends, which sets them
        /// apart from the order-mode entry InsertOrderRows seeds.
        /// </summary>
        public const string PwaHistoryMode = "PWA:Event";
        /// <summary>
        /// Op codes are stored in each event's `op`. RejectPwaEventAsync switches on them to pick
        /// the undo, and LoadPendingWithMethodsAsync uses OpBillRequest alone to attach payment
        /// methods. OpBillPaidLater has no undo case, so rejecting such an alert returns the
        /// nothing-to-undo message.
        /// </summary>
        public const string OpNewOrder = "order.new";
        public const string OpEditItems = "order.items";
        public const string OpBillRequest = "order.bill";
        public const string OpBillPaidLater = "order.paylater";
        public const string OpCancelOrder = "order.cancel";
        public const string OpChangeTable = "order.table";
        /// <summary>
        /// These billing action names are shared by the settle paths and the payment-method list.
        /// `cash` is also the substring MapRole looks for, so any power or job text containing it
        /// maps to Cashier.
        /// </summary>
        public const string BillActionPayLater = "paylater";
        public const string BillActionCash = "cash";

        /// <summary>
        /// Column list for the positional VALUES tuples built in InsertOrderRows, RewriteOrderLines
        /// and EditOrderDeltaCore. It names 46 columns, and each tuple must supply values in
        /// exactly this order, so adding or moving a column means editing all three tuple builders.
        /// </summary>
        private const string OrdersInsertPrefix = "INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES ";

        // ── Host integration: connection, print routing, floor hand-off ──────────
        // The app supplies these so this library carries no UI reference. Where not supplied we fall back
        // to the PelbeVan settings.
        public static Func<string> ConnectionStringProvider { get; set; }
        /// <summary>
        /// Branch prefix that picks the `invoiceno` counter row. When this is null, CounterPref
        /// reads the settings value instead.
        /// </summary>
        public static Func<string> CounterPrefProvider { get; set; }
        /// <summary>(printerRemoteId, billFormatKey) for the given job — Bill = bill printer + form,
        /// KOT = KOT printer + the Order layout.</summary>
        public static Func<string, (int PrinterId, string BillFormat)> PrintRouteProvider { get; set; }
        /// <summary>
        /// Local-mode KOT fallback: args are (KOTFirst|KOTNew|KOTCancel|KOTVoid, invoiceNo, printFormat,
        /// orderReference), returns true when it handled the job.
        /// </summary>
        public static Func<string, string, string, string, System.Threading.Tasks.Task<bool>> LocalKotPrintHandler { get; set; }
        /// <summary>
        /// Local master KOT / extra copies: args are (invoiceNo, printFormat, orderReference, printer),
        /// returns true when it printed.
        /// </summary>
        public static Func<string, string, string, string, System.Threading.Tasks.Task<bool>> LocalMasterKotPrintHandler { get; set; }
        /// <summary>Floor-side print nudge — (event, invoiceNo); events: placed, running, running-delete, cancelled.</summary>
        public static Func<string, string, System.Threading.Tasks.Task> FloorEventHandler { get; set; }

        /// <summary>
        /// Invokes the host delegate without awaiting it. The returned Task is dropped, so only
        /// exceptions thrown before the delegate's first await reach this catch.
        /// </summary>
        private static void FireFloorEvent(string eventName, string invoiceNo)
        {
            try { FloorEventHandler?.Invoke(eventName, invoiceNo); } catch { /* printing is best-effort */ }
        }

        /// <summary>
        /// Floor printing: remote floor printers get the job through the print queue, otherwise the
        /// host's floor event handler prints it locally.
        /// </summary>
        private static async System.Threading.Tasks.Task RaiseFloorEventAsync(
            string eventName, string kotJobType, string invoiceNo)
        {
            // The remote flag decides the route. Remote floor printers get a print_queue job
            // carrying the KOT job type; local ones get the event name for the host to handle.
            if (SettingsModel._PelbevanSet.FloorPrinterIsRemote)
                await EnqueueFloorKotAsync(kotJobType, invoiceNo);
            else
                FireFloorEvent(eventName, invoiceNo);
        }

        private static async System.Threading.Tasks.Task EnqueueFloorKotAsync(
            string kotJobType, string invoiceNo)
        {
            try
            {
                var s = SettingsModel._PelbevanSet;
                // Each early return below drops the floor ticket without a log entry. The master
                // floor printer switch must be on, the invoice must have a floor number, and that
                // floor's side printing must be enabled.
                if (!s.MasterFloorPrinter || string.IsNullOrEmpty(invoiceNo)) return;
                string flr = await FloorPrintHelper.GetFloorNoAsync("orders", invoiceNo, "");
                if (string.IsNullOrEmpty(flr)) return;                               // no floor → nothing to move
                if (!FloorPrintHelper.FloorSideOn(flr, true)) return;                // floor printing off for this floor

                bool wanted;
                // Job types map to three PWA switches. KOTFirst uses the all-orders switch, and
                // KOTNew and KOTRunning share the running-order switch. Anything else, including
                // KOTCancel and KOTVoid, falls to the cancel switch.
                switch (kotJobType)
                {
                    case "KOTFirst": wanted = s.AllOrderPrintPwa; break;
                    case "KOTNew":
                    case "KOTRunning": wanted = s.RunningOrderFloorPrintPwa; break;
                    default: wanted = s.CancelOrderFloorPrintPwa; break;
                }
                if (!wanted) return;

                // Floor enabled but no printer mapped: report it and do not print elsewhere.
                int remoteId = PrintBulid.GetFloorPrinterRemoteId(flr);
                if (remoteId <= 0)
                {
                    await LogKotAsync(invoiceNo,
                        $"Floor {flr} {kotJobType} not printed — no print-server printer is assigned to that floor " +
                        $"(Settings > Print > Floor Printers).");
                    return;
                }

                // The order's `invoicetype` travels with the job as its ref mode. An invoice with
                // no rows yields an empty string, and OrderMode is used instead.
                string refMode = await ScalarAsync(
                    "SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;

                // Cancel and void tickets use the OrderCancel layout; every other floor ticket
                // uses Order.
                string billFormat = kotJobType == "KOTCancel" || kotJobType == "KOTVoid" ? "OrderCancel" : "Order";
                // The floor number is passed as the last queue argument after the ref mode, and
                // the queued job is then written to poslog.
                await PrintQueueHelper.EnqueueAsync(remoteId, kotJobType, "orders", invoiceNo, billFormat, "", refMode, flr);
                await LogKotAsync(invoiceNo, $"Floor {flr} {kotJobType} queued to the print server ({billFormat}/{refMode}).");
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Reads the 32-byte HMAC key from a base64 file under the local application data folder,
        /// or writes a new random key there. A file that fails to decode, or holds a key of another
        /// length, is overwritten. Every token signed with the old key then fails ValidateToken.
        /// </summary>
        private static byte[] LoadOrCreateTokenKey()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan");
                string file = Path.Combine(dir, "pwa-token.key");
                if (File.Exists(file))
                {
                    try { byte[] k = Convert.FromBase64String(File.ReadAllText(file).Trim()); if (k.Length == 32) return k; } catch { }
                }
                // Reached when the file is missing or unusable. The new key is written to disk so
                // tokens issued now still validate after the process restarts.
                byte[] nk = RandomNumberGenerator.GetBytes(32);
                string d = Path.GetDirectoryName(file);
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                File.WriteAllText(file, Convert.ToBase64String(nk));
                return nk;
            }
            catch { return RandomNumberGenerator.GetBytes(32); }   // fresh key (won't persist, that is fine)
        }

        /// <summary>The counter's connection string — host-supplied, or the PelbeVan settings connection.</summary>
        private static string ConnString
        {
            get
            {
                // A host provider wins whenever it returns non-null. The getter runs on every
                // access, so each QueryAsync, ScalarAsync and ExecAsync call, and each sync-log
                // call, asks the provider again.
                var host = ConnectionStringProvider?.Invoke();
                if (host != null) return host;
                // Otherwise the stored MySQL settings are adjusted before the string is built.
                // Zero datetimes are converted and user variables allowed; connecting gives up
                // after 10 seconds and commands after 30.
                var s = SettingsModel._mySql.MysqlTemp.ShallowCopy();
                s.ConvertZeroDatetime = true;
                s.AllowUserVariables = true;
                s.ConnectTimeout = 10;
                s.CommandTimeout = 30;
                return PelbeVanSettingsHelper.makeConnectionString(s);
            }
        }

        /// <summary>
        /// Escapes text for single-quoted SQL literals. Backslashes are doubled first, then each
        /// quote gets a backslash, so the backslash added for a quote is not doubled again. a'b
        /// becomes a\'b, a lone backslash becomes two, and null becomes the empty string.
        /// </summary>
        internal static string Es(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>
        /// Opens a fresh connection and maps each row through the caller's delegate while the
        /// reader is open. Everything is disposed before the filled list returns; no rows gives an
        /// empty list, not null.
        /// </summary>
        internal static async Task<List<T>> QueryAsync<T>(string sql, Func<MySqlDataReader, T> map)
        {
            var list = new List<T>();
            using var conn = new MySqlConnection(ConnString);
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(map(reader));
            return list;
        }

        /// <summary>
        /// Returns the first column of the first row as text. No row, SQL NULL or a null conversion
        /// all come back as the empty string, so callers test with IsNullOrEmpty, never for null.
        /// </summary>
        internal static async Task<string> ScalarAsync(string sql)
        {
            using var conn = new MySqlConnection(ConnString);
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
            var v = await cmd.ExecuteScalarAsync();
            return v == null || v is DBNull ? "" : v.ToString() ?? "";
        }

        /// <summary>
        /// Runs a write and, when addToSync is set, passes the same SQL text to the sync log after
        /// the connection is closed. A failing statement throws before anything is logged. The
        /// result is the driver's affected-row count, which several callers use to detect a missing
        /// row.
        /// </summary>
        internal static async Task<int> ExecAsync(string sql, bool addToSync = true)
        {
            int affected;
            using (var conn = new MySqlConnection(ConnString))
            {
                await conn.OpenAsync();
                using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
                affected = await cmd.ExecuteNonQueryAsync();
            }

            if (addToSync) await PelbeVanDb.LogToSyncAsync(sql, ConnString);
            return affected;
        }

        /// <summary>
        /// Reads a column as text, with SQL NULL as the empty string.
        /// </summary>
        internal static string S(MySqlDataReader r, string col)
        {
            var v = r[col];
            return v is DBNull ? "" : v.ToString() ?? "";
        }

        internal static double D(MySqlDataReader r, string col)
        {
            var v = r[col];
            return v is DBNull ? 0 : Convert.ToDouble(v);
        }

        // ── Auth ────────────────────────────────────────────────────────────────────────────────

        private static string IssueToken(string userId, string name, string role, string type, TimeSpan life)
        {
            // Token layout: base64 of the JSON claims (sub, name, role, typ, exp in Unix
            // milliseconds), a dot, then the uppercase hex HMAC-SHA256 of that base64 text under
            // TokenKey. The signature covers the base64 string, not the decoded JSON, so
            // ValidateToken can check it before decoding anything.
            long exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeMilliseconds();
            string payload = JsonConvert.SerializeObject(new { sub = userId, name, role, typ = type, exp });
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            using var hmac = new HMACSHA256(TokenKey);
            string sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(b64)));
            return b64 + "." + sig;
        }

        /// <summary>
        /// True when a request's bearer token is a valid, unexpired access token signed with this
        /// counter's key, and hands back who it was issued to.
        /// </summary>
        internal static bool IsAccessTokenValid(string authorization, out string actorId, out string actorName)
        {
            // The outs start empty, so a false return never leaves stale values. The header must
            // begin with Bearer in any case, and the trimmed rest must be an access token (typ a).
            // The user- prefix is removed from the subject, so user-17 comes back as 17.
            actorId = "";
            actorName = "";
            string token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? authorization.Substring(7).Trim() : "";
            JObject claims = ValidateToken(token, "a");
            if (claims == null) return false;
            actorId = ((string)claims["sub"] ?? "").Replace("user-", "");
            actorName = (string)claims["name"] ?? "";
            return true;
        }

        private static JObject ValidateToken(string token, string expectedType)
        {
            // Returns the claims only when every check passes, else null. The token needs exactly
            // one dot and a signature equal to the recomputed HMAC, hex compared without case. It
            // must decode to a JSON object with the expected typ and an exp not yet past. Checking
            // typ keeps a seven-day refresh token (r) out where an access token (a) is required,
            // and the reverse.
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            using var hmac = new HMACSHA256(TokenKey);
            string sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0])));
            if (!string.Equals(sig, parts[1], StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                JObject p = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));
                if ((string)p["typ"] != expectedType) return null;
                long? exp = (long?)p["exp"];
                if (exp.HasValue && exp.Value < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
                return p;
            }
            catch { return null; }
        }

        internal static async Task<object> PermissionsForAsync(string userId)
        {
            // Accepts ids with or without the user- prefix. The defaults below apply when the
            // staff row is missing, its moredetails is blank or not JSON, or a key is absent. Only
            // the four keys read here count, and the pay-later key is the lowercase text held in
            // BillActionPayLater.
            string key = userId.StartsWith("user-", StringComparison.Ordinal) ? userId.Substring(5) : userId;
            bool payment = false, payLater = true, orderCancel = true, allOrders = false;
            try
            {
                string raw = await ScalarAsync("SELECT `moredetails` FROM `staff_register` WHERE `idstaff_register`='" + Es(key) + "' LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    JObject prefs = JObject.Parse(raw);
                    payment    = prefs["payment"]?.Value<bool>()    ?? payment;
                    payLater   = prefs[BillActionPayLater]?.Value<bool>()   ?? payLater;
                    orderCancel  = prefs["OrderCancel"]?.Value<bool>()  ?? orderCancel;
                    allOrders    = prefs["AllOrders"]?.Value<bool>()    ?? allOrders;
                }
            }
            catch { }   // missing or hand-edited JSON — keep the defaults

            return new { payment, payLater, orderCancel, allOrders };
        }

        private static async Task<object> SessionForAsync(string userId, string name, string role)
        {
            // This session body is shared by every login route and by Refresh. Permissions are
            // re-read from the staff row each time, so a change to a staff member's settings shows
            // at their next refresh.
            var session = new
            {
                userId, name, role, outletId = "", outletName = "", printServerPath = "", deviceLabel = "", offlineMode = true,
                permissions = await PermissionsForAsync(userId),
            };
            // Access tokens last 12 hours and refresh tokens 7 days. expiresAt comes from a
            // separate clock read, so it matches the access token's lifetime but not necessarily
            // its exact exp.
            string accessToken = IssueToken(userId, name, role, "a", TimeSpan.FromHours(12));
            string refreshToken = IssueToken(userId, name, role, "r", TimeSpan.FromDays(7));
            return new { session, accessToken, refreshToken, expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds() };
        }

        internal static string MapRole(string power, string job)
        {
            // Joins both texts, lowercases them and tests substrings in a fixed order, so the
            // first match wins. 'admin cashier' gives Admin, 'Cashier' gives Cashier because it
            // contains cash, and 'Head Chef' gives Kitchen. Anything unmatched, including empty
            // input, gives Waiter.
            string t = (power + " " + job).ToLowerInvariant();
            if (t.Contains("admin")) return "Admin";
            if (t.Contains("manager")) return "Manager";
            if (t.Contains(BillActionCash)) return "Cashier";
            if (t.Contains("kitchen") || t.Contains("chef") || t.Contains("cook")) return "Kitchen";
            return "Waiter";
        }

        /// <summary>Staff id → display name (staff register first, then login names), cached for a minute.</summary>
        private static async Task<Dictionary<string, string>> StaffNamesAsync()
        {
            // Serves the cached map for 60 seconds. The check and rebuild are not locked, so two
            // requests arriving together may both query; each stores a complete map and the later
            // assignment stays.
            var cached = _staffNameCache;
            if (cached != null && (DateTime.UtcNow - _staffNameCacheAt).TotalSeconds < 60) return cached;

            // Keys ignore case. Staff register names load first, and login names only fill ids the
            // register lacks. Rows with an empty id or name are skipped.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in await QueryAsync(
                "SELECT `idstaff_register`,TRIM(CONCAT(`fname_staff`,' ',COALESCE(`lname_staff`,''))) AS `nm` FROM `staff_register`;",
                r => new { K = S(r, "idstaff_register"), V = S(r, "nm") }))
            {
                if (s.K.Length > 0 && s.V.Length > 0) map[s.K] = s.V;
            }
            foreach (var l in await QueryAsync(
                "SELECT `id`,`staff_name` FROM `login`;",
                r => new { K = S(r, "id"), V = S(r, "staff_name") }))
            {
                if (l.K.Length > 0 && l.V.Length > 0 && !map.ContainsKey(l.K)) map[l.K] = l.V;
            }
            _staffNameCache = map;
            _staffNameCacheAt = DateTime.UtcNow;
            return map;
        }

        // ── Dispatch ────────────────────────────────────────────────────────────────────────────

        public static async Task<(int Status, string Body)> HandleAsync(string method, string path, string query, string body, string authorization, string appKey = "restaurant")
        {
            // Returns (status, JSON body) for every request. Handlers return 400, 401, 403, 404,
            // 409 or 501 for expected failures, and any other exception becomes a 500 whose
            // message is the exception text.
            try
            {
                // appKey jobcards, in any case, switches settings and every authenticated route to
                // PwaJobcardApi; the login routes are shared.
                bool isJobcards = string.Equals(appKey, "jobcards", StringComparison.OrdinalIgnoreCase);
                // Jobcards reuse the same routes and token; their handlers live in PwaJobcardApi.
                string rtoken = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization.Substring(7).Trim() : "";
                // Segments come from the path with outer slashes trimmed, so /v1/orders/42/items
                // gives v1, orders, 42, items. segs[0] is never checked: segment routes look from
                // the second segment on, while others compare the full path text.
                var segs = path.Trim('/').Split('/');

                // ── public: login ──
                if (segs.Length >= 2 && segs[1] == "auth")
                {
                    // The third segment names the auth action. An unknown action or a wrong method
                    // falls through to the 404 at the end of this block.
                    string action = segs.Length > 2 ? segs[2] : "";
                    if (method == "POST" && action == "password-login") return await PasswordLogin(body);
                    if (method == "POST" && action == "pin-login")      return await PinLogin(body);
                    if (method == "POST" && action == "qr-login")       return await QrLogin(body);
                    if (method == "POST" && action == "refresh")        return await Refresh(body);
                    if (method == "POST" && action == "logout")         return (204, "");           // stateless tokens — nothing to revoke server-side
                    // GET /v1/auth/staff — the login screen's PIN-login picker
                    if (method == "GET"  && action == "staff")          return await StaffList();
                    // GET /v1/auth/me — the session behind the current access token
                    if (method == "GET" && action == "me")
                    {
                        // Validates the raw bearer token directly. The subject is returned with
                        // its user- prefix intact, unlike the actor id used for writes.
                        JObject meClaims = ValidateToken(rtoken, "a");
                        if (meClaims == null) return Err(401, "Session expired");
                        string meUserId = (string)meClaims["sub"] ?? "";
                        return Ok(new
                        {
                            userId = meUserId,
                            name = (string)meClaims["name"],
                            role = (string)meClaims["role"],
                            outletId = "", outletName = "", printServerPath = "", deviceLabel = "",
                            offlineMode = true,
                            permissions = await PermissionsForAsync(meUserId),
                        });
                    }
                    return Err(404, "Unknown auth endpoint");
                }

                // Settings is answered before the token check, so it needs no token.
                if (method == "GET" && path == "/v1/settings")
                    return isJobcards ? await PwaJobcardApi.SettingsEndpoint() : await Settings();

                // ── every other route: require a valid access token ──
                if (ValidateToken(rtoken, "a") == null) return Err(401, "Unauthorized");
                JObject aClaims = ValidateToken(rtoken, "a");
                string actorId = ((string)aClaims["sub"] ?? "").Replace("user-", "");
                string actorName = (string)aClaims["name"] ?? "";
                // Jobcard requests get the parsed segments and actor after authentication and
                // never reach the restaurant routes below.
                if (isJobcards) return await PwaJobcardApi.HandleAsync(method, path, segs, query, body, actorId, actorName);

                if (method == "GET" && path == "/v1/floor-plan") return await FloorPlan();
                if (method == "GET" && path == "/v1/menu") return await Menu();
                // Ids in a segment arrive URL-encoded and are unescaped before use, so a table id
                // such as 1:T3 can be sent as 1%3AT3.
                if (method == "PUT" && segs.Length == 5 && segs[1] == "menu" && segs[2] == "products" && segs[4] == "favorite")
                    return await MenuFavoriteEndpoint(Uri.UnescapeDataString(segs[3]), body);
                if (method == "GET" && path == "/v1/orders") return await Orders(null);
                if (method == "GET" && segs.Length == 3 && segs[1] == "orders") return await Orders(Uri.UnescapeDataString(segs[2]));
                if (method == "POST" && path == "/v1/orders") return await OrderCreateEndpoint(body, actorId, actorName);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "items") return await OrderAddItemsEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "status") return await OrderStatusEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "cancel") return await OrderCancelEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "table") return await OrderChangeTableEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "GET" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "payment-methods") return await OrderPaymentMethodsEndpoint(Uri.UnescapeDataString(segs[2]));
                // This bill route also passes the body: with a payment method it bills, and
                // without one it only requests the bill (see BillFromOrder).
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "bill") return await BillFromOrder(Uri.UnescapeDataString(segs[2]), actorId, actorName, body);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == BillActionPayLater) return await OrderPayLaterEndpoint(Uri.UnescapeDataString(segs[2]), actorId, actorName);
                if (method == "GET" && path == "/v1/bills") return await Bills(null);
                if (method == "GET" && segs.Length == 3 && segs[1] == "bills") return await Bills(Uri.UnescapeDataString(segs[2]));
                // Settlement is refused with 501 whatever the body; bills are only made through
                // the order routes.
                if (method == "POST" && segs.Length == 4 && segs[1] == "bills" && segs[3] == "settle")
                    return Err(501, "Settlement moves money and accounting entries — settle this bill at the PelbeVan desktop cashier.");
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "tables" && segs[3] == "status") return await TableStatusEndpoint(Uri.UnescapeDataString(segs[2]), body);
                if (method == "GET" && path == "/v1/customers") return await Customers(GetQueryParam(query, "q"));
                if (method == "POST" && path == "/v1/customers") return await CustomerCreate(body);
                if (method == "PATCH" && segs.Length == 3 && segs[1] == "customers") return await CustomerUpdate(Uri.UnescapeDataString(segs[2]), body);
                if (method == "PATCH" && path == "/v1/settings") return Err(501, "Restaurant settings are managed on PelbeVan desktop.");
                // Notification routes are stubs. The list is always empty, and any POST under
                // /v1/notifications/ returns 204 without changing anything.
                if (method == "GET" && path == "/v1/notifications") return Ok(Array.Empty<object>());
                if (method == "POST" && segs.Length >= 3 && segs[1] == "notifications") return (204, "");
                // Offline clients replay queued changes through push and reload everything through
                // pull.
                if (method == "POST" && path == "/v1/sync/push") return await SyncPush(body, actorId, actorName);
                if (method == "GET" && path == "/v1/sync/pull") return await SyncPull();

                // Any unmatched method and path falls through to a 404 naming the path.
                return Err(404, "Unknown endpoint " + path);
            }
            catch (Exception ex) { return Err(500, ex.Message); }
        }

        internal static string GetQueryParam(string query, string name)
        {
            // Returns the decoded value of the first pair whose decoded name matches exactly, or
            // null when the query is empty or the name absent. Pairs without '=' or with an empty
            // name are skipped, and '+' is not read as a space. For ?q=ab%20c&x=1 and name q the
            // result is 'ab c'.
            if (string.IsNullOrEmpty(query)) return null;
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return null;
        }

        /// <summary>
        /// Successful bodies use the shared settings that drop null properties, so fields set to
        /// null, such as description, notes or tableId, are absent from the JSON. Error bodies are
        /// always a single message field.
        /// </summary>
        internal static ValueTuple<int, string> Ok(object o) => (200, JsonConvert.SerializeObject(o, Json));
        internal static ValueTuple<int, string> Err(int status, string message) => (status, JsonConvert.SerializeObject(new { message }));

        private static async Task<(int, string)> PasswordLogin(string body)
        {
            // A body that is not JSON throws here and becomes a 500 through HandleAsync. A missing
            // username or password becomes an empty string.
            JObject req = JObject.Parse(body);
            string username = (string)req["username"] ?? "";
            string password = (string)req["password"] ?? "";

            var rows = await QueryAsync(
                "SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`username`,`pwd`,`Au`,`log_v` " +
                "FROM `login` WHERE `username`='" + Es(username) + "' LIMIT 1;",
                r => new { Id = S(r, "id"), Name = S(r, "staff_name"), Power = S(r, "staff_power"), StaffId = S(r, "staff_id"), Pwd = S(r, "pwd"), Au = S(r, "Au"), LogV = S(r, "log_v") });

            // An unknown user and a wrong password get the same 401 text.
            if (rows.Count == 0) return Err(401, "Invalid username or password");

            var row = rows[0];
            // Rows whose log_v is v2 hold the password encrypted, so it is decrypted before the
            // ordinal, case-sensitive comparison. Other rows are compared as stored.
            string stored = row.LogV == "v2" ? ZendeRixHelper.Decrypt(row.Pwd, "PASSWORD_KEY_PLACEHOLDER") : row.Pwd;
            if (!string.Equals(stored, password)) return Err(401, "Invalid username or password");

            // The session id is user- plus the linked staff id, or user-login plus the login row
            // id when no staff is linked. The role comes from staff_power and Au with no job text.
            string userId = "user-" + (string.IsNullOrWhiteSpace(row.StaffId) ? "login" + row.Id : row.StaffId);
            return Ok(await SessionForAsync(userId, row.Name, MapRole(row.Power + " " + row.Au, "")));
        }

        private static async Task<(int, string)> PinLogin(string body)
        {
            JObject req = JObject.Parse(body);
            string pin = (string)req["pin"] ?? "";
            // PINs shorter than four characters are refused before the database is queried.
            if (pin.Length < 4) return Err(401, "Invalid PIN");

            // The PIN is matched against the pwaPin key in the login row's moredetails JSON. With
            // LIMIT 1 and no ordering, logins sharing a PIN resolve to whichever row the database
            // returns first.
            var rows = await QueryAsync(
                "SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`Au` FROM `login` " +
                "WHERE `moredetails`->>'$.pwaPin'='" + Es(pin) + "' LIMIT 1;",
                r => new { Id = S(r, "id"), Name = S(r, "staff_name"), Power = S(r, "staff_power"), StaffId = S(r, "staff_id"), Au = S(r, "Au") });

            if (rows.Count == 0) return Err(401, "PIN login is not set up in PelbeVan — sign in with password or QR badge");
            var row = rows[0];
            string userId = "user-" + (string.IsNullOrWhiteSpace(row.StaffId) ? "login" + row.Id : row.StaffId);
            // The same id and role rules as the password login apply.
            return Ok(await SessionForAsync(userId, row.Name, MapRole(row.Power + " " + row.Au, "")));
        }

        private static async Task<(int, string)> QrLogin(string body)
        {
            JObject req = JObject.Parse(body);
            // A badge is the fixed prefix, the staff id, a dash and a check part. The staff id is
            // everything between the prefix and the last dash, so ids containing dashes stay
            // whole: prefix plus 17-AB gives 17. A last dash at or before the prefix end means an
            // empty id and is refused.
            string badge = ((string)req["qrToken"] ?? "").Trim();

            const string prefix = "PELBEVAN-QR-user-";
            if (!badge.StartsWith(prefix, StringComparison.Ordinal)) return Err(401, "Invalid QR badge");

            int lastDash = badge.LastIndexOf('-');
            if (lastDash <= prefix.Length) return Err(401, "Invalid QR badge");

            string staffId = badge.Substring(prefix.Length, lastDash - prefix.Length);
            // The whole expected badge is regenerated from the extracted staff id and must equal
            // the scanned text exactly. A badge with an altered check part, or one issued for
            // another id, therefore fails.
            string expected = ZendeRixHelper.GenerateStaffBadgeToken(staffId);
            if (!string.Equals(expected, badge, StringComparison.Ordinal)) return Err(401, "QR badge check failed");

            var staff = await QueryAsync(
                "SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff`,`status` FROM `staff_register` " +
                "WHERE `idstaff_register`='" + Es(staffId) + "' LIMIT 1;",
                r => new { Id = S(r, "idstaff_register"), Name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(), Job = S(r, "job_staff"), Status = S(r, "status") });

            // Only staff whose status is exactly Active may sign in this way. The role combines
            // the login power for that staff id, empty when there is no login, with the job title.
            if (staff.Count == 0 || staff[0].Status != "Active") return Err(401, "Staff not found or inactive");

            string power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `staff_id`='" + Es(staffId) + "' LIMIT 1;");
            return Ok(await SessionForAsync("user-" + staff[0].Id, staff[0].Name, MapRole(power, staff[0].Job)));
        }

        private static async Task<(int, string)> Refresh(string body)
        {
            JObject req = JObject.Parse(body);
            // Only a refresh token (typ r) is accepted. A new access and refresh pair is issued
            // with the same subject and name, the role falling back to Waiter when its claim is
            // missing. Each token gets a fresh lifetime.
            JObject claims = ValidateToken((string)req["refreshToken"], "r");
            if (claims == null) return Err(401, "Session expired, please sign in again");
            return Ok(await SessionForAsync((string)claims["sub"] ?? "", (string)claims["name"] ?? "", (string)claims["role"] ?? "Waiter"));
        }

        // GET /v1/auth/staff — the PIN picker on the PWA login screen
        private static async Task<(int, string)> StaffList()
        {
            // Lists active staff sorted by first name. The role comes from the job title alone,
            // and isCashier is always true.
            return Ok(await QueryAsync(
                "SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff` FROM `staff_register` WHERE `status`='Active' ORDER BY `fname_staff`;",
                r => new
                {
                    id = "user-" + S(r, "idstaff_register"),
                    name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(),
                    role = MapRole("", S(r, "job_staff")),
                    outletId = "",
                    outletName = "",
                    printServerPath = "",
                    deviceLabel = "",
                    isCashier = true,
                }));
        }

        // ── Floor plan & table holds ────────────────────────────────────────────────────────────

        private static async Task<HashSet<string>> ReservedTablesAsync()
        {
            // Table holds are a JSON array of floor:code keys in the newest PwaTableHold
            // preference row. Invalid or non-array JSON yields an empty set. Lookups ignore case,
            // matching the keys FloorPlan builds.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='PwaTableHold' ORDER BY `id` DESC LIMIT 1;");
            if (ZendeRixHelper.IsValidJson(raw))
            {
                try
                {
                    foreach (JToken t in JArray.Parse(raw))
                    {
                        string id = (string)t;
                        if (!string.IsNullOrEmpty(id)) set.Add(id);
                    }
                }
                catch { }
            }
            return set;
        }

        private static async System.Threading.Tasks.Task SaveReservedTablesAsync(HashSet<string> set)
        {
            // Serializes the whole set and updates every PwaTableHold row. Only when no row was
            // affected does it insert one, so the first hold creates the row.
            string json = Es(new JArray(set.Cast<object>().ToArray()).ToString(Formatting.None));
            if (await ExecAsync("UPDATE `pelbevan_pref` SET `moredetails`='" + json + "' WHERE `mode`='PwaTableHold';") == 0)
                await ExecAsync("INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('PwaTableHold','" + json + "');");
        }

        private static async Task<(int, string)> FloorPlan()
        {
            // Builds the layout from the ManageFloors preference JSON, then marks tables Occupied
            // from running orders and Reserved from holds. Table ids are floorId:code, the same
            // form orders store as Flr plus table, so the two match by string.
            string floorJson = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='ManageFloors' LIMIT 1;");
            var occupied = new Dictionary<string, ActiveTableInfo>(StringComparer.OrdinalIgnoreCase);

            // Running orders are non-disabled, non-deleted orders with a floor recorded. The
            // amount is GTotal summed over all live rows of each invoice.
            var running = await QueryAsync(
                "SELECT o.`InvoiceNo`, SUM(o.`GTotal`) AS Amt, COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') AS Flr, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTables','[]') AS Tables FROM `orders` o " +
                "LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                "AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') != '' GROUP BY o.`InvoiceNo`, Flr, Tables;",
                r => new { InvoiceNo = S(r, "InvoiceNo"), Amount = D(r, "Amt"), Flr = S(r, "Flr"), Tables = S(r, "Tables") });
            // An order booked on several tables marks each of them occupied with the same invoice
            // and amount; malformed table JSON marks none.
            foreach (var row in running)
            {
                List<string> tables;
                try { tables = JsonConvert.DeserializeObject<List<string>>(row.Tables) ?? new List<string>(); }
                catch { tables = new List<string>(); }
                foreach (string t in tables)
                    occupied[row.Flr + ":" + t] = new ActiveTableInfo { OrderId = row.InvoiceNo, Amount = row.Amount };
            }

            var reserved = await ReservedTablesAsync();
            var floors = new List<object>();
            var sections = new List<object>();
            var tablesOut = new List<object>();

            JArray floorArr;
            // A ManageFloors value that is blank, or not a JSON array, is treated as no floors.
            try { floorArr = JArray.Parse(string.IsNullOrWhiteSpace(floorJson) ? "[]" : floorJson); }
            catch { floorArr = new JArray(); }
            // With no floors configured, a single Main floor with 12 square tables is shown.
            if (floorArr.Count == 0)
                floorArr.Add(new JObject { ["Id"] = 1, ["FloorName"] = "Main", ["TableNo"] = 12, ["MajlisNo"] = 0, ["HutNo"] = 0 });

            int sort = 0;
            foreach (JObject floor in floorArr.OfType<JObject>())
            {
                // A floor without Id gets its 1-based position as id, and a blank name becomes
                // 'Floor ' plus that id.
                string floorId = floor["Id"]?.ToString() ?? (sort + 1).ToString();
                string floorName = (string)floor["FloorName"];
                if (string.IsNullOrWhiteSpace(floorName)) floorName = "Floor " + floorId;
                floors.Add(new { id = floorId, name = floorName, sortOrder = sort++ });

                var names = floor["TableNames"] as JObject;
                // Each floor yields up to three sections, Tables (T), Majlis (M) and Huts (H),
                // each with a fixed shape and seat count. A count of zero or less adds no section.
                foreach (var (prefix, label, count, shape, seats) in new (string, string, int, string, int)[]
                {
                    ("T", "Tables", ((int?)floor["TableNo"]).GetValueOrDefault(), "square", 4),
                    ("M", "Majlis", ((int?)floor["MajlisNo"]).GetValueOrDefault(), "rect", 8),
                    ("H", "Huts", ((int?)floor["HutNo"]).GetValueOrDefault(), "round", 6),
                })
                {
                    if (count <= 0) continue;
                    string sectionId = floorId + "-" + prefix;
                    sections.Add(new { id = sectionId, floorId, name = label });
                    for (int n = 1; n <= count; n++)
                    {
                        // Table codes are the prefix plus a 1-based number (T1, T2, …). A
                        // TableNames entry for that code replaces the shown label.
                        string code = prefix + n.ToString();
                        string display = names?[code]?.ToString();
                        if (string.IsNullOrWhiteSpace(display)) display = code;
                        string key = floorId + ":" + code;
                        // Status precedence: a running order makes the table Occupied even when a
                        // hold exists; otherwise a hold makes it Reserved, else Available.
                        occupied.TryGetValue(key, out ActiveTableInfo info);
                        // Tables sit on a five-column grid in percent units. x steps through 8,
                        // 27, 46, 65, 84 and y through 10, 32, 54, 76, then stays at 88. T7 has
                        // pos 6, giving x 27 and y 32; every table past the twentieth shares row
                        // 88.
                        int pos = n - 1;
                        tablesOut.Add(new
                        {
                            id = key,
                            floorId,
                            sectionId,
                            name = display,
                            seats,
                            status = info != null ? "Occupied" : reserved.Contains(key) ? "Reserved" : "Available",
                            currentOrderId = info != null ? info.OrderId : null,
                            currentTotal = info != null ? info.Amount : (double?)null,
                            x = 8 + pos % 5 * 19,
                            y = Math.Min(88, 10 + pos / 5 * 22),
                            shape,
                        });
                    }
                }
            }
            // All three lists are flat; sections and tables point to their floor by id.
            return Ok(new { floors, sections, tables = tablesOut });
        }

        // ── Menu ────────────────────────────────────────────────────────────────────────────────

        private static async Task<(int, string)> Menu()
        {
            // Categories are the distinct trimmed names of sellable items (isSale not 'false'),
            // sorted, with blank shown as General. The id map ignores case, so names differing
            // only in case, or a blank plus an explicit General, collapse into one category. Ids
            // run cat-1, cat-2 and on in that order.
            var cats = await QueryAsync(
                "SELECT DISTINCT TRIM(`Category`) AS Cat FROM `items` WHERE `isSale` <> 'false' ORDER BY Cat;",
                r => S(r, "Cat"));
            var categories = new List<object>();
            var catIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int sort = 0;
            foreach (string c in cats)
            {
                string name = string.IsNullOrWhiteSpace(c) ? "General" : c;
                if (catIds.ContainsKey(name)) continue;
                string id = "cat-" + (sort + 1).ToString();
                catIds[name] = id;
                categories.Add(new { id, name, sortOrder = sort++ });
            }

            // Each product's moredetails is only read when it is valid JSON. fav comes back as
            // text, and SCat as raw JSON array text for ParseItemAddons.
            var products = await QueryAsync<object>(
                "SELECT `UID`,`Name`,TRIM(`Category`) AS Cat,`SellingPrice`,`VAT`,`i`,`code`,`plu`,`Description`,`isSale`, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.StockDetails.fav' END,'false') AS Fav, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.SCat' END,'[]') AS SCat " +
                "FROM `items` WHERE `isSale` <> 'false' ORDER BY `Name`;",
                r =>
                {
                    string cat = S(r, "Cat");
                    if (string.IsNullOrWhiteSpace(cat)) cat = "General";
                    string desc = S(r, "Description");
                    string code = S(r, "code");
                    string plu = S(r, "plu");
                    double selling = D(r, "SellingPrice");
                    // When the rule below does not apply, the shown price adds VAT to the selling
                    // price, so 100 at 5% shows as 105. Zero or negative VAT leaves the selling
                    // price unchanged, and a category missing from the map falls back to cat-1.
                    double vat = D(r, "VAT");
                    // Prices flagged "sp" are already tax-inclusive.
                    double price = S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase) || vat <= 0 ? selling : selling * (1 + vat / 100);
                    return new
                    {
                        id = S(r, "UID"),
                        categoryId = catIds.TryGetValue(cat, out var catId) ? catId : "cat-1",
                        name = S(r, "Name"),
                        description = string.IsNullOrWhiteSpace(desc) ? null : desc,
                        price = Math.Round(price, 2),
                        available = true,
                        favorite = S(r, "Fav").Equals("true", StringComparison.OrdinalIgnoreCase),
                        taxInclusive = true,
                        code = string.IsNullOrWhiteSpace(code) ? null : code,
                        plu = string.IsNullOrWhiteSpace(plu) ? null : plu,
                        station = "Kitchen",
                        variants = Array.Empty<object>(),
                        addons = ParseItemAddons(S(r, "SCat"), vat),
                        modifierGroups = Array.Empty<object>(),
                    };
                });
            return Ok(new { categories, products });
        }

        private static object[] ParseItemAddons(string scatJson, double vat)
        {
            // Blank or invalid JSON gives no addons. Entries with an empty Desc or type packing
            // are skipped, and the description serves as both id and name.
            if (string.IsNullOrWhiteSpace(scatJson) || !ZendeRixHelper.IsValidJson(scatJson)) return Array.Empty<object>();
            try
            {
                var list = new List<object>();
                foreach (JObject a in JArray.Parse(scatJson).OfType<JObject>())
                {
                    string desc = ((string)a["Desc"] ?? "").Trim();
                    if (desc.Length == 0 || string.Equals((string)a["type"], "packing", StringComparison.OrdinalIgnoreCase)) continue;
                    // Price is the tax-inclusive addon price. When it is zero or missing,
                    // PriceWithoutTax is grossed up by the item's VAT, so 40 net at 5% becomes 42.
                    double price = ((double?)a["Price"]).GetValueOrDefault();
                    if (price <= 0)
                    {
                        double net = ((double?)a["PriceWithoutTax"]).GetValueOrDefault();
                        price = vat > 0 ? net * (1 + vat / 100) : net;
                    }
                    list.Add(new { id = desc, name = desc, price = Math.Round(price, 2), available = true });
                }
                return list.ToArray();
            }
            catch { return Array.Empty<object>(); }
        }

        /// <summary>Item favourite (star) — the write half of the `favorite` flag GET /v1/menu ships.</summary>
        private static async Task<(int, string)> MenuFavoriteEndpoint(string productId, string body)
        {
            // A missing, blank or non-JSON body, or one without favorite, sets the star on.
            static bool B(JObject j, string k, bool dflt) => (bool?)j[k] ?? dflt;

            if (string.IsNullOrWhiteSpace(productId)) return Err(400, "Product id missing");
            bool favorite = true;
            if (!string.IsNullOrWhiteSpace(body) && ZendeRixHelper.IsValidJson(body))
                favorite = B(JObject.Parse(body), "favorite", true);

            // Verify the item exists so a bad id does not silently write a `moredetails` stub.
            var exists = await ScalarAsync("SELECT `UID` FROM `items` WHERE `UID`='" + Es(productId) + "' LIMIT 1;");
            if (string.IsNullOrEmpty(exists)) return Err(404, "Unknown product " + productId);

            // The inner JSON_SET replaces invalid moredetails with an empty object and makes sure
            // StockDetails exists as an object, keeping other keys. The outer one sets fav as a
            // JSON boolean, which Menu reads back as the text true or false.
            int affected = await ExecAsync(
                "UPDATE `items` SET `moredetails`=JSON_SET("
                + "JSON_SET(IF(JSON_VALID(`moredetails`),`moredetails`,'{}'),"
                + "'$.StockDetails',COALESCE(IF(JSON_VALID(`moredetails`),`moredetails`->'$.StockDetails',NULL), JSON_OBJECT())),"
                + "'$.StockDetails.fav',CAST('" + (favorite ? "true" : "false") + "' AS JSON)) "
                + "WHERE `UID`='" + Es(productId) + "';");
            // No affected row is reported as 409.
            if (affected <= 0) return Err(409, "Favourite could not be saved for " + productId);
            // The reply echoes the id and the flag that was written.
            return Ok(new { id = productId, favorite });
        }

        // ── Orders ──────────────────────────────────────────────────────────────────────────────

        private static async Task<(int, string)> Orders(string orderId)
        {
            // Disabled orders are kept only when their Orderx status is Cancelled, so cancelled
            // orders stay listable. Rows flagged delete or delete1 are removed lines and never
            // count.
            string where = "(o.`BillStatus` != 'Disable' OR COALESCE(m.`MoreDetails`->>'$.Orderx.status','') = 'Cancelled') AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete')";
            if (orderId != null)
            {
                // The id may be an invoice number or a ViaRef. When neither resolves, the raw id
                // is still used, and the lookup ends in 404.
                string resolved = await ResolveOrderInvoice(orderId);
                if (!string.IsNullOrEmpty(resolved)) orderId = resolved;
                where += " AND o.`InvoiceNo`='" + Es(orderId) + "'";
            }

            // The 1200 limit counts item rows, newest row first, not orders.
            var rows = await QueryAsync(
                "SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,o.`Qty`,o.`Price`,o.`GTotal`,o.`TaxAmd`,o.`Disc`,o.`Tx`,o.`Time`,o.`CosName`,o.`Cosid`,o.`Biller`,o.`invoicetype`,o.`invvid`,o.`created_at`,o.`updated_at`, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.orderType','') AS OrderType, COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') AS Flr, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.status','') AS OStatus, COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTables','[]') AS Tables " +
                "FROM `orders` o LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' " +
                "WHERE " + where + " ORDER BY o.`id` DESC LIMIT 1200;",
                r => new
                {
                    RowId = S(r, "id"), InvoiceNo = S(r, "InvoiceNo"), ItemId = S(r, "ItemID"), Item = S(r, "Item"),
                    Qty = D(r, "Qty"), Price = D(r, "Price"), GTotal = D(r, "GTotal"), Tax = D(r, "TaxAmd"), Disc = D(r, "Disc"),
                    LineNotes = S(r, "Tx"), CosName = S(r, "CosName"), CosId = S(r, "Cosid"), Biller = S(r, "Biller"),
                    InvoiceType = S(r, "invoicetype"), OrderType = S(r, "OrderType"), OStatus = S(r, "OStatus"),
                    Flr = S(r, "Flr"), Tables = S(r, "Tables"), CreatedAt = S(r, "created_at"), UpdatedAt = S(r, "updated_at"),
                });

            // Biller holds a staff id. It is shown as the cached staff name when known, else as
            // the raw id.
            var staffNames = await StaffNamesAsync();
            var orders = rows.GroupBy(x => x.InvoiceNo).Select(g =>
            {
                var first = g.First();
                List<string> tables;
                try { tables = JsonConvert.DeserializeObject<List<string>>(first.Tables) ?? new List<string>(); }
                catch { tables = new List<string>(); }
                // The type comes from the Orderx orderType text: Take gives Takeaway and Deliver
                // gives Delivery. Otherwise it is DineIn when a table is booked and Takeaway when
                // none is.
                string type = first.OrderType.Contains("Take", StringComparison.OrdinalIgnoreCase) ? "Takeaway"
                    : first.OrderType.Contains("Deliver", StringComparison.OrdinalIgnoreCase) ? "Delivery"
                    : tables.Count > 0 ? "DineIn" : "Takeaway";
                // The first row of each group is the newest, because rows are read by id
                // descending. The dates, customer and Orderx fields therefore come from it.
                string createdAt = ParseDbDate(first.CreatedAt);
                string updatedAt = ParseDbDate(first.UpdatedAt);
                // An order whose rows were converted to a bill reports Completed whatever its
                // Orderx status.
                string status = first.InvoiceType == "Converted" ? "Completed" : MapOrderStatus(first.OStatus);
                string waiterName = string.IsNullOrWhiteSpace(first.Biller) ? null
                    : staffNames.TryGetValue(first.Biller, out var staffName) ? staffName : first.Biller;

                var events = new List<object>
                {
                    new { id = "evt-" + g.Key + "-placed", orderId = g.Key, type = "Placed", userId = first.Biller, userName = waiterName, at = createdAt },
                };
                // A status event is added only for statuses past Placed or Open, and only when the
                // rows were updated after creation.
                if (status != "Placed" && status != "Open" && !string.Equals(createdAt, updatedAt, StringComparison.Ordinal))
                    events.Add(new { id = "evt-" + g.Key + "-status", orderId = g.Key, type = "StatusChanged", status, at = updatedAt });

                // The subtotal adds back discount and removes tax from the stored GTotal. A row
                // with GTotal 180, Disc 20 and TaxAmd 8.57 adds 191.43 to the subtotal and 180 to
                // the total.
                return (object)new
                {
                    id = g.Key,
                    orderNumber = "ORD-" + g.Key,
                    type,
                    status,
                    tableId = tables.Count > 0 ? first.Flr + ":" + tables[0] : null,
                    tableName = tables.Count > 0 ? SalesModel.OrderT.GetTableDisplayNames(string.Join(", ", tables), first.Flr) : null,
                    customerName = string.IsNullOrWhiteSpace(first.CosName) ? null : first.CosName,
                    customerId = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId,
                    waiterName,
                    items = g.GroupBy(x => x.ItemId + x.LineNotes).Select(lg =>
                    {
                        // Lines merge by product id plus notes text, so an Edit row and a newer
                        // row of the same dish show as one line. The unit price is summed total
                        // over summed quantity: 3 plates totalling 270 give 90.
                        var line = lg.First();
                        double qty = lg.Sum(x => x.Qty);
                        double total = lg.Sum(x => x.GTotal);
                        return new
                        {
                            id = "line-" + line.RowId,
                            orderId = g.Key,
                            productId = line.ItemId,
                            productName = line.Item,
                            unitPrice = qty > 0 ? Math.Round(total / qty, 2) : Math.Round(total, 2),
                            qty,
                            modifiers = Array.Empty<object>(),
                            addons = Array.Empty<object>(),
                            notes = string.IsNullOrWhiteSpace(line.LineNotes) ? null : line.LineNotes,
                            lineTotal = Math.Round(total, 2),
                        };
                    }).ToArray(),
                    subtotal = Math.Round(g.Sum(x => x.GTotal + x.Disc - x.Tax), 2),
                    tax = Math.Round(g.Sum(x => x.Tax), 2),
                    discount = Math.Round(g.Sum(x => x.Disc), 2),
                    total = Math.Round(g.Sum(x => x.GTotal), 2),
                    events = events.ToArray(),
                    syncStatus = "Synced",
                    createdAt,
                    updatedAt,
                };
            }).ToList();

            // A single-order request returns the object or 404; the list form returns every
            // grouped order.
            if (orderId != null)
                return orders.Count > 0 ? Ok(orders[0]) : Err(404, "Order '" + orderId + "' not found");
            return Ok(orders);
        }

        internal static string ParseDbDate(string raw)
        {
            // Tries the day-first database formats exactly, then a culture-dependent general
            // parse. The result is local time text without a zone. Empty or unparseable input
            // returns the current time, so a row with no timestamp looks freshly made.
            if (DateTime.TryParseExact(raw?.Trim(), DbDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
                return exact.ToString("yyyy-MM-dd'T'HH:mm:ss");
            if (DateTime.TryParse(raw, out DateTime parsed))
                return parsed.ToString("yyyy-MM-dd'T'HH:mm:ss");
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        // ── Bills ───────────────────────────────────────────────────────────────────────────────

        private static async Task<(int, string)> Bills(string billId)
        {
            // Settled bills come from sales_items rows that are not disabled and have an empty
            // Ref. A row qualifies when it is pay-later of any age or was created in the last 30
            // days. The 2000 limit counts item rows.
            string filter = billId != null ? " AND s.`InvoiceNo`='" + Es(billId) + "'" : "";
            var rows = await QueryAsync(
                "SELECT s.`InvoiceNo`,s.`ItemID`,s.`Item`,s.`Qty`,s.`Price`,s.`GTotal`,s.`TaxAmd`,s.`CosName`,s.`Cosid`,s.`invoicetype`,s.`payment`,s.`created_at`,s.`refinvoice`,s.`invvid`, " +
                "COALESCE((SELECT md.`MoreDetails`->>'$.Orderx.BookingTablex' FROM `moredetails` md WHERE md.`Table`='sales_items' AND md.`RefNo`=s.`InvoiceNo` ORDER BY md.`id` DESC LIMIT 1),'') AS TableName " +
                "FROM `sales_items` s WHERE s.`BillStatus` != 'Disable' AND s.`Ref`='' AND (s.`invoicetype`='PayLater' OR s.`created_at` >= DATE_SUB(NOW(), INTERVAL 30 DAY))" + filter +
                " ORDER BY s.`created_at` DESC LIMIT 2000;",
                r => new
                {
                    InvoiceNo = S(r, "InvoiceNo"), ItemId = S(r, "ItemID"), Item = S(r, "Item"), Qty = D(r, "Qty"), Price = D(r, "Price"),
                    GTotal = D(r, "GTotal"), Tax = D(r, "TaxAmd"), CosName = S(r, "CosName"), CosId = S(r, "Cosid"),
                    InvoiceType = S(r, "invoicetype"), Payment = S(r, "payment"), TableName = S(r, "TableName"), CreatedAt = S(r, "created_at"),
                });

            var bills = rows.GroupBy(x => x.InvoiceNo).Select(g =>
            {
                var first = g.First();
                // A PayLater invoice type makes the bill Credit with no payments. Otherwise one
                // payment for the full total is listed, its method read from the payment text:
                // card, then upi, else Cash.
                bool isCredit = first.InvoiceType == "PayLater";
                // The bill total is the sum of its rows' GTotal rounded to cents, and the subtotal
                // removes only tax.
                double total = Math.Round(g.Sum(x => x.GTotal), 2);
                string method = first.Payment.Contains("card", StringComparison.OrdinalIgnoreCase) ? "Card"
                    : first.Payment.Contains("upi", StringComparison.OrdinalIgnoreCase) ? "UPI"
                    : isCredit ? "Credit" : "Cash";
                string createdAt = ParseDbDate(first.CreatedAt);
                return (object)new
                {
                    id = g.Key,
                    billNumber = "BILL-" + g.Key,
                    orderId = g.Key,
                    orderNumber = "ORD-" + g.Key,
                    customerId = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId,
                    tableName = string.IsNullOrWhiteSpace(first.TableName) ? null : SalesModel.OrderT.GetTableDisplayNames(first.TableName, null),
                    items = g.Select(x => new
                    {
                        id = "line-" + x.ItemId + "-" + x.Item.GetHashCode().ToString("X"),
                        billId = g.Key,
                        productId = x.ItemId,
                        productName = x.Item,
                        unitPrice = Math.Round(x.Price, 2),
                        qty = x.Qty,
                        modifiers = Array.Empty<object>(),
                        addons = Array.Empty<object>(),
                        lineTotal = Math.Round(x.GTotal, 2),
                    }).ToArray(),
                    subtotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2),
                    tax = Math.Round(g.Sum(x => x.Tax), 2),
                    discount = 0,
                    serviceCharge = 0,
                    total,
                    status = isCredit ? "Credit" : "Settled",
                    payments = isCredit ? Array.Empty<object>() : new object[] { new { id = "pay-" + g.Key, billId = g.Key, method, amount = total, paidAt = createdAt } },
                    createdAt,
                    settledAt = isCredit ? null : createdAt,
                };
            }).ToList();

            // Orders waiting for a bill show as open bills ahead of the settled ones.
            var requested = await QueryAsync(
                "SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,o.`Qty`,o.`Price`,o.`GTotal`,o.`TaxAmd`,o.`Cosid`,o.`created_at`, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTablex','') AS TableName FROM `orders` o " +
                "INNER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' " +
                "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') AND o.`invoicetype` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') " +
                (billId != null ? "AND o.`InvoiceNo`='" + Es(billId) + "' " : "") +
                "AND m.`MoreDetails`->>'$.Orderx.status'='BillRequested';",
                r => new
                {
                    RowId = S(r, "id"), InvoiceNo = S(r, "InvoiceNo"), ItemId = S(r, "ItemID"), Item = S(r, "Item"), Qty = D(r, "Qty"),
                    Price = D(r, "Price"), GTotal = D(r, "GTotal"), Tax = D(r, "TaxAmd"), CosId = S(r, "Cosid"),
                    TableName = S(r, "TableName"), CreatedAt = S(r, "created_at"),
                });
            // Orders whose Orderx status is BillRequested become Open bills built from their live
            // rows, with no payments.
            var open = requested.GroupBy(x => x.InvoiceNo).Select(g =>
            {
                var first = g.First();
                return (object)new
                {
                    id = g.Key,
                    billNumber = "BILL-" + g.Key,
                    orderId = g.Key,
                    orderNumber = "ORD-" + g.Key,
                    customerId = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId,
                    tableName = string.IsNullOrWhiteSpace(first.TableName) ? null : SalesModel.OrderT.GetTableDisplayNames(first.TableName, null),
                    items = g.Select(x => new
                    {
                        id = "line-" + x.RowId,
                        billId = g.Key,
                        productId = x.ItemId,
                        productName = x.Item,
                        unitPrice = Math.Round(x.Price, 2),
                        qty = x.Qty,
                        modifiers = Array.Empty<object>(),
                        addons = Array.Empty<object>(),
                        lineTotal = Math.Round(x.GTotal, 2),
                    }).ToArray(),
                    subtotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2),
                    tax = Math.Round(g.Sum(x => x.Tax), 2),
                    discount = 0,
                    serviceCharge = 0,
                    total = Math.Round(g.Sum(x => x.GTotal), 2),
                    status = "Open",
                    payments = Array.Empty<object>(),
                    createdAt = ParseDbDate(first.CreatedAt),
                };
            }).ToList();
            // Open bills go first, so a single-bill lookup returns an open bill ahead of a settled
            // one under the same number.
            bills.InsertRange(0, open);

            if (billId != null)
                return bills.Count > 0 ? Ok(bills[0]) : Err(404, "Bill '" + billId + "' not found");
            return Ok(bills);
        }

        // ── Customers ───────────────────────────────────────────────────────────────────────────

        private static object CustomerRow(MySqlDataReader r) => new
        {
            id = S(r, "id"),
            name = S(r, "Name"),
            phone = S(r, "MobNo"),
            address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
            gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
            loyaltyPoints = D(r, "Point"),
            creditBalance = D(r, "Credit"),
            updatedAt = ParseDbDate(S(r, "updated_at")),
        };

        private static async Task<(int, string)> Customers(string q)
        {
            // Disabled customers are hidden. q matches a substring of the name or phone, and
            // results are sorted by name, at most 2000.
            string where = "`status` != 'Disabled'";
            if (!string.IsNullOrWhiteSpace(q))
                where += $" AND (`Name` LIKE '%{Es(q)}%' OR `MobNo` LIKE '%{Es(q)}%')";
            return Ok(await QueryAsync(
                "SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` FROM `customer` WHERE " + where + " ORDER BY `Name` LIMIT 2000;",
                CustomerRow));
        }

        private static async Task<(int, string)> CustomerCreate(string body)
        {
            JObject req = JObject.Parse(body);
            string name = (string)req["name"] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return Err(400, "Customer name is required");

            // Ids default to PWA plus the Unix milliseconds. Unless idSource is random, the next
            // AccNo counter replaces that id; a counter that throws or returns empty keeps the
            // time-based id.
            string idSource = ((string)req["idSource"] ?? "accno").ToLowerInvariant();
            string id = "PWA" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            if (idSource != "random")
            {
                string accNo = "";
                try { accNo = await NextCounterAsync("AccNo"); } catch { }
                if (!string.IsNullOrWhiteSpace(accNo)) id = accNo;
            }

            string phone = (string)req["phone"] ?? "";
            string address = (string)req["address"] ?? "";
            string gst = (string)req["gstNumber"] ?? "";
            // New customers start Active with zero opening, credit and points. Today is written as
            // both due and opening date, and moredetails gets an empty JSON object.
            await ExecAsync(
                "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','0','{{}}');");
            return Ok(new
            {
                id, name, phone,
                address = string.IsNullOrWhiteSpace(address) ? null : address,
                gstNumber = string.IsNullOrWhiteSpace(gst) ? null : gst,
                loyaltyPoints = 0d,
                creditBalance = 0d,
            });
        }

        private static async Task<(int, string)> CustomerUpdate(string id, string body)
        {
            JObject req = JObject.Parse(body);
            var sets = new List<string>();
            // Only keys present in the body are written. A key sent as JSON null is present, casts
            // to a null string and is escaped to empty, so it clears the column.
            if (req["name"] != null) sets.Add("`Name`='" + Es((string)req["name"]) + "'");
            if (req["phone"] != null) sets.Add("`MobNo`='" + Es((string)req["phone"]) + "'");
            if (req["address"] != null) sets.Add("`address`='" + Es((string)req["address"]) + "'");
            if (req["gstNumber"] != null) sets.Add("`GSTIN`='" + Es((string)req["gstNumber"]) + "'");
            // Loyalty points are written as a number; a JSON null becomes 0.
            if (req["loyaltyPoints"] != null) sets.Add($"`Point`='{((double?)req["loyaltyPoints"]).GetValueOrDefault()}'");
            // With nothing to change no UPDATE runs. Either way the row is read back, and an
            // unknown id gives 404.
            if (sets.Count > 0)
                await ExecAsync($"UPDATE `customer` SET {string.Join(", ", sets)} WHERE `id`='{Es(id)}';");

            var rows = await QueryAsync(
                "SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` FROM `customer` WHERE `id`='" + Es(id) + "' LIMIT 1;",
                CustomerRow);
            return rows.Count > 0 ? Ok(rows[0]) : Err(404, "Customer '" + id + "' not found");
        }

        // ── Settings & counters ─────────────────────────────────────────────────────────────────

        private static async Task<(int, string)> Settings()
        {
            // The newest company row may hold JSON or plain text. With JSON, the Name, name and
            // company keys are tried in turn. Text that is not JSON becomes the name only when
            // shorter than 100 characters; otherwise the default name stays.
            string raw = await ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            string name = "PelbeVan Restaurant";
            try
            {
                JObject company = JObject.Parse(raw);
                name = (string)company["Name"] ?? (string)company["name"] ?? (string)company["company"] ?? name;
            }
            catch
            {
                if (!string.IsNullOrWhiteSpace(raw) && raw.Length < 100) name = raw;
            }
            return Ok(new
            {
                id = "settings",
                restaurantName = name,
                brand = "PELBEVAN",
                currencySymbol = "₹",
                taxRate = 0,
                serviceChargeRate = 0,
                offlineMode = true,
                openTime = "00:00",
                closeTime = "23:59",
            });
        }

        private static string CounterPref()
        {
            // A host provider wins, with null read as empty. Otherwise the settings value is used,
            // and any failure gives the default (empty) prefix.
            if (CounterPrefProvider != null) return CounterPrefProvider() ?? "";
            try { return SettingsModel._PelbevanSet.CounterPref ?? ""; }
            catch { return ""; }
        }

        /// <summary>Bumps and returns the branch's counter, falling back to the default ('') row.</summary>
        internal static async Task<string> NextCounterAsync(string column)
        {
            // Both attempts share one connection, which LAST_INSERT_ID needs because its value is
            // per connection. The branch row is tried first; when it yields nothing and the branch
            // is not the default, the empty-prefix row is bumped instead. Empty comes back when
            // neither row exists.
            using var conn = new MySqlConnection(ConnString);
            await conn.OpenAsync();
            string pref = Es(CounterPref());
            string value = await BumpCounterAsync(conn, column, pref);
            if (!string.IsNullOrEmpty(value)) return value;
            if (pref.Length != 0) value = await BumpCounterAsync(conn, column, "");
            return value;
        }

        private static async Task<string> BumpCounterAsync(MySqlConnection conn, string column, string escapedPref)
        {
            // The sync log gets this plain increment, not the LAST_INSERT_ID form that runs
            // locally.
            string bump = $"UPDATE `invoiceno` SET `{column}`=`{column}`+1 WHERE `global_pref`='{escapedPref}';";
            // LAST_INSERT_ID(expr) stores the new value for this connection, and the SELECT
            // returns it only when a row changed. A counter at 41 becomes 42, and 42 is returned;
            // no matching row gives NULL, read as empty.
            using var cmd = new MySqlCommand(
                $"UPDATE `invoiceno` SET `{column}`=LAST_INSERT_ID(`{column}`+1) WHERE `global_pref`='{escapedPref}';" +
                " SELECT IF(ROW_COUNT()>0, LAST_INSERT_ID(), NULL);", conn);
            var v = await cmd.ExecuteScalarAsync();
            string val = v == null || v is DBNull ? "" : v.ToString() ?? "";
            if (!string.IsNullOrEmpty(val)) await PelbeVanDb.LogToSyncAsync(bump, ConnString);
            return val;
        }

        private static string MapOrderStatus(string orderxStatus)
        {
            // Maps Orderx status text to the client's status. Hold and Suspended both show as
            // Suspended, BillRequested shows as Served, and empty or unknown text shows as
            // Preparing.
            switch (orderxStatus)
            {
                case "Placed": return "Placed";
                case "Hold":
                case "Suspended": return "Suspended";
                case "Cooking": return "Cooking";
                case "Ready": return "Ready";
                case "Served":
                case "BillRequested": return "Served";
                case "Open": return "Open";
                case "Cancelled": return "Cancelled";
                default: return "Preparing";
            }
        }

        /// <summary>
        /// Overload that takes the line's addons.
        /// </summary>
        private static string LineMoreDetailsJson(OrderWriteLine line, double vat) => LineMoreDetailsJson(line.Addons, vat);

        private static string LineMoreDetailsJson(List<(string, double)> lineAddons, double vat)
        {
            // Addon prices are taken as VAT-inclusive, and each entry stores its net price too.
            // The totals hold the net sum and that sum grossed up again. At 5% VAT an addon of 21
            // stores PriceWithoutTax 20, Addon 20 and AddonWithTax 21. A line without addons
            // stores an empty object.
            if (lineAddons.Count == 0) return "{}";
            var scat = new JArray();
            double addonNet = 0;
            foreach (var (desc, price) in lineAddons)
            {
                double net = vat > 0 ? price / (1 + vat / 100) : price;
                addonNet += net;
                scat.Add(new JObject
                {
                    ["Desc"] = desc,
                    ["Price"] = Math.Round(price, 4),
                    ["PriceWithoutTax"] = Math.Round(net, 4),
                    ["type"] = "Addon",
                });
            }
            return new JObject
            {
                ["Addon"] = Math.Round(addonNet, 4),
                ["AddonWithTax"] = Math.Round(vat > 0 ? addonNet * (1 + vat / 100) : addonNet, 4),
                ["SCat"] = scat,
            }.ToString(Formatting.None);
        }

        private static List<(string, double)> ParseLineAddons(string lineMoreJson)
        {
            var list = new List<(string, double)>();
            // Reads back what LineMoreDetailsJson wrote: each SCat entry with a non-blank Desc
            // becomes (Desc, Price), with Price defaulting to 0. Blank or invalid JSON, or a
            // missing SCat array, gives an empty list.
            if (string.IsNullOrWhiteSpace(lineMoreJson) || !ZendeRixHelper.IsValidJson(lineMoreJson)) return list;
            try
            {
                foreach (JObject a in ((JObject.Parse(lineMoreJson)["SCat"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    string desc = ((string)a["Desc"] ?? "").Trim();
                    if (desc.Length != 0) list.Add((desc, ((double?)a["Price"]).GetValueOrDefault()));
                }
            }
            catch { }
            return list;
        }

        // ── Printing ────────────────────────────────────────────────────────────────────────────

        private static (int, string) PrintRoute(bool isBill)
        {
            // A host provider decides the route for Bill or KOT. Otherwise a remote id is used
            // only when that printer is flagged remote, else 0, which EnqueuePrintAsync treats as
            // local printing. Bills use billform1, or Order when blank, and KOTs always use Order.
            // A settings failure gives (0, empty).
            if (PrintRouteProvider != null) return PrintRouteProvider(isBill ? "Bill" : "KOT");
            try
            {
                var s = SettingsModel._PelbevanSet;
                if (isBill)
                    return (s.BillPrinterIsRemote1 ? s.BillPrinterRemoteId1 : 0, string.IsNullOrWhiteSpace(s.billform1) ? "Order" : s.billform1);
                return (s.KOTPrinterIsRemote ? s.KOTPrinterRemoteId : 0, "Order");
            }
            catch { return (0, ""); }
        }

        private static async System.Threading.Tasks.Task LogKotAsync(string invoiceNo, string message)
        {
            try
            {
                // Writes one poslog row tagged PWA KOT. Passing false keeps it out of the sync
                // log, and any error is swallowed so logging never stops a print path.
                await ExecAsync(
                    "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES " +
                    $"('PWA KOT','{Es(invoiceNo)} : {Es(message)}','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", false);
            }
            catch { }
        }

        /// <summary>
        /// Master KOT for an accepted/changed order: queued to the print server or printed by the host's
        /// local handler; every outcome is logged to poslog.
        /// </summary>
        private static async System.Threading.Tasks.Task EnqueueMasterKotAsync(string invoiceNo, string billFormat)
        {
            try
            {
                var s = SettingsModel._PelbevanSet;
                // Returns without a log entry when master KOTs are off or the invoice is empty.
                // When they are on but PWA master printing is off, the skip is logged.
                if (!s.MasterKOT || string.IsNullOrEmpty(invoiceNo)) return;
                if (!s.MasterKotOnPwa)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — master KOT printing from the PWA is off (Settings > Print > 3. Master KOT).");
                    return;
                }

                string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;

                if (s.MasterKotIsRemote)
                {
                    // Remote master printing needs a print-server printer id above zero; otherwise
                    // the skip is logged.
                    if (s.MasterPrinterRemoteId <= 0)
                    {
                        await LogKotAsync(invoiceNo, "Master KOT not printed — it is set to Print Server but no print-server printer is assigned to it (Settings > Printer > KOT Printing > 3. Master KOT and extra copies).");
                        return;
                    }
                    // Remote master KOTs are queued as job type Bill with the caller's layout:
                    // Order for new or changed orders, OrderCancel for cancellations.
                    await ExecAsync(
                        "INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                        $"({s.MasterPrinterRemoteId},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(Environment.MachineName)}','{{}}');", false);
                    await LogKotAsync(invoiceNo, $"Master KOT queued to the print server ({billFormat}/{refMode}).");
                    return;
                }

                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }

                // Local printing falls back to the first bill printer when no master printer is
                // named. The handler is copied to a local so the background task keeps the
                // delegate seen here. The task is not awaited, so the request returns before
                // printing ends and its outcome reaches only poslog.
                string printer = string.IsNullOrEmpty(s.MasterPrinter) ? s.BillPrinter1 : s.MasterPrinter;
                var handler = LocalMasterKotPrintHandler;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // Every outcome, including a false return or an exception, is written to
                        // poslog.
                        bool printed = await handler(invoiceNo, billFormat, refMode, printer);
                        await LogKotAsync(invoiceNo, printed
                            ? $"Master KOT printed locally ({billFormat}/{refMode}) @ {printer}"
                            : $"Master KOT NOT printed — local render returned false ({billFormat}/{refMode})");
                    }
                    catch (Exception ex)
                    {
                        try { await LogKotAsync(invoiceNo, "Master KOT local print threw: " + ex.Message); } catch { }
                    }
                });
            }
            catch { }
        }

        private static async System.Threading.Tasks.Task EnqueuePrintAsync(string jobType, string invoiceNo)
        {
            try
            {
                // Bill jobs are never gated. KOT jobs need the PWA KOT switch, and a skip is
                // logged when it is off.
                bool isBill = jobType == "Bill";
                if (!isBill && !SettingsModel._PelbevanSet.KotPrintOnPwa)
                {
                    await LogKotAsync(invoiceNo, jobType + " not printed — KOT printing from the PWA is off (Settings > Print > 1. Where KOTs print).");
                    return;
                }

                var (printerId, routeFormat) = PrintRoute(isBill);
                if (string.IsNullOrEmpty(invoiceNo)) return;

                // Cancel and void tickets always use OrderCancel; other jobs use the route's
                // layout, or Order when that is blank.
                string billFormat = jobType == "KOTCancel" || jobType == "KOTVoid" ? "OrderCancel" : routeFormat;
                if (string.IsNullOrWhiteSpace(billFormat)) billFormat = "Order";
                string machine = Environment.MachineName;
                string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;

                // A printer id of 0 or less means local printing. Bills then print nothing, and
                // KOTs go to the host's local handler on a background task that is not awaited.
                if (printerId <= 0)
                {
                    if (isBill) return;
                    if (LocalKotPrintHandler == null)
                    {
                        await LogKotAsync(invoiceNo, jobType + " not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                        return;
                    }
                    var handler = LocalKotPrintHandler;
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            bool printed = await handler(jobType, invoiceNo, billFormat, refMode);
                            await LogKotAsync(invoiceNo, printed
                                ? $"{jobType} printed locally ({billFormat}/{refMode})"
                                : $"{jobType} NOT printed — local render returned false ({billFormat}/{refMode})");
                            // After a first or new-items KOT prints locally, rows still marked ''
                            // become Edit. SetOrderxStatusAndFireKot then finds no unsent rows for
                            // them.
                            if (printed && (jobType == "KOTFirst" || jobType == "KOTNew"))
                                await ExecAsync("UPDATE `orders` SET `refinvoice`='Edit' WHERE `InvoiceNo`='" + Es(invoiceNo) + "' AND `refinvoice`='';");
                        }
                        catch (Exception ex)
                        {
                            try { await LogKotAsync(invoiceNo, jobType + " local print threw: " + ex.Message); } catch { }
                        }
                    });
                    return;
                }

                // For KOTs, the resolver gets the invoice plus whether this is a new-items job and
                // whether it is a cancel. It returns the target printers and says whether the
                // default route printer joins them. A resolver failure or an empty result leaves
                // the default printer alone, and bills always use it.
                var targets = new List<int>();
                if (!isBill)
                {
                    try
                    {
                        var (ids, includeDefault) = await PrintBulid.ResolveKotPrinterIdsAsync(
                            "orders", invoiceNo, jobType == "KOTNew" || jobType == "KOTFirst", jobType == "KOTCancel");
                        targets.AddRange(ids);
                        if (includeDefault && !targets.Contains(printerId)) targets.Add(printerId);
                    }
                    catch { }
                }
                if (targets.Count == 0) targets.Add(printerId);

                // One print_queue row per target printer, written in a single INSERT that stays
                // out of the sync log.
                await ExecAsync(
                    "INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                    string.Join(", ", targets.Select(target =>
                        $"({target},'{Es(jobType)}','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(machine)}','{{}}')")) + ";", false);
            }
            catch { }
        }

        /// <summary>Extra KOT copies configured per order type (Organization Rules > POS > POS Order Types).</summary>
        private static async System.Threading.Tasks.Task EnqueueOrderTypeKotCopiesAsync(string invoiceNo)
        {
            try
            {
                // Copies depend on the order's Orderx orderType: the POS rules must allow PWA KOTs
                // for it and give a copy count above zero.
                if (string.IsNullOrEmpty(invoiceNo)) return;
                var pos = PelbevanPref._orgRules?.POS;
                if (pos == null) return;

                string orderType = await ScalarAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.orderType','') FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (!pos.GetKotPwaForOrderType(orderType)) return;
                int copies = pos.GetKotPrintCountForOrderType(orderType);
                if (copies <= 0) return;

                string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;

                if (pos.OrderTypePrinterIsRemote)
                {
                    // Remote KOT printers for the order type are preferred, then its general
                    // remote printers; with neither, the skip is logged.
                    var ids = pos.GetKotPrinterRemoteIdsForOrderType(orderType);
                    if (ids.Count == 0) ids = pos.GetPrinterRemoteIdsForOrderType(orderType);
                    if (ids.Count == 0)
                    {
                        await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — set to Print Server but no print-server printer is assigned to that order type (Organization Rules > POS > POS Order Types).");
                        return;
                    }
                    // Each printer gets one row per copy, so two printers and three copies give
                    // six queued jobs. Every job has job type Bill and the Order layout.
                    string values = string.Join(", ", ids.SelectMany(id => Enumerable.Range(0, copies).Select(_ =>
                        $"({id},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','Order','','{Es(Environment.MachineName)}','{{}}')")));
                    await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " + values + ";", false);
                    await LogKotAsync(invoiceNo, $"{copies} extra KOT copy(ies) for \"{orderType}\" queued to the print server (Order/{refMode}).");
                    return;
                }

                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }

                // Local copies try the order type's KOT printer, then its general printer, then
                // the first bill printer. They print one after another on a background task.
                string printer = pos.GetKotPrinterForOrderType(orderType);
                if (string.IsNullOrEmpty(printer)) printer = pos.GetPrinterForOrderType(orderType);
                if (string.IsNullOrEmpty(printer)) printer = SettingsModel._PelbevanSet.BillPrinter1;
                var handler = LocalMasterKotPrintHandler;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        for (int i = 0; i < copies; i++)
                            await handler(invoiceNo, "Order", refMode, printer);
                        // The log line is written once, after all copies have been sent.
                        await LogKotAsync(invoiceNo, $"{copies} extra KOT copy(ies) for \"{orderType}\" printed locally @ {printer}");
                    }
                    catch (Exception ex)
                    {
                        try { await LogKotAsync(invoiceNo, "Extra KOT copies local print threw: " + ex.Message); } catch { }
                    }
                });
            }
            catch { }
        }

        // ── PWA events (alerts the counter can accept or undo) ──────────────────────────────────

        public static event Action PwaEventQueued;

        /// <summary>
        /// Builds, without running it, the query for an order's newest Orderx status among its
        /// order-mode detail rows.
        /// </summary>
        private static string OrderxStatusOf(string invoiceNo) =>
            "SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' " +
            $"AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;";

        /// <summary>
        /// Snapshots live lines in slno order as write lines. The unit price is GTotal over
        /// quantity (GTotal itself at quantity 0), notes come from Tx and addons from the row's
        /// moredetails. EditOrderDeltaCore keeps this as the undo image of an edit.
        /// </summary>
        private static Task<List<OrderWriteLine>> CaptureLinesAsync(string invoiceNo) =>
            QueryAsync(
                "SELECT `ItemID`,`Item`,`GTotal`,`Qty`,`Tx`,`moredetails` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
                "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
                r =>
                {
                    double qty = D(r, "Qty");
                    return new OrderWriteLine
                    {
                        ProductId = S(r, "ItemID"),
                        ProductName = S(r, "Item"),
                        UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
                        Qty = qty,
                        Notes = S(r, "Tx"),
                        Addons = ParseLineAddons(S(r, "moredetails")),
                    };
                });

        private static async System.Threading.Tasks.Task QueuePwaEventAsync(string op, string invoiceNo, string title, string body, JObject undo, string actorId, string actorName)
        {
            try
            {
                // Nothing is recorded when notifications are off, or while the counter's own
                // billing or undo runs with the suppress flag set.
                if (!PwaNotifyEnabled || _suppressPwaFeed.Value) return;
                // Each event gets a new GUID-based id and starts pending. undo is stored as a JSON
                // string, not an object, which is why its readers unquote it before parsing.
                var entry = new JObject
                {
                    ["mode"] = PwaHistoryMode,
                    ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["user"] = actorId,
                    ["UserName"] = actorName,
                    ["EventId"] = "evt-" + Guid.NewGuid().ToString("N"),
                    ["state"] = "pending",
                    ["op"] = op,
                    ["title"] = title,
                    ["body"] = body,
                    ["undo"] = undo.ToString(Formatting.None),
                    ["actedBy"] = "",
                    ["actedAt"] = "",
                };
                // The inner JSON_SET creates Orderx.History as an empty array when it is missing
                // and keeps an existing one; the append then adds the entry. An order with no
                // matching detail row gets nothing written, but the notification and publish still
                // run.
                await ExecAsync(
                    "UPDATE `moredetails` SET `MoreDetails`=JSON_ARRAY_APPEND(JSON_SET(COALESCE(`MoreDetails`,'{}'),'$.Orderx.History',COALESCE(`MoreDetails`->'$.Orderx.History', JSON_ARRAY())),'$.Orderx.History',CAST('" +
                    Es(entry.ToString(Formatting.None)) + "' AS JSON)) " +
                    $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");
                // The in-process event fires before the publisher delegate, and failures of either
                // are swallowed.
                try { PwaEventQueued?.Invoke(); } catch { }
                await PwaEventBusPublish(op, invoiceNo, actorId);
            }
            catch { }
        }

        /// <summary>
        /// Host hook that receives (op, invoice number, actor id) for every queued event and for
        /// event.rejected.
        /// </summary>
        public static Func<string, string, string, System.Threading.Tasks.Task> PwaEventPublisher { get; set; }

        /// <summary>(invoiceNo, method, print) → error message, or null/empty when the bill was made.</summary>
        public static Func<string, string, bool, Task<string>> BillActionHandler { get; set; }

        /// <summary>
        /// Returns null or empty on success, else text to show. The event is claimed before billing
        /// so two counters cannot bill one alert. Cash records billed-cash, and any other action
        /// records billed-paylater.
        /// </summary>
        public static async Task<string> SettleBillEventAsync(string eventId, string action, string byName)
        {
            // Without the host's billing handler nothing is claimed, so the alert stays pending.
            if (BillActionHandler == null) return "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.";
            JObject evt = await ReadEventAsync(eventId);
            if (evt == null) return "This alert is no longer available.";
            string invoiceNo = (string)evt["invoice"] ?? "";
            if (string.IsNullOrEmpty(invoiceNo)) return "This alert has no order attached.";
            if (!await ClaimPwaEventAsync(eventId, action == BillActionCash ? "billed-cash" : "billed-paylater", byName))
                return "Another counter already handled this.";

            // The suppress flag flows into the awaited handler, so its writes queue no further
            // alerts. The finally clears it for this flow even when billing throws.
            _suppressPwaFeed.Value = true;
            try { return await BillActionHandler(invoiceNo, action, false); }
            catch (Exception ex) { return ex.Message; }
            finally { _suppressPwaFeed.Value = false; }
        }

        private static async System.Threading.Tasks.Task PwaEventBusPublish(string op, string invoiceNo, string actorId)
        {
            try
            {
                if (PwaEventPublisher != null) await PwaEventPublisher(op, invoiceNo, actorId);
            }
            catch { }
        }

        public static async Task<List<PwaPendingEvent>> LoadPendingPwaEventsAsync()
        {
            try
            {
                // JSON_TABLE expands every History entry of order and sales detail rows updated in
                // the last three days. Only pending entries return, oldest first, at most 50. Any
                // query error gives an empty list.
                return await QueryAsync(
                    "SELECT m.`Table` AS RefTable, m.`RefNo` AS RefNo, jt.eventId, jt.op, jt.title, jt.body, jt.byName, jt.at, jt.undoJson " +
                    "FROM `moredetails` m, JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' COLUMNS (eventId VARCHAR(64) PATH '$.EventId', " +
                    "state VARCHAR(24) PATH '$.state', op VARCHAR(40) PATH '$.op', title VARCHAR(200) PATH '$.title', body VARCHAR(400) PATH '$.body', " +
                    "byName VARCHAR(120) PATH '$.UserName', at VARCHAR(40) PATH '$.time', undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                    "WHERE m.`Table` IN ('orders','sales_items') AND jt.state='pending' AND m.`updated_at` >= (NOW() - INTERVAL 3 DAY) ORDER BY jt.at LIMIT 50;",
                    r =>
                    {
                        string undoJson = S(r, "undoJson");
                        bool unavailable = false;
                        try
                        {
                            // undo may come back as a JSON string wrapping the object text, so a
                            // leading quote means one more parse to unwrap it. UndoUnavailable is
                            // true only when that object says unavailable.
                            string inner = undoJson.StartsWith("\"") ? JToken.Parse(undoJson).ToString() : undoJson;
                            if (!string.IsNullOrWhiteSpace(inner))
                                unavailable = JObject.Parse(inner)["unavailable"]?.Value<bool>() ?? false;
                        }
                        catch { }
                        return new PwaPendingEvent
                        {
                            Id = S(r, "eventId"),
                            RefTable = S(r, "RefTable"),
                            Op = S(r, "op"),
                            InvoiceNo = S(r, "RefNo"),
                            Title = S(r, "title"),
                            Body = S(r, "body"),
                            ByName = S(r, "byName"),
                            At = S(r, "at"),
                            UndoUnavailable = unavailable,
                        };
                    });
            }
            catch { return new List<PwaPendingEvent>(); }
        }

        public static async Task<List<PwaPendingEvent>> LoadPendingWithMethodsAsync()
        {
            // Payment methods are looked up only for bill-request events; other events keep an
            // empty list.
            var events = await LoadPendingPwaEventsAsync();
            foreach (var e in events)
            {
                if (e.Op != OpBillRequest) continue;
                e.Methods = await BillMethodsForAsync(e.InvoiceNo);
            }
            return events;
        }

        /// <summary>
        /// Builds a SQL expression for a field of the History entry with this id. JSON_SEARCH finds
        /// the path to its EventId, such as $.Orderx.History[3].EventId, and the replace turns it
        /// into $.Orderx.History[3].state. An unknown id gives NULL, so a statement using it
        /// matches no row.
        /// </summary>
        private static string HistoryPath(string eventId, string field) =>
            "REPLACE(JSON_UNQUOTE(JSON_SEARCH(`MoreDetails`,'one','" + Es(eventId) + "',NULL,'$.Orderx.History[*].EventId')),'.EventId','." + field + "')";

        public static System.Threading.Tasks.Task PrunePwaEventsAsync() => System.Threading.Tasks.Task.CompletedTask;

        /// <summary>Payment methods the counter may use for this order's bill.</summary>
        public static async Task<List<string>> BillMethodsForAsync(string invoiceNo)
        {
            // Without payment rules only cash is offered. Cash, card and upi follow their
            // switches. Due and wallet also need a customer id that is neither blank nor 0, and
            // wallet appears only while the spendable balance is above zero. Errors keep what was
            // collected, and an empty list falls back to cash.
            var methods = new List<string>();
            try
            {
                var pay = PelbevanPref._orgRules?.Pay;
                if (pay == null) return new List<string> { BillActionCash };
                if (pay.Cash) methods.Add(BillActionCash);
                if (pay.Card) methods.Add("card");
                if (pay.UPI) methods.Add("upi");

                string cosId = await ScalarAsync("SELECT `Cosid` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                bool hasCustomer = !string.IsNullOrWhiteSpace(cosId) && cosId != "0";
                if (pay.Due && hasCustomer) methods.Add("due");
                if (pay.Wallet && hasCustomer)
                {
                    try
                    {
                        double raw = await PelbeVanFinanceHelper.GetAccountBalance(cosId, "", null, null);
                        double due = await PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(cosId);
                        double receipts = await PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(cosId);
                        if (PelbeVanInvoiceHelper.ComputeSpendableWallet(raw, due, receipts) > 0) methods.Add("wallet");
                    }
                    catch { }
                }
            }
            catch { }
            if (methods.Count == 0) methods.Add(BillActionCash);
            return methods;
        }

        private static async Task<JObject> ReadEventAsync(string eventId)
        {
            // Finds the event by id among all History entries, whatever its state. It returns op,
            // invoice, the raiser's user id and the undo object, empty when that cannot be parsed.
            // A missing event or any error gives null.
            if (string.IsNullOrEmpty(eventId)) return null;
            try
            {
                var rows = await QueryAsync(
                    "SELECT m.`RefNo` AS RefNo, jt.op, jt.user, jt.undoJson FROM `moredetails` m, JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' " +
                    "COLUMNS (eventId VARCHAR(64) PATH '$.EventId', op VARCHAR(40) PATH '$.op', user VARCHAR(64) PATH '$.user', undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                    "WHERE m.`Table` IN ('orders','sales_items') AND jt.eventId='" + Es(eventId) + "' LIMIT 1;",
                    r => new { Inv = S(r, "RefNo"), Op = S(r, "op"), User = S(r, "user"), Undo = S(r, "undoJson") });
                if (rows.Count == 0) return null;

                var undo = new JObject();
                try
                {
                    string raw = rows[0].Undo;
                    // The same unquoting as in LoadPendingPwaEventsAsync: a JSON string wrapping
                    // the object is parsed once more.
                    string inner = raw.StartsWith("\"") ? JToken.Parse(raw).ToString() : raw;
                    if (!string.IsNullOrWhiteSpace(inner)) undo = JObject.Parse(inner);
                }
                catch { }
                return new JObject
                {
                    ["op"] = rows[0].Op,
                    ["invoice"] = rows[0].Inv,
                    ["byUserId"] = rows[0].User,
                    ["undo"] = undo,
                };
            }
            catch { return null; }
        }

        /// <summary>Moves a pending event to <paramref name="state"/>; false when another counter got there first.</summary>
        public static async Task<bool> ClaimPwaEventAsync(string eventId, string state, string byName)
        {
            // A compare-and-set in one UPDATE: the row matches only while this entry's state is
            // still pending. The first counter flips it and records who acted and when (UTC); a
            // second claim affects no row and gets false.
            if (string.IsNullOrEmpty(eventId)) return false;
            try
            {
                return await ExecAsync(
                    "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`," +
                    HistoryPath(eventId, "state") + ",'" + Es(state) + "'," +
                    HistoryPath(eventId, "actedBy") + ",'" + Es(byName) + "'," +
                    HistoryPath(eventId, "actedAt") + $",'{DateTime.UtcNow:o}') " +
                    "WHERE `Table` IN ('orders','sales_items') AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`," + HistoryPath(eventId, "state") + "))='pending';") > 0;
            }
            catch { return false; }
        }

        /// <summary>Rejects a pending event and undoes what it did; returns an error message, or null.</summary>
        public static async Task<string> RejectPwaEventAsync(string eventId, string byName)
        {
            // The event is read before the claim so its undo data is known. After the claim, undo
            // writes run with the suppress flag set so they raise no new alerts.
            JObject evt = await ReadEventAsync(eventId);
            if (evt == null) return "This alert is no longer available.";
            if (!await ClaimPwaEventAsync(eventId, "rejected", byName)) return "Another counter already handled this.";

            string op = (string)evt["op"] ?? "";
            string invoiceNo = (string)evt["invoice"] ?? "";
            JObject undo = evt["undo"] as JObject ?? new JObject();
            string actorId = (string)evt["byUserId"] ?? "";

            _suppressPwaFeed.Value = true;
            try
            {
                switch (op)
                {
                    case OpNewOrder:
                        // Rejecting a new order cancels it; CancelOrderDb prints void tickets only
                        // when the order had reached the kitchen.
                        await CancelOrderDb(invoiceNo, "Rejected at PelbeVan by " + byName, actorId, byName);
                        break;
                    case OpBillRequest:
                        // Restores the status saved when the bill was requested, or Served when
                        // none was saved.
                        await SetOrderxStatus(invoiceNo, (string)undo["prevStatus"] ?? "Served", actorId, byName);
                        break;
                    case OpCancelOrder:
                        // Restores the BillStatus captured before cancelling, empty when none was
                        // saved, then the saved Orderx status, Preparing by default.
                        await ExecAsync(
                            $"UPDATE `orders` SET `BillStatus`='{Es((string)undo["prevBillStatus"] ?? "")}' " +
                            $"WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                            "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel Reverted'," +
                            $"'{Es(invoiceNo)} restored by {Es(byName)}','{DateTime.Now:yyyy-MM-dd}');");
                        await SetOrderxStatus(invoiceNo, (string)undo["prevStatus"] ?? "Preparing", actorId, byName);
                        break;
                    case OpChangeTable:
                        string prevTable = (string)undo["prevTable"] ?? "";
                        // A table change is undone only when the old table is known and no other
                        // live order now sits on it. The order then moves back with all four table
                        // fields set to the old table.
                        if (string.IsNullOrEmpty(prevTable)) return "The original table wasn't captured — move this order back manually.";
                        string prevFlr = (string)undo["prevFlr"] ?? "";
                        string taken = await ScalarAsync(
                            "SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                            "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                            $"AND o.`InvoiceNo` != '{Es(invoiceNo)}' AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='{Es(prevFlr)}' " +
                            "AND JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" + Es(prevTable) + "') IS NOT NULL LIMIT 1;");
                        if (!string.IsNullOrEmpty(taken)) return prevTable + " is occupied again — move this order back manually.";
                        await ExecAsync(
                            "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(COALESCE(`MoreDetails`,'{}'),'$.Orderx.Flr','" + Es(prevFlr) +
                            "','$.Orderx.TableID','" + Es(prevTable) + "','$.Orderx.BookingTablex','" + Es(prevTable) +
                            "','$.Orderx.BookingTables',CAST('" + Es(new JArray(prevTable).ToString(Formatting.None)) + "' AS JSON)) " +
                            $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");
                        break;
                    case OpEditItems:
                        // Turns the stored pre-edit image from EditOrderDeltaCore back into write
                        // lines. Lines with no quantity or no product are dropped, and an empty
                        // result cannot be restored.
                        var restored = ((undo["lines"] as JArray) ?? new JArray()).OfType<JObject>().Select(l => new OrderWriteLine
                        {
                            ProductId = (string)l["p"] ?? "",
                            ProductName = (string)l["n"] ?? "",
                            UnitPrice = ((double?)l["u"]).GetValueOrDefault(),
                            Qty = ((double?)l["q"]).GetValueOrDefault(),
                            Notes = (string)l["t"] ?? "",
                            Addons = ((l["a"] as JArray) ?? new JArray()).OfType<JObject>()
                                .Select(a => ((string)a["d"] ?? "", ((double?)a["p"]).GetValueOrDefault()))
                                .Where(a => a.Item1.Length > 0).ToList(),
                        }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
                        if (restored.Count == 0) return "The pre-edit item list wasn't captured — reverse this order manually.";
                        // Replaying the pre-edit lines through the delta writer restores the
                        // quantities and prints new and cancel tickets for the difference.
                        await EditOrderDeltaCore(invoiceNo, restored, actorId, byName, true);
                        break;
                    default:
                        // OpBillPaidLater and any unknown op land here.
                        return "Nothing to undo for this alert.";
                }
            }
            catch (Exception ex) { return ex.Message; }
            finally { _suppressPwaFeed.Value = false; }

            // Published only after a successful undo; the error returns above skip it.
            await PwaEventBusPublish("event.rejected", invoiceNo, actorId);
            return null;
        }

        // ── Order writes ────────────────────────────────────────────────────────────────────────

        private static List<OrderWriteLine> LinesFromPayload(JArray items)
        {
            // Quantity defaults to 1, and lines with zero or negative quantity or no product id
            // are dropped.
            return (items ?? new JArray()).OfType<JObject>().Select(i =>
            {
                double qty = ((double?)i["qty"]).GetValueOrDefault(1);
                double unitPrice = ((double?)i["unitPrice"]).GetValueOrDefault();
                double lineTotal = ((double?)i["lineTotal"]).GetValueOrDefault();
                // When lineTotal and qty are both positive the unit price is derived from them, so
                // 250 for 2 gives 125. Otherwise unitPrice is used as sent.
                double unit = qty > 0 && lineTotal > 0 ? lineTotal / qty : unitPrice;

                var extras = new List<string>();
                var addons = new List<(string, double)>();
                string variant = (string)i["variantName"];
                if (!string.IsNullOrWhiteSpace(variant)) extras.Add(variant);
                foreach (JObject a in ((i["addons"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    string name = (string)a["name"];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    extras.Add(name);
                    addons.Add((name.Trim(), ((double?)a["price"]).GetValueOrDefault()));
                }
                foreach (JObject m in ((i["modifiers"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    // A modifier's label comes from label, then optionName, then modifierName.
                    string label = (string)m["label"] ?? (string)m["optionName"] ?? (string)m["modifierName"];
                    if (!string.IsNullOrWhiteSpace(label)) extras.Add(label);
                }
                string notes = (string)i["notes"] ?? "";
                string extraText = string.Join(", ", extras);
                // Variant, addon names and modifier labels join with commas, and notes follow
                // after a middle dot: Large, Cheese · no onion. This text becomes Tx, so the same
                // dish with other options forms a separate line key.
                string lineNotes = extraText.Length == 0 ? notes : notes.Length == 0 ? extraText : extraText + " · " + notes;

                return new OrderWriteLine
                {
                    ProductId = (string)i["productId"] ?? "",
                    ProductName = (string)i["productName"] ?? "",
                    UnitPrice = unit,
                    Qty = qty,
                    Notes = lineNotes,
                    Addons = addons,
                };
            }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
        }

        /// <summary>The order's invoice number, whether given directly or as the PWA's own id (ViaRef).</summary>
        private static async Task<string> ResolveOrderInvoice(string pwaOrderId)
        {
            // Tries the id as an invoice number first, then as the ViaRef stored when the client
            // created the order, newest match first. Empty comes back when neither matches.
            string direct = await ScalarAsync("SELECT `InvoiceNo` FROM `orders` WHERE `InvoiceNo`='" + Es(pwaOrderId) + "' LIMIT 1;");
            if (!string.IsNullOrEmpty(direct)) return direct;
            return await ScalarAsync(
                $"SELECT `RefNo` FROM `moredetails` WHERE `Table`='orders' AND `mode` IN {OrderModes} " +
                $"AND `MoreDetails`->>'$.Orderx.ViaRef'='{Es(pwaOrderId)}' ORDER BY `id` DESC LIMIT 1;");
        }

        private static async Task<string> InsertOrderRows(List<OrderWriteLine> lines, string viaRef, string tableRef, string orderType, string customerId, string customerName, string status, string notes, string actorId, string actorName, double discount = 0)
        {
            // Takes two counters: the order's invoice number and a separate ticket number stored
            // in invvid. Either one missing aborts before any row is written.
            string invoiceNo = await NextCounterAsync("invoicenoOrder");
            string kotNo = await NextCounterAsync("invoicenoC");
            if (string.IsNullOrEmpty(invoiceNo) || string.IsNullOrEmpty(kotNo))
                throw new InvalidOperationException("Invoice number generation failed — no `invoiceno` counter row for global_pref '" + CounterPref() + "'. Ensure the `invoiceno` table has a row for this branch (or the default '').");

            string flr = "";
            string tableId = "";
            // A table reference splits at its first colon into floor and table, so 1:T3 gives
            // floor 1 and table T3. Without a colon both stay empty.
            if (!string.IsNullOrEmpty(tableRef) && tableRef.Contains(':'))
            {
                var parts = tableRef.Split(':', 2);
                flr = parts[0];
                tableId = parts[1];
            }
            // Client types map to POS labels: Takeaway to Take Away, Delivery to Home Delivery,
            // anything else to Table Order.
            string posOrderType = orderType == "Takeaway" ? "Take Away" : orderType == "Delivery" ? "Home Delivery" : "Table Order";
            string cosName = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            DateTime now = DateTime.Now;
            string dateP = now.ToString("yyyy-MM-dd");
            string timee = now.ToString("HH:mm");

            // VAT is looked up once per distinct product, and an unknown product gets 0.
            var vatById = new Dictionary<string, double>();
            foreach (var line in lines.GroupBy(l => l.ProductId).Select(g => g.First()))
            {
                var vats = await QueryAsync("SELECT `VAT` FROM `items` WHERE `UID`='" + Es(line.ProductId) + "' LIMIT 1;", r => D(r, "VAT"));
                vatById[line.ProductId] = vats.Count > 0 ? vats[0] : 0;
            }

            double gross = lines.Sum(l => l.UnitPrice * l.Qty);
            // The discount is capped at the gross and spread over all lines by one factor. 500
            // gross with 50 off gives a factor of 0.9, and a discount at or above the gross zeroes
            // every line.
            double disc = discount > 0 && discount < gross ? discount : discount >= gross ? gross : 0;
            double factor = disc > 0 && gross > 0 ? (gross - disc) / gross : 1;

            var values = new List<string>();
            int slno = 1;
            double orderTotal = 0;
            foreach (var p in lines)
            {
                double vat = vatById[p.ProductId];
                // Each discounted line total includes VAT. A 200 line becomes 180 with Disc 20,
                // and at 5% VAT its net is 171.43 and tax 8.57. Price stores the VAT-free unit
                // price, and CGST and SGST each get half the rate.
                double ex = p.UnitPrice * p.Qty;
                double lineTotal = Math.Round(ex * factor, 2);
                double lineDisc = Math.Round(ex - lineTotal, 2);
                double netPrice = vat > 0 ? p.UnitPrice / (1 + vat / 100) : p.UnitPrice;
                double net = Math.Round(vat > 0 ? lineTotal / (1 + vat / 100) : lineTotal, 2);
                double tax = Math.Round(lineTotal - net, 2);
                orderTotal += lineTotal;
                values.Add(
                    $"('{slno}','{Es(p.ProductId)}','{Es(p.ProductName)}','{p.Qty}','{netPrice}','{vat}','{lineDisc}','{lineTotal}','{dateP}'," +
                    $"'{invoiceNo}','{invoiceNo}','{Es(cosName)}','{Es(customerId)}','0','{net}','{OrderMode}','0','{Es(actorId)}','',''," +
                    $"'{kotNo}','{timee}','1','NOS','{Es(p.Notes)}','','{tax}','0','Cash','','0','0','','0',''," +
                    $"'{lineTotal}','{Es(LineMoreDetailsJson(p, vat))}','','{vat / 2}','{vat / 2}','0','0','','','0','')");
                slno++;
            }

            // Summary text such as 2×Tea, 1×Cake, stored as OrderDetails.
            string orderDetails = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));
            string agentName = (actorName ?? "").Trim();
            // With no actor name, the agent name falls back to the staff cache; when that has none
            // either, it stays unset.
            if (agentName.Length == 0 && actorId.Length > 0 && (await StaffNamesAsync()).TryGetValue(actorId, out var staffName))
                agentName = staffName;

            // Orderx holds the order's floor and table, ticket number, totals and status. It also
            // carries the ViaRef that ResolveOrderInvoice searches and a History seeded with the
            // creation entry.
            var orderx = new JObject
            {
                ["Flr"] = flr,
                ["Via"] = "PelbeVan PWA",
                ["KotNo"] = kotNo,
                ["Total"] = Math.Round(orderTotal, 2),
                ["Discount"] = Math.Round(disc, 2),
                ["ViaRef"] = viaRef,
                ["status"] = status,
                ["Balance"] = Math.Round(orderTotal, 2),
                ["History"] = new JArray(new JObject
                {
                    ["mode"] = OrderMode,
                    ["time"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["user"] = actorId,
                    ["UserName"] = actorName,
                }),
                ["TableID"] = tableId,
                ["BillJson"] = "Order",
                ["PrevMode"] = 999,
                ["SplitMode"] = 999,
                ["OrderDate"] = dateP,
                ["OrderTime"] = timee,
                ["orderType"] = posOrderType,
                ["ordernote"] = string.IsNullOrWhiteSpace(notes) ? "Placed from PelbeVan Restaurant PWA by " + actorName : notes,
                ["OrderStatus"] = "ACCEPTED",
                ["OrderDetails"] = orderDetails,
                ["BookingTables"] = string.IsNullOrEmpty(tableId) ? new JArray() : new JArray(tableId),
                ["BookingTablex"] = tableId,
                ["BookingDatetxt"] = "",
            };
            // Orderagent is written only when a name is known.
            if (agentName.Length > 0) orderx["Orderagent"] = agentName;
            string more = Es(new JObject { ["Orderx"] = orderx }.ToString(Formatting.None));

            // Rows, Orderx and the poslog line go in one multi-statement call and reach the sync
            // log as one text.
            await ExecAsync(
                OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{more}','orders','{invoiceNo}','{OrderMode}'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Order','{invoiceNo} amount : {Math.Round(orderTotal, 2)}','{now:yyyy-MM-dd HH:mm:ss}');");

            // Open and Hold orders are saved without going to the kitchen.
            bool draft = status == "Open" || status == "Hold";
            // Orders sent to the kitchen get the first KOT, the master KOT, the order-type copies
            // and the floor ticket, in that order.
            if (!draft)
            {
                await EnqueuePrintAsync("KOTFirst", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "Order");
                await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
                await RaiseFloorEventAsync("placed", "KOTFirst", invoiceNo);
            }

            // Alert text names the actor (PWA when blank) and the table's display name, or the POS
            // type when there is no table.
            string by = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            string tableName = SalesModel.OrderT.GetTableDisplayNames(tableId, flr);
            string place = string.IsNullOrEmpty(tableName) ? posOrderType : tableName;
            // A new-order alert is queued even for drafts, with an empty undo; rejecting it
            // cancels the order.
            await QueuePwaEventAsync(OpNewOrder, invoiceNo,
                draft ? "Order saved · " + place : "New order · " + place,
                $"{lines.Count} item(s) · {Math.Round(orderTotal, 2):0.00} · by {by}" + (draft ? " · not sent to the kitchen" : ""),
                new JObject(), actorId, actorName);
            // Returns the new invoice number for the caller to re-read.
            return invoiceNo;
        }

        private static async System.Threading.Tasks.Task RewriteOrderLines(string invoiceNo, List<OrderWriteLine> lines, string actorId, string actorName)
        {
            // Replaces every row of the invoice, removed ones included, with the given lines.
            // Customer, date, time, mode and ticket number are kept from the existing rows. A
            // billed order throws, and an empty list writes nothing. Unlike EditOrderDeltaCore it
            // writes no delete rows and prints nothing.
            string mode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            if (mode == "Converted") throw new InvalidOperationException("Order was already billed on PelbeVan desktop — no more items can be added.");
            string rowMode = string.IsNullOrEmpty(mode) ? OrderMode : mode;
            string kotNo = await ScalarAsync("SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            string moreRaw = await ScalarAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;");
            JObject moreObj = ZendeRixHelper.IsValidJson(moreRaw) ? JObject.Parse(moreRaw) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();

            var head = await QueryAsync(
                "SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            // Date and time come from the existing first row; a missing or unparseable value gives
            // today and now.
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out DateTime d) ? d.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            var vatById = new Dictionary<string, double>();
            foreach (var line in lines.GroupBy(l => l.ProductId).Select(g => g.First()))
            {
                var vats = await QueryAsync("SELECT `VAT` FROM `items` WHERE `UID`='" + Es(line.ProductId) + "' LIMIT 1;", r => D(r, "VAT"));
                vatById[line.ProductId] = vats.Count > 0 ? vats[0] : 0;
            }

            var values = new List<string>();
            int slno = 1;
            double total = 0;
            foreach (var q in lines)
            {
                double vat = vatById[q.ProductId];
                double netPrice = vat > 0 ? q.UnitPrice / (1 + vat / 100) : q.UnitPrice;
                // Totals here are unrounded: unit times quantity, with tax as the difference from
                // the VAT-free amount.
                double lineTotal = q.UnitPrice * q.Qty;
                double net = netPrice * q.Qty;
                double tax = lineTotal - net;
                total += lineTotal;
                values.Add(
                    $"('{slno}','{Es(q.ProductId)}','{Es(q.ProductName)}','{q.Qty}','{netPrice}','{vat}',0,'{lineTotal}','{dateP}'," +
                    $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{net}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                    $"'{Es(kotNo)}','{timee}','1','NOS','{Es(q.Notes)}','','{tax}','0','Cash','','0','0','','0',''," +
                    $"'{lineTotal}','{Es(LineMoreDetailsJson(q, vat))}','','{vat / 2}','{vat / 2}','0','0','','','0','')");
                slno++;
            }
            if (values.Count == 0) return;

            orderx["Total"] = Math.Round(total, 2);
            orderx["Balance"] = Math.Round(total, 2);
            orderx["OrderDetails"] = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));
            JArray history = orderx["History"] as JArray ?? new JArray();
            history.Add(new JObject
            {
                ["mode"] = "PWA:ItemsUpdated",
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["user"] = actorId,
                ["UserName"] = actorName,
            });
            orderx["History"] = history;
            moreObj["Orderx"] = orderx;

            // The delete, reinsert and detail update run as one batch, and History gains an
            // ItemsUpdated entry.
            await ExecAsync(
                "DELETE FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "'; " + OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");
        }

        /// <summary>
        /// Replaces an order's live lines with <paramref name="keptLines"/>, writing unchanged quantities as
        /// 'Edit', additions as new lines and removals as 'delete1' rows, then prints the new/cancel KOTs.
        /// </summary>
        private static async System.Threading.Tasks.Task EditOrderDeltaCore(string invoiceNo, List<OrderWriteLine> keptLines, string actorId, string actorName, bool printNewKot = true)
        {
            // A converted (billed) order throws instead of being edited.
            string mode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            if (mode == "Converted") throw new InvalidOperationException("Order was already billed on PelbeVan desktop — it can no longer be edited.");
            string rowMode = string.IsNullOrEmpty(mode) ? OrderMode : mode;

            // No pre-edit image is captured while the suppress flag is set, so an undo replays
            // without queuing a new alert.
            List<OrderWriteLine> preEdit = _suppressPwaFeed.Value ? null : await CaptureLinesAsync(invoiceNo);
            string kotNo = await ScalarAsync("SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            // Keeps the order's ticket number; an order without one takes the next ticket counter.
            if (string.IsNullOrEmpty(kotNo)) kotNo = await NextCounterAsync("invoicenoC");

            var head = await QueryAsync(
                "SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out DateTime d) ? d.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            // Only live rows form the current state; earlier delete1 rows are ignored.
            var live = await QueryAsync(
                "SELECT `ItemID`,`Item`,`Qty`,`GTotal`,`Tx`,`moredetails` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');",
                r => new { Id = S(r, "ItemID"), Item = S(r, "Item"), Qty = D(r, "Qty"), GTotal = D(r, "GTotal"), Tx = S(r, "Tx"), More = S(r, "moredetails") });

            // Live quantities are summed per product plus notes, joined by a control character so
            // id and notes cannot run together. The unit price is summed total over summed
            // quantity.
            var current = new Dictionary<string, (double Qty, double Unit, string Name, string Notes, string Pid, List<(string, double)> Addons)>();
            foreach (var g in live.GroupBy(x => x.Id + "\u0001" + x.Tx))
            {
                double qty = g.Sum(x => x.Qty);
                double total = g.Sum(x => x.GTotal);
                var first = g.First();
                current[g.Key] = (qty, qty > 0 ? total / qty : total, first.Item, first.Tx, first.Id, ParseLineAddons(first.More));
            }

            var kept = new Dictionary<string, (double Qty, double Unit, string Name, string Notes, string Pid, List<(string, double)> Addons)>();
            // Wanted lines merge the same way. Duplicates add their quantities, and the last
            // duplicate's price, name and addons are kept.
            foreach (var w in keptLines)
            {
                string key = w.ProductId + "\u0001" + w.Notes;
                kept[key] = kept.TryGetValue(key, out var prev)
                    ? (prev.Qty + w.Qty, w.UnitPrice, w.ProductName, w.Notes, w.ProductId, w.Addons)
                    : (w.Qty, w.UnitPrice, w.ProductName, w.Notes, w.ProductId, w.Addons);
            }

            // Keys from both sides are visited, so a key found only in the current lines is
            // removed entirely.
            var keys = new HashSet<string>(current.Keys);
            keys.UnionWith(kept.Keys);
            var rows = new List<(string Pid, string Name, double Qty, double Unit, string Notes, string Ref, List<(string, double)> Addons)>();
            bool anyNew = false;
            bool anyCancel = false;
            foreach (string key in keys)
            {
                bool inCurrent = current.TryGetValue(key, out var cur);
                bool inKept = kept.TryGetValue(key, out var want);
                double had = inCurrent ? cur.Qty : 0;
                double wanted = inKept ? want.Qty : 0;
                string pid = inKept ? want.Pid : cur.Pid;
                string name = inKept ? want.Name : cur.Name;
                string lineNotes = inKept ? want.Notes : cur.Notes;
                double unit = inKept ? want.Unit : cur.Unit;
                var addons = inKept ? want.Addons : cur.Addons;
                // Each key splits into kept, added and removed quantities. With 3 live and 5
                // wanted, that is an Edit row of 3 and a new row of 2. With 3 live and 2 wanted,
                // it is an Edit row of 2 and a delete1 row of 1 at the old price.
                double same = Math.Min(wanted, had);
                double added = wanted - same;
                double removed = had - same;
                if (same > 0) rows.Add((pid, name, same, unit, lineNotes, "Edit", addons));
                if (added > 0)
                {
                    rows.Add((pid, name, added, unit, lineNotes, "", addons));
                    anyNew = true;
                }
                if (removed > 0)
                {
                    rows.Add((pid, name, removed, cur.Unit, lineNotes, "delete1", cur.Addons));
                    anyCancel = true;
                }
            }
            // At least one row must stay active, so removing everything throws with a message
            // telling the caller to cancel instead.
            if (!rows.Any(r => r.Ref != "delete1"))
                throw new InvalidOperationException("An order must keep at least one item — cancel it instead of removing everything.");

            var vatByPid = new Dictionary<string, double>();
            foreach (string pid in rows.Select(r => r.Pid).Distinct())
            {
                var vats = await QueryAsync("SELECT `VAT` FROM `items` WHERE `UID`='" + Es(pid) + "' LIMIT 1;", r => D(r, "VAT"));
                vatByPid[pid] = vats.Count > 0 ? vats[0] : 0;
            }

            var values = new List<string>();
            int slno = 1;
            double activeTotal = 0;
            foreach (var row in rows)
            {
                double vat = vatByPid[row.Pid];
                // Line totals are rounded to cents from unit times quantity, and removed rows are
                // written but left out of the active total. Disc is written as 0.
                double lineTotal = Math.Round(row.Unit * row.Qty, 2);
                double netPrice = vat > 0 ? row.Unit / (1 + vat / 100) : row.Unit;
                double net = Math.Round(vat > 0 ? lineTotal / (1 + vat / 100) : lineTotal, 2);
                double tax = Math.Round(lineTotal - net, 2);
                if (row.Ref != "delete1") activeTotal += lineTotal;
                values.Add(
                    $"('{slno}','{Es(row.Pid)}','{Es(row.Name)}','{row.Qty}','{netPrice}','{vat}','0','{lineTotal}','{dateP}'," +
                    $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{net}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                    $"'{Es(kotNo)}','{timee}','1','NOS','{Es(row.Notes)}','','{tax}','0','Cash','','0','0','','0',''," +
                    $"'{lineTotal}','{Es(LineMoreDetailsJson(row.Addons, vat))}','','{vat / 2}','{vat / 2}','0','0','','','0','{Es(row.Ref)}')");
                slno++;
            }

            string moreRaw = await ScalarAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;");
            JObject moreObj = ZendeRixHelper.IsValidJson(moreRaw) ? JObject.Parse(moreRaw) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();
            orderx["Total"] = Math.Round(activeTotal, 2);
            orderx["Balance"] = Math.Round(activeTotal, 2);
            // OrderDetails lists only wanted lines with a quantity above zero.
            orderx["OrderDetails"] = string.Join(", ", kept.Values.Where(v => v.Qty > 0).Select(v => $"{v.Qty}×{v.Name}"));
            JArray history = orderx["History"] as JArray ?? new JArray();
            history.Add(new JObject
            {
                ["mode"] = "PWA:Edited",
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["user"] = actorId,
                ["UserName"] = actorName,
            });
            orderx["History"] = history;
            moreObj["Orderx"] = orderx;

            // Only live rows are deleted, so earlier delete1 rows survive and the new delete1 rows
            // add to them. Rows, detail and sync text go in one batch.
            await ExecAsync(
                "DELETE FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete'); " +
                OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");

            // Additions print a new-items KOT only when printNewKot is set, while removals always
            // print a cancel KOT. The master KOT and order-type copies run once when either
            // prints, and floor tickets follow each kind.
            if (anyNew && printNewKot) await EnqueuePrintAsync("KOTNew", invoiceNo);
            if (anyCancel) await EnqueuePrintAsync("KOTCancel", invoiceNo);
            if ((anyNew && printNewKot) || anyCancel) await EnqueueMasterKotAsync(invoiceNo, "Order");
            if ((anyNew && printNewKot) || anyCancel) await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
            if (anyNew && printNewKot) await RaiseFloorEventAsync("running", "KOTNew", invoiceNo);
            if (anyCancel) await RaiseFloorEventAsync("running-delete", "KOTCancel", invoiceNo);

            // An alert is queued only when something changed. Its undo holds the pre-edit lines
            // and marks itself unavailable when there were none.
            if (preEdit != null && (anyNew || anyCancel))
            {
                // These keys are the ones RejectPwaEventAsync reads back; unit and addon prices
                // keep four decimals.
                var before = new JArray(preEdit.Select(l => new JObject
                {
                    ["p"] = l.ProductId,
                    ["n"] = l.ProductName,
                    ["u"] = Math.Round(l.UnitPrice, 4),
                    ["q"] = l.Qty,
                    ["t"] = l.Notes,
                    ["a"] = new JArray(l.Addons.Select(a => new JObject { ["d"] = a.Item1, ["p"] = Math.Round(a.Item2, 4) })),
                }));
                // Alert text says whether items were added, removed or both, and notes additions
                // that were not sent to the kitchen.
                string change = anyNew && anyCancel ? "items added and removed" : anyNew ? "items added" : "items removed";
                string by = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
                await QueuePwaEventAsync(OpEditItems, invoiceNo, "Running order changed · " + invoiceNo,
                    $"{change} · now {keptLines.Count} item(s) · by {by}" + (anyNew && !printNewKot ? " · added items not sent to the kitchen" : ""),
                    new JObject { ["lines"] = before, ["unavailable"] = before.Count == 0 }, actorId, actorName);
            }
        }

        private static async System.Threading.Tasks.Task SetOrderxStatus(string invoiceNo, string status, string actorId, string actorName)
        {
            // Sets the status and appends a PWA-prefixed History entry in one UPDATE. MySQL
            // applies the two assignments left to right, so the append works on the value that
            // already has the new status.
            string entry = Es(JsonConvert.SerializeObject(new
            {
                mode = "PWA:" + status,
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                user = actorId,
                UserName = actorName,
            }));
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', " +
                $"'{Es(status)}'), `MoreDetails`=JSON_ARRAY_APPEND(COALESCE(`MoreDetails`,'{{}}'), '$.Orderx.History', CAST('{entry}' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");
        }

        private static async System.Threading.Tasks.Task CancelOrderDb(string invoiceNo, string reason, string actorId, string actorName)
        {
            // The amount sums live rows before cancelling; text that does not parse leaves 0.
            double.TryParse(await ScalarAsync("SELECT SUM(`GTotal`) FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');"), out double amount);
            // The prior status decides whether the kitchen gets void tickets, under the rule
            // below.
            string priorStatus = await ScalarAsync($"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // Only orders that already reached the kitchen get a void ticket.
            if (priorStatus != "Open" && priorStatus != "Hold" && priorStatus != "Cancelled")
            {
                await EnqueuePrintAsync("KOTVoid", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "OrderCancel");
                await RaiseFloorEventAsync("cancelled", "KOTVoid", invoiceNo);
            }
            // BillStatus is read before it is overwritten so an undo can put it back.
            string priorBillStatus = await ScalarAsync("SELECT `BillStatus` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            // Every row of the invoice becomes Disable, which removes the order from the floor
            // plan; the poslog date carries no time.
            await ExecAsync(
                $"UPDATE `orders` SET `BillStatus`='Disable' WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel','{Es(invoiceNo)} amount : {amount} ({Es(reason)}) by {Es(actorName)}','{DateTime.Now:yyyy-MM-dd}');");
            await SetOrderxStatus(invoiceNo, "Cancelled", actorId, actorName);

            string by = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            // The alert's undo carries the prior Orderx status and BillStatus for
            // RejectPwaEventAsync.
            await QueuePwaEventAsync(OpCancelOrder, invoiceNo, "Order cancelled · " + invoiceNo,
                $"{Math.Round(amount, 2):0.00}{(string.IsNullOrWhiteSpace(reason) ? "" : " · " + reason)} · by {by}",
                new JObject { ["prevStatus"] = priorStatus, ["prevBillStatus"] = priorBillStatus }, actorId, actorName);
        }

        private static async Task<(int, string)> OrderCreateEndpoint(string body, string actorId, string actorName)
        {
            // A non-JSON body throws and becomes 500, and an empty item list is a 400.
            JObject req = JObject.Parse(body);
            var lines = LinesFromPayload(req["items"] as JArray);
            if (lines.Count == 0) return Err(400, "Order has no items");

            bool draft = req["draft"]?.Value<bool>() ?? false;
            bool suspend = req["suspend"]?.Value<bool>() ?? false;
            // draft saves the order as Open and suspend as Hold, neither printing; draft wins when
            // both are set. Anything else goes to the kitchen as Preparing.
            string status = draft ? "Open" : suspend ? "Hold" : "Preparing";
            // The ViaRef is a fresh api- id, and the customer name is left empty so the order
            // shows Guest. The created order is returned in the listing shape.
            string invoiceNo = await InsertOrderRows(lines, "api-" + Guid.NewGuid().ToString("N"),
                (string)req["tableId"] ?? "", (string)req["type"] ?? "DineIn", (string)req["customerId"] ?? "", "",
                status, (string)req["notes"] ?? "", actorId, actorName, ((double?)req["discount"]).GetValueOrDefault());
            return await Orders(invoiceNo);
        }

        private static async Task<(int, string)> OrderAddItemsEndpoint(string orderId, string body, string actorId, string actorName)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");

            JObject req = JObject.Parse(body);
            var newLines = LinesFromPayload(req["items"] as JArray);
            // replace sends the complete wanted list. An empty list then breaks the keep-one-item
            // rule and comes back as 409.
            bool replace = req["replace"]?.Value<bool>() ?? false;
            List<OrderWriteLine> target;
            if (replace)
            {
                target = newLines;
            }
            else
            {
                if (newLines.Count == 0) return Err(400, "No items to add");
                // Otherwise the live lines are read and the new ones appended. 2 of a dish already
                // on the order plus 1 more with the same notes becomes 3 in the delta: 2 Edit and
                // 1 new.
                target = await QueryAsync(
                    "SELECT `ItemID`,`Item`,`GTotal`,`Qty`,`Tx`,`moredetails` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
                    "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
                    r =>
                    {
                        double qty = D(r, "Qty");
                        return new OrderWriteLine
                        {
                            ProductId = S(r, "ItemID"),
                            ProductName = S(r, "Item"),
                            UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
                            Qty = qty,
                            Notes = S(r, "Tx"),
                            Addons = ParseLineAddons(S(r, "moredetails")),
                        };
                    });
                target.AddRange(newLines);
            }

            // asKot false saves additions without a new-items ticket.
            bool asKot = req["asKot"]?.Value<bool>() ?? true;
            try
            {
                await EditOrderDeltaCore(invoiceNo, target, actorId, actorName, asKot);
            }
            catch (InvalidOperationException ex)
            {
                // Billed or emptied orders come back as 409; other errors reach HandleAsync as
                // 500.
                return Err(409, ex.Message);
            }
            return await Orders(invoiceNo);
        }

        private static async Task<(int, string)> OrderStatusEndpoint(string orderId, string body, string actorId, string actorName)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");

            JObject req = JObject.Parse(body);
            string status = (string)req["status"] ?? "Preparing";
            // Cancelled goes through the full cancel path. Any other text is stored as the Orderx
            // status exactly as sent, Preparing when absent.
            if (status == "Cancelled")
            {
                await CancelOrderDb(invoiceNo, (string)req["reason"] ?? "", actorId, actorName);
                // The reply is a zero-amount cancelled shell, not the re-read order.
                return CancelledOrderDto(invoiceNo);
            }
            await SetOrderxStatusAndFireKot(invoiceNo, status, actorId, actorName);
            return await Orders(invoiceNo);
        }

        /// <summary>Sets the status; moving to Preparing sends the order's live lines to the kitchen.</summary>
        private static async System.Threading.Tasks.Task SetOrderxStatusAndFireKot(string invoiceNo, string status, string actorId, string actorName)
        {
            string prior = await ScalarAsync(
                "SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // The prior status decides the ticket kind. An order that was Open or Hold prints its
            // first KOT and a placed floor ticket; any other prints a new-items KOT and a running
            // one.
            bool wasUnsent = prior == "Open" || prior == "Hold";
            bool sendingToKitchen = status == "Preparing";
            await SetOrderxStatus(invoiceNo, status, actorId, actorName);
            if (!sendingToKitchen) return;

            // Tickets print only when moving to Preparing while at least one row is still unsent
            // (refinvoice empty).
            if (int.TryParse(await ScalarAsync("SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' AND COALESCE(`refinvoice`,'')='';"), out int pending) && pending > 0)
            {
                await EnqueuePrintAsync(wasUnsent ? "KOTFirst" : "KOTNew", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "Order");
                await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
                await RaiseFloorEventAsync(wasUnsent ? "placed" : "running", wasUnsent ? "KOTFirst" : "KOTNew", invoiceNo);
            }
        }

        private static async Task<(int, string)> OrderCancelEndpoint(string orderId, string body, string actorId, string actorName)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");
            // The caller's orderCancel permission, true by default, gates this route.
            if (!((bool?)JObject.FromObject(await PermissionsForAsync(actorId))["orderCancel"] ?? true))
                return Err(403, "You do not have permission to cancel orders.");
            JObject req = JObject.Parse(body);
            await CancelOrderDb(invoiceNo, (string)req["reason"] ?? "", actorId, actorName);
            return CancelledOrderDto(invoiceNo);
        }

        private static async Task<(int, string)> OrderChangeTableEndpoint(string orderId, string body, string actorId, string actorName)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");

            // A body without tableId is a 400.
            string target = ((string)JObject.Parse(body)["tableId"] ?? "").Trim();
            if (string.IsNullOrEmpty(target)) return Err(400, "A target table is required");
            int colon = target.IndexOf(':');
            // The target must be floor:table with both parts non-empty, as in 1:T3.
            if (colon <= 0 || colon == target.Length - 1) return Err(400, "'" + target + "' is not a valid table id");
            string flr = target.Substring(0, colon);
            string tableId = target.Substring(colon + 1);

            // Reads the order's current floor and table for the same-table check and for undo.
            var where = await QueryAsync(
                "SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') AS Flr, COALESCE(`MoreDetails`->>'$.Orderx.BookingTablex','') AS Tbl FROM `moredetails` " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} LIMIT 1;",
                r => new { Flr = S(r, "Flr"), Tbl = S(r, "Tbl") });
            if (where.Count == 0) return Err(404, "Order '" + orderId + "' has no floor details to move");
            string prevFlr = where[0].Flr;
            string prevTable = where[0].Tbl;
            // Both parts are compared without case, so moving an order to its own table is a 409.
            if (string.Equals(prevFlr, flr, StringComparison.OrdinalIgnoreCase) && string.Equals(prevTable, tableId, StringComparison.OrdinalIgnoreCase))
                return Err(409, "The order is already on that table");

            // The move is refused when another live order on that floor lists the table in
            // BookingTables.
            string taken = await ScalarAsync(
                "SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                $"AND o.`InvoiceNo` != '{Es(invoiceNo)}' AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='{Es(flr)}' " +
                "AND JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" + Es(tableId) + "') IS NOT NULL LIMIT 1;");
            if (!string.IsNullOrEmpty(taken)) return Err(409, tableId + " already has a running order (" + taken + ")");

            // All four table fields move together, and a poslog line records from and to.
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(COALESCE(`MoreDetails`,'{}'),'$.Orderx.Flr','" + Es(flr) +
                "','$.Orderx.TableID','" + Es(tableId) + "','$.Orderx.BookingTablex','" + Es(tableId) +
                "','$.Orderx.BookingTables',CAST('" + Es(new JArray(tableId).ToString(Formatting.None)) + "' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes}; " +
                "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Table Change'," +
                $"'{Es(invoiceNo)} {Es(prevTable)} -> {Es(tableId)} by {Es(actorName)}','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');");

            // Display names of both tables form the alert title; an empty old name shows as a
            // dash.
            string fromName = SalesModel.OrderT.GetTableDisplayNames(prevTable, prevFlr);
            string toName = SalesModel.OrderT.GetTableDisplayNames(tableId, flr);
            // The alert carries the previous floor and table so a rejection can move the order
            // back.
            await QueuePwaEventAsync(OpChangeTable, invoiceNo,
                "Table changed · " + (string.IsNullOrEmpty(fromName) ? "—" : fromName) + " → " + toName,
                invoiceNo + " moved by " + (string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName),
                new JObject { ["prevFlr"] = prevFlr, ["prevTable"] = prevTable }, actorId, actorName);
            return await Orders(invoiceNo);
        }

        private static async Task<(int, string)> OrderPayLaterEndpoint(string orderId, string actorId, string actorName)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");
            // Pay Later runs through the host's billing handler with printing off. A thrown or
            // returned error becomes a 409.
            if (BillActionHandler == null) return Err(501, "Pay Later runs on the PelbeVan counter PC — open PelbeVan there and try again.");

            string error;
            try { error = await BillActionHandler(invoiceNo, BillActionPayLater, false); }
            catch (Exception ex) { return Err(409, ex.Message); }
            if (!string.IsNullOrEmpty(error)) return Err(409, error);

            // The alert marks itself unavailable for undo, and the reply is a Credit bill shell
            // with no amounts.
            await QueuePwaEventAsync(OpBillPaidLater, invoiceNo, "Pay Later billed · " + invoiceNo,
                "Unpaid bill created by " + (string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName),
                new JObject { ["unavailable"] = true }, actorId, actorName);
            return Ok(BilledDto(invoiceNo, "Credit"));
        }

        private static object BilledDto(string invoiceNo, string status) => new
        {
            id = invoiceNo,
            billNumber = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNumber = "ORD-" + invoiceNo,
            items = Array.Empty<object>(),
            subtotal = 0,
            tax = 0,
            discount = 0,
            serviceCharge = 0,
            total = 0,
            status,
            payments = Array.Empty<object>(),
            createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
        };

        private static async Task<(int, string)> OrderPaymentMethodsEndpoint(string orderId)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");
            // Lists the methods the counter would offer, by the same rules billing checks.
            return Ok(new { methods = await BillMethodsForAsync(invoiceNo) });
        }

        private static (int, string) CancelledOrderDto(string invoiceNo)
        {
            // Reply shell for a cancelled order, with zero amounts and no items.
            string now = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            return Ok(new
            {
                id = invoiceNo,
                orderNumber = "ORD-" + invoiceNo,
                type = "DineIn",
                status = "Cancelled",
                items = Array.Empty<object>(),
                subtotal = 0,
                tax = 0,
                discount = 0,
                total = 0,
                events = Array.Empty<object>(),
                syncStatus = "Synced",
                createdAt = now,
                updatedAt = now,
            });
        }

        /// <summary>
        /// With a payment method in the body the host bills the order; without one the order is only
        /// marked BillRequested and returned as an open bill.
        /// </summary>
        private static async Task<(int, string)> BillFromOrder(string orderId, string actorId = "", string actorName = "", string body = "")
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");

            // A body that is blank or not JSON means only a bill request.
            string chosen = "";
            bool print = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    JObject req = JObject.Parse(body);
                    // The method is lowercased before comparison, so Cash matches cash; print
                    // defaults to false.
                    chosen = ((string)req["method"] ?? "").ToLowerInvariant();
                    print = ((bool?)req["print"]).GetValueOrDefault();
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(chosen))
            {
                var methods = await BillMethodsForAsync(invoiceNo);
                // paylater is accepted even when BillMethodsForAsync does not list it; any other
                // method must be in the list.
                if (chosen != BillActionPayLater && !methods.Contains(chosen))
                    return Err(409, "'" + chosen + "' is not available for this order — reopen the bill and pick again.");
                // Checked after the method is validated, so an unavailable method is reported
                // before a missing handler.
                if (BillActionHandler == null) return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");

                string error;
                try { error = await BillActionHandler(invoiceNo, chosen, print); }
                catch (Exception ex) { return Err(409, ex.Message); }
                if (!string.IsNullOrEmpty(error)) return Err(409, error);

                // After billing, the alert is queued with op OpBillPaidLater whatever the method,
                // marked as having no undo. The reply status is Credit for paylater and Settled
                // otherwise.
                await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
                    $"Billed ({chosen}{(print ? ", printed" : "")}) · {invoiceNo}",
                    "Settled from the PWA by " + (string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName),
                    new JObject { ["unavailable"] = true }, actorId, actorName);
                return Ok(BilledDto(invoiceNo, chosen == BillActionPayLater ? "Credit" : "Settled"));
            }

            // Without a method, the previous status is kept for undo and the order is set to
            // BillRequested and re-read. The reply mirrors it as an Open bill.
            string prevStatus = await ScalarAsync(OrderxStatusOf(invoiceNo));
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', 'BillRequested') " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};");
            // A failed re-read is passed through unchanged.
            var (status, json) = await Orders(invoiceNo);
            if (status != 200) return (status, json);

            JObject order = JObject.Parse(json);
            await QueuePwaEventAsync(OpBillRequest, invoiceNo,
                "Bill requested · " + ((string)order["tableName"] ?? invoiceNo),
                $"{((double?)order["total"]).GetValueOrDefault():0.00} · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
                new JObject { ["prevStatus"] = string.IsNullOrEmpty(prevStatus) ? "Served" : prevStatus }, actorId, actorName);
            return Ok(new
            {
                id = invoiceNo,
                billNumber = "BILL-" + invoiceNo,
                orderId = invoiceNo,
                orderNumber = "ORD-" + invoiceNo,
                tableId = (string)order["tableId"],
                tableName = (string)order["tableName"],
                customerId = (string)order["customerId"],
                items = order["items"],
                subtotal = ((double?)order["subtotal"]).GetValueOrDefault(),
                tax = ((double?)order["tax"]).GetValueOrDefault(),
                discount = 0,
                serviceCharge = 0,
                total = ((double?)order["total"]).GetValueOrDefault(),
                status = "Open",
                payments = Array.Empty<object>(),
                createdAt = (string)order["createdAt"],
            });
        }

        private static async Task<(int, string)> TableStatusEndpoint(string tableId, string body)
        {
            JObject req = JObject.Parse(body);
            string want = (string)req["status"] ?? "";
            var reserved = await ReservedTablesAsync();
            // Reserved adds a hold, Available or Occupied removes it, and other values leave it;
            // the set is saved in every case. The reported status still comes from FloorPlan, so
            // an Occupied request does not make a table Occupied.
            if (want == "Reserved") reserved.Add(tableId);
            else if (want == "Available" || want == "Occupied") reserved.Remove(tableId);
            await SaveReservedTablesAsync(reserved);

            var (status, json) = await FloorPlan();
            if (status != 200) return (status, json);
            var tables = JObject.Parse(json)["tables"] as JArray;
            JObject table = tables?.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == tableId);
            // The hold set is saved even when the table id is not on the floor plan, which then
            // answers 404.
            if (table == null) return Err(404, "Table '" + tableId + "' not found");
            return (200, table.ToString(Formatting.None));
        }

        // ── Sync ────────────────────────────────────────────────────────────────────────────────

        private static async Task<(int, string)> SyncPush(string body, string actorId, string actorName)
        {
            // A body without an items array pushes nothing and answers with empty lists.
            JArray items = JObject.Parse(body)["items"] as JArray ?? new JArray();
            var accepted = new List<string>();
            var rejected = new List<object>();
            // Each queued change is applied on its own. Its id goes to accepted, or to rejected
            // with the error text, so one failure does not stop the rest; conflicts are always
            // empty.
            foreach (JObject item in items.OfType<JObject>())
            {
                string id = (string)item["id"] ?? "";
                string entity = (string)item["entity"] ?? "";
                string operation = (string)item["operation"] ?? "";
                JObject payload = item["payload"] as JObject ?? new JObject();
                try
                {
                    switch (entity)
                    {
                        case "order":
                            await ApplyOrderPush(operation, payload, actorId, actorName);
                            accepted.Add(id);
                            break;
                        case "bill":
                            if (operation == "create")
                            {
                                string orderId = (string)payload["orderId"] ?? "";
                                // A pushed bill only requests the bill for its order, and an empty
                                // order id is still accepted.
                                if (!string.IsNullOrEmpty(orderId)) await BillFromOrder(orderId, actorId, actorName, "");
                                accepted.Add(id);
                            }
                            else
                            {
                                // Bill operations other than create are rejected with a reason.
                                rejected.Add(new { id, reason = "Settlement is done at the PelbeVan desktop cashier (payments + accounting)." });
                            }
                            break;
                        case "customer":
                            await ApplyCustomerPush(operation, payload);
                            accepted.Add(id);
                            break;
                        default:
                            rejected.Add(new { id, reason = "'" + entity + "' changes are not accepted from the PWA — use PelbeVan desktop." });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    rejected.Add(new { id, reason = ex.Message });
                }
            }
            return Ok(new { accepted, rejected, conflicts = Array.Empty<object>() });
        }

        private static async System.Threading.Tasks.Task ApplyOrderPush(string operation, JObject payload, string actorId, string actorName)
        {
            string localId = (string)payload["id"] ?? "";
            var lines = LinesFromPayload(payload["items"] as JArray);
            string status = (string)payload["status"] ?? "Preparing";
            // The client's local id is looked up as an invoice or a ViaRef, so replaying a create
            // that is already stored does nothing.
            string invoiceNo = await ResolveOrderInvoice(localId);

            if (operation == "create" || string.IsNullOrEmpty(invoiceNo))
            {
                if (!string.IsNullOrEmpty(invoiceNo)) return;   // already created by an earlier push
                if (lines.Count == 0) throw new InvalidOperationException("Order has no items");
                // New orders keep the local id as ViaRef, and a pushed Cancelled status is stored
                // as Preparing.
                await InsertOrderRows(lines, localId, (string)payload["tableId"] ?? "", (string)payload["type"] ?? "DineIn",
                    (string)payload["customerId"] ?? "", (string)payload["customerName"] ?? "",
                    status == "Cancelled" ? "Preparing" : MapPwaStatusToOrderx(status),
                    (string)payload["notes"] ?? "", actorId, actorName, ((double?)payload["discount"]).GetValueOrDefault());
                return;
            }

            // For an existing order, a Cancelled status cancels it and stops there.
            if (status == "Cancelled")
            {
                await CancelOrderDb(invoiceNo, "Cancelled from PWA", actorId, actorName);
                return;
            }

            // Server and pushed quantities per product plus notes are rounded to cents and
            // compared. A different key count, or any difference above 0.001, counts as a change:
            // server 2 of P1 against pushed 2 of P1 and 1 of P2 is a change.
            var serverRows = await QueryAsync(
                "SELECT `ItemID`,`Tx`,SUM(`Qty`) AS q FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
                "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') GROUP BY `ItemID`,`Tx`;",
                r => new { Key = S(r, "ItemID") + "\u0001" + S(r, "Tx"), Q = Math.Round(D(r, "q"), 2) });
            var serverMap = new Dictionary<string, double>();
            foreach (var row in serverRows) serverMap[row.Key] = row.Q;

            var pushed = new Dictionary<string, double>();
            foreach (var line in lines)
            {
                string key = line.ProductId + "\u0001" + line.Notes;
                pushed[key] = (pushed.TryGetValue(key, out double q) ? q : 0) + Math.Round(line.Qty, 2);
            }

            // An empty pushed item list never counts as a change, so only the status is applied.
            bool changed = lines.Count > 0 && (serverMap.Count != pushed.Count ||
                pushed.Any(kv => !serverMap.TryGetValue(kv.Key, out double have) || Math.Abs(have - kv.Value) > 0.001));
            if (changed)
            {
                // Billed or emptied orders skip the item change but still get the status.
                try { await EditOrderDeltaCore(invoiceNo, lines, actorId, actorName, true); }
                catch (InvalidOperationException) { }
            }
            // The status always goes through the kitchen trigger, so pushing Preparing for an
            // order with unsent rows prints its tickets.
            await SetOrderxStatusAndFireKot(invoiceNo, MapPwaStatusToOrderx(status), actorId, actorName);
        }

        private static string MapPwaStatusToOrderx(string pwaStatus)
        {
            // Suspended becomes Hold; Cancelled and unknown values become Preparing.
            switch (pwaStatus)
            {
                case "Open": return "Open";
                case "Placed": return "Placed";
                case "Suspended": return "Hold";
                case "Cooking": return "Cooking";
                case "Ready": return "Ready";
                case "Served": return "Served";
                default: return "Preparing";
            }
        }

        private static async System.Threading.Tasks.Task ApplyCustomerPush(string operation, JObject payload)
        {
            string id = (string)payload["id"] ?? "";
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Customer id missing");
            // A delete only disables the customer. Other operations upsert by id and overwrite
            // every field with the pushed values, blanks included.
            if (operation == "delete")
            {
                await ExecAsync("UPDATE `customer` SET `status`='Disabled' WHERE `id`='" + Es(id) + "';");
                return;
            }

            string name = (string)payload["name"] ?? "";
            string phone = (string)payload["phone"] ?? "";
            string address = (string)payload["address"] ?? "";
            string gst = (string)payload["gstNumber"] ?? "";
            double points = ((double?)payload["loyaltyPoints"]).GetValueOrDefault();
            if (string.IsNullOrEmpty(await ScalarAsync("SELECT `id` FROM `customer` WHERE `id`='" + Es(id) + "' LIMIT 1;")))
            {
                await ExecAsync(
                    "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                    $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','{points}','{{}}');");
            }
            else
            {
                await ExecAsync(
                    $"UPDATE `customer` SET `Name`='{Es(name)}', `MobNo`='{Es(phone)}', `address`='{Es(address)}', " +
                    $"`GSTIN`='{Es(gst)}', `Point`='{points}' WHERE `id`='{Es(id)}';");
            }
        }

        private static async Task<(int, string)> SyncPull()
        {
            // Concatenates the raw bodies of the five listings, so an error body from any of them
            // is embedded as-is in the snapshot.
            string menuJson = (await Menu()).Item2;
            string floorJson = (await FloorPlan()).Item2;
            string customersJson = (await Customers(null)).Item2;
            string ordersJson = (await Orders(null)).Item2;
            string billsJson = (await Bills(null)).Item2;
            string serverTime = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            // The notifications list is always empty, and serverTime is UTC.
            return (200,
                "{\"menu\":" + menuJson + ",\"floorPlan\":" + floorJson + ",\"customers\":" + customersJson +
                ",\"orders\":" + ordersJson + ",\"bills\":" + billsJson + ",\"notifications\":[],\"serverTime\":\"" + serverTime + "\"}");
        }

        /// <summary>
        /// Loaded once when the class initializes; every token issued or checked in this process
        /// uses this key.
        /// </summary>
        private static readonly byte[] TokenKey = LoadOrCreateTokenKey();
        /// <summary>
        /// Drops null properties from successful responses.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        /// <summary>
        /// Day-first formats that ParseDbDate tries before the general parse.
        /// </summary>
        private static readonly string[] DbDateFormats = { "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
        /// <summary>
        /// Per async flow: the counter's billing and undo paths set it, and it flows into the
        /// methods they await. While it is set, QueuePwaEventAsync records nothing and
        /// EditOrderDeltaCore captures no pre-edit lines.
        /// </summary>
        private static readonly AsyncLocal<bool> _suppressPwaFeed = new AsyncLocal<bool>();

        /// <summary>
        /// Host switch; when false, no events are recorded in History.
        /// </summary>
        public static bool PwaNotifyEnabled { get; set; } = true;

        /// <summary>
        /// The occupying order and its summed amount for a floor:table key.
        /// </summary>
        private sealed class ActiveTableInfo
        {
            public double Amount;
            public string OrderId = "";
        }

        /// <summary>
        /// One order line to write. The unit price includes VAT, notes end up in Tx, and addons are
        /// (description, VAT-inclusive price); Qty defaults to 1.
        /// </summary>
        private sealed class OrderWriteLine
        {
            public double UnitPrice;
            public string ProductId = "";
            public string ProductName = "";
            public double Qty = 1;
            public string Notes = "";
            public List<(string, double)> Addons = new List<(string, double)>();
        }

        /// <summary>
        /// Pending alert returned to the host. Only LoadPendingWithMethodsAsync fills Methods, and
        /// only for bill requests; RefTable defaults to orders.
        /// </summary>
        public sealed class PwaPendingEvent
        {
            public bool UndoUnavailable;
            public string Id = "";
            public string RefTable = "orders";
            public string Op = "";
            public string InvoiceNo = "";
            public string Title = "";
            public string Body = "";
            public string ByName = "";
            public string At = "";
            public List<string> Methods = new List<string>();
        }
    }
}
