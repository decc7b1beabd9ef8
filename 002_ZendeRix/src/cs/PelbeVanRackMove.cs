/*
 * Reads the stock at places of the location tree and moves chosen quantities to another place as
 * one stock transfer. LoadAsync sums stock-in minus stock-out per item, variant, batch and place
 * key into StockLine rows. MoveAsync checks Move entries built from those rows against their
 * loaded quantity, takes a transfer number, writes one `stocktransfer` row per move plus a
 * `moredetails` row, and then, unless applyStock is false, posts a stock-out at each source key
 * and a stock-in at the destination key. Place keys are "" or "LC_" plus an id, and RawLocId
 * strips that prefix wherever a raw id is stored. The optional connection string cs is passed to,
 * or pushed around, the database calls.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The rack organizer: the stock lying at each place of the location tree (per item, variant
    /// and batch), and moving ticked stock to another place as one stock transfer.
    /// </summary>
    public static class PelbeVanRackMove
    {
        /// <summary>Stock of one item, variant and batch at one place ("" = Main Stock, "LC_&lt;id&gt;").</summary>
        public sealed record StockLine
        {
            public string ItemId { get; set; } = "";
            public string ItemName { get; set; } = "";
            public string Category { get; set; } = "";
            public string Unit { get; set; } = "";
            public string BatchNo { get; set; } = "";
            public string VariantId { get; set; } = "";
            /// <summary>
            /// The place key is compared with the destination's StockLocationId in MoveAsync, so
            /// both must use the same "LC_" form.
            /// </summary>
            public string LocKey { get; set; } = "";
            /// <summary>
            /// This is the loaded balance, and MoveAsync refuses to move more than it (give or take
            /// 0.0001).
            /// </summary>
            public double Qty { get; set; }
            public double BuyingPrice { get; set; }
            public double SellingPrice { get; set; }
        }

        /// <summary>A quantity of one stock line to move, with the variant's name for the transfer.</summary>
        public sealed record Move(StockLine Source, double Qty, string VariantName);

        /// <summary>
        /// A variant id as stored with stock: "idx" or "idx✰code". Returns the index (0 when none),
        /// what follows it, and the variant code.
        /// </summary>
        public static (int idx, string rest, string code) SplitVariant(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return (0, "", "");
            var parts = variantId.Split('✰');
            // A first part that is not a number leaves idx at 0, which MoveAsync treats as no
            // variant; "3✰AB✰x" gives idx 3, rest "AB✰x" and code "AB".
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx);
            string rest = parts.Length > 1 ? string.Join("✰", parts.Skip(1)) : "";
            string code = parts.Length > 1 ? parts[1] : "";
            return (idx, rest, code);
        }

        /// <summary>The stock (above zero) at the given places, per item, variant and batch, sorted by item name.</summary>
        public static async Task<IEnumerable<StockLine>> LoadAsync(List<string> locKeys, string cs = "")
        {
            // Duplicate keys are dropped so each place is bound once, and a null list gives no
            // places and no query.
            var keys = (locKeys ?? new List<string>()).Distinct().ToList();
            if (keys.Count == 0) return Enumerable.Empty<StockLine>();
            var p = new Dictionary<string, object?>();
            // Null keys are bound as "", the Main Stock place.
            for (int i = 0; i < keys.Count; i++) p["@k" + i] = keys[i] ?? "";
            // With three keys this gives "@k0,@k1,@k2" for the IN list.
            string inList = string.Join(",", keys.Select((_, i) => "@k" + i));
            string sub = new LargeQueryModel().GenerateStockAvailableQuery(null, null, false);

            // The REPLACE folds a doubled "LC_LC_" prefix into "LC_" in the filter, grouping and
            // output, so both spellings count as one place. MAX keeps the joined item's columns
            // per group, and the name falls back to the UID when no item row matches. HAVING drops
            // zero, negative and rounding-residue balances.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT x.`UID` AS `uid`, MAX(COALESCE(i.`Name`, x.`UID`)) AS `name`, MAX(COALESCE(i.`Category`, '')) AS `cat`, " +
                "MAX(COALESCE(i.`Quantityin`, '')) AS `unit`, COALESCE(x.`VariantId`, '') AS `vid`, COALESCE(x.`BatchNo`, '') AS `batch`, " +
                "REPLACE(COALESCE(x.`LocId`, ''), 'LC_LC_', 'LC_') AS `loc`, SUM(x.`StockIn` - x.`StockOut`) AS `q`, " +
                "MAX(COALESCE(i.`BuyingPrice`, 0)) AS `bp`, MAX(COALESCE(i.`SellingPrice`, 0)) AS `sp` " +
                $"FROM ({sub}) x LEFT JOIN `items` i ON i.`UID` = x.`UID` " +
                $"WHERE REPLACE(COALESCE(x.`LocId`, ''), 'LC_LC_', 'LC_') IN ({inList}) " +
                "GROUP BY x.`UID`, COALESCE(x.`VariantId`, ''), COALESCE(x.`BatchNo`, ''), REPLACE(COALESCE(x.`LocId`, ''), 'LC_LC_', 'LC_') " +
                "HAVING `q` > 0.0001 ORDER BY `name`;",
                r => new StockLine
                {
                    ItemId = r.SafeStr("uid"),
                    ItemName = r.SafeStr("name"),
                    Category = r.SafeStr("cat"),
                    Unit = r.SafeStr("unit"),
                    VariantId = r.SafeStr("vid"),
                    BatchNo = r.SafeStr("batch"),
                    LocKey = r.SafeStr("loc"),
                    Qty = r.SafeDouble("q"),
                    BuyingPrice = r.SafeDouble("bp"),
                    SellingPrice = r.SafeDouble("sp"),
                }, cs, p);
            // A null result from the query is returned as no lines.
            return rows ?? new List<StockLine>();
        }

        /// <summary>
        /// For example "LC_12" gives "12", a key without the prefix is returned unchanged, and ""
        /// stays "".
        /// </summary>
        private static string RawLocId(string locKey) => string.IsNullOrEmpty(locKey) ? "" : locKey.StartsWith("LC_") ? locKey.Substring(3) : locKey;

        /// <summary>
        /// Moves the given quantities to <paramref name="dest"/> as one stock transfer numbered from
        /// the stock transfer series: one transfer row per line (source place, variant and batch
        /// kept in its details) and the stock taken out of each source and put in at the
        /// destination. A line above its stock, or already at the destination, is refused.
        /// Returns the transfer number and the number of lines moved.
        /// </summary>
        public static async Task<(bool success, string message, string transferNo, int lines)> MoveAsync(
            List<Move> moves, LocationTreeNode dest, DateTime date, string note, string cs = "", int? ownerOutlet = null, bool applyStock = true)
        {
            if (dest == null) return (false, "Choose where to move the stock.", "", 0);
            // Null entries, entries without a source, and zero or negative quantities are dropped
            // before any check.
            var list = (moves ?? new List<Move>()).Where(m => m?.Source != null && m.Qty > 0).ToList();
            if (list.Count == 0) return (false, "Nothing to move.", "", 0);
            string destKey = dest.StockLocationId;
            // Only the first bad line is reported, and nothing is written if any line fails. For
            // example, with 5 loaded, moving 5.00005 passes but 5.01 is refused.
            var wrong = list.FirstOrDefault(m => m.Qty > m.Source.Qty + 0.0001 || m.Source.LocKey == destKey);
            if (wrong != null)
                return (false, wrong.Source.LocKey == destKey
                    ? wrong.Source.ItemName + " is already there."
                    : $"Only {wrong.Source.Qty} of {wrong.Source.ItemName} is there to move.", "", 0);

            string docNo;
            // A null resource in a using statement is allowed, so the override is pushed only when
            // cs is given and is dropped once the number is taken.
            using (string.IsNullOrEmpty(cs) ? null : PelbeVanDb.PushConnectionOverride(cs))
                docNo = await ZendeRixHelper.AllocateVoucherEntryNoAsync(VoucherRefMode.stocktransfer);
            // Without a number the method stops before any row is written.
            if (string.IsNullOrEmpty(docNo)) return (false, "No stock transfer number could be taken.", "", 0);

            string toLoc = RawLocId(destKey);
            string toName = await PelbeVanVanStock.LocationNameAsync(toLoc, cs);
            // The owning outlet defaults to the current branch.
            int outlet = ownerOutlet ?? PelbeVanBranchScope.CurrentBranchId;
            var names = new Dictionary<string, string>();
            // Each distinct source place name is looked up once and reused for every line from it.
            foreach (var key in list.Select(m => m.Source.LocKey).Distinct())
                names[key] = await PelbeVanVanStock.LocationNameAsync(RawLocId(key), cs);

            var p = new Dictionary<string, object?>
            {
                ["@doc"] = docNo, ["@to"] = toLoc, ["@toName"] = toName, ["@date"] = date.Date,
                ["@note"] = note ?? "", ["@outlet"] = outlet,
            };
            var sb = new StringBuilder(
                "INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`location`,`transferdate`," +
                "`priceqty`,`totalprice`,`inout`,`reff`,`note`,`discount`,`locref`,`fromd`,`status`," +
                "`transferid`,`settlement`,`BPrice`,`TotalBPrice`,`moredetails`,`outlet_id`) VALUES ");
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                // A variant index of 0 means the line carries no variant fields in its details.
                var (vidx, _, vcode) = SplitVariant(m.Source.VariantId);
                var md = new Dictionary<string, object>
                {
                    ["idx"] = docNo, ["VariantStock"] = true,
                    ["LocId"] = RawLocId(m.Source.LocKey), ["LocName"] = names[m.Source.LocKey],
                };
                if (vidx != 0)
                {
                    md["VIdx"] = vidx;
                    md["VName"] = m.VariantName ?? "";
                    // A variant code marks the row as a multi-code variant.
                    if (vcode.Length > 0) { md["VCode"] = vcode; md["VMultiCode"] = true; }
                }
                if (m.Source.BatchNo.Length > 0) md["Batch"] = new Dictionary<string, object> { ["BatchNo"] = m.Source.BatchNo };

                p[$"@u{i}"] = m.Source.ItemId;
                p[$"@n{i}"] = m.Source.ItemName;
                p[$"@q{i}"] = m.Qty;
                p[$"@sp{i}"] = m.Source.SellingPrice;
                p[$"@tsp{i}"] = m.Qty * m.Source.SellingPrice;
                p[$"@bp{i}"] = m.Source.BuyingPrice;
                p[$"@tbp{i}"] = m.Qty * m.Source.BuyingPrice;
                p[$"@md{i}"] = JsonConvert.SerializeObject(md);
                if (i > 0) sb.Append(", ");
                // Every row is an 'Out' row at the destination place, so the source place is kept
                // only in the details JSON. The price columns use the selling price; for example,
                // 4 moved at 2.5 gives a totalprice of 10.
                sb.Append($"(@u{i},@n{i},@q{i},@to,@toName,@date,@sp{i},@tsp{i},'Out','',@note,0,'','','',@doc,'',@bp{i},@tbp{i},@md{i},@outlet)");
            }
            // Both inserts go in one command text, and one empty details row is keyed by the
            // transfer number.
            sb.Append("; INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`, `mode`) VALUES ('{}', 'stocktransfer', @doc, 'StockTransfer');");

            // If the write fails, no stock is applied.
            if (!await PelbeVanDb.MySQLWorkAsync(sb.ToString(), p, "", cs))
                return (false, "The stock transfer could not be saved.", "", 0);

            // With applyStock false, only the transfer rows are written and the stock balances
            // stay as they were.
            if (applyStock)
            {
                var deltas = new List<StockAvailableModel>();
                foreach (var m in list)
                {
                    // Each move gives two deltas with the same variant and batch: the quantity
                    // goes in at the destination key and out at the source key.
                    deltas.Add(new StockAvailableModel { UID = m.Source.ItemId, Loc_id = destKey, Variant_id = m.Source.VariantId, Batch_id = m.Source.BatchNo, Stock_in = m.Qty });
                    deltas.Add(new StockAvailableModel { UID = m.Source.ItemId, Loc_id = m.Source.LocKey, Variant_id = m.Source.VariantId, Batch_id = m.Source.BatchNo, Stock_out = m.Qty });
                }
                // A failure here is only logged, and the result still reports success because the
                // transfer is already saved.
                try
                {
                    using (string.IsNullOrEmpty(cs) ? null : PelbeVanDb.PushConnectionOverride(cs))
                        await PelbeVanItemHelper.UpdateStockAvailable(deltas);
                }
                catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "PelbeVanRackMove.MoveAsync"); }
            }
            // The count is the number of transfer rows written.
            return (true, "", docNo, list.Count);
        }
    }
}
