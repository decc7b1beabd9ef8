/*
 * Reads and moves lot-level stock for the main store and for outlet vans, keyed by location ids,
 * where "" is the main store and any other id is stored as "LC_" plus the id. Reads run an outer
 * query over the stock-available subquery from LargeQueryModel and group stock-in minus stock-out
 * per item, or per item, variant and batch. TransferAsync first saves stocktransfer rows and a
 * moredetails row, and only then writes paired stock-in and stock-out deltas. The van helpers
 * build on StockLinesAtAsync, and CheckUnloadAsync feeds UnloadAsync.
 */
using MySqlConnector;
using ZendeRix.Models;
using System.Globalization;
using System.Text;

namespace ZendeRix.cs
{
    /// <summary>
    /// Stock on the main store and stock in an outlet's van, narrowed to one location's lot rows.
    /// </summary>
    public static class PelbeVanVanStock
    {
        /// <summary>Location id of the main stock - no location column value.</summary>
        public const string MainStock = "";

        /// <summary>
        /// Empty or null becomes "" so main-store rows match; "5" becomes "LC_5".
        /// </summary>
        static string StockKey(string locId) => string.IsNullOrEmpty(locId) ? "" : "LC_" + locId;

        /// <summary>Stock on one location for many items - item id to its quantity.</summary>
        public static async Task<Dictionary<string, double>> StockAtAsync(string locId,
                                                IEnumerable<string> itemIds, string cs = "")
        {
            // Blank ids are dropped and duplicates collapse, so each item appears once in the IN
            // list.
            var ids = itemIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
            var map = new Dictionary<string, double>();
            // With no ids no query runs; items without stock rows are absent from the map rather
            // than set to 0.
            if (ids.Count == 0) return map;

            string inList = string.Join(",", ids.Select(i => "'" + PelbeVanDb.MEs(i) + "'"));
            string sub    = new LargeQueryModel().GenerateStockAvailableQuery(null, null, false);

            // REPLACE turns a doubled prefix such as "LC_LC_5" into "LC_5", so both spellings
            // count for location "5"; a NULL LocId never equals the key.
            foreach (var h in await PelbeVanDb.MySQLSelectTAsync(
                 $"SELECT x.`UID`, SUM(x.`StockIn` - x.`StockOut`) FROM ({sub}) x " +
                 $"WHERE REPLACE(x.`LocId`, 'LC_LC_', 'LC_') = '{PelbeVanDb.MEs(StockKey(locId))}' AND x.`UID` IN ({inList}) " +
                 $"GROUP BY x.`UID`;",
                 r => new Qty(r.GetString(0), r.IsDBNull(1) ? 0.0 : Convert.ToDouble(r.GetValue(1))), cs))
                map[h.ItemId] = h.Value;

            return map;
        }

        /// <summary>
        /// Carries one grouped row from the reader into the map.
        /// </summary>
        sealed record Qty(string ItemId, double Value);

        /// <summary>Every item that has stock on a location, with its quantity and base prices.</summary>
        public static async Task<List<StockLine>> StockLinesAtAsync(string locId, string cs = "")
        {
            string sub = new LargeQueryModel().GenerateStockAvailableQuery(null, null, false);
            // LEFT JOIN keeps stock whose item row is missing, with the UID as its name and prices
            // of 0; HAVING drops lines at or below 0.0001, and ORDER BY 2 sorts by that name.
            return await PelbeVanDb.MySQLSelectTAsync(
                "SELECT x.`UID`, MAX(COALESCE(i.`Name`, x.`UID`)), COALESCE(x.`VariantId`, ''), " +
                "COALESCE(x.`BatchNo`, ''), SUM(x.`StockIn` - x.`StockOut`) AS q, " +
                "MAX(COALESCE(i.`BuyingPrice`, 0)), MAX(COALESCE(i.`SellingPrice`, 0)) " +
                $"FROM ({sub}) x LEFT JOIN `items` i ON i.`UID` = x.`UID` " +
                $"WHERE REPLACE(x.`LocId`, 'LC_LC_', 'LC_') = '{PelbeVanDb.MEs(StockKey(locId))}' " +
                "GROUP BY x.`UID`, COALESCE(x.`VariantId`, ''), COALESCE(x.`BatchNo`, '') " +
                "HAVING q > 0.0001 ORDER BY 2;",
                r => new StockLine(r.GetString(0), r.IsDBNull(1) ? "" : r.GetValue(1).ToString() ?? "",
                                   r.GetString(2), r.GetString(3), Convert.ToDouble(r.GetValue(4)),
                                   PelbeVanHelper1.StringToDouble(r.IsDBNull(5) ? "0" : r.GetValue(5).ToString() ?? "0"),
                                   PelbeVanHelper1.StringToDouble(r.IsDBNull(6) ? "0" : r.GetValue(6).ToString() ?? "0")), cs);
        }

