/*
 * Provides the shared plumbing of a PWA API in two static classes. The first handles signed access
 * tokens, login and outlet (branch) resolution backed by cached rights lookups, and MySQL helpers
 * that open one connection per call from the connection string picked by ConnString. Sign-in,
 * refresh, outlet switch and the current-user outlet query all go through BranchesForLoginAsync.
 * That method reports either legacy mode (no outlets, or a failed lookup) or the outlets the login
 * may use for the app's right. Write helpers apply the audit context before the statement and send
 * it to the sync log afterwards. PwaDevicePrint turns a per-request print-choice header into an
 * AsyncLocal context, renders KOTs and bills in the background one at a time, and queues them in
 * memory per device for the browser to poll and acknowledge.
 */
using System.Data;
using System.Threading;
using System.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper;

// Reusable PWA/API Server for the PelbeVan Ordering PWA — shared by PelbeVan_POS (desktop) and PelbeVan_Kiosk (packaged).
// Serves the PWA as static files and exposes /api/* backed by the PelbeVan MySQL database.
//
// All DB access goes through a pooled MySqlConnection (connection string from ConnectionStringProvider, else the
// current AppInfo DB profile).
public static partial class PwaApiServer
{
    /// <summary>
    /// Sent as the code field of every 409 response that BranchRequired builds, next to the list of
    /// outlets to choose from.
    /// </summary>
    const string BranchRequiredCode = "branch_required";

    static Dictionary<string, string> _staffNameCache;
    static DateTime _staffNameCacheAt = DateTime.MinValue;

    const string BookingTypesTable = "Table";
    const string OrderMode = "PosOrder";
    const string OrderModes = "('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder')";
    public const string PwaEventBusType = "PwaOrder";
    public const string PwaHistoryMode = "PWA:Event";
    public const string OpNewOrder = "order.new";
    public const string OpEditItems = "order.items";
    public const string OpBillRequest = "order.bill";
    public const string OpBillPaidLater = "order.paylater";
    public const string OpCancelOrder = "order.cancel";
    public const string OpChangeTable = "order.table";
    public const string OpTableCall = "table.call";
    const string PwaEventTables = "('orders','sales_items','kioskcall')";
    public const string BillActionPayLater = "paylater";
    public const string BillActionCash = "cash";
    /// <summary>
    /// Ends with "VALUES ", so callers append the row tuples, and each tuple must follow this
    /// column order.
    /// </summary>
    const string OrdersInsertPrefix =
        "INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES ";
    const string KioskTokenType = "k";
    const string KioskVia = "PelbeVan Kiosk";
    const string KioskModeCounter = "counter";
    const string KioskModeTable = "table";
    const string KioskCallTable = "kioskcall";
    const int KioskCallHistoryCap = 60;

    /// <summary>
    /// Reads the outlet claim "br". A missing, null, zero, negative or non-integer value gives
    /// outlet 1, so br=3 gives 3 and br=0 gives 1.
    /// </summary>
    internal static int TokenBranch(JObject token)
    {
        int? raw = null;
        try { raw = (int?)token["br"]; } catch { }
        return raw is null || raw <= 0 ? 1 : raw.Value;
    }

    /// <summary>
    /// Maps a token subject to a login id. A leading "user-" is stripped, and "login&lt;n&gt;" is
    /// parsed with no database call: "user-login42" gives 42, while "user-login", "loginX" and an
    /// empty subject give 0. Any other staff name is looked up and cached per connection string.
    /// </summary>
    internal static async Task<int> LoginIdForSubjectAsync(string subject)
    {
        string staff = (subject ?? "").Trim();
        if (staff.StartsWith("user-", StringComparison.Ordinal))
            staff = staff.Substring(5);
        if (staff.Length == 0)
            return 0;
        if (staff.StartsWith("login", StringComparison.Ordinal))
        {
            return int.TryParse(staff.Substring(5), out int direct) && direct > 0 ? direct : 0;
        }

        string conn = ConnString;
        // The key includes the connection string, so the same staff name on two databases has
        // separate entries. The newline keeps the two parts from running together.
        string key = conn + "\n" + staff;
        if (_loginIdCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.FetchedUtc < LoginIdCacheLife)
            return hit.LoginId;

        // A lookup result of 0 (no login found) is cached like any other value, so an unknown
        // staff name is queried once per cache life.
        int loginId = 0;
        try { loginId = await PelbeVanBranches.LoginIdForStaffAsync(staff, conn); }
        catch { throw; /* a failed lookup is passed to the caller and never read as no outlet restriction */ }
        // Only a successful lookup is cached, until LoginIdCacheLife runs out.
        _loginIdCache[key] = (loginId, DateTime.UtcNow);
        return loginId;
    }

    /// <summary>
    /// A positive "lid" claim in the signed token wins. Tokens without one, or with 0, fall back to
    /// resolving the "sub" claim, which may query the database.
    /// </summary>
    internal static async Task<int> TokenLoginIdAsync(JObject token)
    {
        int? raw = null;
        try { raw = (int?)token["lid"]; } catch { }
        if (raw is > 0)
            return raw.Value;
        return await LoginIdForSubjectAsync((string)token["sub"]);
    }

    /// <summary>
    /// Builds the pair recorded for audit. A login id of 0 becomes null so no login is recorded,
    /// and a missing or unreadable "sid" gives staff 0.
    /// </summary>
    internal static async Task<(int? LoginId, int StaffId)> AuditIdentityAsync(JObject token)
    {
        int staffId = 0;
        try { staffId = (int?)token["sid"] ?? 0; } catch { }
        int loginId = await TokenLoginIdAsync(token);
        return (loginId > 0 ? (int?)loginId : null, staffId);
    }

    /// <summary>
    /// Only the Bearer scheme is read, in any case. Any other header, or none, passes an empty
    /// string to ValidateToken with type "a".
    /// </summary>
    internal static JObject ReadAccessToken(string authorization)
    {
        string raw = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization.Substring(7).Trim()
            : "";
        return ValidateToken(raw, "a");
    }

