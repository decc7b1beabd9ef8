/*
 * Keeps the asset register in MySQL: it creates and upgrades the tables, reads assets with their
 * ledger names and posted depreciation, and saves and deletes assets together with the journal
 * that records their cost. SaveAsync checks and normalises an asset and prices items taken from
 * stock through PriceFromStockAsync. It then writes the row and calls PostAcquisitionAsync, which
 * posts the journal and, for stock, a negative stock adjustment through TakeFromStockAsync. The
 * row has to exist first, because the acquisition step writes back to it by id and tags the stock
 * rows with that id. ReverseAcquisitionAsync removes a previous journal and stock document before
 * a re-post or a delete. The remaining helpers feed the stock picker and suggest or create Fixed
 * Assets ledgers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static partial class PelbeVanFixedAssets
    {
        /// <summary>
        /// The acquisition and cost_centre columns here are the ones EnsureColumnsAsync adds to
        /// older tables, so a change to one of these definitions has to be made in AcqColumns or
        /// that method too.
        /// </summary>
        internal const string CreateAssetTableSql =
            "CREATE TABLE IF NOT EXISTS `" + AssetTable + "` (" +
            "`id` int NOT NULL AUTO_INCREMENT, " +
            "`code` varchar(45) NOT NULL DEFAULT '', " +
            "`name` varchar(150) NOT NULL, " +
            "`category` varchar(80) NOT NULL DEFAULT '', " +
            "`asset_acc` varchar(45) NOT NULL DEFAULT '', " +
            "`accum_acc` varchar(45) NOT NULL DEFAULT '', " +
            "`dep_acc` varchar(45) NOT NULL DEFAULT '', " +
            "`purchase_date` date NULL, " +
            "`use_date` date NULL, " +
            "`cost` double NOT NULL DEFAULT 0, " +
            "`salvage` double NOT NULL DEFAULT 0, " +
            "`method` varchar(3) NOT NULL DEFAULT 'SLM', " +
            "`rate` double NOT NULL DEFAULT 0, " +
            "`opening_dep` double NOT NULL DEFAULT 0, " +
            "`opening_dep_upto` date NULL, " +
            "`disposed_on` date NULL, " +
            "`disposal_value` double NOT NULL DEFAULT 0, " +
            "`disposal_jvno` varchar(45) NOT NULL DEFAULT '', " +
            "`status` varchar(12) NOT NULL DEFAULT 'active', " +
            "`notes` varchar(250) NOT NULL DEFAULT '', " +
            // How the asset was bought in, and the journal and stock entry that recorded it, so
            // that it can be seen in inventory reports and does not have to be keyed twice.
            "`acq_mode` varchar(10) NOT NULL DEFAULT 'books', " +
            "`acq_acc` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_jvno` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_doc` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_items` text NULL, " +
            "`cost_centre` varchar(45) NOT NULL DEFAULT '', " +
            "PRIMARY KEY (`id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";

        /// <summary>
        /// Written as one comma-separated run so that EnsureColumnsAsync can split it on ", `" into
        /// one ADD COLUMN clause per column.
        /// </summary>
        private const string AcqColumns =
            "`acq_mode` varchar(10) NOT NULL DEFAULT 'books', " +
            "`acq_acc` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_jvno` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_doc` varchar(45) NOT NULL DEFAULT '', " +
            "`acq_items` text NULL";

        /// <summary>
        /// Add the purchase columns to a register created before they existed. MySQL has no
        /// ADD COLUMN IF NOT EXISTS, so check the table's own columns first.
        /// </summary>
        internal static async Task<bool> EnsureColumnsAsync(
            MySqlConnection c, Func<MySqlConnection, string, Task<bool>> exec)
        {
            // Starts true and is combined with each ALTER result, so the method returns false if
            // either ALTER reports failure.
            bool ok = true;
            // Counts the rows for this column in information_schema.COLUMNS of the current
            // database; zero means the column is absent. It runs on the caller's connection, which
            // must already be open.
            async Task<bool> missing(string col)
            {
                await using var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                    $"AND TABLE_NAME = '{AssetTable}' AND COLUMN_NAME = '{col}';", c);
                // COUNT(*) comes back from ExecuteScalarAsync as a 64-bit integer, hence the
                // conversion before the comparison.
                return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0;
            }
            // Only acq_mode is looked up, and its presence is taken to mean all five acquisition
            // columns exist. Splitting leaves the first piece starting "`acq_mode` varchar…" with
            // its backtick, while later pieces start "acq_acc` varchar…", so the backtick is put
            // back for every piece after the first.
            if (await missing("acq_mode"))
                ok = await exec(c, "ALTER TABLE `" + AssetTable + "` " +
                    string.Join(", ", AcqColumns.Split(", `").Select((s, i) =>
                        "ADD COLUMN " + (i == 0 ? s : "`" + s))) + ";");
            // Checked on its own, so a table that already has the acquisition columns but no cost
            // centre still gets that column.
            if (await missing("cost_centre"))
                ok &= await exec(c, "ALTER TABLE `" + AssetTable + "` ADD COLUMN `cost_centre` varchar(45) NOT NULL DEFAULT '';");
            return ok;
        }

        /// <summary>
        /// The (asset_id, to_date) key serves the per-asset SUM/MAX in ListAsync and the "later
        /// run" check in RunsAsync; the jvno key serves deleting a run's lines by journal number.
        /// </summary>
        internal const string CreateDepTableSql =
            "CREATE TABLE IF NOT EXISTS `" + DepTable + "` (" +
            "`id` int NOT NULL AUTO_INCREMENT, " +
            "`asset_id` int NOT NULL, " +
            "`from_date` date NOT NULL, " +
            "`to_date` date NOT NULL, " +
            "`amount` double NOT NULL, " +
            "`jvno` varchar(45) NOT NULL DEFAULT '', " +
            // 'run' is depreciation; 'opening' is the accumulated depreciation said to be in the
            // books when they came over, so that the years before this application are not run again.
            "`kind` varchar(10) NOT NULL DEFAULT 'run', " +
            "PRIMARY KEY (`id`), KEY `idx_fad_asset` (`asset_id`, `to_date`), KEY `idx_fad_jvno` (`jvno`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";

        /// <summary>
        /// Passed to EnsureLedgerAsync when an asset has no depreciation ledger, and also used as
        /// the journal's label and narration in PostRunAsync.
        /// </summary>
        public const string DepreciationLedger = "Depreciation";
        /// <summary>
        /// Used by SaveAsync when the accumulated ledger id arrives as "*".
        /// </summary>
        public const string AccumulatedLedger = "Accumulated Depreciation";
        /// <summary>
        /// The ledger that DisposeAsync debits with a loss or credits with a gain on disposal.
        /// </summary>
        public const string DisposalLedger = "Profit or Loss on Sale of Assets";

        /// <summary>A wall-clock date as a MySQL DATE literal, or NULL.</summary>
        private static string D(DateTime? d) =>
            d.HasValue ? $"'{d.Value:yyyy-MM-dd}'" : "NULL";

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark in the SQL literal whatever the
        /// machine's locale; up to four decimals, trailing zeros dropped: 1234.5 gives "1234.5",
        /// 0.123456 gives "0.1235", 100 gives "100".
        /// </summary>
        private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// With includeDisposed false only active assets are returned; the branch filter from
        /// PelbeVanBranchScope is always appended.
        /// </summary>
        public static async Task<List<Asset>> ListAsync(bool includeDisposed = true, string cs = "")
        {
            // The column order must match the reader ordinals 0 to 32 below. Dates are formatted
            // as yyyy-MM-dd text for ReadDate. An asset with no register lines gets 0 from IFNULL
            // and a null last date, which makes DepreciatedTo null so that Compute starts from
            // OpeningDepUpto or the use date. The subquery sums every line of the asset, of any
            // kind.
            string sql =
                "SELECT a.`id`, a.`code`, a.`name`, a.`category`, a.`asset_acc`, IFNULL(aa.`AccountName`, ''), " +
                "a.`accum_acc`, IFNULL(ac.`AccountName`, ''), a.`dep_acc`, IFNULL(ad.`AccountName`, ''), " +
                "DATE_FORMAT(a.`purchase_date`, '%Y-%m-%d'), DATE_FORMAT(a.`use_date`, '%Y-%m-%d'), " +
                "a.`cost`, a.`salvage`, a.`method`, a.`rate`, a.`opening_dep`, DATE_FORMAT(a.`opening_dep_upto`, '%Y-%m-%d'), " +
                "DATE_FORMAT(a.`disposed_on`, '%Y-%m-%d'), a.`disposal_value`, a.`disposal_jvno`, " +
                "a.`status`, a.`notes`, a.`outlet_id`, " +
                "IFNULL(d.s, 0), DATE_FORMAT(d.t, '%Y-%m-%d'), " +
                // Where the asset came from, so the register can name the account, supplier or
                // customer it was acquired through. COALESCE finds the name whichever register
                // the id belongs to.
                "a.`acq_mode`, a.`acq_acc`, " +
                "COALESCE(q.`AccountName`, sp.`Supplier`, cu.`Name`, ''), a.`acq_jvno`, a.`acq_doc`, " +
                "IFNULL(a.`acq_items`, ''), a.`cost_centre` " +
                "FROM `" + AssetTable + "` a " +
                "LEFT JOIN `accounts` aa ON aa.`id` = a.`asset_acc` " +
                "LEFT JOIN `accounts` ac ON ac.`id` = a.`accum_acc` " +
                "LEFT JOIN `accounts` ad ON ad.`id` = a.`dep_acc` " +
                "LEFT JOIN `accounts` q  ON q.`id` = a.`acq_acc` AND a.`acq_acc` <> '' " +
                "LEFT JOIN `supplier` sp ON sp.`SupplierId` = a.`acq_acc` AND a.`acq_acc` <> '' " +
                "LEFT JOIN `customer` cu ON cu.`id` = a.`acq_acc` AND a.`acq_acc` <> '' " +
                // The accumulated depreciation belonging to the lines this application has posted, and
                // how far they run.
                "LEFT JOIN (SELECT `asset_id`, SUM(`amount`) s, MAX(`to_date`) t FROM `" + DepTable + "` GROUP BY `asset_id`) d " +
                "ON d.`asset_id` = a.`id` WHERE 1=1" +
                (includeDisposed ? "" : " AND a.`status` = 'active'") +
                PelbeVanBranchScope.ReportAnd("a.outlet_id") +
                " ORDER BY a.`category`, a.`name`;";
            var list = new List<Asset>();
            // One connection per call, opened here and disposed with the command and reader when
            // the method returns.
            await using var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
            await c.OpenAsync();
            await using var cmd = new MySqlCommand(sql, c);
            await using var r = await cmd.ExecuteReaderAsync();
            // PostedDep goes through GetValue and Convert because SUM may come back as a type
            // other than double; it is rounded to two decimals like AccumulatedDep and BookValue.
            while (await r.ReadAsync())
                list.Add(new Asset
                {
                    Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                    Category = r.GetString(3), AssetAccountId = r.GetString(4), AssetAccount = r.GetString(5),
                    AccumAccountId = r.GetString(6), AccumAccount = r.GetString(7),
                    DepAccountId = r.GetString(8), DepAccount = r.GetString(9),
                    PurchaseDate = ReadDate(r, 10), UseDate = ReadDate(r, 11),
                    Cost = r.GetDouble(12), Salvage = r.GetDouble(13),
                    Method = r.GetString(14), Rate = r.GetDouble(15),
                    OpeningDep = r.GetDouble(16), OpeningDepUpto = ReadDate(r, 17),
                    DisposedOn = ReadDate(r, 18), DisposalValue = r.GetDouble(19),
                    DisposalJvno = r.GetString(20), Status = r.GetString(21), Notes = r.GetString(22),
                    OutletId = r.GetInt32(23),
                    PostedDep = Math.Round(Convert.ToDouble(r.GetValue(24), CultureInfo.InvariantCulture), 2),
                    DepreciatedTo = ReadDate(r, 25),
                    AcqMode = r.GetString(26), AcqAccountId = r.GetString(27),
                    AcqAccount = r.GetString(28), AcqJvno = r.GetString(29), AcqDoc = r.GetString(30),
                    AcqItems = ParseItems(r.GetString(31)),
                    CostCentreId = r.IsDBNull(32) ? "" : r.GetString(32),
                });
            return list;
        }

        /// <summary>
        /// Blank or malformed JSON gives an empty list instead of an exception, so one bad
        /// acq_items value does not stop the whole register from loading.
        /// </summary>
        private static List<StockLine> ParseItems(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new();
            try { return JsonConvert.DeserializeObject<List<StockLine>>(json) ?? new(); }
            catch (JsonException) { return new(); }
        }

        /// <summary>
        /// Only the four stored fields are written; Amount is left out because it is derived from
        /// Qty and UnitCost. SaveAsync compares two of these strings to detect unchanged items, so
        /// line order counts.
        /// </summary>
        private static string ItemsJson(List<StockLine> items) =>
            JsonConvert.SerializeObject(items.Select(i => new { Uid = i.Uid, Name = i.Name, Qty = i.Qty, UnitCost = i.UnitCost }));

        /// <summary>
        /// Items with a positive balance on a date, valued at their average cost on that date, or at
        /// the item's own cost when no average is known.
        /// </summary>
        public static async Task<List<StockItem>> StockItemsAsync(string search, DateTime at, int limit = 50, string cs = "") {
            // The cutoff passed is midnight after the given date, the same one PriceFromStockAsync
            // and StockPositionsAsync use, so the quantities the picker offers match the ones
            // pricing checks against.
            Dictionary<string, (double Qty, double AvgCost)> positions = await new LargeQueryModel().StockPositionsAtAsync(at.Date.AddDays(1));
            // After MEs escaping, % and _ are escaped too, so a user typing them matches those
            // characters literally rather than as LIKE wildcards; the name is matched anywhere,
            // UID and code only as a prefix.
            var s = PelbeVanDb.MEs((search ?? "").Trim()).Replace("%", "\\%").Replace("_", "\\_");
            var extra = s == "" ? "" : $" AND (`Name` LIKE '%{s}%' OR `UID` LIKE '{s}%' OR `code` LIKE '{s}%')";
            var items = new List<StockItem>();
            // Reads up to 2000 items not marked 'dis', ordered by name, with a cost taken from
            // `cost` when non-zero, else BuyingPrice, else 0. The stock filter and the limit come
            // after, so fewer than `limit` items can come back when many of those 2000 have no
            // stock.
            await foreach (var (uid, name, cost) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `UID`, `Name`, COALESCE(NULLIF(`cost`, 0), `BuyingPrice`, 0) FROM `items` " +
                $"WHERE COALESCE(`v`, '') <> 'dis'{extra} ORDER BY `Name` LIMIT 2000;",
                q => (q.GetValue(0).ToString() ?? "", q.IsDBNull(1) ? "" : q.GetString(1),
                    q.IsDBNull(2) ? 0d : Convert.ToDouble(q.GetValue(2), CultureInfo.InvariantCulture)), cs)) {
                    // Items with no position or with zero or negative quantity on that date are
                    // left out.
                    if (!positions.TryGetValue(uid, out var p) || p.Qty <= 0) continue;
                    // The average cost from the positions wins when it is positive; otherwise the
                    // item's own cost is used. Quantity keeps three decimals and cost four.
                    items.Add(new StockItem(uid, name, Math.Round(p.Qty, 3),
                        Math.Round(p.AvgCost > 0 ? p.AvgCost : cost, 4)));
                    // Breaking out of the stream stops reading once `limit` items have been kept.
                    if (items.Count >= limit) break;
                }
            // One query for all kept items; `with` copies each record with its date, and an item
            // that has never been purchased keeps a null LastPurchase.
            var last = await LastPurchaseDatesAsync(items.Select(i => i.Uid), cs);
            return items.Select(i => last.TryGetValue(i.Uid, out var d) ? i with { LastPurchase = d } : i).ToList();
        }

        /// <summary>
        /// The most recent purchase date of each item: a purchase line, excluding the cancelled
        /// ('Disable') and returned ('Return') ones.
        /// </summary>
        public static async Task<Dictionary<string, DateTime>> LastPurchaseDatesAsync(IEnumerable<string> uids, string cs = "")
        {
            var map = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            // Blank ids are dropped and duplicates removed before each id is quoted and escaped;
            // an empty list returns at once, so no `IN ()` query is ever sent.
            string list = string.Join(",", uids.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().Select(u => "'" + PelbeVanDb.MEs(u) + "'"));
            if (list == "") return map;
            // A NULL date comes back as "" and fails TryParseExact, so that item gets no entry in
            // the map.
            await foreach (var (uid, date) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `uid`, DATE_FORMAT(MAX(`Date`), '%Y-%m-%d') FROM `inventory` " +
                $"WHERE `uid` IN ({list}) AND `Mode` IN ('Purchase', 'InterBranchPurchase') AND COALESCE(`Ref`, '') NOT IN ('Disable', 'Return') " +
                "GROUP BY `uid`;",
                q => (q.GetValue(0).ToString() ?? "", q.IsDBNull(1) ? "" : q.GetString(1)), cs))
                if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    map[uid] = d;
            return map;
        }

        /// <summary>
        /// Same cutoff as StockItemsAsync, midnight after the given day.
        /// </summary>
        public static async Task<Dictionary<string, (double Qty, double AvgCost)>> StockPositionsAsync(DateTime on)
            => await new LargeQueryModel().StockPositionsAtAsync(on.Date.AddDays(1));

        /// <summary>
        /// Lock the amount to what the items cost on the acquisition date, and set each line's
        /// unit cost, so that the journal entry and the register carry the same figure to the rupee.
        /// </summary>
        private static async Task<double> PriceFromStockAsync(List<StockLine> items, DateTime on, string cs)
        {
            // Refuses an empty item list and any line with no id or a quantity of zero or less
            // before any stock is read.
            if (items.Count == 0) throw new ArgumentException("Choose the items taken from stock.");
            if (items.Any(i => i.Qty <= 0 || string.IsNullOrWhiteSpace(i.Uid)))
                throw new ArgumentException("Each item needs a quantity more than zero.");
            Dictionary<string, (double Qty, double AvgCost)> positions = await new LargeQueryModel().StockPositionsAtAsync(on.Date.AddDays(1));
            // Grouped by item, so the same item on two lines is checked against its total: lines
            // of 2 and 3 with 4 in stock give 5 > 4.0001 and are refused.
            foreach (var g in items.GroupBy(i => i.Uid))
            {
                // An item missing from the positions leaves pos at its default of zero quantity
                // and cost, so any request for it fails the check below.
                positions.TryGetValue(g.Key, out var pos);
                // The 0.0001 margin absorbs floating-point noise, so asking for exactly the
                // quantity held is not refused.
                if (g.Sum(i => i.Qty) > pos.Qty + 0.0001)
                    throw new InvalidOperationException(
                        $"Only {Math.Max(pos.Qty, 0):0.###} of \"{g.First().Name}\" was in stock on {on:dd-MM-yyyy}.");
                // Without a positive average cost, the item's own cost, else its BuyingPrice, else
                // 0 is used; an empty query result is read as 0.
                double cost = pos.AvgCost;
                if (cost <= 0)
                {
                    string c = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COALESCE(NULLIF(`cost`, 0), `BuyingPrice`, 0) FROM `items` WHERE `UID` = '" + PelbeVanDb.MEs(g.Key) + "' LIMIT 1;", cs);
                    cost = Convert.ToDouble(c != "" ? c : "0", CultureInfo.InvariantCulture);
                }
                // This sets UnitCost on the caller's own StockLine objects, so the asset's
                // AcqItems carry the price that is later stored in acq_items; every line of one
                // item gets the same cost.
                foreach (var line in g) line.UnitCost = Math.Round(cost, 4);
            }
            // The total is the sum of each line's Amount, already rounded to two decimals, so the
            // journal and the register agree: 3 × 33.3333 gives a line of 100.00 and a cost of
            // 100.00.
            return Math.Round(items.Sum(i => i.Amount), 2);
        }

        /// <summary>
        /// Needs a.Id already set, because the stock rows and the final UPDATE refer to the row by
        /// id. Assets in books mode get no entry here at all.
        /// </summary>
        private static async Task PostAcquisitionAsync(Asset a, IPelbeVanNumberSource numbers, string cs)
        {
            if (a.AcqMode == Acquisition.Books) return;
            // The entry is dated on the purchase date, else the use date, else today, with any
            // time of day dropped.
            DateTime on = (a.PurchaseDate ?? a.UseDate ?? DateTime.Today).Date;
            string assetName = await PelbeVanBooks.LedgerNameAsync(a.AssetAccountId, cs);
            string doc = "", creditId, creditName, narration;
            // Stock mode reserves an adjustment number and takes the items out of stock before the
            // journal is posted, crediting StockCapitalisedLedger.
            if (a.AcqMode == Acquisition.Stock)
            {
                doc = await numbers.NextStockAdjustNoAsync();
                await TakeFromStockAsync(a, doc, on, cs);
                creditId = await PelbeVanBooks.EnsureLedgerAsync(StockCapitalisedLedger, 17, 176, numbers, cs);
                creditName = StockCapitalisedLedger;
                narration = a.Name + " taken from stock (" + doc + ")";
            }
            else
            {
                // Opening balances are credited to the OpeningEquityId ledger; paid assets to the
                // cash, bank or supplier account chosen in SaveAsync.
                creditId = a.AcqMode == Acquisition.Opening ? OpeningEquityId : a.AcqAccountId;
                creditName = await PelbeVanBooks.LedgerNameAsync(creditId, cs);
                narration = a.AcqMode == Acquisition.Opening ? "Opening balance of " + a.Name : "Purchase of " + a.Name;
            }
            string jvno = await numbers.NextJournalNoAsync();
            // A two-line entry with the full cost on both sides: debit the asset's cost ledger,
            // credit the source.
            var lines = new[]
            {
                new JournalLine(a.AssetAccountId, assetName, a.Cost, 0, a.Name, ""),
                new JournalLine(creditId, creditName, 0, a.Cost, a.Name, "")
            };
            // If the journal fails, a stock document already written is removed before the
            // exception, so inventory is not left reduced with no entry in the books.
            if (!await PelbeVanBooks.PostJournalAsync(jvno, on, narration, lines, "Fixed asset", cs))
            {
                // Remove the stock deduction too, rather than leaving inventory reduced by entries
                // which do not exist in the books.
                if (doc != "") await RemoveStockDocAsync(doc, cs);
                throw new InvalidOperationException("The entry for this asset's cost could not be saved. If the books are locked for that date, choose a later date.");
            }
            // The journal and stock document numbers are stored on the row and on the object, so a
            // later reversal knows what to remove.
            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `{AssetTable}` SET `acq_jvno` = '{PelbeVanDb.MEs(jvno)}', `acq_doc` = '{PelbeVanDb.MEs(doc)}' " +
                $"WHERE `id` = {a.Id};", "", cs);
            a.AcqJvno = jvno;
            a.AcqDoc = doc;
        }

        /// <summary>
        /// The journal is deleted first; if that fails the method throws before touching the stock
        /// rows or the stored references. With both references empty it only clears the columns.
        /// </summary>
        private static async Task ReverseAcquisitionAsync(Asset old, string cs)
        {
            if (old.AcqJvno != "" && !await PelbeVanBooks.DeleteJournalAsync(old.AcqJvno, cs))
                throw new InvalidOperationException("The earlier entry for this asset's cost could not be removed. If the books are locked for that date, unlock them first.");
            if (old.AcqDoc != "") await RemoveStockDocAsync(old.AcqDoc, cs);
            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `{AssetTable}` SET `acq_jvno` = '', `acq_doc` = '' WHERE `id` = {old.Id};", "", cs);
        }

        /// <summary>
        /// Writes one StockAdjustment row per item with a negative quantity, plus one moredetails
        /// row for the document, all sent as a single batch.
        /// </summary>
        private static async Task TakeFromStockAsync(Asset a, string doc, DateTime on, string cs)
        {
            // Only when the branch scope forces an item location is that location's id used;
            // otherwise the movement is taken from "Main Stock".
            string locationId = PelbeVanBranchScope.ForcesItemLocation
                ? PelbeVanItemHelper.ExtractLocationNumericId(PelbeVanBranchScope.ItemLocationId) : "";
            string who = locationId.Length == 0 ? "" : "LC_" + locationId;
            // The note is cut to 200 characters before it is escaped.
            string notes = PelbeVanDb.MEs(Trim("To fixed asset: " + a.Name, 200));
            var rows = new System.Text.StringBuilder();
            foreach (var line in a.AcqItems)
            {
                // One lookup per line for the selling price stored with the movement; no result is
                // written as 0.
                string sell = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(`SellingPrice`, 0) FROM `items` WHERE `UID` = '" + PelbeVanDb.MEs(line.Uid) + "' LIMIT 1;", cs);
                // The JSON carries FromStockMark and the asset id, which ties the stock movement
                // back to the asset.
                string moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { outlet = who, location = who == "" ? "Main Stock" : "", packing = 0, billlistno = 0, total = line.Amount, sup = new { name = "" }, unitcon = new { value = 1 }, grmloss = new { value = 1 }, from = FromStockMark, assetid = a.Id });
                // Qty is written negative so stock goes down, while TotalPrice stays positive;
                // InvNo holds the document number that RemoveStockDocAsync later deletes by.
                rows.Append(
                    "INSERT INTO `inventory` (`uid`,`Date`,`Itemname`,`ItemBuyingPrice`,`ItemSellingPrice`,`Supplier`,`SupplierId`,`Qty`,`TotalPrice`,`BillNo`,`InvNo`,`InvId`,`DDate`,`SDate`,`Cess`,`Additional`,`Discount`,`ItemBuyingPricectn`,`ItemSellingPricectn`,`intersate`,`Tax`,`account`,`mfg`,`exp`,`mrp`,`itemDiscount`,`Ref`,`Notes`,`free`,`moredetails`,`Mode`) VALUES (" +
                    $"'{PelbeVanDb.MEs(line.Uid)}','{on:yyyy-MM-dd} 00:00:00','{PelbeVanDb.MEs(line.Name)}','{N(line.UnitCost)}','{(sell == "" ? "0" : sell)}','Stock Adjustment','','{N(-line.Qty)}','{N(line.Amount)}','','{PelbeVanDb.MEs(doc)}','0','{on:yyyy-MM-dd}','0001-01-01','0','0','0','0','0','','0','','0001-01-01','0001-01-01','0','0','Stock Adjustment','{notes}','0','{PelbeVanDb.MEs(moredetails)}','StockAdjustment'); ");
            }
            // The document's own moredetails row is keyed by RefNo = doc, which
            // RemoveStockDocAsync also matches.
            rows.Append(
                "INSERT INTO `moredetails` (`RefNo`, `Table`, `mode`, `MoreDetails`) VALUES ('" + PelbeVanDb.MEs(doc) + "', 'inventory', 'StockAdjustment', " +
                "'" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(new { to = "To fixed asset: " + a.Name, location = "Main Stock" })) + "');");
            if (!await PelbeVanDb.MySQLWorkAsync(rows.ToString(), "", cs))
                throw new InvalidOperationException("The items could not be taken out of stock. If the books are locked for that date, choose a later date.");
        }

        /// <summary>
        /// Deletes both the inventory rows and the moredetails row of one adjustment document,
        /// matched by number and by the StockAdjustment mode.
        /// </summary>
        private static async Task RemoveStockDocAsync(string doc, string cs)
        {
            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `inventory` WHERE `InvNo` = '{PelbeVanDb.MEs(doc)}' AND `Mode` = 'StockAdjustment'; " +
                $"DELETE FROM `moredetails` WHERE `RefNo` = '{PelbeVanDb.MEs(doc)}' AND `Table` = 'inventory' AND `mode` = 'StockAdjustment';", "", cs);
        }

        private static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        /// <summary>
        /// Record an asset, or change one. An asset which has depreciation posted against it cannot
        /// be re-priced in place, because the books would no longer match the register; its runs have
        /// to be undone first.
        /// </summary>
        public static async Task<int> SaveAsync(Asset a, IPelbeVanNumberSource numbers, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(a.Name)) throw new ArgumentException("Give the asset a name.");
            if (string.IsNullOrWhiteSpace(a.AssetAccountId)) throw new ArgumentException("Choose the ledger that holds the asset's cost.");
            // A blank mode becomes books; others are trimmed and lower-cased, so "Paid " becomes
            // "paid" before the check below.
            a.AcqMode = string.IsNullOrWhiteSpace(a.AcqMode) ? Acquisition.Books : a.AcqMode.Trim().ToLowerInvariant();
            if (a.AcqMode != Acquisition.Paid && a.AcqMode != Acquisition.Stock
                && a.AcqMode != Acquisition.Opening && a.AcqMode != Acquisition.Books)
                throw new ArgumentException("Choose how the asset was acquired.");
            // The source account is kept only for paid assets and the item list only for stock
            // assets; any other mode has them cleared here.
            a.AcqAccountId = a.AcqMode == Acquisition.Paid ? (a.AcqAccountId ?? "").Trim() : "";
            a.AcqItems = a.AcqMode == Acquisition.Stock ? a.AcqItems ?? new() : new();
            if (a.AcqMode == Acquisition.Paid && a.AcqAccountId == "")
                throw new ArgumentException("Choose the cash, bank or supplier the asset was paid from or bought from.");
            if (a.AcqMode == Acquisition.Paid && a.AcqAccountId == a.AssetAccountId)
                throw new ArgumentException("The asset cannot be paid from its own ledger.");
            // After these two lines both dates are set, the use date falling back to the purchase
            // date and then today; the stock pricing below reads PurchaseDate.Value.
            a.UseDate ??= a.PurchaseDate ?? DateTime.Today;
            a.PurchaseDate ??= a.UseDate;
            // For an existing asset the stored version is loaded so the changes can be compared;
            // an Id of zero or less means a new asset.
            var old = a.Id > 0 ? (await ListAsync(true, cs)).FirstOrDefault(x => x.Id == a.Id) : null;
            if (a.AcqMode == Acquisition.Stock)
            {
                // Items compared by id, name and quantity only, with unit cost left at zero on
                // both sides. If they and the purchase date are unchanged, the priced items
                // already stored are kept and the cost rebuilt from them, so a re-save does not
                // reprice at the current average.
                if (old != null && old.AcqMode == Acquisition.Stock && old.PurchaseDate == a.PurchaseDate &&
                    ItemsJson(old.AcqItems.Select(i => new StockLine { Uid = i.Uid, Name = i.Name, Qty = i.Qty }).ToList()) ==
                    ItemsJson(a.AcqItems.Select(i => new StockLine { Uid = i.Uid, Name = i.Name, Qty = i.Qty }).ToList()))
                { a.AcqItems = old.AcqItems; a.Cost = Math.Round(a.AcqItems.Sum(i => i.Amount), 2); }
                else
                {
                    // Changing the items of an asset with any register line is refused.
                    if (old != null && await PelbeVanDb.MySQLStringAsync(
                            $"SELECT COUNT(*) FROM `{DepTable}` WHERE `asset_id` = {old.Id};", cs) is { } n && n != "0" && n != "")
                        throw new InvalidOperationException("Depreciation has been posted for this asset. Undo its runs before changing the items taken from stock.");
                    // The earlier journal and stock deduction are reversed before the new items
                    // are priced.
                    if (old?.AcqDoc is { Length: > 0 }) await ReverseAcquisitionAsync(old, cs);
                    // Clearing the old references makes the acquisition check further down see no
                    // journal, so the entry is posted again and not reversed twice.
                    if (old != null) { old.AcqJvno = ""; old.AcqDoc = ""; }
                    // For stock assets the cost is whatever the items come to, replacing any cost
                    // passed in.
                    a.Cost = await PriceFromStockAsync(a.AcqItems, a.PurchaseDate.Value, cs);
                }
            }
            if (a.Cost <= 0) throw new ArgumentException("The cost must be more than zero.");
            if (a.Salvage < 0 || a.Salvage >= a.Cost)
                throw new ArgumentException("Salvage value must be at least zero and below the cost.");
            if (a.Rate < 0 || a.Rate > 100) throw new ArgumentException("The rate is a percentage a year, 0 to 100.");
            if (a.Method != "SLM" && a.Method != "WDV") throw new ArgumentException("Method is SLM or WDV.");
            // Opening depreciation may reach cost less salvage but not pass it: cost 1000 and
            // salvage 100 allow at most 900.
            if (a.OpeningDep < 0 || a.OpeningDep > a.Cost - a.Salvage)
                throw new ArgumentException("Depreciation before PelbeVan cannot exceed cost less salvage.");
            if (string.IsNullOrWhiteSpace(a.DepAccountId))
                a.DepAccountId = await PelbeVanBooks.EnsureLedgerAsync(DepreciationLedger, 15, 166, numbers, cs);
            // An empty accumulated ledger means none: depreciation runs then credit the cost
            // ledger and disposal writes off the book value. "*" asks for the shared ledger named
            // by AccumulatedLedger.
            a.AccumAccountId ??= "";
            if (a.AccumAccountId == "*")
                a.AccumAccountId = await PelbeVanBooks.EnsureLedgerAsync(AccumulatedLedger, 4, 24, numbers, cs);
            if (a.Id > 0)
            {
                // Counts register lines of any kind for this asset.
                string ops = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COUNT(*) FROM `{DepTable}` WHERE `asset_id` = {a.Id};", cs);
                if (ops != "0" && ops != "" && old != null)
                {
                    // Once depreciation has been posted, the cost, rate and method cannot be
                    // changed in place without the register and the books agreeing again.
                    bool changed =
                        old.Cost != a.Cost || old.Salvage != a.Salvage || old.Method != a.Method ||
                        old.Rate != a.Rate || old.UseDate != a.UseDate || old.OpeningDep != a.OpeningDep ||
                        old.OpeningDepUpto != a.OpeningDepUpto || old.AccumAccountId != a.AccumAccountId ||
                        old.DepAccountId != a.DepAccountId;
                    // Name, code, category, notes, cost centre and the cost ledger are not in the
                    // comparison, so they can still be changed after depreciation has been posted.
                    if (changed)
                        throw new InvalidOperationException(
                            "Depreciation has been posted for this asset. Undo its runs before changing cost, rate, method, dates or ledgers.");
                }
                // Writes every editable column; status and the disposal columns are left to
                // DisposeAsync and UndoDisposalAsync.
                string sql =
                    $"UPDATE `{AssetTable}` SET `code` = '{PelbeVanDb.MEs(a.Code)}', `name` = '{PelbeVanDb.MEs(a.Name)}', " +
                    $"`category` = '{PelbeVanDb.MEs(a.Category)}', " +
                    $"`asset_acc` = '{PelbeVanDb.MEs(a.AssetAccountId)}', `accum_acc` = '{PelbeVanDb.MEs(a.AccumAccountId)}', " +
                    $"`dep_acc` = '{PelbeVanDb.MEs(a.DepAccountId)}', " +
                    $"`purchase_date` = {D(a.PurchaseDate)}, `use_date` = {D(a.UseDate)}, " +
                    $"`cost` = {N(a.Cost)}, `salvage` = {N(a.Salvage)}, " +
                    $"`method` = '{a.Method}', `rate` = {N(a.Rate)}, `opening_dep` = {N(a.OpeningDep)}, " +
                    $"`opening_dep_upto` = {D(a.OpeningDepUpto)}, " +
                    $"`notes` = '{PelbeVanDb.MEs(a.Notes)}', `acq_mode` = '{a.AcqMode}', " +
                    $"`acq_acc` = '{PelbeVanDb.MEs(a.AcqAccountId)}', " +
                    $"`acq_items` = '{PelbeVanDb.MEs(ItemsJson(a.AcqItems))}', " +
                    $"`cost_centre` = '{PelbeVanDb.MEs(a.CostCentreId ?? "")}' " +
                    $"WHERE `id` = {a.Id};";
                if (!await PelbeVanDb.MySQLWorkAsync(sql, "", cs)) throw new InvalidOperationException("Could not save the asset.");
                // The acquisition is redone when the mode, source, cost, date or cost ledger
                // changed, or when a non-books asset has no journal yet, for example one switched
                // over from books mode or cleared by the stock branch above.
                bool acqChanged = old == null || old.AcqMode != a.AcqMode || old.AcqAccountId != a.AcqAccountId ||
                    old.Cost != a.Cost || old.PurchaseDate != a.PurchaseDate || old.AssetAccountId != a.AssetAccountId ||
                    (a.AcqMode != Acquisition.Books && old.AcqJvno == "");
                if (acqChanged)
                {
                    // The old entry is removed before the new one is posted; in books mode both
                    // references are empty, so only the columns are cleared.
                    if (old != null) await ReverseAcquisitionAsync(old, cs);
                    await PostAcquisitionAsync(a, numbers, cs);
                }
                return a.Id;
            }
            // The insert and LAST_INSERT_ID are sent as one batch so the id read back belongs to
            // this insert.
            string ins =
                $"INSERT INTO `{AssetTable}` (`code`, `name`, `category`, `asset_acc`, `accum_acc`, `dep_acc`, " +
                $"`purchase_date`, `use_date`, `cost`, `salvage`, `method`, `rate`, `opening_dep`, `opening_dep_upto`, " +
                $"`notes`, `acq_mode`, `acq_acc`, `acq_items`, `cost_centre`) VALUES (" +
                $"'{PelbeVanDb.MEs(a.Code)}', '{PelbeVanDb.MEs(a.Name)}', '{PelbeVanDb.MEs(a.Category)}', " +
                $"'{PelbeVanDb.MEs(a.AssetAccountId)}', '{PelbeVanDb.MEs(a.AccumAccountId)}', " +
                $"'{PelbeVanDb.MEs(a.DepAccountId)}', {D(a.PurchaseDate)}, {D(a.UseDate)}, " +
                $"{N(a.Cost)}, {N(a.Salvage)}, '{a.Method}', {N(a.Rate)}, " +
                $"{N(a.OpeningDep)}, {D(a.OpeningDepUpto)}, '{PelbeVanDb.MEs(a.Notes)}', '{a.AcqMode}', " +
                $"'{PelbeVanDb.MEs(a.AcqAccountId)}', " +
                $"'{PelbeVanDb.MEs(ItemsJson(a.AcqItems))}', '{PelbeVanDb.MEs(a.CostCentreId ?? "")}'); " +
                "SELECT LAST_INSERT_ID();";
            if (!int.TryParse(await PelbeVanDb.MySQLStringAsync(ins, cs, true), out int id) || id <= 0)
                throw new InvalidOperationException("Could not save the asset.");
            // The id is set before posting because PostAcquisitionAsync writes back to the row and
            // tags stock rows with it.
            a.Id = id;
            // If the acquisition entry cannot be posted, the new row is deleted and the exception
            // rethrown, so no asset is left without the entry for its cost.
            try { await PostAcquisitionAsync(a, numbers, cs); }
            catch
            {
                await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `{AssetTable}` WHERE `id` = {id};", "", cs);
                throw;
            }
            return id;
        }

        /// <summary>
        /// The order matters: refused when register lines exist or the asset is disposed of; then
        /// the acquisition entry is reversed, and only after that is the row deleted, and only if
        /// it is still active.
        /// </summary>
        public static async Task DeleteAsync(int id, string cs = "")
        {
            string ops = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `{DepTable}` WHERE `asset_id` = {id};", cs);
            if (ops != "0" && ops != "")
                throw new InvalidOperationException("This asset has posted depreciation. Undo its runs first.");
            var old = (await ListAsync(true, cs)).FirstOrDefault(x => x.Id == id);
            if (old == null) throw new InvalidOperationException("No such asset.");
            if (old.Status != "active") throw new InvalidOperationException("This asset has been disposed of. Undo the disposal first.");
            await ReverseAcquisitionAsync(old, cs);
            if (!await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{AssetTable}` WHERE `id` = {id} AND `status` = 'active';", "", cs))
                throw new InvalidOperationException("Could not delete the asset.");
        }

        /// <summary>The Fixed Assets subgroups an asset's ledger can sit under, leaving out the accumulated depreciation ones.</summary>
        public static async Task<List<(int Id, string Name)>> LedgerGroupsAsync(string cs = "")
        {
            var list = new List<(int, string)>();
            // Subgroups of group 4 whose names begin with "Accumulated" are left out, so an
            // asset's cost ledger is never offered one of those.
            await foreach (var (id, sub) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`, `subGroup` FROM `accgroups` WHERE `gid` = 4 AND `subGroup` NOT LIKE 'Accumulated%' ORDER BY `subGroup`;",
                q => (Convert.ToInt32(q.GetValue(0), CultureInfo.InvariantCulture), q.IsDBNull(1) ? "" : q.GetString(1)), cs)) list.Add((id, sub));
            return list;
        }

        /// <summary>
        /// Checked in this order against the lower-cased name, by substring, so "licen" covers both
        /// licence and license, and "Delivery Van" matches "van" and goes to the first subgroup
        /// whose name contains "vehicle".
        /// </summary>
        private static readonly (string Word, string Group)[] GroupHints =
        {
            ("laptop", "electronic"), ("computer", "electronic"), ("printer", "electronic"), ("mobile", "electronic"),
            ("phone", "electronic"), ("electronic", "electronic"), ("van", "vehicle"), ("car", "vehicle"),
            ("truck", "vehicle"), ("bike", "vehicle"), ("vehicle", "vehicle"), ("furniture", "furniture"),
            ("fixture", "furniture"), ("table", "furniture"), ("chair", "furniture"), ("shelf", "furniture"),
            ("rack", "furniture"), ("machine", "machinery"), ("equipment", "machinery"), ("plant", "machinery"),
            ("building", "building"), ("shop", "building"), ("land", "land"), ("software", "intangible"),
            ("licen", "intangible"), ("trademark", "intangible"), ("lease", "leasehold"),
        };

        /// <summary>
        /// Suggest the subgroup an asset's ledger belongs under, from what it is called: a subgroup
        /// matching a word in the name, else one starting with "Other", else the first one.
        /// </summary>
        public static int GuessLedgerGroup(string text, IReadOnlyList<(int Id, string Name)> groups)
        {
            string t = (text ?? "").ToLowerInvariant();
            // If a hinted word is found but no subgroup name contains its group, the search moves
            // on to the next hint rather than stopping.
            foreach (var (word, group) in GroupHints)
                if (t.Contains(word))
                    foreach (var g in groups)
                        if (g.Name.Contains(group, StringComparison.OrdinalIgnoreCase))
                            return g.Id;
            // With no hint matched, a subgroup starting with "Other" is chosen, then the first
            // subgroup listed.
            foreach (var g in groups)
                if (g.Name.StartsWith("Other", StringComparison.OrdinalIgnoreCase))
                    return g.Id;
            return groups.Count > 0 ? groups[0].Id : 32;
        }

        /// <summary>
        /// Create a ledger for an asset under the Fixed Assets subgroup chosen. A ledger of that name
        /// already under Fixed Assets is reused; one outside it is refused rather than shadowed.
        /// </summary>
        public static async Task<string> CreateAssetLedgerAsync(
            string name, int subGroupId, IPelbeVanNumberSource numbers, string cs = "")
        {
            // The name is trimmed before the length checks, so surrounding spaces neither count
            // nor get stored.
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new ArgumentException("Give the ledger a name, such as Computers or Delivery Vans.");
            if (name.Length > 45) throw new ArgumentException("Keep the ledger name to 45 characters.");
            var groups = await LedgerGroupsAsync(cs);
            // Only an id returned by LedgerGroupsAsync is accepted, which keeps new ledgers under
            // group 4 and out of the accumulated subgroups.
            if (!groups.Any(g => g.Id == subGroupId)) throw new ArgumentException("Choose a Fixed Assets group for the ledger.");
            // Looks for a ledger of the same name that is not disabled, putting a group 4 match
            // first, and returns it as "id|group".
            string existing = await PelbeVanDb.MySQLStringAsync(
                "SELECT CONCAT(`id`, '|', `Group`) FROM `accounts` " +
                "WHERE `AccountName` = '" + PelbeVanDb.MEs(name) + "' AND `status` <> 'Disable' ORDER BY (`Group` = 4) DESC LIMIT 1;", cs);
            if (!string.IsNullOrEmpty(existing))
            {
                var parts = existing.Split('|');
                // An existing ledger under group 4 is reused as it is; a same-named one anywhere
                // else is refused.
                if (parts.Length == 2 && parts[1] == "4") return parts[0];
                throw new InvalidOperationException("A ledger called \"" + name + "\" already exists outside Fixed Assets. Choose another name.");
            }
            return await PelbeVanBooks.EnsureLedgerAsync(name, 4, subGroupId, numbers, cs);
        }
    }
}
