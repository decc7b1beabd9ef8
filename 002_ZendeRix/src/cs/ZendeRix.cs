using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
    public static class PelbeVanPeriodLock
    {
        public const string Table = "pelbevan_period_lock";
        private const string TriggerPrefix = "pelbevan_pl_";

        /// <summary>
        /// Part of every SIGNAL message.
        /// </summary>
        public const string ErrorMarker = "PelbeVan period lock";

        internal const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `" + Table + "` (" +
            "`id` tinyint NOT NULL, `lock_date` date NULL, `set_by` int NULL, `set_at` datetime NULL, " +
            "`note` varchar(200) NOT NULL DEFAULT '', PRIMARY KEY (`id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

        private static string Check(string row, string dateCol, string exempt) =>
            $"IF @pelbevan_uid IS NOT NULL AND DATE({row}.`{dateCol}`) <= (SELECT `lock_date` FROM `{Table}` WHERE `id` = 1)" +
            (string.IsNullOrEmpty(exempt) ? "" : " AND NOT (" + exempt.Replace("{ROW}", row) + ")") + " THEN " +
            $"SET @pelbevan_pl_msg = CONCAT('{ErrorMarker}: the books are locked up to ', " +
            $"DATE_FORMAT((SELECT `lock_date` FROM `{Table}` WHERE `id` = 1), '%d-%m-%Y'), " +
            "'. Entries on or before that date cannot be added, changed or removed.'); " +
            "SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = @pelbevan_pl_msg; END IF;";

        private static readonly (string Table, string DateCol, string Exempt)[] Locked =
        {
            ("sales_items",      "Date",         "OLD.`invoicetype` = 'PayLater'"),
            ("inventory",        "Date",         ""),
            ("acctransaction",   "date",         "{ROW}.`PelbevanRef` IN ('OBContra','Opening')"),
            ("expence",          "Date",         ""),
            ("journal",          "Date",         ""),
            ("stocktransfer",    "transferdate", ""),
        };

        /// <summary>
        /// Creates <see cref="Table"/> when absent, then installs any of the period-lock triggers that
        /// are missing on the tables the database has.  Returns false if the table or any trigger could
        /// not be created.
        /// </summary>
        internal static async Task<bool> EnsureAsync(MySqlConnection c, Func<MySqlConnection, string, Task<bool>> exec)
        {
            bool ok = await exec(c, CreateTableSql);

            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new MySqlCommand(
                "SELECT TRIGGER_NAME FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE '"
                + TriggerPrefix.Replace("_", "\\_") + "%';", c))
            {
                await using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync()) { have.Add(r.GetString(0)); }
                }
            }

            await using (var cmd = new MySqlCommand(
                "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE();", c))
            {
                await using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync()) { names.Add(r.GetString(0)); }
                }
            }

            foreach (var (t, dateCol, exempt) in Locked)
            {
                // Tables this database lacks get no triggers.
                if (!names.Contains(t)) { continue; }

                // OLD.`invoicetype = 'PayLater'` only exists in a statement that has an OLD row.
                var oldExempt = exempt.StartsWith("OLD.", StringComparison.Ordinal) ? "" : exempt;
                var triggers = new[]
                {
                    ($"{TriggerPrefix}bi_{t}", $"CREATE TRIGGER `{TriggerPrefix}bi_{t}` BEFORE INSERT ON `{t}` FOR EACH ROW BEGIN {Check("NEW", dateCol, oldExempt)} END"),
                    ($"{TriggerPrefix}bu_{t}", $"CREATE TRIGGER `{TriggerPrefix}bu_{t}` BEFORE UPDATE ON `{t}` FOR EACH ROW BEGIN {Check("OLD", dateCol, exempt)} {Check("NEW", dateCol, exempt)} END"),
                    ($"{TriggerPrefix}bd_{t}", $"CREATE TRIGGER `{TriggerPrefix}bd_{t}` BEFORE DELETE ON `{t}` FOR EACH ROW BEGIN {Check("OLD", dateCol, exempt.Replace("{ROW}", "OLD"))} END"),
                };
                foreach (var x in triggers)
                {
                    // Existing triggers are matched by name only, so a changed trigger body is not
                    // applied to a database that already has the trigger.
                    if (have.Contains(x.Item1)) { continue; }
                    // A failed trigger does not stop the rest; it only makes the overall result
                    // false.
                    if (!await exec(c, x.Item2)) { ok = false; }
                }
            }
            return ok;
        }

        /// <summary>
        /// Returns null when there is no row, the date is NULL, or the text does not parse.
        /// </summary>
        public static async Task<DateTime?> GetAsync(string cs = "") =>
            DateTime.TryParseExact(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT DATE_FORMAT(`lock_date`, '%Y-%m-%d') FROM `{Table}` WHERE `id` = 1;", cs, false)
                , "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? d : (DateTime?)null;

        /// <summary>null unlocks.</summary>
        public static async Task<bool> SetAsync(DateTime? lockDate, int? userId, string note = "", string cs = "")
        {
            // Only the date part is stored; a null lockDate writes NULL, which turns the check
            // off.
            var ld = lockDate.HasValue ? $"'{lockDate.Value:yyyy-MM-dd}'" : "NULL";
            var uid = userId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "NULL";
            return await PelbeVanDb.MySQLWorkAsync(
                $"INSERT INTO `{Table}` (`id`, `lock_date`, `set_by`, `set_at`, `note`) " +
                $"VALUES (1, {ld}, {uid}, NOW(), '{PelbeVanDb.MEs(note)}') " +
                $"ON DUPLICATE KEY UPDATE `lock_date` = {ld}, `set_by` = {uid}, `set_at` = NOW(), `note` = '{PelbeVanDb.MEs(note)}';",
                "", cs);
        }

        /// <summary>
        /// Matches on ErrorMarker text, so the SIGNAL message must keep containing it. Triggers
        /// already installed keep the text they were created with, because EnsureAsync skips
        /// existing names.
        /// </summary>
        public static bool IsLockError(string error) =>
            !string.IsNullOrEmpty(error) && error.Contains(ErrorMarker, StringComparison.Ordinal);
    }

    public static class PelbevanPrefWatermarks
    {
        /// <summary>
        /// A scope wins only for keys it contains; a key mapped to null reads as "".
        /// </summary>
        public static async Task<string> GetAsync(string mode) =>
            _scope.Value is { } s && s.TryGetValue(mode, out var v)
                ? v ?? string.Empty
                : await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = '" + PelbeVanDb.MEs(mode) + "'", "", false);

        /// <summary>
        /// Reads a batch of pelbevan_pref keys in ONE query.  Every key resolves to a string ("" when unset,
        /// to match GetAsync); null when no key was given or the read failed.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, string>> ReadAsync(params string[] modes)
        {
            if (modes == null || modes.Length == 0) { return null; }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Duplicate keys collapse to one entry, and keys with no stored row stay "". For
            // example, ReadAsync("a","b") with only "a" stored gives {a: stored value, b: ""}.
            foreach (var m in modes) { values[m] = string.Empty; }

            try
            {
                var keys = System.String.Join(",", modes.Select(m => "'" + PelbeVanDb.MEs(m) + "'"));

                await foreach (var r in PelbeVanDb.MySQLStreamAsync<(string Mode, string Value)>(
                    "SELECT `mode`, COALESCE(`moredetails`, '') AS `v` FROM `pelbevan_pref` WHERE `mode` IN (" + keys + ");",
                    reader => (reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                               reader.IsDBNull(1) ? string.Empty : reader.GetString(1)),
                    "", null))
                {
                    if (!string.IsNullOrEmpty(r.Mode))
                    {
                        values[r.Mode] = r.Value ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Any failure discards partial results, so the caller never gets a half-filled
                // batch.
                return null;
            }
            return values;
        }

        /// <summary>
        /// Installs the given values for the current ExecutionContext (async-descendant only); the
        /// returned scope restores whatever was in effect — including an even outer scope — and a null
        /// or empty set scopes to a no-op.
        /// </summary>
        public static IDisposable BeginScope(IReadOnlyDictionary<string, string> values)
        {
            if (values == null || values.Count == 0) { return NoScope.Instance; }
            var previous = _scope.Value;
            // The new dictionary replaces the outer scope instead of merging with it, so keys
            // missing from it fall through to the database, not to the outer scope. AsyncLocal
            // makes the change visible to this flow and to async calls started after it, never to
            // the caller.
            _scope.Value = values;
            return new Scope(previous);
        }

        private static readonly AsyncLocal<IReadOnlyDictionary<string, string>> _scope =
            new AsyncLocal<IReadOnlyDictionary<string, string>>();

        /// <summary>Restores the previous values on dispose, so the scope can be nested.</summary>
        private sealed class Scope : IDisposable
        {
            private readonly IReadOnlyDictionary<string, string> _previous;
            private bool _disposed;

            public Scope(IReadOnlyDictionary<string, string> previous) { _previous = previous; }

            public void Dispose()
            {
                // A second Dispose must not restore again, or it would undo a scope opened later.
                if (_disposed) { return; }
                _disposed = true;
                _scope.Value = _previous;
            }
        }

        private sealed class NoScope : IDisposable
        {
            public static readonly NoScope Instance = new NoScope();
            private NoScope() { }
            public void Dispose() { }
        }
    }
}