    /// <summary>
    /// Only the app key "stockaudit", in any case, maps to the Stock right. Every other key, null
    /// included, maps to Sell.
    /// </summary>
    internal static OutletRight RightForApp(string appKey) =>
        string.Equals(appKey, "stockaudit", StringComparison.OrdinalIgnoreCase)
            ? OutletRight.Stock
            : OutletRight.Sell;

    /// <summary>
    /// Falls back to Sell when _appRight holds no value.
    /// </summary>
    static OutletRight AppRight => _appRight.Value ?? OutletRight.Sell;

    internal static async Task<Dictionary<int, OutletRight>> RightsMapAsync(int? loginId)
    {
        // A null result means unrestricted. It is also returned when there is no login. When the
        // lookup throws, an empty map (no rights) is returned; failures are not cached.
        if (loginId is null or <= 0)
            return null;
        // Cached per connection string and login, in the same way as login ids.
        string conn = ConnString;
        string key = conn + "\n" + loginId.Value;
        // Item1 is the unrestricted flag, Item2 the map and Item3 the fetch time. A fresh
        // unrestricted entry gives null, just as the first call did.
        if (_rightsCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.Item3 < RightsCacheLife)
            return hit.Item1 ? null : hit.Item2;
        try
        {
            var (unrestricted, map) = await PelbeVanBranches.GetLoginOutletRightsAsync(loginId.Value, conn);
            _rightsCache[key] = (unrestricted, map, DateTime.UtcNow);
            return unrestricted ? null : map;
        }
        catch { return new Dictionary<int, OutletRight>(); }
    }

    /// <summary>
    /// Returns Legacy=true when no outlets exist or when anything throws, and callers then skip
    /// outlet checks. When outlets exist and loginId is 0 or less, every outlet is allowed.
    /// Otherwise only the outlets where the login holds AppRight are allowed.
    /// </summary>
    static async Task<LoginBranches> BranchesForLoginAsync(int loginId)
    {
        try
        {
            string conn = ConnString;
            var all = await PelbeVanBranches.ListAsync(false, conn);
            if (all.Count == 0)
                return new LoginBranches(true, new List<PelbeVanBranch>());
            if (loginId <= 0)
                return new LoginBranches(false, all);
            var allowed = await PelbeVanBranches.AllowedForLoginAsync(loginId, conn, AppRight);
            return new LoginBranches(false, allowed);
        }
        catch
        {
            return new LoginBranches(true, new List<PelbeVanBranch>());
        }
    }

    internal static object BranchDto(PelbeVanBranch b) => new { id = b.Id, code = b.Code, name = b.Name };

    /// <summary>
    /// Builds a 409 response carrying the message, the branch_required code and the outlets the
    /// user may pick, each as id, code and name.
    /// </summary>
    static (int, string) BranchRequired(IEnumerable<PelbeVanBranch> allowed, string message) =>
        (409, JsonConvert.SerializeObject(new
        {
            error = message,
            code = BranchRequiredCode,
            branches = allowed.Select(BranchDto)
        }, Json));

