/*
 * Supports a dashboard that gathers sales figures from several branch MySQL databases and
 * remembers per-branch logins. GetRange turns a DashboardPeriod into an inclusive date window.
 * FetchAsync first runs ProbeAsync on a connection string with a capped timeout and pool, then
 * passes the window to QueryTotalsAsync and writes the totals and status onto a BranchOverview.
 * Saved credentials are stored as JSON in a pelbevan_pref row keyed by parent and child id on the
 * central connection, and each read, save or delete first calls EnsurePelbevanPrefTableAsync.
 * TrySsoAsync checks a username and password against a branch's login table and returns the
 * connection, user id and access flag.
 */
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.CentralDashboard;

namespace ZendeRix.cs
{
    // ---------------------------------------------------------------------
    // CentralDashboardHelper — helpers used by the CentralDashboard window.
    // ---------------------------------------------------------------------
    public static class CentralDashboardHelper
    {
        // ---- Period → date range ------------------------------------------
        /// <summary>
        /// Resolves a <see cref="DashboardPeriod"/> to an inclusive
        /// [from, to] date range, taking <paramref name="now"/> as the anchor
        /// so the mapping is deterministic.
        /// </summary>
        public static (DateTime from, DateTime to) GetRange(DashboardPeriod period, DateTime now)
        {
            // Only the date part is used, so both bounds are midnight values, and QueryTotalsAsync
            // formats them as yyyy-MM-dd, so the time of day never reaches the SQL.
            DateTime today = now.Date;
            switch (period)
            {
                case DashboardPeriod.Today:
                    return (today, today);

                case DashboardPeriod.Yesterday:
                {
                    // Both bounds are the same day, giving a one-day window just like Today.
                    DateTime d = today.AddDays(-1);
                    return (d, d);
                }

                case DashboardPeriod.ThisWeek:
                {
                    // Monday-anchored week.
                    int dow = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
                    // dow counts the days since Monday. DayOfWeek numbers Sunday as 0, so a Sunday
                    // gives (0 - 1 + 7) % 7 = 6 and the week starts six days back, while a
                    // Wednesday gives 2.
                    return (today.AddDays(-dow), today);
                }

                case DashboardPeriod.LastWeek:
                {
                    int dow = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
                    DateTime thisMonday = today.AddDays(-dow);
                    DateTime lastMonday = thisMonday.AddDays(-7);
                    // Last week runs from Monday to Sunday. If today is Wednesday the 10th, this
                    // Monday is the 8th, last Monday is the 1st, and the range ends on the 7th.
                    return (lastMonday, lastMonday.AddDays(6));
                }

                case DashboardPeriod.ThisMonth:
                    return (new DateTime(today.Year, today.Month, 1), today);

                case DashboardPeriod.LastMonth:
                {
                    DateTime firstOfThis = new DateTime(today.Year, today.Month, 1);
                    // The range runs from the first of the previous month to the day before this
                    // month's first, so month lengths and the January-to-December year change fall
                    // out of AddMonths and AddDays.
                    return (firstOfThis.AddMonths(-1), firstOfThis.AddDays(-1));
                }

                case DashboardPeriod.Last6Months:
                    // AddMonths clamps to the last valid day, so the 31st of August maps back to
                    // the 28th or 29th of February.
                    return (today.AddMonths(-6), today);

                case DashboardPeriod.ThisYear:
                    return (new DateTime(today.Year, 1, 1), today);

                case DashboardPeriod.AllData:
                    // Wide-open lower bound: everything from 2000 onwards.
                    return (new DateTime(2000, 1, 1), today);

                // Any unlisted enum value falls back to a today-only window.
                default:
                    return (today, today);
            }
        }

        /// <summary>
        /// Human-readable label for a period.
        /// </summary>
        public static string PeriodLabel(DashboardPeriod period)
        {
            switch (period)
            {
                case DashboardPeriod.Today:       return "Today";
                case DashboardPeriod.Yesterday:   return "Yesterday";
                case DashboardPeriod.ThisWeek:    return "This Week";
                case DashboardPeriod.LastWeek:    return "Last Week";
                case DashboardPeriod.ThisMonth:   return "This Month";
                case DashboardPeriod.LastMonth:   return "Last Month";
                case DashboardPeriod.Last6Months: return "Last 6 Months";
                case DashboardPeriod.ThisYear:    return "This Year";
                case DashboardPeriod.AllData:     return "All Time";
                // Unlisted values show the enum name, or its number if the value is undefined.
                default:                          return period.ToString();
            }
        }

