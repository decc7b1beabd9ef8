/*
 * Supports the phone stock-audit API: it reads audit and line rows from MySQL, works out system
 * stock for an item at an audit's location, and builds the objects the endpoints return. System
 * stock comes two ways: per item, by running a fresh adjustment view model through the desktop
 * helpers, or per location, from one grouped ledger query cached for a while and guarded by a
 * per-scope semaphore. LoadAuditAsync puts an audit stuck in Posting back to Open when
 * PostingIsStranded judges its posting task gone. The overlap helpers find other live audits on
 * the same location whose departments intersect, and supply the counted items, block message and
 * JSON built from them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using static ZendeRix.Helper.PwaApiServer;

namespace ZendeRix.Helper
{
    // The Phone's stock count. Lines are prepared through the desktop's own stock adjustment helpers
    // (`PelbeVanInventoryHelper.SelectStockAdjItem` and `OnItemBatchLocChanged`), so the figures match the
    // desktop's adjustment screen.
    public static partial class PwaStockAuditApi
    {
        /// <summary>
        /// Converts the search entry to an item, lets the desktop helper select it on the view
        /// model, then points the line at the audit's location and recomputes, so the returned data
        /// holds the stock and batch figures for that location. An unreadable item throws instead
        /// of returning a blank line.
        /// </summary>
        private static async Task<InventoryData> PrepareLineAsync(InventoryVM vm, ItemsSearchLibrary lib, AuditRow audit)
        {
            var item = PelbeVanItemHelper.BarcodeLibToItem(lib, 1).Item1;
            if (item == null) throw new InvalidOperationException("Item " + lib.UID + " could not be read.");

            vm.tempData.AllowSearch = false;
            await PelbeVanInventoryHelper.SelectStockAdjItem(vm, item);

            // tempData is read again after the select call, and AllowSearch set again on it, so
            // the settings land on whatever object the helper left there.
            var t = vm.tempData;
            t.AllowSearch = false;
            // The location goes into all three fields before OnItemBatchLocChanged runs, so the
            // recalculation uses the audit's location rather than the one the select left.
            t.InvDataMore.LocationId = audit.LocationId;
            t.TempLocationId = audit.LocationId;
            t.InvDataMore.Location = audit.LocationName;
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(t, true);

            return t;
        }

        /// <summary>
        /// Returns an id only for an item with variants and a nonzero VIdx: VIdx 12 gives "12",
        /// while a plain item or VIdx 0 gives "".
        /// </summary>
        private static string VariantIdOf(InventoryData t) => (t.InvDataMore.HasVariant && t.InvDataMore.VIdx != 0)
            ? t.InvDataMore.VIdx.ToString(CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Null-safe at each step, so a line with no batch data gives "".
        /// </summary>
        private static string BatchNoOf(InventoryData t) => t.InvDataMore?.Batch?.BatchNo ?? "";

        private static async Task<(double qty, string variantId, string batchNo)> SystemStockAsync(
            ItemsSearchLibrary lib, AuditRow audit)
        {
            // A new view model for each call keeps one item's selection state from leaking into
            // the next; PurchaseStock is taken as the system quantity.
            var p = await PrepareLineAsync(NewAdjustmentVm(), lib, audit);
            return (p.PurchaseStock, VariantIdOf(p), BatchNoOf(p));
        }

        // The ledger keys a location as "LC_" + Id; the empty id stands for Main Stock.
        private static string LocKey(string locationId) => string.IsNullOrEmpty(locationId) ? ""
            : locationId.StartsWith("LC_", StringComparison.Ordinal) ? locationId : "LC_" + locationId;

        // One aggregate query for the whole location, cached per scope.
        private static async Task<Dictionary<string, List<StockRow>>> BulkStockAsync(string locationId, bool fresh = false)
        {
            // For example "7" becomes "LC_7", "LC_7" is kept as it is, and a null or empty id
            // stays "" for Main Stock.
            var loc = LocKey(locationId);
            // The cache key joins the location key with the current scope, so scopes never share a
            // map.
            var cacheKey = Scoped(loc);
            // Fast path without the lock: a cached map younger than BulkStockTtl is returned
            // unless the caller asks for fresh data.
            if (!fresh && _bulkStock.TryGetValue(cacheKey, out var cached)
                && DateTime.UtcNow - cached.fetched < BulkStockTtl) return cached.map;

            // Serialised per scope, so concurrent misses run the query only once.
            var bulkLock = _bulkLocks.GetOrAdd(Scope, _ => new SemaphoreSlim(1, 1));
            // The semaphore is keyed by scope, not location, so every location in one scope waits
            // behind a single running query.
            await bulkLock.WaitAsync();
            try
            {
            // Checked again after the wait, since the caller that held the lock may already have
            // filled the cache.
            if (!fresh && _bulkStock.TryGetValue(cacheKey, out cached)
                && DateTime.UtcNow - cached.fetched < BulkStockTtl) return cached.map;

            // Wraps the ledger's stock-available query and keeps rows whose LocId, with null taken
            // as empty, equals the location key, so "" selects Main Stock. It sums StockIn minus
            // StockOut for each item, variant and batch.
            var rows = await PwaApiServer.QueryLongAsync(
                "SELECT `UID`, `VariantId`, `BatchNo`, SUM(`StockIn` - `StockOut`) AS `q` FROM (" +
                new LargeQueryModel().GenerateStockAvailableQuery(null, null, false) +
                ") x WHERE COALESCE(`LocId`,'') = '" + PwaApiServer.Es(loc) +
                "' GROUP BY `UID`, `VariantId`, `BatchNo`;",
                r => (uid: PwaApiServer.S(r, "UID"), variantId: PwaApiServer.S(r, "VariantId"),
                      batchNo: PwaApiServer.S(r, "BatchNo"), qty: PwaApiServer.D(r, "q")), 300);
            // Groups the flat rows by item UID, giving each item its list of variant and batch
            // quantities, compared ordinally.
            var map = rows.GroupBy(r => r.uid, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(r => new StockRow(r.variantId, r.batchNo, r.qty)).ToList(),
                    StringComparer.Ordinal);

            // A fresh request also replaces the cached entry, so later callers see the new
            // figures.
            _bulkStock[cacheKey] = (DateTime.UtcNow, map);
            return map;
            }
            finally { bulkLock.Release(); }
        }

        // The item's total stock across all its batches and variants.
        private static double StockTotal(Dictionary<string, List<StockRow>> map, string uid)
            => map.TryGetValue(uid, out var rows) ? rows.Sum(r => r.Qty) : 0;

        /// <summary>
        /// Builds an audit from one row of AuditCols; the counts go through Convert.ToInt32, while
        /// scans are read with D.
        /// </summary>
        private static AuditRow MapAudit(MySqlDataReader r)
        {
            var a = new AuditRow
            {
                Id = Convert.ToInt32(r["id"], CultureInfo.InvariantCulture), No = S(r, "audit_no"), Name = S(r, "name"),
                LocationId = S(r, "location_id"), LocationName = S(r, "location_name"), Status = S(r, "status"),
                CreatedBy = S(r, "created_by"), CreatedByName = S(r, "created_by_name"),
                ClosedBy = S(r, "closed_by"), ClosedByName = S(r, "closed_by_name"), AdjNo = S(r, "adj_no"),
                CreatedAt = S(r, "created"), ClosedAt = S(r, "closed"), UpdatedAt = S(r, "updated"),
                Lines = Convert.ToInt32(r["line_count"], CultureInfo.InvariantCulture),
                Items = Convert.ToInt32(r["item_count"], CultureInfo.InvariantCulture),
                Scans = D(r, "scan_count"),
            };
            // Unreadable moredetails gives an empty object, so one bad row does not fail the whole
            // load.
            try { a.More = ParseJson(S(r, "moredetails")); } catch { a.More = new JObject(); }
            // Only non-empty strings become departments; a null entry is read as "" and skipped.
            if (a.More["departments"] is JArray depts)
                foreach (var d in depts) { var s = (string)d ?? ""; if (s.Length > 0) a.Departments.Add(s); }
            return a;
        }

        /// <summary>
        /// Builds a line from one row of LineCols; its moredetails later supplies the scan history
        /// under "h".
        /// </summary>
        private static LineRow MapLine(MySqlDataReader r)
        {
            var l = new LineRow
            {
                Id = Convert.ToInt32(r["id"], CultureInfo.InvariantCulture), Key = S(r, "line_key"),
                Uid = S(r, "uid"), VariantId = S(r, "variant_id"), BatchNo = S(r, "batch_no"),
                ItemName = S(r, "item_name"), Label = S(r, "label"), Code = S(r, "code"),
                SystemQty = D(r, "system_qty"), CountedQty = D(r, "counted_qty"),
                Scans = Convert.ToInt32(r["scans"], CultureInfo.InvariantCulture),
                CountedBy = S(r, "counted_by"), CountedByName = S(r, "counted_by_name"),
                FirstAt = S(r, "first"), UpdatedAt = S(r, "updated"),
            };
            // As for audits, unreadable JSON leaves an empty object rather than an exception.
            try { l.More = ParseJson(S(r, "moredetails")); } catch { l.More = new JObject(); }
            return l;
        }

        /// <summary>
        /// DateParseHandling.None keeps date-like strings as plain strings instead of DateTime
        /// values, so they go back out as stored. Blank input gives an empty object, and JSON that
        /// is not an object makes JObject.Load throw.
        /// </summary>
        private static JObject ParseJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new JObject();
            using var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(raw))
            { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            return JObject.Load(reader);
        }

        private static JObject ParseBody(string body) => string.IsNullOrWhiteSpace(body) ? new JObject() : ParseJson(body);

        // Full precision, invariant, so a locale decimal separator cannot corrupt a JSON number.
        private static string N(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        // A "Posting" audit whose posting task is no longer running: posted from this host (or from no
        // recorded host) without a live job, by a local process that has exited, or untouched for two hours.
        private static bool PostingIsStranded(AuditRow audit)
        {
            // The caller has already found no live job for this audit in this process, so a poster
            // recorded as this host, or no poster at all, means the task is gone.
            var posterHost = (string)audit.More["postingHost"] ?? "";
            if (posterHost == ThisHost || posterHost.Length == 0) return true;

            // "host:<pid>" from a process which is no longer running.
            var colon = posterHost.LastIndexOf(':');
            // The host value is split at its last colon, so "SHOP-PC:4120" gives machine "SHOP-PC"
            // and pid 4120. The process check applies only when that machine is this one.
            if (colon > 0 && string.Equals(posterHost.Substring(0, colon), System.Environment.MachineName,
                    StringComparison.OrdinalIgnoreCase) && int.TryParse(posterHost.Substring(colon + 1), out var pid))
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // read as exited.
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); return p.HasExited; }
                catch (ArgumentException) { return true; }
            }

            // Anything else: judge by age.
            if (DateTime.TryParse(audit.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                return DateTime.Now - t > TimeSpan.FromHours(2);
            // An UpdatedAt that cannot be parsed never counts as stranded. Otherwise, an audit
            // last updated at 10:00 counts as stranded at 12:30 local time.
            return false;
        }

        // Other audits at this Location which are live: Open, still Posting, or Posted after this one
        // was created.
        private static async Task<List<AuditRow>> OverlappingAuditsAsync(AuditRow audit)
        {
            // Picks audits on the same location, excluding this one, that are Open or Posting, or
            // were Posted at or after this audit's creation. The result then keeps only those
            // whose departments intersect, with an empty set on either side matching all.
            var all = await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`<>" + audit.Id +
                " AND a.`location_id`='" + Es(audit.LocationId) + "' " +
                "AND (a.`status` IN ('" + Open + "','" + Posting + "') OR (a.`status`='" + Posted + "' AND " +
                "a.`closed_at` >= (SELECT s.`created_at` FROM `stock_audit` s WHERE s.`id`=" + audit.Id + "))) " +
                "ORDER BY a.`id`;", MapAudit);

            // Only an overlapping DEPARTMENT counts. An untagged audit in either set is taken as
            // covering everything.
            return all.Where(o => audit.Departments.Count == 0 || o.Departments.Count == 0 ||
                o.Departments.Overlaps(audit.Departments)).ToList();
        }

        /// <summary>
        /// Posting counts as open because its adjustment has not finished.
        /// </summary>
        private static bool IsOpenish(AuditRow a) => a.Status == Open || a.Status == Posting;

        // The items already counted by the given audits.
        private static async Task<HashSet<string>> CountedUidsAsync(System.Collections.Generic.IEnumerable<AuditRow> audits)
        {
            // An empty list returns an empty set without a query, since "IN ()" is not valid SQL.
            var ids = audits.Select(a => a.Id).ToList();
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (ids.Count == 0) return set;
            foreach (var uid in await QueryAsync("SELECT DISTINCT `uid` FROM `stock_audit_line` " +
                "WHERE `audit_id` IN (" + string.Join(",", ids) + ");", r => S(r, "uid")))
                set.Add(uid);
            return set;
        }

        // Zeroing uncounted items while another count overlaps would write off the stock that count covers.
        private static string OverlapBlockMessage(AuditRow audit, List<AuditRow> open)
            => string.Join(", ", open.Select(o => o.No + " (" + o.Name + ", started by " + o.CreatedByName + ")"))
               + (open.Count == 1 ? " is" : " are") + " still open on " + audit.LocationName + ". Setting "
               + "uncounted items to zero now would write off the stock that count is covering. "
               + "Post or cancel " + (open.Count == 1 ? "it" : "them") + " first, or post this audit "
               + "without \"Set uncounted items to zero\".";

        /// <summary>
        /// Gives the client enough about each overlapping audit to identify it and contact whoever
        /// started it.
        /// </summary>
        private static JArray OverlapsJson(List<AuditRow> overlaps) => new JArray(overlaps.Select(o => (JObject)new JObject
            { ["id"] = o.Id, ["auditNo"] = o.No, ["name"] = o.Name, ["status"] = o.Status,
              ["createdBy"] = o.CreatedByName, ["createdAt"] = o.CreatedAt, ["closedAt"] = o.ClosedAt,
              ["itemCount"] = o.Items }));

        /// <summary>
        /// Loads one audit, or null, and recovers it first if its posting was cut off.
        /// </summary>
        private async static Task<AuditRow> LoadAuditAsync(int id)
        {
            var audit = (await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;",
                MapAudit)).FirstOrDefault();
            // Recovery needs all three: the row says Posting, this process holds no job for it,
            // and PostingIsStranded agrees.
            if (audit != null && audit.Status == Posting && !_postJobs.ContainsKey(JobKey(id)) && PostingIsStranded(audit))
            {
                // The status condition in WHERE leaves the row alone if posting finished in the
                // meantime. The reason is kept in postError for the client to show.
                await ExecAsync("UPDATE `stock_audit` SET `status`='" + Open + "', " +
                    "`moredetails`=JSON_SET(`moredetails`,'$.postError','Posting was interrupted before anything was saved " +
                    "(PelbeVan was closed or restarted). Nothing was adjusted — post again.') " +
                    "WHERE `id`=" + id + " AND `status`='" + Posting + "';", false);
                // Read again so the caller gets the state actually stored, whether or not the
                // update applied.
                audit = (await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;",
                    MapAudit)).FirstOrDefault();
            }
            return audit;
        }

        /// <summary>
        /// Most recently updated lines come first, with the higher id first when times are equal.
        /// </summary>
        private static Task<List<LineRow>> LoadLinesAsync(int auditId) => QueryAsync(
            "SELECT " + LineCols + " FROM `stock_audit_line` WHERE `audit_id`=" + auditId + " ORDER BY `updated_at` DESC, `id` DESC;",
            MapLine);

        /// <summary>
        /// Returns null when the audit has no line with that key.
        /// </summary>
        private static async Task<LineRow> LoadLineByKeyAsync(int auditId, string key) => (await QueryAsync(
            "SELECT " + LineCols + " FROM `stock_audit_line` WHERE `audit_id`=" + auditId + " AND `line_key`='" + Es(key) + "' LIMIT 1;",
            MapLine)).FirstOrDefault();

        // A blind audit hides the expected quantity from anyone who cannot post.
        private static bool HideSystem(AuditRow audit, AuditPowers powers) => audit.Blind && !powers.CanPost;

        /// <summary>
        /// Missing notes or postError become "", departments are sorted for a stable order, and
        /// systemHidden tells the client whether expected figures are withheld.
        /// </summary>
        private static object AuditDto(AuditRow a, AuditPowers powers, object progress = null) => new
        {
            id = a.Id, auditNo = a.No, name = a.Name, locationId = a.LocationId, locationName = a.LocationName,
            status = a.Status, departments = a.Departments.OrderBy(d => d).ToList(), blind = a.Blind,
            notes = (string)a.More["notes"] ?? "", createdByName = a.CreatedByName, createdBy = a.CreatedBy,
            createdAt = a.CreatedAt, closedByName = a.ClosedByName, closedAt = a.ClosedAt, updatedAt = a.UpdatedAt,
            adjNo = a.AdjNo, postError = (string)a.More["postError"] ?? "", lines = a.Lines, items = a.Items,
            scans = a.Scans, systemHidden = HideSystem(a, powers), progress,
        };

        // Cost and write-off value are shown only to those allowed to see cost, and never on a blind audit.
        private static object LineDto(LineRow l, bool hideSystem, ItemsMain item, bool showCost)
        {
            // Counted minus system: counted 8 against system 10 gives -2, and with a unit cost of
            // 3.5 the write-off value is -7.00.
            var diff = l.CountedQty - l.SystemQty;
            var cost = UnitCost(item);
            return new { id = l.Id, key = l.Key, uid = l.Uid, variantId = l.VariantId, batchNo = l.BatchNo,
                itemName = l.ItemName, label = l.Label, code = l.Code, unit = item?.Quantityin ?? "",
                countedQty = l.CountedQty, systemQty = hideSystem ? (double?)null : (double?)l.SystemQty,
                differenceQty = hideSystem ? (double?)null : (double?)diff,
                unitCost = hideSystem || !showCost ? (double?)null : cost,
                writeOffValue = hideSystem || !showCost ? (double?)null : Math.Round(diff * cost, 2),
                scans = l.Scans, countedByName = l.CountedByName, firstAt = l.FirstAt, updatedAt = l.UpdatedAt,
                history = l.More["h"] ?? new JArray(), imageUrl = ImageUrl(item) };
        }

        /// <summary>
        /// Entries whose item could not be read are dropped before the map is built.
        /// </summary>
        private static Dictionary<string, ItemsMain> ItemsByUid(ItemsSearchLibrary[] list)
            => MainRows(list).Where(x => x.Item != null).ToDictionary(x => x.UID, x => x.Item, StringComparer.Ordinal);

        // ------------------------------------------------------------------ departments

        private static async Task<(int code, string body)> MetaEndpoint(string actorId)
        {
            // The caller's powers decide the permission flags sent back.
            var powers = await PowersForAsync(actorId);
            var list = SearchList();

            // Main Stock has the empty id.
            var locations = new List<object>();
            // Main Stock is offered only when the location model says it is shown.
            if (ItemsModel.LocationListModel.ShowsMainStock) locations.Add(new { id = "", location = "Main Stock" });
            // Active locations shown locally, leaving out centrally synced ones.
            try
            {
                // An error while reading the location list is swallowed, so the response still
                // carries the locations gathered so far.
                foreach (var l in ItemsModel._locationList.ActiveLocations
                             .Where(x => x.locationMore?.CentralSync != true && x.ShowInLocal))
                    if (!string.IsNullOrEmpty(l.Id)) locations.Add(new { id = l.Id, location = l.Location });
            }
            catch { }

            // Departments are the trimmed categories of stock items, with blanks dropped. Grouping
            // is case-sensitive, so "Food" and "food" stay separate, while sorting ignores case.
            var departments = MainRows(list)
                .Where(x => IsStockItem(x.Item))
                .GroupBy(x => (x.Item.Category ?? "").Trim())
                .Where(g => g.Key.Length > 0)
                .Select(g => new { name = g.Key, items = g.Count() })
                .OrderBy(d => d.name, StringComparer.OrdinalIgnoreCase).ToList();
            // snapshotReady is false while the search list is still empty, so the client can tell
            // that counts are not loaded yet.
            return Ok(new { locations, departments,
                items = MainRows(list).Count(x => IsStockItem(x.Item)),
                snapshotReady = list.Length != 0,
                permissions = new { post = powers.CanPost, cost = powers.ShowCost,
                    narrationMandatory = powers.NarrationMandatory,
                    canCreateItem = powers.CanCreateItem } });
        }

        private static async Task<(int code, string body)> ListEndpoint(string query)
        {
            // "open" covers Open and Posting, "closed" covers Posted and Cancelled, and a missing
            // or other value lists every status.
            var status = GetQueryParam(query, "status") ?? "";
            var where = status switch
            {
                "open" => "WHERE a.`status` IN ('" + Open + "','" + Posting + "')",
                "closed" => "WHERE a.`status` IN ('" + Posted + "','" + Cancelled + "')",
                _ => "WHERE 1=1",
            };
            where += PelbeVanBranchScope.And("a.`outlet_id`");   // an outlet's history stays with its outlet
            // Capped at the newest 200 audits within the current outlet.
            var rows = await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a " + where +
                " ORDER BY a.`id` DESC LIMIT 200;", MapAudit);

            // The list carries no caller's powers.
            var powers = new AuditPowers(false, false, true, false);
            // Every row is shaped with the same fixed powers, so systemHidden on a blind audit
            // does not depend on who asks.
            return Ok(rows.Select(a => (object)AuditDto(a, powers)).ToList());
        }
    }
}