    /// <summary>
    /// Accepts "branchId" as a JSON integer or as text, so 7 and "7" both give 7. Null, a missing
    /// field or unparseable text such as "abc" give null. Zero and negative values are returned as
    /// read and rejected by callers.
    /// </summary>
    static int? RequestedBranchId(JObject req)
    {
        try
        {
            var raw = req["branchId"];
            if (raw is null || raw.Type == JTokenType.Null)
                return null;
            if (raw.Type == JTokenType.Integer)
                return (int?)raw;
            return int.TryParse(raw.ToString(), out int id) ? id : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Cases in order: legacy mode signs in with no outlet, and no allowed outlet gives 403.
    /// Exactly one allowed outlet is used even if another was requested. With several, the
    /// requested id must be among them, else a 409 with the list; a missing request also gives 409.
    /// </summary>
    static async Task<(PelbeVanBranch Branch, LoginBranches Choice, (int Status, string Json)? Err)>
        ResolveBranchAsync(int loginId, int? requested)
    {
        var ch = await BranchesForLoginAsync(loginId);
        if (ch.Legacy)
            return (null, ch, null);
        // The message names the right the app needs, as OutletRights.Describe gives it.
        if (ch.Allowed.Count == 0)
            return (null, ch, Err(403, "This user has no outlet with the " + OutletRights.Describe(AppRight) + " right — ask an admin to set its outlet access in PelbeVan (HRM ▸ Login Management)."));
        if (ch.Allowed.Count == 1)
            return (ch.Allowed[0], ch, null);
        if (requested is > 0)
        {
            var b = ch.Allowed.FirstOrDefault(x => x.Id == requested.Value);
            if (b != null)
                return (b, ch, null);
            return (null, ch, BranchRequired(ch.Allowed, "That outlet is not available to this user — choose another."));
        }
        return (null, ch, BranchRequired(ch.Allowed, "Choose the outlet to sign in to."));
    }

    /// <summary>
    /// Resolves the outlet from the body's branchId and passes the outlet and allowed list to
    /// SessionForAsync. A resolution error is returned unchanged.
    /// </summary>
    static async Task<(int Status, string Json)> SignInAsync(string userId, string name, string role,
        int loginId, JObject req)
    {
        var resolved = await ResolveBranchAsync(loginId, RequestedBranchId(req));
        if (resolved.Err is { } e)
            return e;
        PelbeVanBranch branch = resolved.Branch;
        LoginBranches ch = resolved.Choice;
        return Ok(await SessionForAsync(userId, name, role, loginId, branch, ch.Allowed));
    }

    /// <summary>
    /// Reissues a session for the token's login and outlet. Outside legacy mode the token's outlet
    /// must still be allowed, so removing a user's access to it forces a new sign-in through a 401.
    /// Missing claims default to empty text and to the role "Waiter".
    /// </summary>
    static async Task<(int Status, string Json)> RefreshWithBranchAsync(JObject t)
    {
        int loginId = await TokenLoginIdAsync(t);
        int br = TokenBranch(t);
        var ch = await BranchesForLoginAsync(loginId);
        PelbeVanBranch branch = null;
        if (!ch.Legacy)
        {
            branch = ch.Allowed.FirstOrDefault(b => b.Id == br);
            if (branch is null)
                return Err(401, "Your outlet access has changed — please sign in again.");
        }
        return Ok(await SessionForAsync((string)t["sub"] ?? "", (string)t["name"] ?? "",
            (string)t["role"] ?? "Waiter", loginId, branch, ch.Allowed));
    }

    /// <summary>
    /// Needs a valid access token and a positive branchId. In legacy mode only outlet 1 may be
    /// picked, which matches the default of TokenBranch. Otherwise the id must be in the allowed
    /// list. A body that is not JSON throws out of JObject.Parse.
    /// </summary>
    static async Task<(int Status, string Json)> SwitchBranchAsync(string bearer, string body)
    {
        var t = ValidateToken(bearer, "a");
        if (t is null)
            return Err(401, "Session expired");
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        int? want = RequestedBranchId(req);
        if (want is null or <= 0)
            return Err(400, "Choose an outlet.");
        int loginId = await TokenLoginIdAsync(t);
        var ch = await BranchesForLoginAsync(loginId);
        PelbeVanBranch branch = null;
        if (ch.Legacy)
        {
            if (want != 1)
                return Err(403, "That outlet is not available to this user.");
        }
        else
        {
            branch = ch.Allowed.FirstOrDefault(b => b.Id == want.Value);
            if (branch is null)
                return Err(403, "That outlet is not available to this user.");
        }
        return Ok(await SessionForAsync((string)t["sub"] ?? "", (string)t["name"] ?? "",
            (string)t["role"] ?? "Waiter", loginId, branch, ch.Allowed));
    }

    /// <summary>
    /// Gives the current outlet and the choices for the signed-in user. Legacy mode gives no
    /// outlets and no error, and a token outlet that is no longer allowed gives 401.
    /// </summary>
    static async Task<(object Current, object Branches, (int Status, string Json)? Err)> MeBranchesAsync(JObject t)
    {
        var ch = await BranchesForLoginAsync(await TokenLoginIdAsync(t));
        if (ch.Legacy)
            return (null, Array.Empty<object>(), null);
        var cur = ch.Allowed.FirstOrDefault(b => b.Id == TokenBranch(t));
        if (cur is null)
            return (null, Array.Empty<object>(), Err(401, "Your outlet access has changed — please sign in again."));
        return (BranchDto(cur), ch.Allowed.Select(BranchDto).ToList(), null);
    }

    /// <summary>
    /// Host-set delegates. ConnString uses this first one whenever it returns non-null, and
    /// FireFloorEvent calls FloorEventHandler when it is set.
    /// </summary>
    public static Func<string> ConnectionStringProvider { get; set; }
    public static Func<string> CounterPrefProvider { get; set; }
    public static Func<string, (int More, string LastError)> PrintRouteProvider { get; set; }
    public static Func<string, string, string, string, Task<bool>> LocalKotPrintHandler { get; set; }
    public static Func<string, string, string, string, Task<bool>> LocalMasterKotPrintHandler { get; set; }
    public static Func<string, string, string, Task<bool>> LocalBillPrintHandler { get; set; }
    public static Func<string, string, Task> FloorEventHandler { get; set; }

    /// <summary>
    /// Calls the handler without awaiting the task it returns and swallows synchronous exceptions,
    /// so a floor event never fails the request.
    /// </summary>
    static void FireFloorEvent(string eventName, string invoiceNo)
    {
        try { FloorEventHandler?.Invoke(eventName, invoiceNo); } catch { }
    }

    /// <summary>
    /// With a remote floor printer the KOT is queued on the print server. Otherwise the host's
    /// floor handler is called with the event name.
    /// </summary>
    static async Task RaiseFloorEventAsync(string eventName, string kotJobType, string invoiceNo)
    {
        if (SettingsModel._PelbevanSet.FloorPrinterIsRemote)
            await EnqueueFloorKotAsync(kotJobType, invoiceNo);
        else
            FireFloorEvent(eventName, invoiceNo);
    }

    /// <summary>
    /// Stops silently at each gate, in this order: master floor printing off, no invoice, no floor
    /// for the order, floor side off, event off. A floor with no print-server printer is logged
    /// instead. KOTFirst maps to AllOrder, KOTNew and KOTRunning to RunningOrder, and any other
    /// type, such as KOTCancel, to CancelOrder. All exceptions are swallowed.
    /// </summary>
    static async Task EnqueueFloorKotAsync(string kotJobType, string invoiceNo)
    {
        try
        {
            if (!SettingsModel._PelbevanSet.MasterFloorPrinter || string.IsNullOrEmpty(invoiceNo))
                return;
            string flr = await FloorPrintHelper.GetFloorNoAsync("orders", invoiceNo, "");
            if (string.IsNullOrEmpty(flr))
                return;
            if (!FloorPrintHelper.FloorSideOn(flr, true))
                return;
            FloorPrintEvent evt;
            switch (kotJobType)
            {
                case "KOTFirst": evt = FloorPrintEvent.AllOrder; break;
                case "KOTNew":
                case "KOTRunning": evt = FloorPrintEvent.RunningOrder; break;
                default: evt = FloorPrintEvent.CancelOrder; break;
            }
            if (!FloorPrintHelper.EventOn(evt, flr, true))
                return;
            int remoteId = PrintBulid.GetFloorPrinterRemoteId(flr);
            if (remoteId <= 0)
            {
                await LogKotAsync(invoiceNo,
                    $"Floor {flr} {kotJobType} not printed — no print-server printer is assigned to that floor " +
                    "(Settings > Print > Floor Printers).");
                return;
            }
            // The order's own invoicetype becomes the reference mode. A missing row or empty type
            // uses PosOrder.
            string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            if (string.IsNullOrEmpty(refMode))
                refMode = OrderMode;
            // Cancel and void KOTs use the OrderCancel format, and every other type uses Order.
            bool isCancelKot = kotJobType is "KOTCancel" or "KOTVoid";
            string billFormat = isCancelKot ? "OrderCancel" : "Order";
            await PrintQueueHelper.EnqueueAsync(remoteId, kotJobType, "orders", invoiceNo,
                billFormat, "", refMode, flr);
            await LogKotAsync(invoiceNo,
                $"Floor {flr} {kotJobType} queued to the print server ({billFormat}/{refMode}).");
        }
        catch { }
    }

    /// <summary>
    /// Keeps the token signing key in a file under local application data. A file that decodes from
    /// Base64 to exactly 32 bytes is reused; otherwise 32 new random bytes are written over it. If
    /// the file cannot be written, a random key is still returned but not stored, so the next start
    /// makes a different one.
    /// </summary>
    static byte[] LoadOrCreateTokenKey()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan");
            string keyFile = Path.Combine(dir, "pwa-token.key");
            if (File.Exists(keyFile))
            {
                try
                {
                    var k = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
                    if (k.Length == 32)
                        return k;
                }
                catch { }
            }
            var key = RandomNumberGenerator.GetBytes(32);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(keyFile, Convert.ToBase64String(key));
            return key;
        }
        catch { return RandomNumberGenerator.GetBytes(32); }
    }

