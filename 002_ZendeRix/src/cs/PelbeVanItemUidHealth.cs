using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Item-UID integrity. The UID series in invoiceno (itemuid) and MAX(items.UID) drift apart when old
    /// imported/synced code wrote items directly and the counter never followed — the next allocated UID
    /// then collides with a real item.
    /// </summary>
    public static class PelbeVanItemUidHealth
    {
        /// <summary>A gap bigger than this between consecutive existing UIDs is treated as an unrelated number.</summary>
        const int SeriesGapLimit = 1000;

        /// <summary>
        /// Tables whose uid column follows items.UID. Only those found in the schema are read or
        /// changed.
        /// </summary>
        static readonly string[] StockTables = new[] { "inventory", "stock_available", "batches" };

        public sealed record Report(
            string Series,
            long Counter,
            long ShouldBe,
            int UidsPastCounter,
            string BlankUidItem,   // name of an item whose UID is literally blank, "" when none
            int BlankUidStockRows) // stock-history rows keyed by the blank string (move with the item on the fix)
        {
            public bool CounterBehind => ShouldBe > Counter;
            public bool HasBlankUid => BlankUidItem.Length > 0;
            public bool HasProblems => CounterBehind || HasBlankUid;
        }

        /// <summary>Null when this PC has no item UID counter row in invoiceno (the series nothing writes to).</summary>
        public static async Task<Report?> CheckAsync()
        {
            // A missing or non-numeric counter means this PC has no item UID series, so there is
            // no report.
            if (!long.TryParse(await ZendeRixHelper.GetInvoiceNo(ZendeRix.Constants.VoucherRefMode.itemuid),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long counter))
            {
                return null;
            }
            long active = counter - 1; // the counter is next-to-use; the last allocated UID is counter-1

            var above = await ZendeRixHelper.ItemUidSeriesNumbersAboveAsync(active);
            long shouldBe = active;
            int past = 0;
            for (int i = 0; i < above.Count; i++)
            {
                // The number of positions by which above[i] sits past a gap-free run. Example:
                // active 100, above [101, 102, 1500] gives 0, 0, 1397, so the walk stops at 1500
                // with shouldBe 102 and past 2.
                if (above[i] - active - (i + 1) > SeriesGapLimit)
                {
                    break; // e.g. 7300000000667 after a long run of ~7300000000xxx UIDs — stop before it
                }
                shouldBe = above[i];
                past++;
            }

            // Only the first item with a blank UID is reported.
            string? blankName = await PelbeVanDb.MySQLStringAsync("SELECT `Name` FROM `items` WHERE TRIM(`UID`)='' LIMIT 1;", "", false);
            int stockRows = 0;
            if (!string.IsNullOrEmpty(blankName))
            {
                foreach (string t in await ExistingStockTablesAsync())
                {
                    // A count that is not numeric adds 0.
                    stockRows += ToInt(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `{t}` WHERE TRIM(`uid`)='';", "", false));
                }
            }

            return new Report(PelbeVanBranchScope.CounterPref(ZendeRix.Constants.VoucherRefMode.itemuid),
                active, shouldBe, past, blankName ?? "", stockRows);
        }

        /// <summary>Moves the item UID counter to the next free number and gives the blank-UID item a real one,
        /// carrying its stock history rows (inventory / stock_available / batches) across. Returns a summary.</summary>
        public static async Task<string> FixAsync()
        {
            Report? r = await CheckAsync();
            if (r == null)
            {
                return "This PC has no item UID counter row in invoiceno.";
            }
            var done = new List<string>();

            if (r.CounterBehind)
            {
                // Raised before the blank-UID allocation below, so that allocation comes from the
                // corrected counter.
                await ZendeRixHelper.SetItemUidCounterAtLeastAsync(r.ShouldBe);
                done.Add($"UID counter moved from {r.Counter} to {r.ShouldBe}.");
            }

            if (r.HasBlankUid)
            {
                string uid = await ZendeRixHelper.AllocateNewItemUidAsync(); // fresh value, advances the counter once more
                string u = PelbeVanDb.MEs(uid);
                // Only one item is fixed per run, yet every blank-uid stock row in the stock
                // tables moves to it.
                string sql = $"UPDATE `items` SET `UID`='{u}' WHERE TRIM(`UID`)='' LIMIT 1;";
                foreach (string t in await ExistingStockTablesAsync())
                {
                    sql += $" UPDATE `{t}` SET `uid`='{u}' WHERE TRIM(`uid`)='';";
                }
                // All statements go as one batch, and a false result is reported as not done.
                var updated = await PelbeVanDb.MySQLWorkAsync(sql, "", "");
                done.Add(updated
                    ? $"\"{r.BlankUidItem}\" now has UID {uid}" + (r.BlankUidStockRows > 0 ? $" ({r.BlankUidStockRows} stock rows moved with it)." : ".")
                    : $"Could not give \"{r.BlankUidItem}\" a UID.");
            }

            return done.Count == 0 ? "Nothing to fix." : string.Join(Environment.NewLine, done);
        }

        static async Task<List<string>> ExistingStockTablesAsync()
        {
            // one query for all three, filtered to tables that still exist
            var present = new HashSet<string>((await PelbeVanDb.MySQLStringAsync("SELECT GROUP_CONCAT(TABLE_NAME) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND COLUMN_NAME = 'uid' AND TABLE_NAME IN ('" + string.Join("','", StockTables) + "');", "", false) ?? "").Split(','), StringComparer.OrdinalIgnoreCase);
            // Keeps StockTables order and matches names case-insensitively.
            return StockTables.Where(present.Contains).ToList();
        }

        static int ToInt(string? s) => int.TryParse(s, out int n) ? n : 0;
    }
}
