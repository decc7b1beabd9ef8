using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    public static partial class PwaStockAuditApi
    {
        // ===================================================================
        // Endpoints
        // ===================================================================

        /// <summary>
        /// POST create: body <c>{name, locationId, departments?, blind?, notes?}</c> (locationId may carry the
        /// read-dto <c>LC_</c> prefix; an empty locationId opens the count at Main Stock, which is only possible when
        /// PelbeVan shows main-stock rows itself). Status is pinned Open and moredetails starts with a created log
        /// entry; a concurrent-count warning folds into that entry.
        /// </summary>
        private static async Task<(int, string)> CreateEndpoint(string body, string actorId, string actorName)
        {
            var b = ParseBody(body);
            var name = ((string?)b["name"] ?? "").Trim();
            var locationId = ((string?)b["locationId"] ?? "").Trim();
            // The read dto prefixes location ids with "LC_"; stripping it lets the same id be used
            // in stock_audit.location_id and matched against ActiveLocations.
            if (locationId.StartsWith("LC_", StringComparison.Ordinal)) locationId = locationId[3..];
            var locationName = "Main Stock";
            // An empty locationId means Main Stock. It is refused here when this install does not
            // list main-stock rows itself.
            if (locationId.Length == 0 && !ItemsModel.LocationListModel.ShowsMainStock)
                return PwaApiServer.Err(400, "Main Stock belongs to the main outlet — choose one of this outlet's stock locations.");

            if (locationId.Length > 0)
            {
                ItemsModel.LocationModel? loc = null;
                // Any failure reading the location list is treated as "not active", so the request
                // gets a 400 rather than an exception.
                try { loc = ItemsModel._locationList.ActiveLocations.FirstOrDefault(x => x.Id == locationId); }
                catch { }
                if (loc == null) return PwaApiServer.Err(400, "That stock location is not active in PelbeVan.");
                locationName = loc.Location;
            }

            // A missing or non-array departments value gives an empty list. Blank entries are
            // dropped and duplicates removed. An empty list means the count is not limited to any
            // department.
            var deps = (b["departments"] as JArray)?.Select(d => ((string?)d ?? "").Trim())
                                                     .Where(d => d.Length > 0).Distinct().ToList() ?? new List<string>();
            var blind = (bool?)b["blind"] ?? false;
            var notes = ((string?)b["notes"] ?? "").Trim();
            // A blank name defaults to the location name, " count " and the day in invariant "dd
            // MMM yyyy" form.
            if (name.Length == 0) name = locationName + " count " + DateTime.Now.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Longer names, including generated ones, are cut to the first 200 characters.
            if (name.Length > 200) name = name[..200];

            // Warning rule (server decides): another Open count on the same stock with any shared department scope.
            var startText = "Started for " + locationName;
            try
            {
                var depSet = new HashSet<string>(deps, StringComparer.Ordinal);
                // The new row is not inserted yet, so only other counts can match. Counts in
                // Posting still block zeroing, so they warn as well. Ordering by id lists the
                // oldest first.
                var others = (await PwaApiServer.QueryAsync($"SELECT {AuditCols} FROM `stock_audit` a WHERE a.`location_id`='{PwaApiServer.Es(locationId)}' AND a.`status` IN ('{Open}','{Posting}') ORDER BY a.`id`;", MapAudit))
                    .Where(o => depSet.Count == 0 || o.Departments.Count == 0 || o.Departments.Overlaps(depSet)).ToList();
                if (others.Count > 0)
                    startText += " — " + string.Join(", ", others.Select(o => o.No)) + (others.Count == 1 ? " is" : " are")
                        + " also open on this stock; uncounted items can't be set to zero until " + (others.Count == 1 ? "it is" : "they are")
                        + " posted or cancelled";
            }
            catch { /* warning only — never blocks the create */ }

            var more = new JObject
            {
                ["departments"] = new JArray(deps), ["blind"] = blind, ["notes"] = notes, ["log"] = new JArray(LogEntry("created", actorId, actorName, startText)),
            };

            // A missing or non-numeric id from the insert is reported as 500. The row may still
            // exist in that case.
            if (!int.TryParse(await InsertAuditAsync(name, locationId, locationName, actorId, actorName, more), out var id))
                return PwaApiServer.Err(500, "The audit could not be created.");
            return await DetailEndpoint(id, actorId);
        }

        /// <summary>
        /// INSERT + sheet number in one multi-statement round trip: the new row gets <c>AUD-</c> plus its id padded
        /// to four digits, and the new id comes back (empty when none was returned).
        /// </summary>
        private static async Task<string> InsertAuditAsync(string name, string locationId, string locationName, string actorId, string actorName, JObject more)
        {
            var sql = "INSERT INTO `stock_audit` (`name`,`location_id`,`location_name`,`status`,`created_by`,`created_by_name`,`moredetails`) VALUES (" +
                      $"'{PwaApiServer.Es(name)}','{PwaApiServer.Es(locationId)}','{PwaApiServer.Es(locationName)}','{Open}','{PwaApiServer.Es(actorId)}','{PwaApiServer.Es(actorName)}','{PwaApiServer.Es(more.ToString(Formatting.None))}');" +
                      " UPDATE `stock_audit` SET `audit_no`=CONCAT('AUD-',LPAD(LAST_INSERT_ID(),4,'0')) WHERE `id`=LAST_INSERT_ID();" +
                      " SELECT LAST_INSERT_ID() AS `id`;";
            return (await PwaApiServer.QueryLongAsync(sql, r => PwaApiServer.S(r, "id"), 30)).FirstOrDefault() ?? "";
        }

        /// <summary>A change-log entry (at/by/byName/action/text).</summary>
        private static JObject LogEntry(string action, string actorId, string actorName, string text) => new()
        {
            ["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            ["by"] = actorId, ["byName"] = actorName, ["action"] = action, ["text"] = text,
        };

        /// <summary>
        /// SQL fragment that appends <paramref name="entry"/> to the audit's moredetails log, capped at 200 entries:
        /// a missing/NULL <c>$.log</c> is materialised to an empty array first (JSON_ARRAY_APPEND silently returns
        /// NULL on a missing path, which would wipe every existing key), and at the cap the oldest entry drops out.
        /// </summary>
        private static string AppendLogSql(JObject entry)
        {
            // The entry is cast to JSON so it is appended as an object, not as a quoted string.
            var q = "CAST('" + PwaApiServer.Es(entry.ToString(Formatting.None)) + "' AS JSON)";
            // At 200 entries one is removed before the append, so the log stays at 200.
            return "JSON_ARRAY_APPEND(" +
                   "IF(JSON_LENGTH(COALESCE(JSON_EXTRACT(`moredetails`,'$.log'),JSON_ARRAY())) >= 200, " +
                   "JSON_REMOVE(`moredetails`,'$.log[0]'), IF(JSON_EXTRACT(`moredetails`,'$.log') IS NULL, JSON_SET(`moredetails`,'$.log',JSON_ARRAY()), `moredetails`))" +
                   ", '$.log', " + q + ")";
        }

        /// <summary>The detail dto: the audit row plus its progress.</summary>
        private static async Task<(int, string)> DetailEndpoint(int id, string actorId)
        {
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            return Ok(AuditDto(audit, powers, await ProgressAsync(audit, powers)));
        }

        /// <summary>
        /// Progress maths from the loaded search list — scope rows, counted rows inside and outside scope, scope rows
        /// not counted, line/scan totals and the counted total, plus match/over/under counts (withheld when system
        /// figures are hidden).
        /// </summary>
        private static async Task<object> ProgressAsync(AuditRow audit, AuditPowers powers)
        {
            var list = SearchList();
            var scope = ScopeRows(list, audit);
            var scopeUids = new HashSet<string>(scope.Select(x => x.UID), StringComparer.Ordinal);
            var lines = await LoadLinesAsync(audit.Id);
            // Several lines of one item (variants, batches) collapse to one uid. Scope progress
            // counts items, not lines.
            var countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
            var hide = HideSystem(audit, powers);
            var match = 0; var over = 0; var under = 0;
            foreach (var l in lines)
            {
                // Differences within Eps count as a match. This tallies per line, not per item.
                var d = l.CountedQty - l.SystemQty;
                if (Math.Abs(d) < Eps) match++; else if (d > 0) over++; else under++;
            }
            return new
            {
                scopeRows = scopeUids.Count,
                countedScope = countedUids.Count(u => scopeUids.Contains(u)),
                countedOut = countedUids.Count(u => !scopeUids.Contains(u)),
                remaining = scopeUids.Count(u => !countedUids.Contains(u)),
                lineCount = lines.Count, scans = lines.Sum(l => l.Scans), countedQty = lines.Sum(l => l.CountedQty),
                match = hide ? (int?)null : match, over = hide ? (int?)null : over, under = hide ? (int?)null : under,
                catalogueLoaded = list.Length != 0,
            };
        }

        /// <summary>GET the audit's lines (system figures and cost withheld per the viewer's powers).</summary>
        private static async Task<(int, string)> LinesEndpoint(int id, string actorId)
        {
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            var items = ItemsByUid(SearchList());
            var hide = HideSystem(audit, powers);
            var lines = await LoadLinesAsync(id);
            // Lines whose uid is no longer in the catalogue get a null item.
            return Ok(lines.Select(l => LineDto(l, hide, items.GetValueOrDefault(l.Uid), powers.ShowCost)).ToList());
        }

        /// <summary>DELETE one line and append a removed entry to the audit's log in the same round trip.</summary>
        private static async Task<(int, string)> DeleteLineEndpoint(int id, string lineIdRaw, string actorId, string actorName)
        {
            // An unparseable line id is answered like a line that does not exist.
            if (!int.TryParse(lineIdRaw, out var lineId)) return PwaApiServer.Err(404, "Line not found.");
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            // Only Open audits can change; Posting is refused too.
            if (audit.Status != Open) return PwaApiServer.Err(409, "This audit is " + audit.Status.ToLowerInvariant() + " — its counts can no longer change.");
            // Filtering on audit_id too means a line id from another audit is never touched.
            var line = (await PwaApiServer.QueryAsync($"SELECT {LineCols} FROM `stock_audit_line` WHERE `audit_id`={id} AND `id`={lineId} LIMIT 1;", MapLine)).FirstOrDefault();
            if (line == null) return PwaApiServer.Err(404, "Line not found.");
            var item = line.Label.Length > 0 ? line.ItemName + " (" + line.Label + ")" : line.ItemName;
            var entry = LogEntry("removed", actorId, actorName, "Removed " + item + " — counted " + N(line.CountedQty));
            // The delete and the log append go in one batch, so the history records the removal
            // with the counted quantity read just above.
            await PwaApiServer.ExecAsync($"DELETE FROM `stock_audit_line` WHERE `audit_id`={id} AND `id`={lineId}; " +
                                         $"UPDATE `stock_audit` SET `moredetails`={AppendLogSql(entry)} WHERE `id`={id};", false);
            return (204, "");
        }

        /// <summary>
        /// GET the "not yet counted" worklist: the audit's scope rows minus its counted line uids, filtered by
        /// <c>?q=</c> and <c>?filter=instock</c> and paged by <c>?offset=</c>/<c>?limit=</c> (at most 500). When the
        /// stock figures can't be read they come back empty with <c>stockError</c> set (HTTP 200).
        /// </summary>
        private static async Task<(int, string)> RemainingEndpoint(int id, string query, string actorId)
        {
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);
            var hide = HideSystem(audit, powers);
            // The search text is compared ordinally against ItemSearchCaps after dropping spaces
            // and upper-casing. For example, "red tea" becomes "REDTEA".
            var q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // Unparseable values fall back to defaults. For example, offset -5 becomes 0, limit 0
            // becomes 1, and limit 900 becomes 500.
            var offset = int.TryParse(PwaApiServer.GetQueryParam(query, "offset"), out var o) ? Math.Max(0, o) : 0;
            var limit = int.TryParse(PwaApiServer.GetQueryParam(query, "limit"), out var n) ? Math.Clamp(n, 1, 500) : 100;
            // Any filter other than "instock" lists everything.
            var filter = PwaApiServer.GetQueryParam(query, "filter") ?? "all";

            // Counting any variant or batch of an item removes the whole item from the worklist.
            var countedUids = new HashSet<string>(await PwaApiServer.QueryAsync($"SELECT DISTINCT `uid` FROM `stock_audit_line` WHERE `audit_id`={id};", r => PwaApiServer.S(r, "uid")), StringComparer.Ordinal);
            var remaining = ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)).ToList();

            // A stock failure leaves the figures empty and flagged with stockError instead of failing the request.
            Dictionary<string, List<StockRow>>? stock = null;
            string? stockError = null;
            try { stock = await BulkStockAsync(audit.LocationId, false); }
            catch (Exception ex) { stockError = "Stock figures are unavailable right now: " + ex.Message; }

            if (q.Length > 0) remaining = remaining.Where(x => x.ItemSearchCaps.Contains(q, StringComparison.Ordinal)).ToList();
            // When stock could not be read, the instock filter is skipped and all matching rows
            // are returned.
            if (filter == "instock" && stock != null)
                remaining = remaining.Where(x => Math.Abs(StockTotal(stock, x.UID)) > Eps).ToList();

            // Sorting happens before paging, so offset/limit walk a stable category-then-name
            // order.
            var sorted = remaining.OrderBy(x => x.Item.Category ?? "", StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // count, total and inStockCount cover the whole filtered list, not just the returned
            // page.
            var total = stock == null ? 0.0 : remaining.Sum(x => StockTotal(stock, x.UID));
            var inStockCount = stock == null ? 0 : remaining.Count(x => Math.Abs(StockTotal(stock, x.UID)) > Eps);
            return Ok(new
            {
                count = sorted.Count,
                inStockCount = hide ? null : (int?)inStockCount,
                total = hide ? null : (double?)total,
                stockError,
                items = sorted.Skip(offset).Take(limit).Select(x => new
                {
                    uid = x.UID, name = x.Name, code = x.Item.code ?? "", category = x.Item.Category ?? "",
                    quantityin = x.Item.Quantityin ?? "", image = ImageUrl(x.Item),
                    stock = hide || stock == null ? (double?)null : StockTotal(stock, x.UID),
                }).ToList(),
            });
        }

        /// <summary>
        /// GET the scan lookup: <c>?code=</c> resolves a scanned code to candidate rows, <c>?uid=</c> (with optional
        /// <c>variantId</c>/<c>batchNo</c>) resolves a picked item through the same result shape. Each candidate (at
        /// most 12) carries the item's system quantity at the audit's location and the count already on the audit;
        /// system figures are withheld when the viewer may not see them.
        /// </summary>
        private static async Task<(int, string)> LookupEndpoint(int id, string query, string actorId)
        {
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);
            var hide = HideSystem(audit, powers);
            var code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
            var uid = (PwaApiServer.GetQueryParam(query, "uid") ?? "").Trim();

            List<(ZendeRix.Models.ItemsSearchLibrary Lib, double Factor)> targets;
            // When both code and uid are given, code wins.
            if (code.Length > 0) targets = ResolveCode(code, list);
            else if (uid.Length > 0)
            {
                var lib = FindLib(list, uid, (PwaApiServer.GetQueryParam(query, "variantId") ?? "").Trim(), (PwaApiServer.GetQueryParam(query, "batchNo") ?? "").Trim());
                // A picked variant or batch row is counted as itself with factor 1.
                targets = lib == null ? new() : new() { (lib, 1.0) };
                // A picked plain item gets the same expand-or-count choice a scan gives.
                if (lib != null && !lib.IsVariant && !lib.IsBatch) targets = CountTargets(lib, list).ToList();
            }
            else return PwaApiServer.Err(400, "Scan a barcode or pick an item.");

            var lines = await LoadLinesAsync(id);
            // Keyed by line key, so each candidate can show the quantity already counted on this
            // audit.
            var byKey = lines.ToDictionary(l => l.Key, StringComparer.Ordinal);
            var candidates = new List<object>();
            // Only the first 12 targets get a stock lookup; each one is a separate
            // SystemStockAsync call.
            foreach (var (lib, factor) in targets.Take(12))
            {
                var item = lib.Item;
                var (systemQty, variantId, batchNo) = await SystemStockAsync(lib, audit);
                // The key uses the variant and batch that SystemStockAsync resolved, so it lines
                // up with how lines are keyed.
                var key = KeyOf(lib.UID, variantId, batchNo);
                byKey.TryGetValue(key, out var existing);
                candidates.Add(new
                {
                    key, uid = lib.UID, variantId, batchNo, name = item.Name, label = LabelOf(lib),
                    // The row's own barcode when it has one, else the item's code.
                    code = !string.IsNullOrEmpty(lib.Barcode) ? lib.Barcode : (item.code ?? ""),
                    unit = item.Quantityin ?? "", category = item.Category ?? "", factor,
                    inScope = IsStockItem(item) && InScope(item, audit), stockItem = IsStockItem(item), systemQty = hide ? null : (double?)systemQty,
                    image = ImageUrl(item), counted = existing?.CountedQty,
                    countedSystemQty = hide ? null : existing?.SystemQty, lineId = existing?.Id,
                });
            }
            // capped is how many targets were dropped. For example, 15 targets give 12 candidates
            // and capped = 3.
            return Ok(new { code, candidates, capped = Math.Max(0, targets.Count - 12) });
        }
    }
}