    /// <summary>
    /// Order of choice: the host provider's value when non-null (an empty string counts), then the
    /// host-scope resolver when HostScopeKey is set. Failing both, it uses the saved MySQL settings
    /// with fixed overrides: zero dates converted, user variables allowed, 10 s connect and 30 s
    /// command timeouts, and at most 8 pooled connections. It is read on every call.
    /// </summary>
    static string ConnString
    {
        get
        {
            var fromDesktop = ConnectionStringProvider?.Invoke();
            if (fromDesktop is not null)
                return fromDesktop;
            if (PelbevanPref.HostScopeKey is not null)
                return PelbeVanDb.ResolveConnectionString(null);
            var ms = SettingsModel._mySql.MysqlTemp.ShallowCopy();
            ms.ConvertZeroDatetime = true;
            ms.AllowUserVariables = true;
            ms.ConnectTimeout = 10;
            ms.CommandTimeout = 30;
            ms.MaxPoolSize = 8;
            return PelbeVanSettingsHelper.makeConnectionString(ms, true);
        }
    }

    /// <summary>
    /// Escapes backslashes before single quotes, so the backslash added for a quote is not doubled
    /// again. For example, it's becomes it\'s and a\' becomes a\\\'. Null gives an empty string.
    /// </summary>
    internal static string Es(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Opens a new connection for each call. The audit context is applied only when IsWrite says
    /// the statement writes, and rows are mapped in reader order.
    /// </summary>
    internal static async Task<List<T>> QueryAsync<T>(string sql, Func<MySqlDataReader, T> map)
    {
        var list = new List<T>();
        var connString = ConnString;
        using var conn = new MySqlConnection(connString);
        await conn.OpenAsync();
        if (PelbeVanAuditContext.IsWrite(sql))
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
        using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Returns the first column of the first row as text. No row, SQL NULL and a null ToString all
    /// give "".
    /// </summary>
    internal static async Task<string> ScalarAsync(string sql)
    {
        var connString = ConnString;
        using var conn = new MySqlConnection(connString);
        await conn.OpenAsync();
        if (PelbeVanAuditContext.IsWrite(sql))
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
        using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v is DBNull ? "" : v.ToString() ?? "";
    }

    /// <summary>
    /// throwOnError false: a failed statement returns 0 instead of throwing (best-effort writes such as
    /// print-queue rows). backupSource: the statement puts back earlier rows (an undo); it goes to the
    /// sync log even when addToSync is false, so other PCs restore the same rows. watched: the statement
    /// changes rows other PCs watch for changes (the item master); it too always goes to the sync log.
    /// </summary>
    internal static async Task<int> ExecAsync(string sql, bool addToSync = true, bool throwOnError = true, bool backupSource = false, bool watched = false)
    {
        // The same connection string is used for the statement and for its sync-log entry.
        var connString = ConnString;
        int affected;
        try
        {
            using (var conn = new MySqlConnection(connString))
            {
                await conn.OpenAsync();
                // Applied to every statement here, without the IsWrite check the read helpers
                // make.
                await PelbeVanAuditContext.ApplyAsync(conn, connString);
                using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
                affected = await cmd.ExecuteNonQueryAsync();
            }
        }
        catch when (!throwOnError)
        {
            // A failed statement returns 0 before the sync step, so nothing reaches the sync log
            // for it.
            return 0;
        }
        // Logged only after the statement has run. A failure inside LogToSyncAsync is outside the
        // try, so it propagates even when throwOnError is false.
        if (addToSync || backupSource || watched)
            await PelbeVanDb.LogToSyncAsync(sql, connString);
        return affected;
    }

    /// <summary>
    /// The manager-password rule of the organisation rules (pelbevan_pref 'OrgRules'): whether the
    /// password is asked for, and the stored (encrypted) password. Unreadable rules: not asked.
    /// </summary>
    static async Task<(bool, string)> ManagerPasswordAsync()
    {
        // Uses the newest OrgRules row that holds valid JSON. AllowMngrPass must be exactly true,
        // so a missing or false value means not asked, and a missing MngrPass gives "".
        try
        {
            string json = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='OrgRules' AND JSON_VALID(`moredetails`) ORDER BY `id` DESC LIMIT 1;");
            if (string.IsNullOrWhiteSpace(json))
                return (false, "");
            var rules = JObject.Parse(json);
            return ((bool?)rules["AllowMngrPass"] == true, (string)rules["MngrPass"] ?? "");
        }
        catch { return (false, ""); }
    }

    /// <summary>
    /// Overload with no verify step and no statement after it.
    /// </summary>
    internal static Task ExecTransactionAsync(string sql, string syncSql)
    {
        return ExecTransactionAsync(sql, syncSql, null, null);
    }

    /// <summary>
    /// Runs sql, then verify, then afterVerifySql in one transaction on one connection, and commits
    /// only if all three finish. An exception at any step leaves the transaction uncommitted when
    /// it is disposed. syncSql, not sql, goes to the sync log, and only after the commit. Commands
    /// get 300 s timeouts.
    /// </summary>
    internal static async Task ExecTransactionAsync(
        string sql,
        string syncSql,
        Func<MySqlConnection, MySqlTransaction, Task> verify,
        string afterVerifySql)
    {
        var connString = ConnString;
        using (var conn = new MySqlConnection(connString))
        {
            await conn.OpenAsync();
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
            using (var tx = await conn.BeginTransactionAsync())
            {
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    using var cmd = new MySqlCommand(sql, conn, tx) { CommandTimeout = 300 };
                    await cmd.ExecuteNonQueryAsync();
                }
                // verify gets the open connection and transaction, so its reads see the first
                // statement's uncommitted changes. A throw from it stops afterVerifySql and the
                // commit.
                if (verify != null)
                    await verify(conn, tx);
                if (!string.IsNullOrWhiteSpace(afterVerifySql))
                {
                    using var cmd = new MySqlCommand(afterVerifySql, conn, tx) { CommandTimeout = 300 };
                    await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
        }
        if (!string.IsNullOrWhiteSpace(syncSql))
            await PelbeVanDb.LogToSyncAsync(syncSql, connString);
    }

    /// <summary>
    /// Same as QueryAsync, but with a command timeout in seconds chosen by the caller.
    /// </summary>
    internal static async Task<List<T>> QueryLongAsync<T>(string sql, Func<MySqlDataReader, T> map, int timeoutSeconds)
    {
        var list = new List<T>();
        var connString = ConnString;
        using var conn = new MySqlConnection(connString);
        await conn.OpenAsync();
        if (PelbeVanAuditContext.IsWrite(sql))
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
        using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = timeoutSeconds };
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(map(r));
        return list;
    }

    internal static string S(MySqlDataReader r, string col) => r[col] is DBNull ? "" : r[col].ToString() ?? "";
    internal static double D(MySqlDataReader r, string col) => r[col] is DBNull ? 0 : Convert.ToDouble(r[col]);

    /// <summary>
    /// Token format is Base64(JSON claims) + "." + uppercase hex HMAC-SHA256 of the Base64 text
    /// (not of the JSON) under TokenKey. exp is Unix time in milliseconds; lid defaults to 0 and br
    /// to 1.
    /// </summary>
    static string IssueToken(string userId, string name, string role, string type,
        TimeSpan life, int loginId = 0, int branchId = 1)
    {
        var exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeMilliseconds();
        string claims = JsonConvert.SerializeObject(new { sub = userId, name, role, typ = type, exp, lid = loginId, br = branchId });
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claims));
        using var hmac = new HMACSHA256(TokenKey);
        string sig = Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)));
        return payload + "." + sig;
    }

    /// <summary>
    /// Parses the header the same way as ReadAccessToken, and both outputs stay "" when the token
    /// fails. Replace drops every "user-" in the subject, so "user-12" gives "12".
    /// </summary>
    internal static bool IsAccessTokenValid(string authorization, out string actorId, out string actorName)
    {
        actorId = "";
        actorName = "";
        string raw = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : "";
        var t = ValidateToken(raw, "a");
        if (t is null)
            return false;
        actorId = ((string)t["sub"] ?? "").Replace("user-", "");
        actorName = (string)t["name"] ?? "";
        return true;
    }
}

    /// <summary>
    /// Remote cashier-bill print (PWA cashier side). Bills and KOTs are rendered to PDF
    /// and queued per device; the browser pulls the jobs and prints them on its own printer.
    /// The per-printer/paper/copies choice lives in the cashier's own browser; this
    /// class only brokers (and normalises) it via a per-request header.
    /// </summary>
    public static class PwaDevicePrint
    {
        /// <summary>Print-choice JSON the browser sends on every API request.</summary>
        public const string HeaderName = "X-PelbeVan-Device-Print";

        /// <summary>Unconfirmed jobs kept per cashier.</summary>
        private const int MaxJobsPerDevice = 20;

        /// <summary>Beyond this the phone printer chokes.</summary>
        private const int MaxPagesPerJob = 12;

        /// <summary>
        /// These kind names are also the header keys BeginRequest reads.
        /// </summary>
        public const string KindKot = "kot";
        public const string KindInvoice = "invoice";
        public const string KindPayLater = "paylater";

        /// <summary>
        /// Desktop-side autoprint switches live in pelbevan_pref under this mode, one
        /// JSON object payload keyed by the device (cashier) id.
        /// </summary>
        private const string PrefMode = "PwaDevicePrint";

        /// <summary>
        /// The print choice of the current request, or null when it asked for none.
        /// </summary>
        public static RequestContext Current => _current.Value;

        /// <summary>
        /// Parses a header such as "id=till-01;kot=1;invoice=yes;width=384;copies=2". The context
        /// is cleared first, so a request without a usable header never keeps an earlier choice.
        /// Keys ignore case, a repeated key keeps its last value, and parts with no "=" or a
        /// leading "=" are skipped. A width outside 128–2048 keeps 576, and copies outside 1–5 keep
        /// 1. A context is set only for a non-empty id with at least one kind on.
        /// </summary>
        public static void BeginRequest(string header)
        {
            _current.Value = null;
            if (string.IsNullOrWhiteSpace(header)) return;
            try
            {
                var p = new DevicePrefs();
                foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.IndexOf('=');
                    if (kv <= 0) continue;
                    var k = part.Substring(0, kv).Trim().ToLowerInvariant();
                    var v = part.Substring(kv + 1).Trim();
                    switch (k)
                    {
                        case "id": p.DeviceId = v; break;
                        case KindKot: p.Kot = IsOn(v); break;
                        case KindInvoice: p.Invoice = IsOn(v); break;
                        case KindPayLater: p.PayLater = IsOn(v); break;
                        case "width":
                            if (int.TryParse(v, out var w) && w >= 128 && w <= 2048)
                                p.DotWidth = w;
                            break;
                        case "copies":
                            if (int.TryParse(v, out var c) && c >= 1 && c <= 5)
                                p.Copies = c;
                            break;
                    }
                }
                if (p.DeviceId.Length == 0 || !p.Any) return;
                _current.Value = new RequestContext { Prefs = p };
            }
            catch
            {
                // Unparseable choice = no device print.
            }
        }

        /// <summary>
        /// Only "1", "true" and "yes" (in any case) switch a kind on. Anything else, such as "on",
        /// leaves it off.
        /// </summary>
        private static bool IsOn(string v) =>
            v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                     || v.Equals("yes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Records the invoice number a save assigned, for the current request.
        /// </summary>
        public static void ReportSavedInvoice(string invoiceNo)
        {
            // With no context the number is dropped. Blank numbers are ignored, and others are
            // trimmed.
            var ctx = _current.Value;
            if (ctx != null && !string.IsNullOrWhiteSpace(invoiceNo))
                ctx.SavedInvoiceNo = invoiceNo.Trim();
        }

        /// <summary>
        /// Device id is a free-form device-stored string: bound the length and keep it
        /// printable so a stray header can't spray arbitrary text into memory/logs.
        /// No space — it's one header token.
        /// </summary>
        private static bool IsSafeDeviceId(string id) =>
            !string.IsNullOrEmpty(id) && id.Length <= 64
            && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

        /// <summary>
        /// The saved desktop-side settings for ONE device (cashier) as compact JSON,
        /// or null when this device has never been configured.
        /// </summary>
        public static async Task<string> LoadDeviceSettingsAsync(string deviceId)
        {
            // Needs 1–64 characters of ASCII letters, digits, '-' and '_', so "till-01" passes and
            // "till 01" gives null.
            if (!IsSafeDeviceId(deviceId)) return null;
            try
            {
                // Reads the newest row of this mode. The device's entry is returned as compact
                // JSON only when it is an object; a missing entry, invalid JSON or any error gives
                // null.
                var raw = await PwaApiServer.ScalarAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='" + PrefMode +
                    "' ORDER BY `id` DESC LIMIT 1;");
                if (!ZendeRixHelper.IsValidJson(raw)) return null;
                var obj = JObject.Parse(raw);
                var mine = obj[deviceId] as JObject;
                return mine?.ToString(Formatting.None);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Upsert just this device's key into the shared JSON payload. UPDATE first
        /// (builds the key with JSON_SET, touching nothing else), INSERT only while
        /// the row doesn't exist yet.
        /// </summary>
        public static async Task<bool> SaveDeviceSettingsAsync(string deviceId, JObject settings)
        {
            if (!IsSafeDeviceId(deviceId)) return false;
            try
            {
                var payload = PwaApiServer.Es(settings.ToString(Formatting.None));
                // The id is double-quoted inside the JSON path, so till-01 gives $."till-01" and a
                // '-' does not break the path.
                var path = "$.\"" + deviceId + "\"";
                // Updates every row of this mode. A value that is not a JSON object is replaced by
                // a new object, and other devices' keys stay as they are.
                var n = await PwaApiServer.ExecAsync(
                    "UPDATE `pelbevan_pref` SET `moredetails`=JSON_SET(" +
                    "CASE WHEN JSON_VALID(`moredetails`) AND JSON_TYPE(`moredetails`)='OBJECT' THEN `moredetails` ELSE JSON_OBJECT() END," +
                    "'" + path + "',CAST('" + payload + "' AS JSON)) WHERE `mode`='" + PrefMode + "';", true);
                // No row was affected, so a row is created holding only this device's entry.
                if (n == 0)
                {
                    await PwaApiServer.ExecAsync(
                        "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES " +
                        "('" + PrefMode + "',JSON_OBJECT('" + PwaApiServer.Es(deviceId) + "',CAST('" + payload + "' AS JSON)));", true);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validate one cashier's settings body and return plain normalised values
        /// only (never the body as-is). Unsafe input never reaches the database.
        /// </summary>
        public static JObject SanitizeSettings(string body)
        {
            // Accepts the fields either under "settings" or at the top level. method is "system"
            // or else "bluetooth", and paper width is 58 or else 80. Copies are clamped to 1–5, so
            // 9 gives 5 and 0 gives 1, and text fields are cut to 128 characters. A field of the
            // wrong type, such as copies "x", throws and gives null, as does empty or non-JSON
            // input.
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return null;
                var root = JObject.Parse(body);
                var src = root["settings"] as JObject ?? root;
                string Text(string key, int max)
                {
                    var v = (string)src[key] ?? "";
                    return v.Length > max ? v.Substring(0, max) : v;
                }
                var method = ((string)src["method"] ?? "bluetooth").ToLowerInvariant();
                if (method != "system") method = "bluetooth";
                var width = (int?)src["paperWidthMm"] ?? 80;
                if (width != 58) width = 80;
                var copies = (int?)src["copies"] ?? 1;
                copies = Math.Clamp(copies, 1, 5);
                // Booleans missing from the input are off. updatedAt is local time with no offset.
                return new JObject
                {
                    ["enabled"] = (bool?)src["enabled"] ?? false,
                    ["method"] = method,
                    ["kot"] = (bool?)src["kot"] ?? false,
                    ["invoice"] = (bool?)src["invoice"] ?? false,
                    ["paylater"] = (bool?)src["paylater"] ?? false,
                    ["paperWidthMm"] = width,
                    ["copies"] = copies,
                    ["printerId"] = Text("printerId", 128),
                    ["printerName"] = Text("printerName", 128),
                    ["deviceName"] = Text("deviceName", 128),
                    ["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// PDF → PNG raster bridge. When nothing registers this, the PDF itself is sent.
        /// First argument is the PDF bytes, second the target image width in pixels; the
        /// lists are PNG bytes, one per page, in order.
        /// </summary>
        public static Func<byte[], int, Task<List<byte[]>>> PdfRasterizer { get; set; }

        /// <summary>
        /// Jobs older than this are removed by Sweep, whether or not they were acknowledged.
        /// </summary>
        private static readonly TimeSpan JobTtl = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Flows with the async request, so hooks called from that request's save path see its
        /// print choice.
        /// </summary>
        private static readonly AsyncLocal<RequestContext> _current = new AsyncLocal<RequestContext>();
        /// <summary>
        /// Guards _jobs and every list inside it. Device ids match without regard to case.
        /// </summary>
        private static readonly object _jobLock = new object();
        private static readonly Dictionary<string, List<DeviceJob>> _jobs =
            new Dictionary<string, List<DeviceJob>>(StringComparer.OrdinalIgnoreCase);

        // One bill at a time: a burst of saves must not render in parallel.
        private static readonly SemaphoreSlim _renderGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Defaults are every kind off, an empty id, 576 dots and one copy. BeginRequest fills them
        /// from the header.
        /// </summary>
        public sealed class DevicePrefs
        {
            public bool Kot;
            public bool Invoice;
            public bool PayLater;

            /// <summary>
            /// Any kind other than the three known ones, such as "cash", gives false.
            /// </summary>
            public bool Wants(string kind) => kind switch
            {
                KindKot => Kot,
                KindInvoice => Invoice,
                KindPayLater => PayLater,
                _ => false,
            };

            public bool Any => Kot || Invoice || PayLater;
            public string DeviceId = "";
            public int DotWidth = 576;
            public int Copies = 1;
        }

        public sealed class RequestContext
        {
            public DevicePrefs Prefs = new DevicePrefs();

            /// <summary>
            /// The invoice number assigned by a save during this request
            /// (see <see cref="ReportSavedInvoice"/>); empty when nothing was reported.
            /// </summary>
            public string SavedInvoiceNo = "";
        }

        public sealed class DeviceJob
        {
            /// <summary>
            /// 32 hex digits with no dashes. Ack matches it without regard to case.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
            public int Width;
            public string DeviceId = "";
            public string Kind = "";
            public string InvoiceNo = "";
            public string Title = "";

            /// <summary>"png" (one per page) or "pdf" (raster unavailable, printed as PDF).</summary>
            public string Format = "png";

            /// <summary>Sheets to deliver for this bill.</summary>
            public int Copies = 1;
            /// <summary>
            /// Base64 text, one entry per PNG page or per whole PDF document.
            /// </summary>
            public List<string> Pages = new List<string>();
            /// <summary>
            /// In UTC. Sweep compares against UTC, and JobsJson marks the time with Z.
            /// </summary>
            public DateTime CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sweeps expired jobs first, then appends. Past 20 jobs the oldest are dropped, so a 21st
        /// job removes the first.
        /// </summary>
        private static void Store(DeviceJob job)
        {
            lock (_jobLock)
            {
                Sweep();
                if (!_jobs.TryGetValue(job.DeviceId, out var list))
                    _jobs[job.DeviceId] = list = new List<DeviceJob>();
                list.Add(job);
                while (list.Count > MaxJobsPerDevice) list.RemoveAt(0);
            }
        }

        /// <summary>
        /// The caller must hold _jobLock. It removes jobs past JobTtl and drops devices whose list
        /// ends up empty; the keys are copied first because entries are removed during the loop.
        /// </summary>
        private static void Sweep()
        {
            var cutoff = DateTime.UtcNow - JobTtl;
            foreach (var id in _jobs.Keys.ToList())
            {
                var list = _jobs[id];
                list.RemoveAll(j => j.CreatedAt < cutoff);
                if (list.Count == 0) _jobs.Remove(id);
            }
        }

        /// <summary>
        /// Returns a copy of the list taken under the lock, so callers can enumerate it outside the
        /// lock. Jobs stay queued until Ack or expiry, and a blank id gives an empty list.
        /// </summary>
        public static List<DeviceJob> Peek(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return new List<DeviceJob>();
            lock (_jobLock)
            {
                Sweep();
                return _jobs.TryGetValue(deviceId, out var list) ? list.ToList() : new List<DeviceJob>();
            }
        }

        /// <summary>
        /// Removes the listed jobs of one device and returns how many were removed. Unknown ids are
        /// ignored, and a blank device id or an empty id list gives 0 without taking the lock.
        /// </summary>
        public static int Ack(string deviceId, IEnumerable<string> jobIds)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return 0;
            var ids = new HashSet<string>(jobIds ?? Enumerable.Empty<string>(),
                                          StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0) return 0;
            lock (_jobLock)
            {
                if (!_jobs.TryGetValue(deviceId, out var list)) return 0;
                var removed = list.RemoveAll(j => ids.Contains(j.Id));
                if (list.Count == 0) _jobs.Remove(deviceId);
                return removed;
            }
        }

        // ---- hooks from the desktop print path ----

        public static Task OfferKotAsync(string jobType, string invoiceNo, string billFormat, string refMode)
        {
            // Does nothing unless the request's header asked for KOTs and an invoice number is
            // given.
            var ctx = _current.Value;
            if (ctx == null || !ctx.Prefs.Wants(KindKot) || string.IsNullOrWhiteSpace(invoiceNo))
                return Task.CompletedTask;
            // The prefs are captured before the background task starts, so the job goes to the
            // device of the request that saved the order.
            var prefs = ctx.Prefs;
            // Picks a title per job type, and unknown types fall back to "KOT".
            var title = jobType switch
            {
                "KOTFirst" => "KOT",
                "KOTNew" => "Running order KOT",
                "KOTRunning" => "Running order KOT",
                "KOTCancel" => "Cancelled items KOT",
                "KOTVoid" => "Order cancelled KOT",
                _ => "KOT",
            };
            // Returns at once: rendering never holds up the save response.
            _ = Task.Run(async () =>
            {
                // Every device render shares this one-slot gate, so a KOT and a bill never render
                // at once. The release in finally frees the slot even after a failure.
                await _renderGate.WaitAsync();
                try
                {
                    var docs = new List<byte[]>();
                    // KOTFirst and KOTNew print added items, and KOTCancel and KOTVoid print
                    // cancelled ones. KOTRunning sets neither flag, and only KOTFirst passes true
                    // for the first-order argument.
                    var add = jobType == "KOTFirst" || jobType == "KOTNew";
                    var cancel = jobType == "KOTCancel" || jobType == "KOTVoid";
                    await cs.PrintBulid.PrintCoreKot(billFormat, "", "orders", invoiceNo,
                        true, null, "", null, refMode, add, cancel,
                        jobType == "KOTFirst", 0, "", false, docs);
                    await PublishAsync(prefs, KindKot, invoiceNo, title + " · " + invoiceNo, docs);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, because no caller awaits this task.
                    await LogAsync(invoiceNo, "device KOT render failed: " + ex.Message);
                }
                finally
                {
                    _renderGate.Release();
                }
            });
            return Task.CompletedTask;
        }

        public static Task OfferBillAsync(string kind, string invoiceNo, string table, string billFormat)
        {
            var ctx = _current.Value;
            // kind must be one of the three known kinds and switched on in the header, or nothing
            // is rendered.
            if (ctx == null || !ctx.Prefs.Wants(kind) || string.IsNullOrWhiteSpace(invoiceNo))
                return Task.CompletedTask;
            var prefs = ctx.Prefs;
            // Any kind other than paylater, invoice included, gets the title "Invoice".
            var title = kind == KindPayLater ? "Pay Later bill" : "Invoice";
            _ = Task.Run(async () =>
            {
                await _renderGate.WaitAsync();
                try
                {
                    var docs = new List<byte[]>();
                    // Renders into docs for the given table and format, under the same gate and
                    // logging as OfferKotAsync.
                    await cs.PrintBulid.PrintCoreBill(billFormat, "", table, invoiceNo,
                        true, false, null, null, docs, null);
                    await PublishAsync(prefs, kind, invoiceNo, title + " · " + invoiceNo, docs);
                }
                catch (Exception ex)
                {
                    await LogAsync(invoiceNo, "device " + kind + " render failed: " + ex.Message);
                }
                finally
                {
                    _renderGate.Release();
                }
            });
            return Task.CompletedTask;
        }

        // ---- render + publish ----

        private static async Task PublishAsync(DevicePrefs prefs, string kind,
                                               string invoiceNo, string title,
                                               List<byte[]> docs)
        {
            // Nothing was rendered, so this is logged and no job is stored.
            if (docs.Count == 0)
            {
                await LogAsync(invoiceNo, "device " + kind + " produced no document — nothing sent to " + prefs.DeviceId + ".");
                return;
            }
            var job = new DeviceJob
            {
                DeviceId = prefs.DeviceId,
                Kind = kind,
                InvoiceNo = invoiceNo,
                Title = title,
                Width = prefs.DotWidth,
                Copies = prefs.Copies,
            };
            // Read once, so every document in this job uses the same rasteriser.
            var rasterizer = PdfRasterizer;
            foreach (var doc in docs)
            {
                // Caps the job at 12 pages across all documents. Three 5-page documents give 5 + 5
                // + 2 pages, and the rest are dropped.
                if (job.Pages.Count >= MaxPagesPerJob) break;
                if (rasterizer != null)
                {
                    try
                    {
                        // Each document becomes PNG pages at the device's dot width. On success,
                        // continue skips the PDF fallback below.
                        var pngs = await rasterizer(doc, prefs.DotWidth);
                        foreach (var png in pngs)
                        {
                            if (job.Pages.Count >= MaxPagesPerJob) break;
                            job.Pages.Add(Convert.ToBase64String(png));
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        await LogAsync(invoiceNo, "device " + kind + " rasterize failed (" + ex.Message + ") — sending PDF instead.");
                    }
                }
                // No rasteriser (or it failed): hand the phone's print-service the PDF.
                job.Format = "pdf";
                // The whole document goes in as one Base64 entry. Once any document falls back,
                // the job's format is pdf.
                job.Pages.Add(Convert.ToBase64String(doc));
            }
            // This is reached with no pages only when every rasteriser call returned an empty
            // list.
            if (job.Pages.Count == 0)
            {
                await LogAsync(invoiceNo, "device " + kind + " produced no printable page — nothing sent to " + prefs.DeviceId + ".");
                return;
            }
            // Stored only now, with every page in place, so Peek never sees a half-built job.
            Store(job);
            await LogAsync(invoiceNo, "device " + kind + " queued for " + prefs.DeviceId + " ("
                + job.Pages.Count + " " + job.Format + " page(s), " + prefs.DotWidth + " dots).");
        }

        /// <summary>
        /// Lists the device's pending jobs in full, page data included. Nothing is removed here;
        /// only Ack or expiry removes jobs.
        /// </summary>
        public static string JobsJson(string deviceId) => JsonConvert.SerializeObject(new
        {
            jobs = Peek(deviceId).Select(j => new
            {
                id = j.Id,
                kind = j.Kind,
                title = j.Title,
                invoiceNo = j.InvoiceNo,
                format = j.Format,
                width = j.Width,
                copies = j.Copies,
                pages = j.Pages,
                createdAt = j.CreatedAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            }),
        });

        /// <summary>
        /// Reads {"ids":[...]} and keeps the non-empty strings. A missing or non-array ids gives an
        /// empty list, and a parse error keeps whatever was read before it.
        /// </summary>
        public static List<string> ParseAckIds(string body)
        {
            var ids = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return ids;
                var arr = JObject.Parse(body)["ids"] as JArray;
                if (arr == null) return ids;
                foreach (var t in arr)
                {
                    var v = (string)t ?? "";
                    if (v.Length > 0) ids.Add(v);
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Writes a poslog row that joins the invoice and message with " : " and stamps local time.
        /// addToSync is false, so the row is not sent to the sync log. Any failure is swallowed, so
        /// logging never breaks a render.
        /// </summary>
        private static async Task LogAsync(string invoiceNo, string message)
        {
            try
            {
                await PwaApiServer.ExecAsync(
                    "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES " +
                    "('PWA Device Print'," +
                    "'" + PelbeVanDb.MEs(invoiceNo) + " : " + PelbeVanDb.MEs(message) + "'," +
                    "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "');", false);
            }
            catch { }
        }
    }
