/*
 * Logs a user in against a central master database and builds the list of branch databases that
 * user may reach. TryLoginAsync first confirms the sincamob table exists, then checks the stored
 * password, then reads the user's id, name and admin flag with one query each and passes the id to
 * LoadBranchesAsync. LoadBranchesAsync picks one of two queries depending on whether
 * sincamob_access exists, maps each row to a CentralBranchInfo, splits host and port out of the
 * dbconfig column with ParseDbConfig and decrypts the branch password where it can. Every early
 * return leaves Success false and sets Reason.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models.CentralDashboard;
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Central-master login + branch enumeration.
    ///
    ///   1.  Verify (username, password) against <c>sincamob.username / .password</c>.
    ///   2.  Return the list of branches this user can reach by joining
    ///       <c>sincamob_access</c> → <c>sincamob</c> on
    ///       <c>parent_id = this.id AND status = 'active'</c>.
    /// </summary>
    public static class PelbeVanCentralLoginHelper
    {
        /// <summary>
        /// Attempt a central-master login. Returns a fully populated
        /// <see cref="CentralLoginResult"/>.
        /// </summary>
        public static async Task<CentralLoginResult> TryLoginAsync(
            string username, string password)
        {
            // Blank or whitespace-only input is rejected before any query runs, so
            // CentralTableExists stays false on this path too.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return new CentralLoginResult { Reason = "Missing credentials" };

            // 1. Check that the sincamob table exists in the CURRENTLY
            // configured DB. If not, this isn't a central master and the
            // caller should fall through to the normal login path.
            var hasTable = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sincamob';",
                "", false);
            // A null or empty reply is treated the same as a count of zero.
            if (hasTable == "0" || string.IsNullOrEmpty(hasTable))
                return new CentralLoginResult { Reason = "Not a central DB" };

            // The result of MEs is spliced into each username-keyed query below rather than the
            // raw username.
            var esc = PelbeVanDb.MEs(username);

            // Fetch stored password. It may be stored plain or encrypted;
            // an encrypted one is compared only in its decrypted form.
            var storedPw = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `password` FROM `sincamob` WHERE `username`='{esc}' LIMIT 1;",
                "", false);
            // Only a user row with a non-blank password gets past this point; CentralTableExists
            // is now true on every later result.
            if (string.IsNullOrWhiteSpace(storedPw))
                return new CentralLoginResult { CentralTableExists = true, Reason = "User not found" };

            // The plain comparison is the answer only if Decrypt throws; when Decrypt returns, its
            // result replaces this one, so a plain match is dropped if the decrypted text is empty
            // or differs.
            var pwOk = PasswordEquals(storedPw, password);
            try
            {
                var decrypted = ZendeRixHelper.Decrypt(storedPw, "");
                pwOk = !string.IsNullOrEmpty(decrypted) && PasswordEquals(decrypted, password);
            }
            catch { /* stored value isn't encrypted: the plain comparison stands */ }
            if (!pwOk)
                return new CentralLoginResult { CentralTableExists = true, Reason = "Password mismatch" };

            // 2. Resolve identity + branches.
            var idStr = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `id` FROM `sincamob` WHERE `username`='{esc}' LIMIT 1;",
                "", false);
            // Each column is fetched with its own LIMIT 1 query on the same username, so the three
            // values come from the first matching row of each query.
            var nameStr = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `Name` FROM `sincamob` WHERE `username`='{esc}' LIMIT 1;",
                "", false);
            // COALESCE turns a NULL admin column into 0, which then reads as not admin.
            var isAdminStr = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(`admin`,0) FROM `sincamob` WHERE `username`='{esc}' LIMIT 1;",
                "", false);

            // Parse
            int.TryParse(idStr, out var sincamobId);
            // Only the exact string "1" counts as admin; any other value, including "true", gives
            // false.
            bool isAdmin = isAdminStr == "1";

            // If the id failed to parse, sincamobId is 0 and the branch list comes back empty
            // while Success is still true.
            var branches = await LoadBranchesAsync(sincamobId);

            return new CentralLoginResult
            {
                Success           = true,
                CentralTableExists = true,
                SincamobId        = sincamobId,
                Name              = nameStr,
                IsAdmin           = isAdmin,
                Branches          = branches,
            };
        }

        /// <summary>
        /// Join sincamob_access → sincamob and parse branch host/port out
        /// of each <c>dbconfig</c> value. If sincamob_access doesn't exist,
        /// only the user's own row is returned.
        /// </summary>
        private static async Task<List<CentralBranchInfo>> LoadBranchesAsync(int parentId)
        {
            var list = new List<CentralBranchInfo>();
            // Zero or negative ids skip every query and yield an empty list.
            if (parentId <= 0) return list;

            // Schema discovery — `sincamob_access` may not exist yet on
            // older deployments; fall through to the self-row-only path.
            var accessExists = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sincamob_access';",
                "", false);

            string sql;
            // Fallback returns only the user's own sincamob row, with a fixed empty label, access
            // level 'login' and no last_used date, so the result has the same columns as the join
            // below.
            if (accessExists == "0" || string.IsNullOrEmpty(accessExists))
            {
                sql =
                    $"SELECT c.id, c.Name, '' AS label, 'login' AS access_level, " +
                    $"c.db_name, c.dbconfig, c.username, c.password, c.branch_id, c.country, NULL AS last_used " +
                    $"FROM sincamob c WHERE c.id = {parentId};";
            }
            else
            {
                // Keeps only active links whose expires_at is unset or in the future, sorted by
                // label, or by the branch Name when the label is empty.
                sql =
                    $"SELECT c.id, c.Name, COALESCE(a.label,'') AS label, a.access_level, " +
                    $"c.db_name, c.dbconfig, c.username, c.password, c.branch_id, c.country, a.last_used " +
                    $"FROM sincamob_access a " +
                    $"JOIN sincamob c ON c.id = a.child_id " +
                    $"WHERE a.parent_id = {parentId} " +
                    $"AND a.status = 'active' " +
                    $"AND (a.expires_at IS NULL OR a.expires_at > NOW()) " +
                    $"ORDER BY COALESCE(NULLIF(a.label,''), c.Name);";
            }

            // Any failure in the query or in mapping a row is logged and swallowed; because rows
            // are added only after the whole read finishes, the caller then gets an empty list.
            try
            {
                var rows = await PelbeVanDb.MySQLSelectTAsync<CentralBranchInfo>(sql, r =>
                {
                    // Ordinals are looked up by column name for every row, so both query shapes
                    // work as long as they return the same column aliases.
                    var idIdx      = r.GetOrdinal("id");
                    var nameIdx    = r.GetOrdinal("Name");
                    var labelIdx   = r.GetOrdinal("label");
                    var levelIdx   = r.GetOrdinal("access_level");
                    var dbIdx      = r.GetOrdinal("db_name");
                    var dbconfIdx  = r.GetOrdinal("dbconfig");
                    var userIdx    = r.GetOrdinal("username");
                    var passIdx    = r.GetOrdinal("password");
                    var branchIdx  = r.GetOrdinal("branch_id");
                    var countryIdx = r.GetOrdinal("country");
                    var lusedIdx   = r.GetOrdinal("last_used");

                    var c = new CentralBranchInfo
                    {
                        sincamob_id  = r.IsDBNull(idIdx)     ? 0 : r.GetInt32(idIdx),
                        Name         = r.IsDBNull(nameIdx)   ? "" : r.GetString(nameIdx),
                        label        = r.IsDBNull(labelIdx)  ? "" : r.GetString(labelIdx),
                        access_level = r.IsDBNull(levelIdx)  ? "login" : r.GetString(levelIdx),
                        database     = r.IsDBNull(dbIdx)     ? "" : r.GetString(dbIdx),
                        username     = r.IsDBNull(userIdx)   ? "" : r.GetString(userIdx),
                        password     = r.IsDBNull(passIdx)   ? "" : r.GetString(passIdx),
                        branch_id    = r.IsDBNull(branchIdx) ? "" : r.GetString(branchIdx),
                        country      = r.IsDBNull(countryIdx) ? "" : r.GetString(countryIdx),
                        last_used    = r.IsDBNull(lusedIdx)  ? (DateTime?)null : r.GetDateTime(lusedIdx),
                    };
                    // Host and port stay strings exactly as found; an empty or unparseable
                    // dbconfig gives two empty strings.
                    var (host, port) = ParseDbConfig(r.IsDBNull(dbconfIdx) ? "" : r.GetString(dbconfIdx));
                    c.host = host;
                    c.port = port;
                    // Password decrypt happens AFTER host parse so a bad
                    // value doesn't throw out of the whole row.
                    if (!string.IsNullOrWhiteSpace(c.password))
                    {
                        try
                        {
                            // A decrypt that throws or returns empty leaves the stored value in
                            // place.
                            var decrypted = ZendeRixHelper.Decrypt(c.password, "YOUR_BRANCH_PASSWORD_KEY");
                            if (!string.IsNullOrEmpty(decrypted)) c.password = decrypted;
                        }
                        catch { /* leave as stored */ }
                    }
                    return c;
                }, "", null);
                list.AddRange(rows);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug($"LoadBranchesAsync failed: {ex.Message}", "");
            }

            return list;
        }

        /// <summary>
        /// Parse a dbconfig blob in either form:
        ///   * JSON    {"host":"...","port":"..."}
        ///   * k=v;... host=...;port=...
        /// </summary>
        private static (string host, string port) ParseDbConfig(string? raw)
        {
            // Null, empty or whitespace input yields ("", "").
            if (string.IsNullOrWhiteSpace(raw)) return ("", "");
            var s = raw.Trim();

            // A value starting with a brace is tried as JSON first; if it fails to deserialize or
            // deserializes to null, it is parsed as key=value pairs instead.
            if (s.StartsWith("{"))
            {
                try
                {
                    var d = JsonConvert.DeserializeObject<Dictionary<string, object?>>(s);
                    if (d != null)
                    {
                        // JSON keys are matched case-sensitively in the listed order, so "host"
                        // wins over "Server" when both are present.
                        var h = Get(d, "host", "Host", "server", "Server");
                        var p = Get(d, "port", "Port");
                        // Once JSON parses, its result is returned even if neither key was found,
                        // giving empty strings.
                        return (h, p);
                    }
                }
                catch { /* fall through to k=v */ }
            }

            string hostStr = "", portStr = "";
            foreach (var pair in s.Split(';'))
            {
                // Limiting the split to two parts keeps any '=' inside a value; a pair with no '='
                // is skipped.
                var kv = pair.Split('=', 2);
                if (kv.Length != 2) continue;
                // Keys are compared lower-cased and a later duplicate overwrites an earlier one,
                // so "Server=db1; PORT=3307" gives ("db1", "3307").
                var k = kv[0].Trim().ToLowerInvariant();
                var v = kv[1].Trim();
                if (k == "host" || k == "server") hostStr = v;
                else if (k == "port") portStr = v;
            }
            return (hostStr, portStr);
        }

        private static bool PasswordEquals(string a, string b)
        {
            // Compares the UTF-8 bytes in time that does not depend on where they first differ;
            // inputs whose byte lengths differ compare false.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }

        /// <summary>
        /// Returns the first listed key whose value is non-null, converted with ToString, so a
        /// numeric JSON port such as 3306 becomes "3306"; returns "" when no key matches.
        /// </summary>
        private static string Get(Dictionary<string, object?> d, params string[] keys)
        {
            foreach (var k in keys)
                if (d.TryGetValue(k, out var v) && v != null) return v.ToString() ?? "";
            return "";
        }
    }
}