        /// <summary>
        /// One item, variant and batch on a location, with its net quantity and the item's base
        /// prices.
        /// </summary>
        public sealed record StockLine(string ItemId, string ItemName, string VariantId, string BatchNo,
                                double Qty, double BuyingPrice, double SellingPrice);

        /// <summary>Location name for a location id - "" is the main store.</summary>
        public static async Task<string> LocationNameAsync(string locId, string cs = "")
        {
            // Null or "" is the main store and needs no lookup.
            if (string.IsNullOrEmpty(locId)) return "Main Stock";
            // When the lookup gives null, the name falls back to "Location " plus the id.
            return await PelbeVanDb.MySQLStringAsync(
                "SELECT `location` FROM `location` WHERE `id` = '" + PelbeVanDb.MEs(locId) + "' LIMIT 1;", cs)
                ?? "Location " + locId;
        }

        /// <summary>One item line of a stock transfer between two locations.</summary>
        public sealed record Line(string ItemId, string ItemName, double Qty,
                           double BuyingPrice, double SellingPrice, string BatchNo = "");

        /// <summary>
        /// Moves stock between two locations - main store to van, or a van back to the main store.
        /// </summary>
        public static async Task<(bool ok, string msg)> TransferAsync(string docNo, string fromLoc, string toLoc,
                                           DateTime date, IReadOnlyList<Line> lines, int ownerOutlet,
                                           string note, string cs = "")
        {
            // The parameter is replaced by the filtered list, so every later step sees only
            // positive quantities with an item id.
            lines = lines.Where(l => l.Qty > 0 && !string.IsNullOrWhiteSpace(l.ItemId)).ToList();
            if (lines.Count == 0) return (false, "Nothing to transfer.");
            if (string.IsNullOrWhiteSpace(docNo)) return (false, "No transfer number.");
            // Two "" ends, i.e. main to main, are refused here as well.
            if (fromLoc == toLoc) return (false, "The two ends of the transfer are the same location.");

            string fromName = await LocationNameAsync(fromLoc, cs);
            string toName   = await LocationNameAsync(toLoc, cs);

            // One multi-row INSERT holds every line, so all rows go in a single statement.
            var sb = new StringBuilder(
                "INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`location`,`transferdate`," +
                "`priceqty`,`totalprice`,`inout`,`reff`,`note`,`discount`,`locref`,`fromd`,`status`," +
                "`transferid`,`settlement`,`BPrice`,`TotalBPrice`,`moredetails`,`outlet_id`) VALUES ");
            // Each row is written as 'Out' with loc_id and location set to the destination, while
            // the source id and name travel only in the JSON moredetails.
            sb.Append(string.Join(", ", lines.Select(l =>
            {
                // Lot info in MoreDetails.
                var md = new Dictionary<string, object>
                { ["idx"] = docNo, ["VariantStock"] = true, ["LocId"] = fromLoc, ["LocName"] = fromName };
                // The Batch object is added only for lines that carry a batch number.
                if (l.BatchNo.Length > 0) md["Batch"] = new Dictionary<string, object> { ["BatchNo"] = l.BatchNo };
                string moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(md);

                // Invariant culture keeps '.' as the decimal point whatever the machine's locale
                // is.
                string q   = l.Qty.ToString(CultureInfo.InvariantCulture);
                string sp  = l.SellingPrice.ToString(CultureInfo.InvariantCulture);
                string bp  = l.BuyingPrice.ToString(CultureInfo.InvariantCulture);
                // Totals are quantity times unit price: 3 at 2.5 gives 7.5.
                string tsp = (l.Qty * l.SellingPrice).ToString(CultureInfo.InvariantCulture);
                string tbp = (l.Qty * l.BuyingPrice).ToString(CultureInfo.InvariantCulture);
                return $"('{EscapeOrEmpty(l.ItemId)}','{EscapeOrEmpty(l.ItemName)}','{q}','{EscapeOrEmpty(toLoc)}','{EscapeOrEmpty(toName)}','{date:yyyy-MM-dd}'," +
                       $"'{sp}','{tsp}','Out','','{EscapeOrEmpty(note)}','0','','','','{EscapeOrEmpty(docNo)}','','{bp}','{tbp}','{EscapeOrEmpty(moredetails)}',{ownerOutlet})";
            })));
            sb.Append(";");
            // The doubled braces in the interpolated string write the literal JSON {} for this
            // document's moredetails row.
            sb.Append($" INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`, `mode`) VALUES ('{{}}', 'stocktransfer', '{EscapeOrEmpty(docNo)}', 'StockTransfer');");

            // Both INSERTs go in one call; if it fails, no stock deltas are written.
            if (!await PelbeVanDb.MySQLWorkAsync(sb.ToString(), "", cs))
                return (false, "The stock transfer could not be saved.");

            // Stock moves out of the source location and into the destination.
            var deltas = new List<StockAvailableModel>();
            // Each line yields two deltas: quantity in at the destination and the same quantity
            // out of the source, both under the same batch.
            foreach (var l in lines)
            {
                deltas.Add(new StockAvailableModel { UID = l.ItemId, Loc_id = StockKey(toLoc),
                                                     Batch_id = l.BatchNo, Stock_in = l.Qty });
                deltas.Add(new StockAvailableModel { UID = l.ItemId, Loc_id = StockKey(fromLoc),
                                                     Batch_id = l.BatchNo, Stock_out = l.Qty });
            }
            try
            {
                // A connection override is pushed only when a connection string is given, and
                // disposing it ends the override; a null in a using statement is skipped.
                using (string.IsNullOrEmpty(cs) ? (IDisposable?)null : PelbeVanDb.PushConnectionOverride(cs))
                    await PelbeVanItemHelper.UpdateStockAvailable(deltas);
            }
            catch (Exception xobj) { MessageBox2.GetService().Debug(xobj.Message, "PelbeVanVanStock.Deltas"); }
            return (true, "");
        }

