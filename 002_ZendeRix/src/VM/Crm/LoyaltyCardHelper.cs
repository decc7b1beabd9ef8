/*
 * Builds "L#" loyalty codes, reserves contiguous numbers from the Od column of the invoiceno row
 * chosen by CounterPref, and maps loyaltycard rows to models. Callers reserve a range first, then
 * format each number from the returned start.
 */
using MySqlConnector;
using System;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    internal static class LoyaltyCardHelper
    {
        public static string FormatCode(long number, int totalLength)
        {
            // Two characters go to "L#". Number 42 with length 7 gives "L#00042", and a number
            // with too many digits is widened, not cut.
            var digits = totalLength - 2;
            return "L#" + number.ToString($"D{digits}");
        }

        /// <summary>
        /// Atomically reserves a contiguous Od range. The caller owns every value it receives.
        /// </summary>
        public static async Task<long> ReserveCodeRangeAsync(int count, int totalLength)
        {
            var digits = totalLength - 2;
            if (count < 1 || digits < 1 || digits > 9) return 0;
            // Highest number that fits, such as 99999 for 5 digits.
            long max = (long)Math.Pow(10, digits) - 1;
            var pref = PelbeVanDb.MEs(SettingsModel._PelbevanSet.CounterPref ?? "");
            // Od only moves forward when the new end fits under max. LAST_INSERT_ID(expr) keeps
            // that end for this connection, and ROW_COUNT() shows whether the row changed, giving
            // 0 if not.
            var response = await PelbeVanDb.MySQLStringAsync(
                $"UPDATE `invoiceno` SET `Od`=LAST_INSERT_ID(COALESCE(`Od`,0)+{count}) " +
                $"WHERE `global_pref`='{pref}' AND COALESCE(`Od`,0)+{count}<={max}; " +
                "SELECT IF(ROW_COUNT()=1,LAST_INSERT_ID(),0);", "", true);
            // With Od at 40 and count 3, the end is 43 and the returned start is 41.
            return long.TryParse(response, out var end) && end >= count ? end - count + 1 : 0;
        }

        /// <summary>
        /// Nullable validity columns are checked with IsDBNull, and a validity value of exactly 1
        /// means true.
        /// </summary>
        public static LoyaltyCardRowModel MapRow(MySqlDataReader r) => new()
        {
            Id = r.GetInt32("id"),
            Batch = r.GetString("batch"),
            LoyaltyCode = r.GetString("loyalty_code"),
            LinkTo = r.GetString("link_to"),
            Status = r.GetString("status"),
            ValidityStart = r.IsDBNull(r.GetOrdinal("validity_start")) ? null : r.GetDateTime("validity_start"),
            ValidityEnd = r.IsDBNull(r.GetOrdinal("validity_end")) ? null : r.GetDateTime("validity_end"),
            HasValidity = r.GetInt32("validity") == 1,
            CreatedBy = r.GetString("created_by"),
            CreatedAt = r.GetDateTime("created_at")
        };
    }
}
