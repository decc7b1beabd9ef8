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
    const string OrdersInsertPrefix =
        "INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES ";
    const string KioskTokenType = "k";
    const string KioskVia = "PelbeVan Kiosk";
    const string KioskModeCounter = "counter";
    const string KioskModeTable = "table";
    const string KioskCallTable = "kioskcall";
    const int KioskCallHistoryCap = 60;

    /// <summary>
    /// A missing, unreadable or non-positive "br" claim counts as outlet 1. SwitchBranchAsync
    /// accepts only 1 in legacy mode for the same reason.
    /// </summary>
    internal static int TokenBranch(JObject token)
    {
        int? raw = null;
        try { raw = (int?)token["br"]; } catch { }
        return raw is null || raw <= 0 ? 1 : raw.Value;
    }

    internal static async Task<int> LoginIdForSubjectAsync(string subject)
    {
        // A "user-" prefix is stripped first. A subject of the form "login<n>" gives n directly,
        // and a non-numeric or non-positive n gives 0.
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
        // The connection string is part of the key so that two databases never share an entry.
        string key = conn + "\n" + staff;
        if (_loginIdCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.FetchedUtc < LoginIdCacheLife)
            return hit.LoginId;

        int loginId = 0;
        try { loginId = await PelbeVanBranches.LoginIdForStaffAsync(staff, conn); }
        catch { /* fail open — staff rule treated as no outlet restriction */ }
        // A failed lookup is also cached as 0. It keeps reading as "no outlet restriction" until
        // LoginIdCacheLife runs out.
        _loginIdCache[key] = (loginId, DateTime.UtcNow);
        return loginId;
    }

    internal static async Task<int> TokenLoginIdAsync(JObject token)
    {
        int? raw = null;
        try { raw = (int?)token["lid"]; } catch { }
        // The "lid" claim wins when it is positive. Otherwise the id is looked up from "sub".
        if (raw is > 0)
            return raw.Value;
        return await LoginIdForSubjectAsync((string)token["sub"]);
    }

    internal static async Task<(int? LoginId, int StaffId)> AuditIdentityAsync(JObject token)
    {
        int staffId = 0;
        try { staffId = (int?)token["sid"] ?? 0; } catch { }
        int loginId = await TokenLoginIdAsync(token);
        // Login id 0 becomes null, so audit rows carry no login rather than a zero.
        return (loginId > 0 ? (int?)loginId : null, staffId);
    }

    internal static JObject ReadAccessToken(string authorization)
    {
        // The "Bearer " prefix is matched case-insensitively. Any other header yields an empty
        // token, and ValidateToken is asked to check that as type "a".
        string raw = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization.Substring(7).Trim()
            : "";
        return ValidateToken(raw, "a");
    }

    internal static OutletRight RightForApp(string appKey) =>
        string.Equals(appKey, "stockaudit", StringComparison.OrdinalIgnoreCase)
            ? OutletRight.Stock
            : OutletRight.Sell;

    static OutletRight AppRight => _appRight.Value ?? OutletRight.Sell;

    internal static async Task<Dictionary<int, OutletRight>> RightsMapAsync(int? loginId)
    {
        // A null result means unrestricted. It is also returned when there is no login and when
        // the lookup throws; failures are not cached.
        if (loginId is null or <= 0)
            return null;
        string conn = ConnString;
        string key = conn + "\n" + loginId.Value;
        // The unrestricted flag is cached along with the map, so both answers are served from the
        // cache until RightsCacheLife passes.
        if (_rightsCache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.Item3 < RightsCacheLife)
            return hit.Item1 ? null : hit.Item2;
        try
        {
            var (unrestricted, map) = await PelbeVanBranches.GetLoginOutletRightsAsync(loginId.Value, conn);
            _rightsCache[key] = (unrestricted, map, DateTime.UtcNow);
            return unrestricted ? null : map;
        }
        catch { return null; }
    }

    static async Task<LoginBranches> BranchesForLoginAsync(int loginId)
    {
        try
        {
            string conn = ConnString;
            var all = await PelbeVanBranches.ListAsync(false, conn);
            // No outlets configured, or any failure below, gives Legacy mode. Callers then skip
            // outlet checks and use outlet 1.
            if (all.Count == 0)
                return new LoginBranches(true, new List<PelbeVanBranch>());
            // With no login id there is no per-login rule, so every active outlet is offered.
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
    /// 409 carries the allowed outlets so the client can show a picker and retry with branchId.
    /// </summary>
    static (int, string) BranchRequired(IEnumerable<PelbeVanBranch> allowed, string message) =>
        (409, JsonConvert.SerializeObject(new
        {
            error = message,
            code = BranchRequiredCode,
            branches = allowed.Select(BranchDto)
        }, Json));

    static int? RequestedBranchId(JObject req)
    {
        try
        {
            var raw = req["branchId"];
            if (raw is null || raw.Type == JTokenType.Null)
                return null;
            // Accepts a JSON integer or a numeric string. Anything else, such as "2.5" or "abc",
            // is treated as no choice.
            if (raw.Type == JTokenType.Integer)
                return (int?)raw;
            return int.TryParse(raw.ToString(), out int id) ? id : null;
        }
        catch { return null; }
    }

    static async Task<(PelbeVanBranch Branch, LoginBranches Choice, (int Status, string Json)? Err)>
        ResolveBranchAsync(int loginId, int? requested)
    {
        var ch = await BranchesForLoginAsync(loginId);
        if (ch.Legacy)
            return (null, ch, null);
        // With outlets configured but none allowed for this right, sign-in is refused outright
        // instead of falling back to Legacy.
        if (ch.Allowed.Count == 0)
            return (null, ch, Err(403, "This user has no outlet with the " + OutletRights.Describe(AppRight) + " right — ask an admin to set its outlet access in PelbeVan (HRM ▸ Login Management)."));
        // A single allowed outlet is chosen automatically, and any requested id is ignored.
        if (ch.Allowed.Count == 1)
            return (ch.Allowed[0], ch, null);
        if (requested is > 0)
        {
            var b = ch.Allowed.FirstOrDefault(x => x.Id == requested.Value);
            if (b != null)
                return (b, ch, null);
            // An id outside the allowed list gets the picker again, not a 403, so the user can
            // pick a valid outlet.
            return (null, ch, BranchRequired(ch.Allowed, "That outlet is not available to this user — choose another."));
        }
        return (null, ch, BranchRequired(ch.Allowed, "Choose the outlet to sign in to."));
    }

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

    static async Task<(int Status, string Json)> RefreshWithBranchAsync(JObject t)
    {
        int loginId = await TokenLoginIdAsync(t);
        int br = TokenBranch(t);
        var ch = await BranchesForLoginAsync(loginId);
        PelbeVanBranch branch = null;
        // The outlet in the token is re-checked against current access on every refresh. Removing
        // a user's outlet ends the session at the next refresh.
        if (!ch.Legacy)
        {
            branch = ch.Allowed.FirstOrDefault(b => b.Id == br);
            if (branch is null)
                return Err(401, "Your outlet access has changed — please sign in again.");
        }
        return Ok(await SessionForAsync((string)t["sub"] ?? "", (string)t["name"] ?? "",
            (string)t["role"] ?? "Waiter", loginId, branch, ch.Allowed));
    }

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
            // Legacy mode has only outlet 1, the same default TokenBranch uses.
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

    static async Task<(object Current, object Branches, (int Status, string Json)? Err)> MeBranchesAsync(JObject t)
    {
        var ch = await BranchesForLoginAsync(await TokenLoginIdAsync(t));
        // Legacy mode reports no current outlet and an empty list, so the client shows no outlet
        // switcher.
        if (ch.Legacy)
            return (null, Array.Empty<object>(), null);
        var cur = ch.Allowed.FirstOrDefault(b => b.Id == TokenBranch(t));
        if (cur is null)
            return (null, Array.Empty<object>(), Err(401, "Your outlet access has changed — please sign in again."));
        return (BranchDto(cur), ch.Allowed.Select(BranchDto).ToList(), null);
    }

    public static Func<string> ConnectionStringProvider { get; set; }
    public static Func<string> CounterPrefProvider { get; set; }
    public static Func<string, (int More, string LastError)> PrintRouteProvider { get; set; }
    public static Func<string, string, string, string, Task<bool>> LocalKotPrintHandler { get; set; }
    public static Func<string, string, string, string, Task<bool>> LocalMasterKotPrintHandler { get; set; }
    public static Func<string, string, string, Task<bool>> LocalBillPrintHandler { get; set; }
    public static Func<string, string, Task> FloorEventHandler { get; set; }

    static void FireFloorEvent(string eventName, string invoiceNo)
    {
        // Handler exceptions are swallowed so a floor display problem never fails the order
        // request. The returned Task is not awaited.
        try { FloorEventHandler?.Invoke(eventName, invoiceNo); } catch { }
    }

    static async Task RaiseFloorEventAsync(string eventName, string kotJobType, string invoiceNo)
    {
        // A remote floor printer receives a print-queue job; otherwise the local handler is
        // notified.
        if (SettingsModel._PelbevanSet.FloorPrinterIsRemote)
            await EnqueueFloorKotAsync(kotJobType, invoiceNo);
        else
            FireFloorEvent(eventName, invoiceNo);
    }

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
            // Only KOTFirst maps to AllOrder and KOTNew/KOTRunning to RunningOrder. Every other
            // job type, not only cancel and void, is treated as CancelOrder.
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
            // A floor with no print-server printer is logged against the invoice and skipped, so
            // the KOT log explains the missing slip.
            if (remoteId <= 0)
            {
                await LogKotAsync(invoiceNo,
                    $"Floor {flr} {kotJobType} not printed — no print-server printer is assigned to that floor " +
                    "(Settings > Print > Floor Printers).");
                return;
            }
            string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            // With no order row to read, the job falls back to the "PosOrder" mode.
            if (string.IsNullOrEmpty(refMode))
                refMode = OrderMode;
            bool isCancelKot = kotJobType is "KOTCancel" or "KOTVoid";
            string billFormat = isCancelKot ? "OrderCancel" : "Order";
            await PrintQueueHelper.EnqueueAsync(remoteId, kotJobType, "orders", invoiceNo,
                billFormat, "", refMode, flr);
            await LogKotAsync(invoiceNo,
                $"Floor {flr} {kotJobType} queued to the print server ({billFormat}/{refMode}).");
        }
        catch { }
    }

    static byte[] LoadOrCreateTokenKey()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan");
            string keyFile = Path.Combine(dir, "pwa-token.key");
            // The key is kept on disk so issued tokens stay valid across restarts.
            if (File.Exists(keyFile))
            {
                try
                {
                    var k = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
                    // A file that is unreadable or not 32 bytes is replaced with a new key, which
                    // invalidates every token issued before.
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

    static string ConnString
    {
        get
        {
            // Precedence: the host's provider, then the scoped profile, then the local settings
            // profile with the pool limits below.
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
    /// Backslashes must be doubled before quotes are escaped. For example, a'b becomes a\'b. In the
    /// reverse order a stored \' would become \\', which ends the literal early.
    /// </summary>
    internal static string Es(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

    internal static async Task<List<T>> QueryAsync<T>(string sql, Func<MySqlDataReader, T> map)
    {
        var list = new List<T>();
        var connString = ConnString;
        using var conn = new MySqlConnection(connString);
        await conn.OpenAsync();
        // Audit session context is set only for statements that look like writes. Pure reads skip
        // that round trip.
        if (PelbeVanAuditContext.IsWrite(sql))
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
        using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(map(r));
        return list;
    }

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

    internal static async Task<int> ExecAsync(string sql, bool addToSync = true)
    {
        var connString = ConnString;
        int affected;
        using (var conn = new MySqlConnection(connString))
        {
            await conn.OpenAsync();
            await PelbeVanAuditContext.ApplyAsync(conn, connString);
            using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 30 };
            affected = await cmd.ExecuteNonQueryAsync();
        }
        // The sync log is written only after the statement succeeded and its connection closed. A
        // failed statement leaves no sync entry.
        if (addToSync)
            await PelbeVanDb.LogToSyncAsync(sql, connString);
        return affected;
    }

    internal static Task ExecTransactionAsync(string sql, string syncSql)
    {
        return ExecTransactionAsync(sql, syncSql, null, null);
    }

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
                // Order is fixed: main SQL, then verify, then afterVerifySql, then commit. If
                // verify throws, disposing the uncommitted transaction rolls back the main SQL
                // too.
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    using var cmd = new MySqlCommand(sql, conn, tx) { CommandTimeout = 300 };
                    await cmd.ExecuteNonQueryAsync();
                }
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
        // syncSql is logged separately from the executed SQL and only after commit, so a
        // rolled-back transaction is never synced.
        if (!string.IsNullOrWhiteSpace(syncSql))
            await PelbeVanDb.LogToSyncAsync(syncSql, connString);
    }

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

    /// <summary>
    /// DBNull reads as "" or 0, so callers cannot tell NULL from an empty or zero value.
    /// </summary>
    internal static string S(MySqlDataReader r, string col) => r[col] is DBNull ? "" : r[col].ToString() ?? "";
    internal static double D(MySqlDataReader r, string col) => r[col] is DBNull ? 0 : Convert.ToDouble(r[col]);

    static string IssueToken(string userId, string name, string role, string type,
        TimeSpan life, int loginId = 0, int branchId = 1)
    {
        // exp is in Unix milliseconds, not seconds.
        var exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeMilliseconds();
        string claims = JsonConvert.SerializeObject(new { sub = userId, name, role, typ = type, exp, lid = loginId, br = branchId });
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claims));
        using var hmac = new HMACSHA256(TokenKey);
        // The HMAC covers the Base64 payload text, not the raw JSON. The token is "<base64
        // claims>.<uppercase hex HMAC-SHA256>".
        string sig = Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)));
        return payload + "." + sig;
    }

    internal static bool IsAccessTokenValid(string authorization, out string actorId, out string actorName)
    {
        actorId = "";
        actorName = "";
        string raw = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : "";
        var t = ValidateToken(raw, "a");
        if (t is null)
            return false;
        // Replace removes every "user-" in the subject, not only a leading one as
        // LoginIdForSubjectAsync does.
        actorId = ((string)t["sub"] ?? "").Replace("user-", "");
        actorName = (string)t["name"] ?? "";
        return true;
    }
}
