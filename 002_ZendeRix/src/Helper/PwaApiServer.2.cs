/*
 * Serves the tablet JSON API: HandleAsync splits the path, answers auth routes and settings
 * without a session, hands kiosk traffic on, and requires a valid access token for everything
 * else. Tokens are two dot-separated parts, a base64 JSON payload and a hex HMAC-SHA256 of that
 * payload, checked by ValidateToken for signature, type and expiry. The login methods each find a
 * user, map its power to a coarse role with MapRole and call SignInAsync. Session payloads carry
 * flags read by PermissionsForAsync from JSON blobs in staff_register and powers. Authenticated
 * routes run inside pushed audit, branch and rights scopes that the using blocks pop when the
 * request ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.DataBAse;
using ZendeRix.Helper;

namespace ZendeRix.Helper
{
    /// <summary>
    /// JSON API for the restaurant PWA — PelbeVan's own user/password login, tables direct off
    /// Service Booking.
    /// </summary>
    public static partial class PwaApiServer
    {
        #region Sessions

        /// <summary>
        /// Returns the payload claims, or null on any failure: blank token, not exactly two parts,
        /// bad signature, bad base64 or JSON, wrong type or past expiry. A payload without exp
        /// passes the expiry check, since a null long? compared with &lt; yields false.
        /// </summary>
        private static JObject ValidateToken(string token, string expectedType)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            using (var hmac = new HMACSHA256(TokenKey))
            {
                // The HMAC covers the base64 text of part one, not its decoded bytes, so the
                // signature is verified before anything is parsed; the hex comparison ignores
                // case.
                var sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0])));
                if (!string.Equals(sig, parts[1], StringComparison.OrdinalIgnoreCase)) return null;
                try
                {
                    // Malformed base64 or JSON throws here and the catch below turns it into null.
                    var p = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));
                    // typ keeps access ("a") and refresh ("r") tokens apart, so a refresh token
                    // cannot call the API and an access token cannot be used to refresh.
                    if ((string) p["typ"] != expectedType) return null;
                    var exp = (long?) p["exp"];
                    // exp is in Unix milliseconds, the same unit as expiresAt in the session
                    // response.
                    if (exp < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
                    return p;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Fine-grained tablet permissions for a user: payment / pay-later / cancel-order and
        /// table rights from the staff_register "moredetails" blob, FOC from the user's power.
        /// A missing key keeps its default.
        /// </summary>
        internal static async Task<object> PermissionsForAsync(string userId)
        {
            // Login user ids carry a "user-" prefix; "user-17" becomes staff id "17", and an id
            // without the prefix is used as it stands.
            var staffId = userId.StartsWith("user-", StringComparison.Ordinal)
                ? userId.Substring(5) : userId;
            // Defaults used when there is no blob, the query fails or a key is absent: pay later,
            // order cancel and take orders are on, the rest off.
            bool payment = false, payLater = true, orderCancel = true, allOrders = false,
                takeOrders = true,
                cleanTables = false, manageCleaning = false;
            // An exception part way through keeps the values already read and the defaults for the
            // rest.
            try
            {
                var blob = await ScalarAsync("SELECT `moredetails` FROM `staff_register` WHERE `idstaff_register`='"
                    + Es(staffId) + "' LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(blob))
                {
                    var d = JObject.Parse(blob);
                    payment = (bool?) d["payment"] ?? payment;
                    // The JSON key is the BillActionPayLater constant, the same value HandleAsync
                    // matches as a route segment.
                    payLater = (bool?) d[BillActionPayLater] ?? payLater;
                    orderCancel = (bool?) d["OrderCancel"] ?? orderCancel;
                    allOrders = (bool?) d["AllOrders"] ?? allOrders;
                    takeOrders = (bool?) d["TakeOrders"] ?? takeOrders;
                    cleanTables = (bool?) d["CleanTables"] ?? cleanTables;
                    manageCleaning = (bool?) d["ManageCleaning"] ?? manageCleaning;
                }
            } catch { /* keep defaults */ }
            bool foc = false;
            try
            {
                // FOC comes from the login's power record, not the staff blob; a missing login
                // row, power row, "sales" object or "foc" key all give false.
                var pwr = await ScalarAsync("SELECT p.`moredetails` FROM `login` l "
                    + "JOIN `powers` p ON p.`power`=l.`staff_power` WHERE l.`staff_id`='"
                    + Es(staffId) + "' LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(pwr))
                    foc = (bool?) JObject.Parse(pwr)["sales"]?["foc"] ?? false;
            } catch { }
            // The property names of this anonymous object are read back by name in
            // TablePowersForAsync and by the client, so renaming one changes both.
            return new
            {
                payment,
                payLater,
                orderCancel,
                allOrders,
                foc,
                takeOrders,
                cleanTables,
                manageCleaning,
            };
        }

        /// <summary>
        /// Round-trips the permission object through JObject to read three flags; the fallbacks
        /// repeat PermissionsForAsync's defaults.
        /// </summary>
        internal static async Task<TableServiceHelper.TableServicePowers> TablePowersForAsync(string userId)
        {
            var p = JObject.FromObject(await PermissionsForAsync(userId));
            return new TableServiceHelper.TableServicePowers(
                (bool?) p["takeOrders"] ?? true,
                (bool?) p["cleanTables"] ?? false,
                (bool?) p["manageCleaning"] ?? false);
        }

        /// <summary>
        /// Builds the login response with this user's permissions attached.
        /// </summary>
        private static async Task<object> SessionForAsync(string userId, string name, string role, int loginId,
            PelbeVanBranch branch, IReadOnlyCollection<PelbeVanBranch> allowed)
        {
            // With no branch, tokens carry branch id 1.
            var branchId = branch?.Id ?? 1;
            // Runs two database lookups (role label and permissions) before the tokens are issued.
            return new
            {
                user = new
                {
                    id = userId,
                    name,
                    role,
                    roleLabel = await RoleLabelAsync(userId),
                    loginDate = "",
                    clockIn = "",
                    clockOut = "",
                    roleKey = "",
                    clockedIn = true,
                    permissions = await PermissionsForAsync(userId),
                },
                accessToken = IssueToken(userId, name, role, "a", TimeSpan.FromHours(12), loginId, branchId),
                refreshToken = IssueToken(userId, name, role, "r", TimeSpan.FromDays(7), loginId, branchId),
                expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds(),
                branch = branch == null ? null : (object) BranchDto(branch),
                branches = allowed.Select(BranchDto).ToList(),
            };
        }

        /// <summary>
        /// Uses power unless it is blank, then job, lower-cased; the first matching word wins, so
        /// "admin manager" gives Admin and "head chef" gives Kitchen. Anything else, including
        /// empty input, is Waiter.
        /// </summary>
        internal static string MapRole(string power, string job)
        {
            var s = (string.IsNullOrWhiteSpace(power) ? job ?? "" : power).ToLowerInvariant();
            if (s.Contains("admin")) return "Admin";
            if (s.Contains("manager")) return "Manager";
            if (s.Contains("cash") || s.Contains("bill")) return "Cashier";
            if (s.Contains("kitchen") || s.Contains("chef") || s.Contains("cook")) return "Kitchen";
            return "Waiter";
        }

        /// Precise role title from the DB — never the coarse Admin/Cashier buckets.
        private static async Task<string> RoleLabelAsync(string userId)
        {
            try
            {
                // "user-login42" gives key "login42", looked up by login id "42"; "user-17" looks
                // up login by staff_id "17".
                var key = userId.StartsWith("user-", StringComparison.Ordinal) ? userId.Substring(5) : userId;
                string power = null;
                if (key.StartsWith("login", StringComparison.Ordinal))
                    power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `id`='"
                        + Es(key.Substring(5)) + "' LIMIT 1;");
                else
                    power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `staff_id`='"
                        + Es(key) + "' LIMIT 1;");
                // Only staff ids fall back to staff_register.job_staff; ids built from a login id
                // have no staff row to try.
                if (string.IsNullOrWhiteSpace(power) && !key.StartsWith("login", StringComparison.Ordinal))
                    power = await ScalarAsync("SELECT `job_staff` FROM `staff_register` WHERE `idstaff_register`='"
                        + Es(key) + "' LIMIT 1;");
                power = (power ?? "").Trim();
                // Only the first character is upper-cased: "head waiter" becomes "Head waiter"; no
                // value or any error gives "".
                return power.Length == 0 ? "" : char.ToUpperInvariant(power[0]) + power.Substring(1);
            }
            catch { return ""; }
        }

        /// staff_id → display name, short-cached so every order/bill payload labels waiters
        /// without a query per row.
        private static async Task<Dictionary<string, string>> StaffNamesAsync()
        {
            // The map lives in shared static fields for 60 seconds; callers receive the cached
            // instance itself, so changing it changes later results.
            if (_staffNameCache != null && (DateTime.UtcNow - _staffNameCacheAt).TotalSeconds < 60)
                return _staffNameCache;
            // Keys match case-insensitively.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in await QueryAsync(
                "SELECT `idstaff_register`,TRIM(CONCAT(`fname_staff`,' ',COALESCE(`lname_staff`,''))) AS `nm` FROM `staff_register`;",
                r => new { id = S(r, "idstaff_register"), nm = S(r, "nm") }))
                if (s.id.Length > 0 && s.nm.Length > 0) map[s.id] = s.nm;
            // Fallback for ids that exist only in `login` (no staff_register row).
            foreach (var l in await QueryAsync(
                "SELECT `id`,`staff_name` FROM `login`;",
                r => new { id = S(r, "id"), nm = S(r, "staff_name") }))
                if (l.id.Length > 0 && l.nm.Length > 0 && !map.ContainsKey(l.id)) map[l.id] = l.nm;
            // staff_register names win over login names for the same id, because the login pass
            // only fills absent keys.
            _staffNameCache = map;
            _staffNameCacheAt = DateTime.UtcNow;
            return map;
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Routes one request and returns an HTTP status with a JSON body. Order matters: auth
        /// routes and settings need no token, kiosk requests leave before the access-token check,
        /// and every remaining route runs after the token, audit identity, branch scope and current
        /// outlet rights are set up.
        /// </summary>
        public static async Task<(int status, string json)> HandleAsync(string method, string path, string query,
            string body, string authorization, string appKey = "restaurant", string devicePrintHeader = null)
        {
            // Records the device print header for this request before any routing.
            PwaDevicePrint.BeginRequest(devicePrintHeader);
            try
            {
            var jobcardsApp = string.Equals(appKey, "jobcards", StringComparison.OrdinalIgnoreCase);
            var stockAuditApp = string.Equals(appKey, "stockaudit", StringComparison.OrdinalIgnoreCase);
            var isKiosk = string.Equals(appKey, "kiosk", StringComparison.OrdinalIgnoreCase);
            // The right for this app key is stored before any branch check, since
            // PelbeVanBranchScope.Can(AppRight) below tests it.
            _appRight.Value = RightForApp(appKey);
            // "Bearer " is seven characters; a missing header or another scheme yields "", which
            // ValidateToken rejects.
            var bearer = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? authorization.Substring(7).Trim() : "";
            // /v1/{opaque id} remains opaque while /v1/auth/{authenticator} owns auth routes.
            var seg = path.Trim('/').Split('/');
            // "/v1/auth/pin-login" splits into ["v1","auth","pin-login"]; the first segment is not
            // checked.
            if (seg.Length >= 2 && seg[1] == "auth")
            {
                var authKind = seg.Length > 2 ? seg[2] : "";
                if (method == "POST" && authKind == "password-login") return await PasswordLogin(body);
                if (method == "POST" && authKind == "pin-login") return await PinLogin(body);
                if (method == "POST" && authKind == "qr-login") return await QrLogin(body);
                if (method == "POST" && authKind == "refresh") return await Refresh(body);
                if (method == "POST" && authKind == "branch") return await SwitchBranchAsync(bearer, body);
                // Logout keeps no server state; issued tokens stay valid until they expire.
                if (method == "POST" && authKind == "logout") return (204, "");
                // The staff list is served without any token.
                if (method == "GET" && authKind == "staff") return await StaffList();
                if (method == "GET" && authKind == "me")
                {
                    // Only an access token is accepted here, not a refresh token.
                    var me = ValidateToken(bearer, "a");
                    if (me == null) return Err(401, "Session expired");
                    var meId = (string) me["sub"] ?? "";
                    var (meBranch, meBranches, branchError) = await MeBranchesAsync(me);
                    if (branchError.HasValue) return branchError.Value;
                    return Ok(new
                    {
                        id = meId,
                        name = (string) me["name"],
                        role = (string) me["role"],
                        loginDate = "", clockIn = "", clockOut = "", roleKey = "", clockedIn = true,
                        permissions = await PermissionsForAsync(meId),
                        branch = meBranch,
                        branches = meBranches,
                    });
                }
                return Err(404, "Unknown auth endpoint");
            }
            // Settings are answered before authentication, chosen by app key.
            if (method == "GET" && path == "/v1/settings")
                return await (jobcardsApp
                    ? PwaJobcardApi.SettingsEndpoint()
                    : stockAuditApp
                        ? PwaStockAuditApi.SettingsEndpoint()
                        : isKiosk
                            ? KioskSettings()
                            : Settings());
            // Kiosk requests get the raw bearer string; no access-token check is made at this
            // level.
            if (isKiosk)
                return await KioskHandleAsync(method, path, seg, query, body, bearer);

            var claims = ValidateToken(bearer, "a");
            if (claims == null) return Err(401, "Unauthorized");
            // Replace strips every "user-" occurrence, so "user-17" becomes actor id "17".
            var actorId = ((string) claims["sub"] ?? "").Replace("user-", "");
            var actorName = (string) claims["name"] ?? "";
            // Ticket audit blob records who+which outlet is active. Must wrap every non-login
            // tablet action (all run under this single HandleAsync body); scope + live per-outlet
            // rights apply on every call.
            var (auditLoginId, rawBranch) = await AuditIdentityAsync(claims);
            var branchInt = rawBranch;
            // Three scopes are pushed in order: audit identity, a report filter limited to this
            // token's branch, then the rights map; the using blocks dispose them in reverse on
            // every return.
            using (PelbeVanAuditContext.Push(auditLoginId, branchInt))
            using (PelbeVanBranchScope.PushReport(-1, new[] { branchInt }))
            // Installs this login's per-outlet rights map (after the IN filter push) so every
            // route below honours each outlet's assigned rights.
            using (PelbeVanBranchScope.PushRights(await RightsMapAsync(auditLoginId)))
            {
                // The scope is warmed before Can reads it.
                await PelbeVanBranchScope.EnsureWarmAsync("");
                // Re-check the requested outlet against the login's CURRENT per-outlet grants —
                // not the (potentially hours-stale) allowed list embedded in their token. An
                // outlet access-right edit alone never invalidates an outstanding token, so
                // without this a tablet left signed in would read/write an outlet its login had
                // just been taken off; the 401 sends it back to sign in.
                if (!PelbeVanBranchScope.Can(AppRight))
                    return Err(401, "Your outlet access has changed — please sign in again.");

                // Exceptions inside the scopes become a 500 here, before the scopes are disposed;
                // the outer catch covers token parsing and scope setup.
                try
                {
                    // Jobcard and stock-audit apps bypass the restaurant routes but still pass the
                    // outlet check above.
                    if (jobcardsApp)
                        return await PwaJobcardApi.HandleAsync(method, path, seg, query, body, actorId, actorName);

                    if (stockAuditApp)
                        return await PwaStockAuditApi.HandleAsync(
                            method, path, seg, query, body, actorId, actorName);

                // The first matching route wins; exact paths compare the whole string, segment
                // routes compare counts, e.g. "/v1/orders/123" has three segments.
                if (method == "GET" && path == "/v1/floor-plan")
                    return await FloorPlan();
                if (method == "GET" && path == "/v1/floor-plan/revision")
                    return await FloorRevision();
                if (method == "GET" && path == "/v1/menu")
                    return await Menu();
                // The product id segment is URL-decoded before use, as are all id segments below.
                if (method == "PUT" && seg.Length == 5 && seg[1] == "menu" && seg[2] == "products" && seg[4] == "favorite")
                    return await MenuFavoriteEndpoint(Uri.UnescapeDataString(seg[3]), body);
                if (method == "GET" && path == "/v1/orders")
                    return await Orders(null);
                if (method == "GET" && seg.Length == 3 && seg[1] == "orders")
                    return await Orders(Uri.UnescapeDataString(seg[2]));
                // Writing to orders or bills needs the take-orders right; reads above stay open
                // so a restricted device can still see service state.
                if (method != "GET" && seg.Length >= 2
                    && (seg[1] == "orders" || seg[1] == "bills")
                    && !(await TablePowersForAsync("user-" + actorId)).TakeOrders)
                    return Err(403, "You don't have permission to take orders.");
                // Write routes on orders and bills reach this point only after the take-orders
                // check above.
                if (method == "POST" && path == "/v1/orders")
                    return await OrderCreateEndpoint(body, actorId, actorName);
                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "items")
                    return await OrderAddItemsEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "PATCH" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "status")
                    return await OrderStatusEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "cancel")
                    return await OrderCancelEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                // The route segment is the KioskModeTable constant.
                if (method == "PATCH" && seg.Length == 4 && seg[1] == "orders" && seg[3] == KioskModeTable)
                    return await OrderChangeTableEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "GET" && path == "/v1/payment/banks")
                    return await PaymentBanksEndpoint();

                if (method == "GET" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "payment-methods")
                    return await OrderPaymentMethodsEndpoint(Uri.UnescapeDataString(seg[2]), actorId);

                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "bill")
                    return await BillFromOrder(Uri.UnescapeDataString(seg[2]), actorId, actorName, body);

                // The route segment is the BillActionPayLater constant, the same value read as a
                // permission key.
                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == BillActionPayLater)
                    return await OrderPayLaterEndpoint(Uri.UnescapeDataString(seg[2]), actorId, actorName);

                if (method == "GET" && path == "/v1/bills")
                    return await Bills(null);
                if (method == "GET" && seg.Length == 3 && seg[1] == "bills")
                    return await Bills(Uri.UnescapeDataString(seg[2]));

                if (method == "POST" && seg.Length == 4 && seg[1] == "bills" && seg[3] == "items")
                    return await PayLaterEditEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);

                // Settlement moves money and writes accounting entries: PayLater is the only
                // bill the PWA settles, and the desktop cashier owns the rest.
                if (method == "POST" && seg.Length == 4 && seg[1] == "bills" && seg[3] == "settle")
                    return Err(501, "Settlement moves money and accounting entries — settle this bill at the PelbeVan desktop cashier.");

                // Table status changes have no take-orders check; only orders and bills are gated.
                if (method == "PATCH" && seg.Length == 4 && seg[1] == "tables" && seg[3] == "status")
                    return await TableStatusEndpoint(Uri.UnescapeDataString(seg[2]), body);

                if (method == "PATCH" && seg.Length == 4 && seg[1] == "tables" && seg[3] == "service")
                    return await TableServiceEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "GET" && seg.Length == 5 && seg[1] == "tables" && seg[3] == "service" && seg[4] == "history")
                    return await TableServiceHistoryEndpoint(Uri.UnescapeDataString(seg[2]));

                if (method == "POST" && path == "/v1/print")
                    return await PrintEndpoint(body);
                // The device print job and ack routes run synchronously and receive the raw query
                // string.
                if (method == "GET" && path == "/v1/print/device")
                    return DevicePrintJobsEndpoint(query);
                if (method == "POST" && path == "/v1/print/device/ack")
                    return DevicePrintAckEndpoint(query, body);
                if (method == "GET" && path == "/v1/print/device/settings")
                    return await DevicePrintSettingsGet(query);
                if (method == "PUT" && path == "/v1/print/device/settings")
                    return await DevicePrintSettingsPut(query, body);
                // A missing "q" parameter passes null.
                if (method == "GET" && path == "/v1/customers")
                    return await Customers(GetQueryParam(query, "q"));
                if (method == "POST" && path == "/v1/customers")
                    return await CustomerCreate(body);
                if (method == "PATCH" && seg.Length == 3 && seg[1] == "customers")
                    return await CustomerUpdate(Uri.UnescapeDataString(seg[2]), body);
                if (method == "GET" && path == "/v1/settings")
                    return await Settings();
                if (method == "PATCH" && path == "/v1/settings")
                    return Err(501, "Restaurant settings are managed on PelbeVan desktop.");
                if (method == "POST" && path == "/v1/manager-password/verify")
                    return await ManagerPasswordVerifyEndpoint(body);
                // Notifications are answered with an empty list, and posts to them with 204.
                if (method == "GET" && path == "/v1/notifications")
                    return Ok(Array.Empty<object>());
                if (method == "POST" && seg.Length >= 3 && seg[1] == "notifications")
                    return (204, "");
                if (method == "POST" && path == "/v1/sync/push")
                    return await SyncPush(body, actorId, actorName);
                if (method == "GET" && path == "/v1/sync/pull")
                    return await SyncPull();

                    // Falls through to 404 with the requested path in the message.
                    return Err(404, "Unknown endpoint " + path);
                }
                catch (Exception ex)
                {
                    // The exception message is returned as the response body.
                    return Err(500, ex.Message);
                }
            }
            }
            catch (Exception ex)
            {
                return Err(500, ex.Message);
            }
        }

        /// <summary>
        /// Returns the first value whose decoded name matches, else null; parts with no '=' or an
        /// empty name are skipped. "?q=ann+lee&amp;x=1" with name "q" gives "ann lee"; '+' is
        /// replaced before unescaping, so "%2B" still yields '+'.
        /// </summary>
        internal static string GetQueryParam(string query, string name)
        {
            if (string.IsNullOrEmpty(query)) return null;
            foreach (var part in query.TrimStart('?').Split('&'))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) continue;
                if (Uri.UnescapeDataString(part.Substring(0, eq)) != name) continue;
                return Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        #endregion

        #region Responses

        /// <summary>
        /// Ok uses the shared Json settings; Err always serializes a plain {"message": ...} object.
        /// </summary>
        internal static (int, string) Ok(object o) => (200, JsonConvert.SerializeObject(o, Json));
        internal static (int, string) Err(int status, string message) => (status,
            JsonConvert.SerializeObject(new { message }));

        #endregion

        #region Auth + bootstrap

        /// <summary>
        /// A body that is not JSON throws, and HandleAsync's outer catch answers 500.
        /// </summary>
        private static async Task<(int status, string json)> PasswordLogin(string body)
        {
            var req = JObject.Parse(body);
            var username = (string) req["username"] ?? "";
            var password = (string) req["password"] ?? "";
            var users = await QueryAsync("SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`username`,`pwd`,`Au`,`log_v` FROM `login` WHERE `username`='" + Es(username) + "' LIMIT 1;", r => new
            {
                id = S(r, "id"),
                name = S(r, "staff_name"),
                power = S(r, "staff_power"),
                staffId = S(r, "staff_id"),
                pwd = S(r, "pwd"),
                au = S(r, "Au"),
                logV = S(r, "log_v"),
            });
            // v2 → decrypt the stored `pwd`; otherwise `pwd` is compared as stored.
            if (users.Count == 0
                || (users[0].logV == "v2"
                    ? ZendeRixHelper.Decrypt(users[0].pwd, "REPLACE_WITH_PASSWORD_KEY") != password
                    : users[0].pwd != password))
                return Err(401, "Invalid username or password");

            var u = users[0];
            // The subject is "user-" plus the staff id, or "user-login" plus the login id when no
            // staff is linked, the form RoleLabelAsync recognises; the role comes from power and
            // Au together, and a non-numeric login id becomes 0.
            return await SignInAsync("user-" + (string.IsNullOrWhiteSpace(u.staffId) ? "login" + u.id : u.staffId),
                u.name, MapRole(((u.power ?? "") + " " + (u.au ?? "")), null),
                int.TryParse(u.id, out var lid) ? lid : 0, req);
        }

        /// <summary>
        /// PINs shorter than four characters are refused before any query; the PIN is matched
        /// against $.pwaPin in the login's moredetails JSON, and the first matching row wins.
        /// </summary>
        private static async Task<(int status, string json)> PinLogin(string body)
        {
            var req = JObject.Parse(body);
            var pin = (string) req["pin"] ?? "";
            if (pin.Length < 4) return Err(401, "Invalid PIN");
            var users = await QueryAsync("SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`Au` FROM `login` WHERE `moredetails`->>'$.pwaPin'='"
                + Es(pin) + "' LIMIT 1;", r => new { id = S(r, "id"), name = S(r, "staff_name"), power = S(r, "staff_power"), staffId = S(r, "staff_id"), au = S(r, "Au") });
            if (users.Count == 0) return Err(401, "PIN login is not set up in PelbeVan — sign in with password or QR badge");
            var u = users[0];
            return await SignInAsync("user-" + (string.IsNullOrWhiteSpace(u.staffId) ? "login" + u.id : u.staffId),
                u.name, MapRole(((u.power ?? "") + " " + (u.au ?? "")), null),
                int.TryParse(u.id, out var lid) ? lid : 0, req);
        }

        /// <summary>
        /// Signs in with a PelbeVan staff badge (<c>PELBEVAN-QR-user-{staff_id}-{hash}</c>). Verifies
        /// the badge token, then authenticates as that staff member.
        /// </summary>
        private static async Task<(int status, string json)> QrLogin(string body)
        {
            // Takes the staff id between the prefix and the last dash, so ids containing dashes
            // survive. Since the prefix ends with a dash, a token with no further dash or an empty
            // id gives lastDash at or below prefix.Length and is refused.
            var req = JObject.Parse(body);
            var token = ((string) req["qrToken"] ?? "").Trim();
            const string prefix = "PELBEVAN-QR-user-";
            if (!token.StartsWith(prefix, StringComparison.Ordinal)) return Err(401, "Invalid QR badge");
            var lastDash = token.LastIndexOf('-');
            if (lastDash <= prefix.Length) return Err(401, "Invalid QR badge");
            var staffId = token.Substring(prefix.Length, lastDash - prefix.Length);
            // The expected badge is regenerated from the staff id and compared as a whole string.
            if (!ZendeRixHelper.GenerateStaffBadgeToken(staffId).Equals(token, StringComparison.Ordinal))
                return Err(401, "QR badge check failed");
            var staff = await QueryAsync("SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff`,`status` FROM `staff_register` WHERE `idstaff_register`='"
                + Es(staffId) + "' LIMIT 1;", r => new
                {
                    id = S(r, "idstaff_register"),
                    name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(),
                    job = S(r, "job_staff"),
                    status = S(r, "status"),
                });
            // The staff status must be exactly "Active".
            if (staff.Count == 0 || staff[0].status != "Active") return Err(401, "Staff not found or inactive");
            var s = staff[0];
            var power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `staff_id`='" + Es(staffId) + "' LIMIT 1;");
            var userId = "user-" + s.id;
            // Uses the login's power when there is one, otherwise the staff job title.
            var role = MapRole(power, s.job);
            var loginId = await LoginIdForSubjectAsync(userId);
            return await SignInAsync(userId, s.name, role, loginId, req);
        }

        /// <summary>
        /// Only a refresh token is accepted; an access token fails the type check.
        /// </summary>
        private static async Task<(int status, string json)> Refresh(string body)
        {
            var req = JObject.Parse(body);
            var claims = ValidateToken((string) req["refreshToken"], "r");
            if (claims == null) return Err(401, "Session expired, please sign in again");
            return await RefreshWithBranchAsync(claims);
        }

        /// <summary>
        /// Lists active staff by first name, without a token; roles come from job titles only.
        /// </summary>
        private static async Task<(int status, string json)> StaffList()
        {
            var rows = await QueryAsync("SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff` FROM `staff_register` WHERE `status`='Active' ORDER BY `fname_staff`;", r => new
            {
                id = "user-" + S(r, "idstaff_register"),
                name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(),
                role = MapRole(null, S(r, "job_staff")),
                loginDate = "", clockIn = "", clockOut = "", roleKey = "", clockedIn = true,
            });
            return Ok(rows);
        }

        /// <summary>
        /// The revision is "maxUpdated.count:maxOrderId", e.g. "T.12:345"; any change in table
        /// bookings or a new order changes it, and a failure returns an empty revision.
        /// </summary>
        private static async Task<(int, string)> FloorRevision()
        {
            try
            {
                // COUNT() catches add/remove (max id may not move); max(updated_at) catches
                // rename / move / merge.
                var bookings = await ScalarAsync(
                    "SELECT CONCAT(COALESCE(MAX(UNIX_TIMESTAMP(`updated_at`)),0),'.',COUNT(*))"
                    + " FROM `service_booking` WHERE `BookingType`='Table'"
                    + PelbeVanBranchScope.And("`outlet_id`") + ";");
                // Orders are not branch-filtered; only the booking part uses the outlet clause.
                var orders = await ScalarAsync("SELECT COALESCE(MAX(`id`),0) FROM `orders`;");
                return Ok(new { revision = bookings + ":" + orders });
            }
            catch { return Ok(new { revision = "" }); }
        }

        /// <summary>
        /// With a branch id the floor mode for that branch selects the SQL; without one null is
        /// passed.
        /// </summary>
        private static async Task<FloorLabels> LoadFloorLabelsAsync(int? branchId = null) =>
            new FloorLabels(await ScalarAsync(
                OutletFloors.SelectSql(branchId is int b ? OutletFloors.ModeFor(b) : null)));

        #endregion
    }
}