        /// <summary>
        /// Moves what is left in a van back to the main store - called when its outlet closes the counter.
        /// </summary>
        public static async Task<(bool ok, string msg, int moved, int batched)> ReturnRemainingAsync(PelbeVanBranch van,
                        string docNo, DateTime date, string cs = "")
        {
            // The main store, or an outlet with no location id above 0, has no van stock to
            // return.
            if (van.IsMain || van.MainLocationId <= 0)
                return (false, "Only an outlet with a stock location of its own returns stock.", 0, 0);

            var all = await StockLinesAtAsync(van.MainLocationId.ToString(), cs);
            // Variant stock is skipped and counted.
            var plain  = all.Where(s => s.VariantId.Length == 0).ToList();
            // Lines with a variant are not moved, and their count goes back to the caller.
            int batched = all.Count - plain.Count;
            // An empty van counts as success with nothing moved.
            if (plain.Count == 0) return (true, "", 0, batched);

            // Quantities are rounded to 4 places; the van's outlet id becomes the rows' outlet_id
            // and its name goes into the note.
            var (ok, msg) = await TransferAsync(docNo, van.MainLocationId.ToString(), PelbeVanVanStock.MainStock,
                date, plain.Select(s => new Line(s.ItemId, s.ItemName, Math.Round(s.Qty, 4),
                                                 s.BuyingPrice, s.SellingPrice, s.BatchNo)).ToList(),
                van.Id, "Remaining stock returned at counter close (" + van.Name + ")", cs);
            // The moved count is reported only when the transfer succeeded.
            return (ok, msg, ok ? plain.Count : 0, batched);
        }

