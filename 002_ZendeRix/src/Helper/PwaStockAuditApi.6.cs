/*
 * Turns a counted stock audit into one stock adjustment and closes it, and also serves a few
 * desktop and goods-receipt requests. PostJobAsync loads the audit and its counted lines and
 * passes each nonzero difference, plus each uncounted in-scope stock piece when zeroing is asked
 * for, through AddAdjustmentLineAsync, while it records the movement it expects per item. Any line
 * problem stops the post before SQL is built. The adjustment SQL, a VerifyAdjustmentAsync callback
 * and the closing UPDATE go to one transaction call. On an exception the audit is moved from
 * Posting back to Open with the error stored.
 */
using BarcodeStandard;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Helper.PwaApiServer;

namespace ZendeRix.Helper
{
    /// <summary>
    /// PelbeVan Web stock audits backed by the server's `stock_audit` / `stock_audit_line` tables.
    /// Posting builds ordinary StockAdjustment inventory rows through InventoryVM, verifies what was
    /// written inside the same transaction, and closes the audit.
    /// </summary>
    public static partial class PwaStockAuditApi
    {
        // --------------------------------------------------------------------
        // Endpoints.
        // --------------------------------------------------------------------

        private async static Task PostJobAsync(int id, string narration, bool zeroUncounted, string actorId, string actorName)
        {
            // Every failure lands in the catch below, both shop-worded PostFailure messages and
            // unexpected exceptions, and that catch also swallows its own errors, so this method
            // never throws to its caller.
            try
            {
                List<AuditRow> rows = await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;", MapAudit);
                // First throws when no audit has this id; the catch then tries to reopen it, which
                // changes nothing because there is no such row.
                AuditRow audit = rows.First();

                // The item list is needed both to find each counted line's item and to work out
                // the audit's scope for zeroing, so an empty list refuses the post.
                ItemsSearchLibrary[] list = SearchList();
                if (list.Length == 0)
                    throw new PostFailure(ItemsNotLoaded);
                Dictionary<string, ItemsMain> items = ItemsByUid(list);
                List<LineRow> lines = await LoadLinesAsync(id);

                // The audit number is appended as a tag. For example, narration "recount" on audit
                // "SA-7" gives "recount [SA-7]"; with no narration a default text carrying the
                // audit's number and name is used.
                string tag = "[" + audit.No + "]";
                string notes = narration.Length > 0 ? narration + " " + tag : "Stock audit " + audit.No + " — " + audit.Name + " " + tag;
                // The cut keeps the first 490 characters, so a very long narration loses the tag
                // at its end.
                if (notes.Length > 490)
                    notes = notes.Substring(0, 490);
                InventoryVM vm = NewAdjustmentVm();
                // One timestamp fills all three header dates and later the summary's postedAt, so
                // they agree.
                DateTime now = DateTime.Now;
                vm.invMore.More = notes;
                vm.invMore.PDate = vm.invMore.DDate = vm.invMore.SDate = now;

                var resultLines = new List<JObject>();
                var zeroedLines = new List<JObject>();
                var problems = new List<string>();
                // These map each uid to its summed expected movement and a display name. Items are
                // summed because one uid can have several variant or batch lines.
                var expected = new Dictionary<string, double>(StringComparer.Ordinal);
                var expectedName = new Dictionary<string, string>(StringComparer.Ordinal);

                // What the adjustment is expected to move per item, checked after it is written.
                void Expect(string uid, string name, double qty)
                {
                    // Two batch lines of one item moving +3 and −1 leave 2 here, which is compared
                    // with the summed inventory Qty for that uid.
                    expected[uid] = expected.GetValueOrDefault(uid) + qty;
                    expectedName[uid] = name;
                }

                // Every counted line gets a result row, matched or not, so the summary shows
                // matches too; only nonzero differences become adjustment lines.
                foreach (LineRow l in lines)
                {
                    // Counted minus system, so 10 on the books and 7 counted gives −3.
                    double delta = l.CountedQty - l.SystemQty;
                    ItemsMain itm = items.GetValueOrDefault(l.Uid);
                    resultLines.Add(ResultLine(l.Uid, l.ItemName, l.Label, l.VariantId, l.BatchNo, l.SystemQty, l.CountedQty, UnitCost(itm), itm?.Quantityin ?? "", l.CountedByName, false));
                    // Differences smaller than Eps count as a match, which absorbs floating-point
                    // noise.
                    if (Math.Abs(delta) < Eps)
                        continue;

                    // An item removed from the list after it was counted is reported as a problem
                    // instead of being skipped silently, so the post stops.
                    ItemsSearchLibrary lib = FindLib(list, l.Uid, l.VariantId, l.BatchNo);
                    if (lib == null)
                    {
                        problems.Add((l.ItemName + " " + l.Label).Trim() + " — no longer in the item list");
                        continue;
                    }
                    // Errors are collected rather than thrown, so the shop sees every bad line in
                    // one message.
                    string err = await AddAdjustmentLineAsync(vm, lib, audit, l.SystemQty, l.CountedQty, l.VariantId, l.BatchNo, notes);
                    if (err != null)
                    {
                        problems.Add((l.ItemName + " " + l.Label).Trim() + " — " + err);
                        continue;
                    }
                    // Only lines that actually went into the view model are expected, so the check
                    // matches what was added.
                    Expect(l.Uid, l.ItemName, delta);
                }

                // Zero-uncounted: at a location, anything not counted has no stock. Items this
                // audit never counted get a zero line too — unless another audit counted them, in
                // which case this audit must NOT move that stock a second time. Stock is the
                // SERVER'S current stock read at post time.
                List<AuditRow> overlaps = await OverlappingAuditsAsync(audit);
                // This counts uncounted items that another audit counted and that still hold
                // stock; the count is reported in the summary.
                int skippedOther = 0;
                string label;
                if (zeroUncounted)
                {
                    // Another IN-FLIGHT audit of the same scope would zero these items through its
                    // own post as well — posting both would move the stock twice, so stop.
                    List<AuditRow> live = overlaps.Where(IsOpenish).ToList();
                    // Only overlaps that IsOpenish accepts block the post; every other overlap
                    // just supplies countedElsewhere below.
                    if (live.Count > 0)
                        throw new PostFailure("Nothing was posted. " + OverlapBlockMessage(audit, live));

                    // Items this audit counted are left out of zeroing because their counted lines
                    // already set their stock.
                    HashSet<string> countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
                    HashSet<string> countedElsewhere = await CountedUidsAsync(overlaps);
                    // One read of the current stock for every in-scope item.
                    Dictionary<string, List<StockRow>> stock = await BulkStockAsync(audit.LocationId, force: true);
                    foreach (ItemsSearchLibrary row in ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)))
                    {
                        // An item with no stock rows at this location has nothing to zero.
                        if (!stock.TryGetValue(row.UID, out List<StockRow> pieces))
                            continue;
                        if (countedElsewhere.Contains(row.UID))
                        {
                            // Another audit counted this item; its count is the one the stock
                            // book must keep.
                            if (pieces.Any(p => Math.Abs(p.Qty) > Eps))
                                skippedOther++;
                            continue;
                        }
                        // Stock rows are grouped by variant and batch and summed. Rows of 4 and −1
                        // for one batch become a single piece of 3, zeroed by one line.
                        foreach ((string vid, string bno, double qty) piece in
                                 pieces.GroupBy(p => (p.VariantId, p.BatchNo)).Select(g => (g.Key.VariantId, g.Key.BatchNo, qty: g.Sum(x => x.Qty))))
                        {
                            // A piece whose rows net to nothing needs no line.
                            if (Math.Abs(piece.qty) < Eps) continue;
                            ItemsSearchLibrary lib = FindLib(list, row.UID, piece.vid, piece.bno);
                            // Without a list entry, the label is built from the stock row, e.g.
                            // "Variant 3 · Batch B1", and empty parts are dropped.
                            label = lib != null ? LabelOf(lib) : string.Join(" · ", new[] { piece.vid.Length > 0 ? "Variant " + piece.vid : "", piece.bno.Length > 0 ? "Batch " + piece.bno : "" }.Where(s => s.Length > 0));
                            if (lib == null)
                            {
                                problems.Add((row.Name + " " + label).Trim() + " — its batch/variant is not in the item list, so it cannot be zeroed");
                                continue;
                            }
                            // The current stock is passed as the system quantity and 0 as the
                            // count, so the line moves −qty.
                            string err = await AddAdjustmentLineAsync(vm, lib, audit, piece.qty, 0, piece.vid, piece.bno, notes);
                            if (err != null)
                            {
                                problems.Add((row.Name + " " + label).Trim() + " — " + err);
                                continue;
                            }
                            Expect(row.UID, row.Name, -piece.qty);
                            zeroedLines.Add(ResultLine(row.UID, row.Name, label, piece.vid, piece.bno, piece.qty, 0, UnitCost(row.Item), row.Item?.Quantityin ?? "", "", true));
                        }
                    }
                }

