/*
 * Keeps one cached RemoteSupportSettings instance in a static field, read from and written back to
 * the pelbevan_pref row whose mode is PrefMode as JSON, and writes and reads session entries in
 * the remote_session_log table. LoadSettingsAsync fills the cache on its first call or when
 * forced, while SaveSettingsAsync makes the saved instance the cache before writing, so Settings
 * reflects the last load or save. Session logging builds one INSERT with every value formatted
 * into the SQL text, and LoadRecentSessionsAsync maps rows back, pulling Detail out of the
 * moredetails JSON column.
 */
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Front-end helpers for the RemoteSupport admin module.
    /// Settings are stored as a single pelbevan_pref row (mode = 'RemoteSupportSettings').
    /// </summary>
    public static class RemoteSupportHelper
    {
        /// <summary>
        /// Both the load query and the upsert key on this value, so changing it stops the settings
        /// already stored under the old mode from being read.
        /// </summary>
        public const string PrefMode = "RemoteSupportSettings";

        /// <summary>
        /// Shared by every caller in the process. The Settings getter also assigns it, so if
        /// Settings is read before any load, a later LoadSettingsAsync without force returns that
        /// default without querying the database.
        /// </summary>
        private static RemoteSupportSettings? _settings;

        /// <summary>Cached settings object - call LoadSettingsAsync first, then mutate Settings as needed.</summary>
        public static RemoteSupportSettings Settings => _settings ??= new RemoteSupportSettings();

        /// <summary>
        /// Reads the pelbevan_pref row for RemoteSupportSettings. Always returns a non-null instance.
        /// </summary>
        public static async Task<RemoteSupportSettings> LoadSettingsAsync(bool force = false)
        {
            if (_settings != null && !force) return _settings;

            // Stays empty when the query throws; the catch swallows any error so the method falls
            // back to a default instead of failing.
            string json = string.Empty;
            try
            {
                json = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = '" + PrefMode + "';",
                    "", false);
            }
            catch { /* fall through to default */ }

            // When the text is rejected, _settings keeps its previous value, so a forced reload
            // whose query fails returns the old cached object rather than a fresh default.
            if (ZendeRixHelper.IsValidJson(json))
            {
                // A stored JSON null literal deserializes to null, which the next check replaces.
                _settings = JsonConvert.DeserializeObject<RemoteSupportSettings>(json);
            }

            if (_settings == null) _settings = new RemoteSupportSettings();
            // Runs on every path, including when an existing cached instance is reused after a
            // failed forced reload.
            _settings.Normalize();
            return _settings;
        }

        /// <summary>Upsert: insert if the pref row doesn't exist, update otherwise.</summary>
        public static async Task<bool> SaveSettingsAsync(RemoteSupportSettings settings)
        {
            // The caller's instance becomes the cache itself, so its later changes show through
            // Settings. A null argument saves and caches a fresh default. The cache is replaced
            // even if the write below fails.
            _settings = settings ?? new RemoteSupportSettings();
            _settings.Normalize();
            // Serialized after Normalize so the stored JSON matches the cached state.
            string json = JsonConvert.SerializeObject(_settings);
            return await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(PrefMode, PelbeVanDb.MEs(json)), "", "");
        }

        /// <summary>Appends a row to the remote_session_log audit table.</summary>
        public static async Task<bool> LogSessionAsync(RemoteSupportSessionLog log)
        {
            // A null entry writes nothing and reports failure.
            if (log == null) return false;
            // Detail and PeerAddress also go into the moredetails JSON; LoadRecentSessionsAsync
            // reads detail back from there through the '$.detail' path.
            var details = new { detail = log.Detail ?? "", peerAddress = log.PeerAddress ?? "" };
            // An unset EndedAt is written as a bare NULL without quotes; a set one is quoted with
            // 24-hour time to whole seconds, so fractions of a second are dropped.
            string endedAt = log.EndedAt.HasValue
                ? $"'{log.EndedAt.Value:yyyy-MM-dd HH:mm:ss}'"
                : "NULL";
            // InputAllowed is stored as the quoted text '1' or '0', which the reading side accepts
            // as "1".
            string sql =
                "INSERT INTO `remote_session_log` (`SessionId`,`HostId`,`StaffLogin`,`StaffName`,`Reason`,`StartedAt`,`EndedAt`,`InputAllowed`,`ConsentMode`,`Outcome`,`PeerAddress`,`moredetails`) VALUES (" +
                $"'{PelbeVanDb.MEs(log.SessionId ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.HostId ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.StaffLogin ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.StaffName ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.Reason ?? "")}'," +
                $"'{log.StartedAt:yyyy-MM-dd HH:mm:ss}'," +
                $"{endedAt}," +
                $"'{(log.InputAllowed ? 1 : 0)}'," +
                $"'{PelbeVanDb.MEs(log.ConsentMode ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.Outcome ?? "")}'," +
                $"'{PelbeVanDb.MEs(log.PeerAddress ?? "")}'," +
                $"'{PelbeVanDb.MEs(JsonConvert.SerializeObject(details))}'" +
                ");";
            return await PelbeVanDb.MySQLWorkAsync(sql, "", "");
        }

        /// <summary>Loads the most recent session log entries, newest first, capped at `limit`.</summary>
        public static async Task<List<RemoteSupportSessionLog>> LoadRecentSessionsAsync(int limit = 100)
        {
            // Keeps the LIMIT between 1 and 1000: 0 becomes 1, 5000 becomes 1000.
            int safeLimit = Math.Clamp(limit, 1, 1000);
            // The id DESC tiebreak orders sessions that started in the same second. The ->>
            // operator returns the detail as unquoted text, and COALESCE turns a missing key into
            // an empty string.
            string sql =
                "SELECT `id`,`SessionId`,`HostId`,`StaffLogin`,`StaffName`,`Reason`,`StartedAt`,`EndedAt`,`InputAllowed`,`ConsentMode`,`Outcome`,`PeerAddress`," +
                "COALESCE(`moredetails`->>'$.detail','') AS `Detail` " +
                $"FROM `remote_session_log` ORDER BY `StartedAt` DESC, `id` DESC LIMIT {safeLimit};";

            // A StartedAt that is NULL or unreadable becomes DateTime.MinValue, while EndedAt
            // stays null in that case.
            return await PelbeVanDb.MySQLSelectTAsync<RemoteSupportSessionLog>(sql, r => new RemoteSupportSessionLog
            {
                Id = r.IsDBNull(r.GetOrdinal("id")) ? 0 : r.GetInt64(r.GetOrdinal("id")),
                SessionId = PelbeVanDb.SafeStr(r, "SessionId"),
                HostId = PelbeVanDb.SafeStr(r, "HostId"),
                StaffLogin = PelbeVanDb.SafeStr(r, "StaffLogin"),
                StaffName = PelbeVanDb.SafeStr(r, "StaffName"),
                Reason = PelbeVanDb.SafeStr(r, "Reason"),
                StartedAt = ReadDate(r, "StartedAt") ?? DateTime.MinValue,
                EndedAt = ReadDate(r, "EndedAt"),
                InputAllowed = PelbeVanDb.SafeStr(r, "InputAllowed") is "1" or "True",
                ConsentMode = PelbeVanDb.SafeStr(r, "ConsentMode"),
                Outcome = PelbeVanDb.SafeStr(r, "Outcome"),
                PeerAddress = PelbeVanDb.SafeStr(r, "PeerAddress"),
                Detail = PelbeVanDb.SafeStr(r, "Detail"),
            });
        }

        /// <summary>
        /// Any exception from the column lookup or the date conversion is turned into null, so one
        /// bad date value does not end the mapping of the row.
        /// </summary>
        private static DateTime? ReadDate(MySqlDataReader r, string column)
        {
            try
            {
                int ordinal = r.GetOrdinal(column);
                if (ordinal < 0 || r.IsDBNull(ordinal)) return null;
                return r.GetDateTime(ordinal);
            }
            catch { return null; }
        }
    

        /// <summary>
        /// Reads a nullable date column from the current result row.
        /// </summary>
        private static DateTime? ReadDate(System.Data.Common.DbDataReader r, string column)
        {
            try
            {
                var ord = r.GetOrdinal(column);
                return ord >= 0 && !r.IsDBNull(ord) ? r.GetDateTime(ord) : null;
            }
            catch
            {
                return null;
            }
        }
}
}