        /// <summary>
        /// Everything without a variant in a van's stock location - the same quantities
        /// ReturnRemainingAsync would move.
        /// </summary>
        public static async Task<(List<VanUnloadLine> lines, int skippedBatched)> UnloadLinesAsync(
                        PelbeVanBranch van, string cs = "")
        {
            // Not being a van yields an empty list and no skipped lines, not an error.
            if (van.IsMain || van.MainLocationId <= 0) return ([], 0);

            var all = await StockLinesAtAsync(van.MainLocationId.ToString(), cs);
            // Same filter and rounding as ReturnRemainingAsync, so the preview matches what a full
            // return would move.
            var lines = all.Where(s => s.VariantId.Length == 0)
                           .Select(s => new VanUnloadLine(s.ItemId, s.ItemName, s.BatchNo,
                                                          Math.Round(s.Qty, 4), s.BuyingPrice, s.SellingPrice)).ToList();
            return (lines, all.Count - lines.Count);
        }

        /// <summary>
        /// The move's Lines from given quantities, checked against what the van holds - a quantity
        /// above what is there is refused.
        /// </summary>
        public static async Task<(string error, List<Line> lines)> CheckUnloadAsync(PelbeVanBranch van,
                        IEnumerable<UnloadQty> qtys, string cs = "")
        {
            if (van.IsMain || van.MainLocationId <= 0)
                return ("Only an outlet with a stock location of its own (a van) can be unloaded.", []);

            // Reads the van's current stock again at check time rather than trusting quantities
            // shown earlier.
            var have = (await UnloadLinesAsync(van, cs)).lines;
            var lines = new List<Line>();
            // Zero and negative quantities are ignored and do not cause an error.
            foreach (var q in qtys.Where(q => q.Qty > 0))
            {
                // A match needs both item and batch; a null batch is treated as "" and so matches
                // unbatched lines.
                var vl = have.FirstOrDefault(x => x.ItemId == q.ItemId && x.BatchNo == (q.BatchNo ?? ""));
                // The first bad entry ends the check and the returned list is empty, so nothing
                // partial is moved.
                if (vl is null)
                    return (q.ItemId + " is not in " + van.Name + " any more.", []);
                // A 0.0001 tolerance absorbs rounding: with 5 in the van, 5.00005 passes and 5.001
                // is refused.
                if (q.Qty > vl.InVan + 0.0001)
                    return ($"Only {vl.InVan:0.###} of {vl.ItemName} is in {van.Name}.", []);
                // The name, prices and batch come from the van's stock line, not from the request.
                lines.Add(new Line(vl.ItemId, vl.ItemName, Math.Round(q.Qty, 4),
                                   vl.BuyingPrice, vl.SellingPrice, vl.BatchNo));
            }
            // If every quantity was zero or less, the caller gets an error with the empty list.
            return lines.Count == 0 ? ("Nothing to unload.", lines) : ("", lines);
        }

        /// <summary>A quantity for an item, keyed the way a move is - batch as well as item.</summary>
        public sealed record UnloadQty(string ItemId, string BatchNo, double Qty);

        /// <summary>Moves given quantities out of a van and into the main store.</summary>
        public static Task<(bool ok, string msg)> UnloadAsync(PelbeVanBranch van, string docNo, DateTime date,
                        IReadOnlyList<Line> lines, string note = "", string cs = "")
            => TransferAsync(docNo, van.MainLocationId.ToString(), PelbeVanVanStock.MainStock, date, lines, van.Id,
                string.IsNullOrWhiteSpace(note) ? "Unloaded from " + van.Name : note.Trim(), cs);

        /// <summary>
        /// A null becomes "" before it goes to MEs; UnloadAsync above passes lines straight to
        /// TransferAsync and runs none of the van checks itself.
        /// </summary>
        internal static string EscapeOrEmpty(string s) => PelbeVanDb.MEs(s ?? "");
    }
}