                // This throws before vm.Data becomes SQL, so nothing has been written. At most 20
                // problems are listed: 23 problems show 20 plus "… and 3 more".
                if (problems.Count > 0)
                    throw new PostFailure("Nothing was posted. Fix or remove these lines and post again:\n• " + string.Join("\n• ", problems.Take(20)) + (problems.Count > 20 ? "\n… and " + (problems.Count - 20) + " more" : ""));

                // The summary is completed before the SQL is built because the closing UPDATE
                // stores it as the audit's result.
                JObject summary = Summarize(resultLines, zeroedLines);
                summary["lines"] = new JArray(resultLines);
                summary["zeroed"] = new JArray(zeroedLines);
                summary["narration"] = notes;
                summary["postedAt"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                summary["postedBy"] = actorName;
                if (overlaps.Count > 0)
                    summary["otherAudits"] = OverlapsJson(overlaps);
                if (skippedOther > 0)
                    summary["skippedOtherAudits"] = skippedOther;

                // Build the adjustment SQL through InventoryVM's own pipeline.
                string invNo = "";
                string trail = "";
                int invId = 0;
                // No lines means every count matched and zeroing found nothing. In that case no
                // number is taken, trail stays empty, and the transaction only closes the audit.
                if (vm.Data.Count > 0)
                {
                    // The view model's data-change handling runs on the added lines before any SQL
                    // is generated from them.
                    vm.OnDataChanged();
                    (int numeric, string no) = await ZendeRix.cs.PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.StockAdjustment);
                    invId = numeric;
                    invNo = no;
                    // Without a usable number the post stops here, before any SQL runs.
                    if (invId <= 0 || string.IsNullOrWhiteSpace(invNo))
                        throw new PostFailure("Nothing was posted: PelbeVan could not take the next stock adjustment number. Check the database connection and post again.");
                    // The number is set on the header before the generators run, and every
                    // generator below is given the same number.
                    vm.invMore.InvNo = invNo;
                    string variantSql = vm.VariantStockAdjSql(invNo, Constants.PurchaseMode.StockAdjustment.ToString());
                    string batchSql = vm.GenerateBatchSql(invNo, Constants.PurchaseMode.StockAdjustment.ToString());
                    string invSql = await vm.GenerateInventorySql(invId, invNo, Constants.PurchaseMode.StockAdjustment);
                    string moreSql = vm.GenerateStockAdjustmentMoreDetailsSql(invNo);
                    // The statements run in this order: variant stock, batches, inventory rows,
                    // then the header details.
                    trail = variantSql + batchSql + "\n" + invSql + "\n" + moreSql;
                }
                summary["adjustmentNo"] = invNo;