        // ---- Connection strings for parallel branches ---------------------
        /// <summary>
        /// Builds a MySQL connection string from a per-branch <see cref="MySqlSettings"/>,
        /// forcing a short connect timeout (so one dead branch can't stall the
        /// aggregator) and a small pool.
        /// </summary>
        private static string BuildFastConnectionString(MySqlSettings db)
        {
            // The caps below are applied to the result of ShallowCopy rather than to db itself.
            MySqlSettings copy = db.ShallowCopy();
            // A timeout of zero or less, or one above 5 seconds, becomes 5. Values from 1 to 5 are
            // kept.
            if (copy.ConnectTimeout <= 0 || copy.ConnectTimeout > 5) copy.ConnectTimeout = 5;

            copy.MaxPoolSize = 4;

            return PelbeVanSettingsHelper.makeConnectionString(copy, true);
        }

        /// <summary>
        /// Builds a MySQL connection string from a raw connection string,
        /// overriding only the connection timeout and pool knobs.
        /// </summary>
        public static string FastConnectionString(string connectionString)
        {
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder(connectionString);
            // Only 0 counts as unset here. The builder's timeout is unsigned, so there is no
            // negative case.
            if (b.ConnectionTimeout == 0 || b.ConnectionTimeout > 5) b.ConnectionTimeout = 5;
            b.MaximumPoolSize = 4;
            // Lowering the maximum to 4 could leave a larger minimum, so the minimum drops to 0 to
            // keep it no larger than the maximum.
            if (b.MinimumPoolSize > b.MaximumPoolSize) b.MinimumPoolSize = 0;
            return b.ConnectionString;
        }

