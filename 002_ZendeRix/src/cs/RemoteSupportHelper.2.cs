/*
 * Keeps remote-support settings as JSON in the pelbevan_pref row whose mode is
 * RemoteSupportSettings, cached in one static field that Settings, LoadSettingsAsync and
 * SaveSettingsAsync all share. Separately, it writes one row per support session to
 * remote_session_log and reads recent rows back into RemoteSupportSessionLog objects, tolerating
 * NULL or missing columns. All database access goes through PelbeVanDb helpers.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static class RemoteSupportHelper
    {
        public const string PrefMode = "RemoteSupportSettings";

        private static RemoteSupportSettings _settings;

        /// <summary>
        /// Creates bare defaults without touching the database or calling Normalize, so call
        /// LoadSettingsAsync first when stored values are needed.
        /// </summary>
        public static RemoteSupportSettings Settings => _settings ??= new RemoteSupportSettings();

        public static async Task<RemoteSupportSettings> LoadSettingsAsync(bool force = false)
        {
            // With force=true the cache is bypassed and the row is read again.
            if (_settings != null && !force)
                return _settings;

            string json = string.Empty;
            // Any query failure is swallowed, leaving json empty so the default path below is
            // taken. The literal mode in the query must stay equal to PrefMode, which
            // SaveSettingsAsync writes under.
            try
            {
                json = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RemoteSupportSettings';");
            }
            catch
            {
            }

            // On empty or invalid JSON the field is left as it was, so a forced reload that fails
            // keeps the previously cached settings rather than resetting them.
            if (ZendeRixHelper.IsValidJson(json))
                _settings = JsonConvert.DeserializeObject<RemoteSupportSettings>(json);

            _settings ??= new RemoteSupportSettings();
            _settings.Normalize();
            return _settings;
        }

        public static async Task<bool> SaveSettingsAsync(RemoteSupportSettings settings)
        {
            // The cache is replaced and normalized before the write, so it holds the new values
            // even if the database write returns false.
            _settings = settings ?? new RemoteSupportSettings();
            _settings.Normalize();

            // The serialized JSON goes through PelbeVanDb.MEs before being built into the upsert
            // statement for the PrefMode row.
            var sql = PelbeVanDb.UpsertPelbevanPrefByMode(
                PrefMode,
                PelbeVanDb.MEs(JsonConvert.SerializeObject(_settings)));

            return await PelbeVanDb.MySQLWorkAsync(sql);
        }

        /// <summary>
        /// Writes one audit row per session.
        /// </summary>
        public static async Task<bool> LogSessionAsync(RemoteSupportSessionLog log)
        {
            if (log == null)
                return false;

            // Detail and peer are packed into the moredetails JSON; LoadRecentSessionsAsync reads
            // detail back out with ->>'$.detail'. Peer is also stored in its own column.
            var moredetails = JsonConvert.SerializeObject(new
            {
                detail = log.Detail ?? "",
                peer = log.PeerAddress ?? ""
            });

            // A missing end time becomes DBNull so the column stores SQL NULL. Dates are sent as
            // "yyyy-MM-dd HH:mm:ss" text, which drops fractions of a second.
            var endedAt = log.EndedAt.HasValue
                ? (object)log.EndedAt.Value.ToString("yyyy-MM-dd HH:mm:ss")
                : DBNull.Value;

            var sql =
                "INSERT INTO `remote_session_log` " +
                "(`SessionId`,`HostId`,`StaffLogin`,`StaffName`,`Reason`,`StartedAt`,`EndedAt`,`InputAllowed`,`ConsentMode`,`Outcome`,`PeerAddress`,`moredetails`) VALUES " +
                "(@SessionId,@HostId,@StaffLogin,@StaffName," +
                "@Reason,@StartedAt,@EndedAt," +
                "@InputAllowed,@ConsentMode,@Outcome,@PeerAddress," +
                "@moredetails);";

            // Null strings become empty strings, and InputAllowed is stored as 1 or 0.
            var pars = new Dictionary<string, object>
            {
                ["@SessionId"] = log.SessionId ?? "",
                ["@HostId"] = log.HostId ?? "",
                ["@StaffLogin"] = log.StaffLogin ?? "",
                ["@StaffName"] = log.StaffName ?? "",
                ["@Reason"] = log.Reason ?? "",
                ["@StartedAt"] = log.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                ["@EndedAt"] = endedAt,
                ["@InputAllowed"] = log.InputAllowed ? 1 : 0,
                ["@ConsentMode"] = log.ConsentMode ?? "",
                ["@Outcome"] = log.Outcome ?? "",
                ["@PeerAddress"] = log.PeerAddress ?? "",
                ["@moredetails"] = moredetails
            };

            return await PelbeVanDb.MySQLWorkAsync(sql, pars);
        }

        /// <summary>
        /// Most recent sessions, newest first.
        /// </summary>
        public static async Task<List<RemoteSupportSessionLog>> LoadRecentSessionsAsync(int limit = 100)
        {
            // Keeps the value between 1 and 1000, so 0 becomes 1 and 5000 becomes 1000. The
            // clamped int is interpolated into the SQL text; id DESC breaks ties between equal
            // StartedAt values.
            var lim = Math.Clamp(limit, 1, 1000);
            // COALESCE yields '' when moredetails is NULL or has no detail key. A missing
            // StartedAt maps to DateTime.MinValue. InputAllowed is true only when its text is "1"
            // or "True".
            return await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`,`SessionId`,`HostId`,`StaffLogin`,`StaffName`,`Reason`,`StartedAt`,`EndedAt`,`InputAllowed`,`ConsentMode`,`Outcome`,`PeerAddress`," +
                "COALESCE(`moredetails`->>'$.detail','') AS `Detail` " +
                $"FROM `remote_session_log` ORDER BY `StartedAt` DESC, `id` DESC LIMIT {lim};",
                r => new RemoteSupportSessionLog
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
                    Detail = PelbeVanDb.SafeStr(r, "Detail")
                });
        }

        /// <summary>
        /// Reads a nullable date column from the current result row.
        /// </summary>
        private static DateTime? ReadDate(System.Data.Common.DbDataReader r, string column)
        {
            // Returns null for a NULL value, and also when GetOrdinal or GetDateTime throws, for
            // example if the column is missing.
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