                string logStatus = "posted";
                string logBy = actorId;
                string logName = actorName;
                // The line count is worded for its number, e.g. "(1 line)" or "(3 lines)".
                string logDetail = invNo.Length == 0
                    ? "Closed — every count matched, nothing to adjust"
                    : "Posted as stock adjustment " + invNo + " (" + vm.Data.Count + " line" + (vm.Data.Count == 1 ? "" : "s") + ")";
                JObject entry = LogEntry(logStatus, logBy, logName, logDetail);
                // This marks the audit Posted and stores the adjustment number, which is empty
                // when nothing moved. It appends the log entry, stores the summary as $.result and
                // clears $.postError, with every text value passed through Es.
                string closeSql = "UPDATE `stock_audit` SET `status`='" + Posted + "', `adj_no`='" + Es(invNo) + "', "
                    + "`closed_by`='" + Es(actorId) + "', `closed_by_name`='" + Es(actorName) + "', `closed_at`=NOW(), "
                    + "`moredetails`=JSON_SET(" + AppendLogSql(entry) + ",'$.result',CAST('" + Es(summary.ToString(Formatting.None)) + "' AS JSON),'$.postError','') "
                    + "WHERE `id`=" + id + ";";

                // The written adjustment is verified inside the same transaction before the audit
                // is closed.
                await ExecTransactionAsync(
                    trail, trail,
                    invNo.Length == 0 ? (Func<MySqlConnection, MySqlTransaction, Task>)null : (conn, tx) => VerifyAdjustmentAsync(conn, tx, invId, invNo, expected, expectedName),
                    closeSql);
                // This runs only after the transaction call returns. A failed stock reload is
                // ignored because the post is already in the database.
                if (vm.Data.Count > 0)
                {
                    // Clearing the bulk stock cache makes the next BulkStockAsync read current
                    // rows.
                    _bulkStock.Clear();
                    cs.PelbeVanItemHelper.InvalidateLiveStockCache();
                    try { await vm.ReloadStockAvailable(); } catch { }
                    cs.PelbeVanItemHelper.InsertUserLogs(invNo, vm.invMore.Total, Constants.PurchaseMode.StockAdjustment.ToString(), "inventory", Constants.PurchaseMode.StockAdjustment.ToString());
                }
            }
            catch (Exception ex)
            {
                // PostFailure messages are already worded for the shop; other exceptions get a
                // prefix saying nothing was adjusted.
                string why = ex is PostFailure ? ex.Message : "Posting failed — nothing was adjusted: " + ex.Message;
                // Back to Open so the audit can be fixed and posted again.
                try
                {
                    // The full exception text is kept only for unexpected failures and is cut to
                    // 4000 characters.
                    string detail = ex is PostFailure ? "" : ex.ToString();
                    if (detail.Length > 4000) detail = detail.Substring(0, 4000);
                    // The Posting guard means an exception raised after the commit, for example by
                    // the user log, finds the status Posted and leaves the audit closed.
                    await ExecAsync(
                        "UPDATE `stock_audit` SET `status`='" + Open + "', `moredetails`=JSON_SET(`moredetails`,'$.postError','" + Es(why) + "','$.postErrorDetail','" + Es(detail) + "') " +
                        "WHERE `id`=" + id + " AND `status`='" + Posting + "';");
                }
                catch { }
            }
        }

        /// <summary>The proof step: before calling the audit posted, re-read what actually went
        /// into the database on the posting transaction and make sure it IS the audit.</summary>
        private async static Task VerifyAdjustmentAsync(MySqlConnection conn, MySqlTransaction tx, int invId, string invNo, Dictionary<string, double> expected, Dictionary<string, string> names)
        {
            // Reads go through the posting connection and transaction, so they see rows this
            // transaction wrote but has not committed. Each failed check throws a PostFailure.
            async Task<List<T>> QueryInTxAsync<T>(string sql, Func<MySqlDataReader, T> map)
            {
                var result = new List<T>();
                using (var cmd = new MySqlCommand(sql, conn, tx))
                using (MySqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                        result.Add(map(reader));
                }
                return result;
            }

            string no = Es(invNo);
            // This is the actual movement per uid, the summed Qty of this adjustment's
            // StockAdjustment inventory rows.
            Dictionary<string, double> actual = (await QueryInTxAsync("SELECT `uid`, SUM(`Qty`) AS `q` FROM `inventory` WHERE `InvNo`='" + no + "' AND `Mode`='StockAdjustment' GROUP BY `uid`;", r2 => (S(r2, "uid"), D(r2, "q")))).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);

            var problems = new List<string>();
            foreach ((string uid, double want) in expected)
            {
                // An item whose lines cancel out, such as +2 and −2 across batches, is expected to
                // move nothing and is not checked here.
                if (Math.Abs(want) < Eps) continue; // rounds to nothing — deliberately dropped
                double got = actual.GetValueOrDefault(uid);
                // The tolerance is 0.0001: expecting −3 and finding −3 passes, while finding −2 is
                // reported.
                if (Math.Abs(got - want) > 0.0001)
                    problems.Add(names.GetValueOrDefault(uid, uid) + " — should move " + N(want) + ", the adjustment holds " + N(got));
            }
            // Any adjustment line the audit never asked for.
            foreach ((string uid, double got) in actual)
                if (Math.Abs(got) > 0.0001 && Math.Abs(expected.GetValueOrDefault(uid)) < Eps)
                    problems.Add("item " + uid + " — not in this audit, yet the adjustment moves " + N(got));
            // An adjustment with no rows at all while movement was expected gets its own message
            // instead of one line per item.
            if (actual.Count == 0 && expected.Values.Any(q => Math.Abs(q) >= Eps))
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " was written but no lines reached the database. Post again; if it repeats, the stock adjustment save is failing.");
            if (problems.Count > 0)
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " did not come out as the audit counted it:\n• " + string.Join("\n• ", problems.Take(20)) + (problems.Count > 20 ? "\n… and " + (problems.Count - 20) + " more" : "") + "\nPost again; if it repeats, report it with this message.");

            // There must be exactly one header row; none or a duplicate both fail.
            int headerRows = (await QueryInTxAsync("SELECT COUNT(*) AS `n` FROM `moredetails` WHERE `RefNo`='" + no + "' AND `Table`='inventory' AND `mode`='StockAdjustment';", r2 => Convert.ToInt32(((DbDataReader)r2)["n"], CultureInfo.InvariantCulture))).FirstOrDefault();
            if (headerRows != 1)
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " was written without its header. Post again.");
            string pref = Es(cs.PelbeVanBranchScope.CounterPref(Constants.VoucherRefMode.stockadjust));
            // The stockadjust counter for this branch prefix must already have reached the number
            // that was taken.
            List<double> counter = await QueryInTxAsync("SELECT `stockadjust` AS `c` FROM `invoiceno` WHERE `global_pref`='" + pref + "' LIMIT 1;", r2 => D(r2, "c"));
            // For example, number 57 against a counter of 56, or no counter row at all, means the
            // number was taken from another database.
            if (counter.Count == 0 || counter[0] < invId)
                throw new PostFailure("Nothing was posted: the number " + invNo + " was taken from a different database than this audit's " +
                    "(this database's stock adjustment counter is " + (counter.Count == 0 ? "missing" : N(counter[0])) + "). " +
                    "Close and reopen PelbeVan so it is connected to one database, then post again.");
        }

        /// <summary>Build one adjustment line for the counted batch/variant, assign the system and
        /// counted quantities and add it to the adjustment. Returns an error description for the
        /// shop, or null when the line is in.</summary>
        private async static Task<string> AddAdjustmentLineAsync(InventoryVM vm, ItemsSearchLibrary lib, AuditRow audit, double system, double counted, string variantId, string batchNo, string notes)
        {
            // The line is prepared from the item's search entry and the audit. A returned string
            // is a shop-facing error, and then vm.Data is left unchanged.
            InventoryData seed = await PrepareLineAsync(vm, lib, audit);
            // The prepared line must be for the same batch/variant that was counted.
            bool rightRow = VariantIdOf(seed) == variantId && BatchNoOf(seed) == batchNo;
            // The added line is a shallow copy. The seed is disposed and gets AllowCalcs set back
            // before the row check, so that happens even when the batch or variant is wrong.
            InventoryData line = seed.ShallowCopy();
            seed.Dispose();
            seed.AllowCalcs = true;
            if (!rightRow)
                return "PelbeVan would post it against a different batch/variant than the one counted";
            // PurchaseStock is the system quantity, ActualQty the counted one; the resulting
            // PurchaseQty must equal the audit's delta.
            line.PurchaseStock = system;
            line.ActualQty = counted;
            // PurchaseQty is computed by the line from the two quantities set above. System 10 and
            // counted 7 must give −3 within 0.000001.
            double newInv = counted - system;
            if (Math.Abs(line.PurchaseQty - newInv) > 0.000001)
                return "the adjustment worked out as " + N(line.PurchaseQty) + " instead of " + N(newInv);
            // A variant line's variant list is rebuilt as one entry carrying the line's variant
            // index and PurchaseQty, so the variant SQL moves the same amount.
            if (line.InvDataMore.HasVariant)
            {
                line.itemVariant.Variants.Clear();
                line.itemVariant.AddVariants(new PurchaseVariants
                {
                    idx = line.InvDataMore.VIdx,
                    Qty = line.PurchaseQty
                });
            }
            line.Notes = notes;
            // The line is added only after every check has passed.
            vm.Data.Add(line);
            return null;
        }

        /// <summary>Run one API call from the desktop with the desktop login's stock powers and
        /// identity.</summary>
        public static Task<(int code, string body)> DesktopAsync(string method, string path, string query = "", object body = null)
        {
            // Powers come from the desktop login's stock limits. Without limits there is no adjust
            // button, no buying price, no item edit, and narration is mandatory.
            Models.Stock stk = Models.PelbevanPref._runtime.AccessLimit?.stock;
            var powers = new AuditPowers(
                stk?.StkAdjstmntBtn ?? false,
                stk?.ShowBuyingPrice ?? false,
                stk?.NarrationMandatory ?? true,
                stk?.EditItem ?? false);
            (string actorId, string actorName) = DesktopActor();
            string json = body == null ? "" : JsonConvert.SerializeObject(body);
            // Segments are split after trimming slashes, so "/v1/grn/draft" gives "v1", "grn",
            // "draft".
            string[] seg = path.Trim('/').Split('/');
            return Task.Run(async () =>
            {
                // The powers are set inside the task that then calls HandleAsync, so that call
                // runs with the desktop login's limits.
                _desktopPowers.Value = powers;
                return await HandleAsync(method, path, seg, query, json, actorId, actorName);
            });
        }

        private static (string id, string name) DesktopActor()
        {
            cs.PelbeVanNonRefHelper.LoginHelperMd login = Models.PelbevanPref._runtime.LoginData;
            string staffId = Models.SettingsModel._PelbevanSet?.staff_id ?? "";
            // The settings staff id is used unless it is blank or "---"; otherwise the id is
            // "login" plus the user id, e.g. "login5".
            string actorId = string.IsNullOrWhiteSpace(staffId) || staffId == "---" ? "login" + login?.userId : staffId;
            string actorName = login?.staff_name ?? "";
            // An empty staff name is shown as "PelbeVan".
            return (actorId, string.IsNullOrWhiteSpace(actorName) ? "PelbeVan" : actorName);
        }

        /// <summary>Is the goods-receipt menu among this login's PelbeVan Web menus? Admins always
        /// may receive.</summary>
        private async static Task<bool> CanReceiveAsync(string staffId)
        {
            try
            {
                // One query reads the login's power and the menu list stored for that power. A
                // missing power row leaves the menus empty.
                List<(string power, string menus)> rows = await QueryAsync("SELECT l.`staff_power` AS `power`, COALESCE(p.`deatails`,'') AS `menus` FROM `login` l LEFT JOIN `powers` p ON p.`power`=l.`staff_power` WHERE l.`staff_id`='" + Es(staffId) + "' LIMIT 1;", r2 => (S(r2, "power"), S(r2, "menus")));
                if (rows.Count == 0)
                    return false;
                // The admin power is compared without regard to case.
                if (string.Equals(rows[0].power, "admin", StringComparison.OrdinalIgnoreCase))
                    return true;
                // The menus must be a JSON array, and only integer entries equal to GrnMenuId
                // count. Invalid JSON or a query error falls to the catch and returns false.
                return JArray.Parse(string.IsNullOrWhiteSpace(rows[0].menus) ? "[]" : rows[0].menus).Any(t => t.Type == JTokenType.Integer && t.Value<int>() == GrnMenuId);
            }
            catch { return false; }
        }

        /// <summary>GRN endpoints of the web app.</summary>
        private async static Task<(int code, string body)> HandleGrnAsync(string method, string path, string query, string body, string actorId, string actorName)
        {
            // Method and path must match exactly; anything else gets a 404.
            if (method == "GET" && path == "/v1/grn") return await GrnListEndpoint(actorId);
            if (method == "GET" && path == "/v1/grn/sources") return await GrnSourcesEndpoint(actorId);
            if (method == "GET" && path == "/v1/grn/suppliers") return await GrnSuppliersEndpoint(query);
            if (method == "GET" && path == "/v1/grn/draft") return await GrnDraftEndpoint(query, actorId);
            if (method == "GET" && path == "/v1/grn/lookup") return GrnLookupEndpoint(query);
            if (method == "POST" && path == "/v1/grn") return await GrnSaveEndpoint(body, actorId, actorName);
            return Err(404, "Unknown endpoint " + path);
        }

        /// <summary>Run work on the UI thread and hand its result (or failure) back through a task
        /// that gives up after two minutes.</summary>
        private static Task<T> OnUiThreadAsync<T>(Func<Task<T>> work)
        {
            // Continuations resume on the thread pool, not on the UI thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // If the UI-thread dispatch itself throws, the task faults with that exception instead
            // of waiting for the timeout.
            try
            {
                cs.UiThreadBridge.InvokeOnUiThread(async () =>
                {
                    try { done.TrySetResult(await work()); }
                    catch (Exception ex) { done.TrySetException(ex); }
                });
            }
            catch (Exception ex) { done.TrySetException(ex); }
            // After 120 seconds the returned task fails with a timeout, but the work already
            // queued on the UI thread is not stopped.
            return done.Task.WaitAsync(TimeSpan.FromSeconds(120));
        }

        /// <summary>GET /v1/grn — goods-receipt list (Disabled hidden) + whether this login may
        /// receive stock (its PelbeVan Web menus include the goods-receipt menu).</summary>
        private async static Task<(int, string)> GrnListEndpoint(string actorId)
        {
            bool canReceive = await CanReceiveAsync(actorId);
            // Rows are grouped per receipt number, newest first, 60 at most. A row whose
            // moredetails is not valid JSON counts as live, and the order reference comes from the
            // latest goodsreceipt header row.
            List<(string no, string date, string supplier, int lines, double qty, string purchase, string po)> grns = await QueryAsync(
                "SELECT g.`InvNo`, DATE_FORMAT(MAX(g.`Date`),'%Y-%m-%d') AS `date`, MAX(g.`Supplier`) AS `supplier`, COUNT(*) AS `lines`, " +
                "SUM(g.`Qty`) AS `qty`, " +
                "MAX(COALESCE(CASE WHEN JSON_VALID(g.`moredetails`) THEN g.`moredetails`->>'$.GrnPurchaseRef' END,'')) AS `purchase`, " +
                "COALESCE((SELECT CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.PrevInv' END FROM `moredetails` m " +
                "  WHERE m.`RefNo`=g.`InvNo` AND m.`Table`='goodsreceipt' ORDER BY m.`id` DESC LIMIT 1),'') AS `po` " +
                "FROM `goodsreceipt` g WHERE NOT JSON_VALID(g.`moredetails`) OR COALESCE(g.`moredetails`->>'$.Status','') != 'Disabled' " +
                "GROUP BY g.`InvNo` ORDER BY MAX(g.`Date`) DESC, MAX(g.`InvId`) DESC LIMIT 60;",
                r => (S(r, "InvNo"), S(r, "date"), S(r, "supplier"), Convert.ToInt32(r["lines"], CultureInfo.InvariantCulture),
                      D(r, "qty"), S(r, "purchase"), S(r, "po")));
            return Ok(new { canReceive, grns });
        }

        // ---- LPO (purchase order) receiving --------------------------------------------------

        // LIVE = not Disabled. Received = UpdatedQty.
        private static string Plural(int n, string word) => n + " " + word + (n == 1 ? "" : "s");

        /// <summary>
        /// The alias is used as a prefix, e.g. "g."; rows whose moredetails is not valid JSON count
        /// as live.
        /// </summary>
        private static string LpoLiveWhere(string alias = "") => "(NOT JSON_VALID(" + alias + "`moredetails`) OR COALESCE(" + alias + "`moredetails`->>'$.Status','') != 'Disabled')";
        /// <summary>
        /// The received quantity is read as DECIMAL(18,4), and it is 0 when UpdatedQty is missing
        /// or moredetails is not valid JSON.
        /// </summary>
        private static string LpoReceivedExpr(string alias = "") => "CAST(COALESCE(CASE WHEN JSON_VALID(" + alias + "`moredetails`) THEN " + alias + "`moredetails`->>'$.UpdatedQty' END,'0') AS DECIMAL(18,4))";
    }
}