        // ---- Probe + Fetch ------------------------------------------------
        /// <summary>
        /// Cheap reachability check — opens a connection and runs <c>SELECT 1</c>.
        /// Maps the outcome to a <see cref="BranchStatus"/> plus the error message.
        /// </summary>
        public static async Task<(BranchStatus status, string error)> ProbeAsync(
            string conn, CancellationToken ct)
        {
            try
            {
                using (var ping = new MySqlConnection(conn))
                {
                    // The caller's token is passed to both the open and the query, so a cancelled
                    // refresh stops waiting on a slow branch.
                    await ping.OpenAsync(ct);
                    using (var cmd = new MySqlCommand("SELECT 1", ping))
                        await cmd.ExecuteScalarAsync(ct);
                    return (BranchStatus.Online, "");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation that the caller asked for propagates. An OperationCanceledException
                // without a requested token falls through to the general handler and is reported
                // as Offline.
                throw;
            }
            catch (MySqlException mex)
            {
                // MySQL's access-denied errors (1045 for the user and password, 1044 for the
                // database) become AuthFailed. Every other server or network error becomes
                // Offline.
                if (mex.Number == 1045 || mex.Number == 1044)
                    return (BranchStatus.AuthFailed, mex.Message);
                return (BranchStatus.Offline, mex.Message);
            }
            catch (Exception ex)
            {
                return (BranchStatus.Offline, ex.Message);
            }
        }

        /// <summary>
        /// Runs the six aggregate queries for the requested period and writes
        /// the results into <paramref name="overview"/>'s period-scoped totals.
        /// </summary>
        public static async Task FetchAsync(BranchOverview overview, DashboardPeriod period, CancellationToken ct)
        {
            // Status is set to Loading and the old error is cleared before any await, so observers
            // see the refresh start and no stale message remains.
            overview.Status    = BranchStatus.Loading;
            overview.LastError = "";

            string conn;
            // If the connection string cannot be built, the branch is marked Offline without any
            // network call.
            try { conn = BuildFastConnectionString(overview.Source); }
            catch (Exception ex)
            {
                overview.Status    = BranchStatus.Offline;
                overview.LastError = ex.Message;
                return;
            }

            // 1) Reachability probe. Cheaper than running aggregates that
            //    would each time out.
            (BranchStatus probeStatus, string probeError) = await ProbeAsync(conn, ct);
            // AuthFailed or Offline from the probe is copied as it is, and the six aggregate
            // queries are skipped.
            if (probeStatus != BranchStatus.Online)
            {
                overview.Status    = probeStatus;
                overview.LastError = probeError;
                return;
            }
            // Checking here stops a refresh cancelled during the probe before any aggregate work
            // starts.
            ct.ThrowIfCancellationRequested();

            // 2) Aggregates for the current window on the per-branch conn.
            (DateTime from, DateTime to) = GetRange(period, DateTime.Now);
            // DateTime.Now is read once, so all six queries share exactly the same window.
            try
            {
                BranchTotals totals = await QueryTotalsAsync(conn, from, to);
                // If cancellation arrives after the queries finish, their results are discarded,
                // the earlier totals stay, and Status remains Loading.
                ct.ThrowIfCancellationRequested();

                overview.SalesTotal     = totals.SalesTotal;
                overview.TxnCount       = totals.TxnCount;
                overview.ReturnTotal    = totals.ReturnTotal;
                overview.CancelledTotal = totals.CancelledTotal;
                overview.PayLaterTotal  = totals.PayLaterTotal;
                overview.OrdersTotal    = totals.OrdersTotal;
                overview.Status         = BranchStatus.Online;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of being reported as Offline, so Status stays
                // Loading for the caller to handle.
                throw;
            }
            catch (Exception ex)
            {
                // On a query failure, only status and error change, and the totals from any
                // earlier fetch stay on the overview.
                overview.Status    = BranchStatus.Offline;
                overview.LastError = ex.Message;
            }
        }

        /// <summary>
        /// Window-parameterised aggregates over the inclusive 'from'/'to' date range.
        /// </summary>
        public static async Task<BranchTotals> QueryTotalsAsync(string conn, DateTime from, DateTime to)
        {
            // 'from' / 'to' are DateTime values -> safe to inline as date literals.
            string f = from.ToString("yyyy-MM-dd");
            string t = to.ToString("yyyy-MM-dd");
            // BETWEEN is inclusive at both ends, so for Today and Yesterday f equals t and exactly
            // one date matches.
            string dateFilter = $"(`Date` BETWEEN '{f}' AND '{t}')";

            // Sales are the non-disabled rows excluding the Return and PayLater types. COALESCE
            // turns the NULL sum of an empty set into 0, so ParseInvariant always receives a
            // number.
            string salesSql =
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
                $"WHERE `BillStatus` != 'Disable' " +
                $"AND `invoicetype` NOT IN ('Return','PayLater') " +
                $"AND {dateFilter};";

            // The count is of distinct (type, invoice number) pairs, not rows. Three line items on
            // one invoice count once, but the same number under two types counts twice.
            string txnSql =
                $"SELECT COUNT(DISTINCT `invoicetype`, `InvoiceNo`) FROM `sales_items` " +
                $"WHERE `BillStatus` != 'Disable' " +
                $"AND `invoicetype` NOT IN ('Return','PayLater') " +
                $"AND {dateFilter};";

            string returnSql =
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
                $"WHERE `BillStatus` != 'Disable' " +
                $"AND `invoicetype` = 'Return' " +
                $"AND {dateFilter};";

            // Cancelled means disabled rows of every invoice type, so these rows are excluded from
            // all the other sums.
            string cancelledSql =
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
                $"WHERE `BillStatus` = 'Disable' " +
                $"AND {dateFilter};";

            string payLaterSql =
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` " +
                $"WHERE `BillStatus` != 'Disable' " +
                $"AND `invoicetype` = 'PayLater' " +
                $"AND {dateFilter};";

            // Orders come from a separate orders table but use the same status and date filter.
            string ordersSql =
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `orders` " +
                $"WHERE `BillStatus` != 'Disable' " +
                $"AND {dateFilter};";

            // Kick off the six aggregate queries concurrently on the same
            // per-branch connection string.
            var salesTask = PelbeVanDb.MySQLStringAsync(salesSql, conn, false);
            var txnTask = PelbeVanDb.MySQLStringAsync(txnSql, conn, false);
            var returnTask = PelbeVanDb.MySQLStringAsync(returnSql, conn, false);
            var cancelledTask = PelbeVanDb.MySQLStringAsync(cancelledSql, conn, false);
            var payLaterTask = PelbeVanDb.MySQLStringAsync(payLaterSql, conn, false);
            var ordersTask = PelbeVanDb.MySQLStringAsync(ordersSql, conn, false);
            // All six queries run at the same time, each on its own pooled connection (at most 4
            // open at once per branch). Awaiting WhenAll rethrows the first failure, which
            // FetchAsync turns into Offline.
            await Task.WhenAll(salesTask, txnTask, returnTask, cancelledTask, payLaterTask, ordersTask);

            // If the count is not numeric, txn stays 0. The sums go through ParseInvariant, so a
            // decimal point parses whatever the machine's culture.
            int.TryParse(txnTask.Result, out int txn);
            return new BranchTotals(
                ParseInvariant(salesTask.Result),
                txn,
                ParseInvariant(returnTask.Result),
                ParseInvariant(cancelledTask.Result),
                ParseInvariant(payLaterTask.Result),
                ParseInvariant(ordersTask.Result));
        }

        /// <summary>
        /// Immutable per-window totals read out of the six aggregate queries.
        /// </summary>
        public sealed record BranchTotals(
            double SalesTotal,
            int TxnCount,
            double ReturnTotal,
            double CancelledTotal,
            double PayLaterTotal,
            double OrdersTotal);

        // ---- Cross-DB SSO helpers -----------------------------------------
        /// <summary>
        /// Encrypted-at-rest copy of a branch password for the per-user pref
        /// blob. Returns the encrypted string; safe to call with "" / null (returns "").
        /// </summary>
        public static string EncryptBranchPassword(string plain)
        {
            // Null or empty input returns "" without calling Encrypt. A thrown exception or a null
            // result also gives "", so callers cannot tell a failure from empty input.
            if (string.IsNullOrEmpty(plain)) return "";
            try   { return ZendeRixHelper.Encrypt(plain, "<ENCRYPTION_KEY>") ?? ""; }
            catch { return ""; }
        }

        public static string DecryptBranchPassword(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return "";
            // Same contract as encryption: empty input, a null result or any exception all yield
            // "".
            try   { return ZendeRixHelper.Decrypt(encrypted, "") ?? ""; }
            catch { return ""; }
        }

        // ---- Remember-Me (per-parent of the active child) -----------------
        public sealed class RememberedCreds
        {
            public string Username          { get; init; } = "";
            public string EncryptedPassword { get; init; } = "";
            /// <summary>
            /// Both parts must be non-empty, so a row with only a username does not count as
            /// remembered.
            /// </summary>
            public bool   HasValue          => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(EncryptedPassword);
        }

        /// <summary>
        /// Set once CREATE TABLE succeeds, after which the ensure step is skipped for the rest of
        /// the process, whatever connection string is passed.
        /// </summary>
        private static bool _localPelbevanPrefEnsured;

        /// <summary>
        /// For example, parent 3 and child 7 give the key branch_login_3_7, one row per parent and
        /// child pair.
        /// </summary>
        private static string PrefMode(int parentId, int childId) =>
            "branch_login_" + parentId + "_" + childId;

        /// <summary>
        /// Resolve the connection string the dashboard's pref table lives on.
        /// Central if configured; otherwise the default provider. Returns "" only
        /// when neither is known.
        /// </summary>
        private static string ResolveCentralConn()
        {
            // _runtime may be null, and then the default provider is used.
            string central = PelbevanPref._runtime?.CentralConnectionString ?? "";
            if (!string.IsNullOrEmpty(central)) return central;
            return PelbeVanDb.strProvider ?? "";
        }

        /// <summary>
        /// Idempotent create of <c>pelbevan_pref</c> on <paramref name="conn"/> so the
        /// dashboard can heal a missing table instead of failing on the first save.
        /// </summary>
        private static async Task EnsurePelbevanPrefTableAsync(string conn)
        {
            if (_localPelbevanPrefEnsured) return;
            // With no connection there is nothing to create, and the flag stays false so a later
            // call can retry.
            if (string.IsNullOrEmpty(conn)) return;
            try
            {
                await PelbeVanDb.MySQLWorkAsync(
                    "CREATE TABLE IF NOT EXISTS `pelbevan_pref` (" +
                    "`id` INT NOT NULL AUTO_INCREMENT," +
                    "`mode` VARCHAR(255) NOT NULL," +
                    "`moredetails` LONGTEXT NULL," +
                    "PRIMARY KEY (`id`)," +
                    "KEY `idx_pelbevan_pref_mode` (`mode`)" +
                    ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                    "", conn);
                // The flag is only set after success, so a failed create is logged and attempted
                // again on the next call.
                _localPelbevanPrefEnsured = true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("EnsurePelbevanPrefTable failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Load the saved branch credentials for a parent's active child.
        /// Returns empty when nothing is saved (or the connection isn't reachable yet).
        /// </summary>
        public static async Task<RememberedCreds> GetRememberedAsync(int parentId, int childId)
        {
            // Non-positive ids never reach the database and simply mean that nothing is saved.
            if (parentId <= 0 || childId <= 0) return new RememberedCreds();
            string conn = ResolveCentralConn();
            if (string.IsNullOrEmpty(conn)) return new RememberedCreds();
            try
            {
                await EnsurePelbevanPrefTableAsync(conn);
                string mode = PrefMode(parentId, childId);
                string raw = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode) + "' LIMIT 1;",
                    conn);
                // A missing row or an empty column means no saved credentials.
                if (string.IsNullOrWhiteSpace(raw)) return new RememberedCreds();
                // The JSON is the username and password map written by SaveRememberedAsync. A
                // missing key gives "" for that field.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(raw);
                if (dict == null) return new RememberedCreds();
                dict.TryGetValue("username", out var u);
                dict.TryGetValue("password", out var p);
                return new RememberedCreds
                {
                    Username          = u ?? "",
                    EncryptedPassword = p ?? ""
                };
            }
            catch (Exception ex)
            {
                // Errors, including malformed JSON, are logged and reported as nothing saved, so
                // the caller falls back to asking for a login.
                MessageBox2.GetService().Debug("GetRememberedAsync failed: " + ex.Message);
                return new RememberedCreds();
            }
        }

        /// <summary>
        /// Upsert the per-child branch login credentials. Caller must pass the
        /// ENCRYPTED password — this helper persists it verbatim.
        /// <para>
        /// Returns <c>true</c> on a successful write; errors are logged via
        /// <see cref="MessageBox2"/>.
        /// </para>
        /// </summary>
        public static async Task<bool> SaveRememberedAsync(int parentId, int childId,
            string username, string encryptedPassword)
        {
            // Any empty input returns false without writing. This method never clears a saved
            // login.
            if (parentId <= 0 || childId <= 0
             || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(encryptedPassword))
            {
                return false;   // delete handled by ForgetRememberedAsync
            }
            string conn = ResolveCentralConn();
            if (string.IsNullOrEmpty(conn)) return false;
            try
            {
                // Heal first so the save doesn't trip on a missing table.
                await EnsurePelbevanPrefTableAsync(conn);

                string mode = PrefMode(parentId, childId);
                string json = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    ["username"] = username,
                    ["password"] = encryptedPassword
                });
                // Looks up an existing row for this key, so a repeat save updates it instead of
                // adding another.
                string existing = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `id` FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode) + "' LIMIT 1;",
                    conn);
                string sql;
                // A positive numeric id means update that row. An empty or non-numeric result
                // means insert a new one. With LIMIT 1, only the first matching row is updated.
                if (!string.IsNullOrWhiteSpace(existing) && int.TryParse(existing, out int id) && id > 0)
                {
                    sql = "UPDATE `pelbevan_pref` SET `moredetails`='" + PelbeVanDb.MEs(json)
                          + "' WHERE `id`=" + id + ";";
                }
                else
                {
                    sql = "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('"
                          + PelbeVanDb.MEs(mode) + "','" + PelbeVanDb.MEs(json) + "');";
                }
                // The result reflects MySQLWorkAsync's report of the write.
                return await PelbeVanDb.MySQLWorkAsync(sql, "", conn);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("SaveRememberedAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every row with this parent and child key, so duplicate rows are removed too. It
        /// returns false for non-positive ids or an unknown connection.
        /// </summary>
        public static async Task<bool> ForgetRememberedAsync(int parentId, int childId)
        {
            if (parentId <= 0 || childId <= 0) return false;
            string conn = ResolveCentralConn();
            if (string.IsNullOrEmpty(conn)) return false;
            try
            {
                // The table is ensured first, so the DELETE doesn't fail on a fresh database.
                await EnsurePelbevanPrefTableAsync(conn);
                string mode = PrefMode(parentId, childId);
                return await PelbeVanDb.MySQLWorkAsync(
                    "DELETE FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode) + "';",
                    "", conn);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("ForgetRememberedAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Silent SSO into another branch DB using the given credentials.
        /// Returns success plus the connection string, user id and access flag.
        /// </summary>
        public sealed class SsoResult
        {
            /// <summary>
            /// On failure Success is false and Reason says why, with the other fields empty. On
            /// success Reason stays empty.
            /// </summary>
            public bool   Success            { get; init; }
            public string ConnectionString   { get; init; } = "";
            public string UserId             { get; init; } = "";
            public string UserPower          { get; init; } = "";
            public string Reason             { get; init; } = "";
        }

        public static async Task<SsoResult> TrySsoAsync(MySqlSettings db, string username, string password)
        {
            // Whitespace-only input counts as missing, and the database is not contacted.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return new SsoResult { Reason = "Missing credentials" };

            // Unlike FetchAsync, this connection string keeps the branch's own timeout and pool
            // settings.
            string conn = PelbeVanSettingsHelper.makeConnectionString(db, true);
            string esc  = PelbeVanDb.MEs(username);

            try
            {
                // v2-aware password fetch.
                string encPwd = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) AS col_exists " +
                    "FROM INFORMATION_SCHEMA.COLUMNS " +
                    "WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME = 'login' " +
                    "AND COLUMN_NAME = 'log_v';", conn);

                string pwdOnDb;
                // The count is "0" when the login table has no log_v column. Any other answer
                // takes the v2 path, which reads only rows marked 'v2' and decrypts the stored
                // password before comparing.
                if (encPwd != "0")
                {
                    pwdOnDb = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `pwd` FROM `login` WHERE `username`='" + esc + "' AND `log_v` = 'v2';", conn);
                    if (string.IsNullOrWhiteSpace(pwdOnDb))
                        return new SsoResult { Reason = "User not found" };
                    try { pwdOnDb = ZendeRixHelper.Decrypt(pwdOnDb, ""); }
                    catch (Exception ex) { return new SsoResult { Reason = "Decrypt failed: " + ex.Message }; }
                }
                else
                {
                    // Without the column, the stored pwd is compared exactly as it is stored.
                    pwdOnDb = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `pwd` FROM `login` WHERE `username`='" + esc + "';", conn);
                }

                // The check is an exact, case-sensitive string comparison with the password the
                // caller supplied, and an empty stored value always fails.
                if (string.IsNullOrWhiteSpace(pwdOnDb) || pwdOnDb != password)
                    return new SsoResult { Reason = "Password mismatch" };

                // Pull the access flag and user id once we know the password's good.
                string adm = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `Au` FROM `login` WHERE `username`='" + esc + "';", conn);
                // The access flag and id are read in separate queries by username and returned as
                // raw strings.
                string uid = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `id` FROM `login` WHERE `username`='" + esc + "';", conn);
                return new SsoResult
                {
                    Success          = true,
                    ConnectionString = conn,
                    UserId           = uid,
                    UserPower        = adm
                };
            }
            catch (Exception ex)
            {
                // Any database error ends as a failed result carrying the exception message,
                // instead of throwing to the caller.
                return new SsoResult { Reason = ex.Message };
            }
        }

        // Culture-safe number parse; 0 when the text isn't a number.
        internal static double ParseInvariant(string s)
        {
            // NumberStyles.Any with the invariant culture reads "1,234.5" as 1234.5. When parsing
            // fails, d is left at 0.
            double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d);
            return d;
        }
    

		// ============================================================
		// Helpers
		// ============================================================
		internal static double ParseDoubleOrZero(string s)
			=> double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0d;
}
}
