/*
 * Reads and writes staff support tickets stored as rows of the complaints table. The full ticket
 * is a JSON document in moredetails, tagged with RecordType TicketDesk, and a few of its fields
 * are mirrored into plain columns. LoadTicketsAsync streams the newest matching rows, deserializes
 * each payload and overlays the column values before filtering by date. SaveTicketAsync validates
 * the ticket, stamps its times, inserts or updates the row, and then writes a notification flag.
 * DisableTicketAsync soft-deletes a row by setting its status column to the disable marker, which
 * the load query then excludes.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>Helpers for the staff "Support Ticket Desk" (complaints.moredetails JSON RecordType = TicketDesk).</summary>
    public static class SupportTicketHelper
    {
        /// <summary>
        /// The load query hard-codes this same text, so changing the constant alone would leave the
        /// SQL filter and the C# check out of step.
        /// </summary>
        public const string DeskRecordType = "TicketDesk";
        /// <summary>
        /// Status column value that marks a soft-deleted row; it is never copied onto a loaded
        /// ticket's Status.
        /// </summary>
        public const string DeskRowStatusDisabled = "disable";

        /// <summary>
        /// Clips text to a column width, turning null into an empty string; for example,
        /// Trunc("ABCDEFGHIJKL", 10) gives "ABCDEFGHIJ".
        /// </summary>
        static string Trunc(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= maxLen ? s : s.Substring(0, maxLen);
        }

        public static async Task<List<SupportTicketModel>> LoadTicketsAsync(DateTime dateFrom, DateTime dateTo)
        {
            var list = new List<SupportTicketModel>();
            try
            {
                // JSON_VALID guards the ->> extraction against rows whose payload is not JSON.
                // Because the LIMIT 2000 is applied before the date filter, only the newest 2000
                // desk rows can ever be returned.
                const string sql = @"SELECT id, cust_id, cust_name, status, dated, moredetails FROM complaints
WHERE JSON_VALID(moredetails) AND COALESCE(moredetails->>'$.RecordType','') = 'TicketDesk'
AND COALESCE(status,'') <> 'disable'
ORDER BY id DESC LIMIT 2000";
                await foreach (var (rowId, dbCust, dbName, dbStatus, dbDated, json) in PelbeVanDb.MySQLStreamAsync(
                    sql,
                    r =>
                    {
                        int idCol = r.GetOrdinal("id");
                        int cust = r.GetOrdinal("cust_id");
                        int name = r.GetOrdinal("cust_name");
                        int sc = r.GetOrdinal("status");
                        int dCol = r.GetOrdinal("dated");
                        int mo = r.GetOrdinal("moredetails");

                        // Null columns map to 0, null or a null DateTime, so the loop below can
                        // choose fallbacks.
                        return (
                            r.IsDBNull(idCol) ? 0 : r.GetInt32(idCol),
                            r.IsDBNull(cust) ? null : r.GetString(cust),
                            r.IsDBNull(name) ? null : r.GetString(name),
                            r.IsDBNull(sc) ? null : r.GetString(sc),
                            r.IsDBNull(dCol) ? (DateTime?)null : r.GetDateTime(dCol),
                            r.IsDBNull(mo) ? null : r.GetString(mo));
                    }))
                {
                    // Rows are checked again on the client, so a payload that fails here is
                    // skipped rather than ending the whole load.
                    if (string.IsNullOrEmpty(json) || !ZendeRixHelper.IsValidJson(json))
                    {
                        continue;
                    }

                    var t = JsonConvert.DeserializeObject<SupportTicketModel>(json, ZendeRixHelper.JsonSettings);
                    if (t == null || t.RecordType != DeskRecordType)
                    {
                        continue;
                    }

                    // Column values override the JSON copies because the columns are what
                    // DisableTicketAsync changes and what SaveTicketAsync writes alongside the
                    // payload.
                    t.Idx = rowId.ToString();
                    t.CustId = dbCust ?? "";
                    t.CustName = dbName ?? "";
                    // The column status replaces the JSON status only when it is non-empty and is
                    // not the disable marker; otherwise the JSON value stays.
                    if (!string.IsNullOrEmpty(dbStatus) && dbStatus != DeskRowStatusDisabled)
                    {
                        t.Status = dbStatus;
                    }

                    if (dbDated.HasValue)
                    {
                        t.TicketDate = dbDated.Value;
                    }
                    else if (DateTime.TryParse(t.CreatedUtc, null, DateTimeStyles.RoundtripKind, out var cu))
                    {
                        t.TicketDate = cu.Date;
                    }

                    var td = t.TicketDate.Date;
                    var fromLocal = dateFrom.Date;
                    // The range is inclusive by whole day. When dateFrom and dateTo are the same
                    // day, toLocalEnd is that day at 23:59:59.9999999, so any ticket dated that
                    // day passes.
                    var toLocalEnd = dateTo.Date.AddDays(1).AddTicks(-1);
                    if (td < fromLocal || td > toLocalEnd) continue;

                    list.Add(t);
                }
            }
            catch (Exception ex)
            {
                // Any failure shows the message and returns the tickets gathered so far instead of
                // throwing.
                MessageBox2.GetService().ShowE(ex.Message);
            }

            return list;
        }

        public static async Task<bool> SaveTicketAsync(SupportTicketModel t)
        {
            // One round-trip ISO timestamp is shared by CreatedUtc, ModifiedUtc and the status log
            // entry, so all three match exactly.
            string now = DateTime.UtcNow.ToString("o");
            t.RecordType = DeskRecordType;

            // Validate
            if (string.IsNullOrWhiteSpace(t.Subject))
            {
                MessageBox2.GetService().Alert("Please enter a subject.", "", MessageType.Notification);
                return false;
            }
            if (string.IsNullOrWhiteSpace(t.Description))
            {
                MessageBox2.GetService().Alert("Please enter a description.", "", MessageType.Notification);
                return false;
            }
            // A requester name is required only when the requester type is Other.
            if (t.RequesterType == "Other" && string.IsNullOrWhiteSpace(t.CustName))
            {
                MessageBox2.GetService().Alert("Please enter the requester name.", "", MessageType.Notification);
                return false;
            }

            if (string.IsNullOrEmpty(t.CreatedUtc))
                t.CreatedUtc = now;

            t.ModifiedUtc = now;

            // Lengths 10, 45 and 20 clip the values that are mirrored into the plain columns.
            string ci = PelbeVanDb.MEs(Trunc(t.CustId, 10));
            string cn = PelbeVanDb.MEs(Trunc(t.CustName, 45));
            string st = PelbeVanDb.MEs(Trunc(t.Status, 20));
            // The invariant culture keeps the literal in MySQL datetime form whatever the
            // machine's locale.
            string dtSql = t.TicketDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // An empty Idx means the ticket has no row yet, so it is inserted.
            if (string.IsNullOrEmpty(t.Idx))
            {
                // The creator name and the initial Created log entry are set only on insert, never
                // on later saves.
                t.CreatedByName = PelbevanPref._runtime.loginUserName ?? "";
                t.StatusHistory ??= new ObservableCollection<TicketStatusLog>();
                t.StatusHistory.Add(new TicketStatusLog
                {
                    Status = t.Status,
                    AtUtc = now,
                    Note = "Created"
                });

                string js = JsonConvert.SerializeObject(t, ZendeRixHelper.JsonSettings);
                string insSql = $"INSERT INTO complaints (`cust_id`, `cust_name`, `status`, `dated`, `moredetails`) VALUES " +
                                $"('{ci}', '{cn}', '{st}', '{dtSql}', '{PelbeVanDb.MEs(js)}')";
                if (!await PelbeVanDb.MySQLWorkAsync(insSql))
                    return false;

                // The inserted JSON cannot yet hold the row id, so the id is read back and the row
                // is rewritten with a payload whose Idx matches it.
                string newIdx = await PelbeVanDb.MySQLStringAsync("SELECT LAST_INSERT_ID()");
                t.Idx = newIdx;
                t.ModifiedUtc = now;
                js = JsonConvert.SerializeObject(t, ZendeRixHelper.JsonSettings);
                string updSql = $"UPDATE complaints SET cust_id = '{ci}', cust_name = '{cn}', status = '{st}', dated = '{dtSql}', moredetails = '{PelbeVanDb.MEs(js)}' WHERE id = '{PelbeVanDb.MEs(t.Idx)}'";
                bool okNew = await PelbeVanDb.MySQLWorkAsync(updSql);
                // The flag is written only after a successful write, passing false for a new
                // ticket and true for an update.
                if (okNew)
                    await TaskNotifyHelper.WriteTicketFlag(t.Idx, false, t.AssignedStaffId ?? "");
                return okNew;
            }
            else
            {
                string js = JsonConvert.SerializeObject(t, ZendeRixHelper.JsonSettings);
                string updSql = $"UPDATE complaints SET cust_id = '{ci}', cust_name = '{cn}', status = '{st}', dated = '{dtSql}', moredetails = '{PelbeVanDb.MEs(js)}' WHERE id = '{PelbeVanDb.MEs(t.Idx)}'";
                bool okUpd = await PelbeVanDb.MySQLWorkAsync(updSql);
                if (okUpd)
                    await TaskNotifyHelper.WriteTicketFlag(t.Idx, true, t.AssignedStaffId ?? "");
                return okUpd;
            }
        }

        /// <summary>
        /// Tries the invariant culture first and then the current culture, returning null for blank
        /// or unparseable text.
        /// </summary>
        public static DateTime? ParseTicketTimestampToLocal(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            {
                // UTC values and values with no zone are both treated as UTC and shifted by the
                // machine's offset; Local values pass through unchanged.
                return dt.Kind switch
                {
                    DateTimeKind.Utc => dt.ToLocalTime(),
                    DateTimeKind.Unspecified => DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime(),
                    _ => dt
                };
            }
            if (DateTime.TryParse(raw, out dt))
            {
                if (dt.Kind == DateTimeKind.Utc) return dt.ToLocalTime();
                if (dt.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
                return dt;
            }
            return null;
        }

        public static async Task<bool> DisableTicketAsync(string idx)
        {
            // An empty id returns false without touching the database.
            if (string.IsNullOrEmpty(idx)) return false;
            string sIdx = PelbeVanDb.MEs(idx);
            string sType = PelbeVanDb.MEs(DeskRecordType);
            string sDis = PelbeVanDb.MEs(DeskRowStatusDisabled);
            // Refuses to soft-delete a row that is not a TicketDesk JSON payload.
            string sql = $"UPDATE complaints SET status = '{sDis}' WHERE id = '{sIdx}' AND COALESCE(moredetails->>'$.RecordType','') = '{sType}'";
            return await PelbeVanDb.MySQLWorkAsync(sql);
        }
    }
}
