using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Resources;
using ZendeRix.VM.Purchase;

namespace ZendeRix.Helper
{
    public static partial class PwaStockAuditApi
    {
        #region audit schema

        /// <summary>
        /// Both tables are created in one multi-statement string, and IF NOT EXISTS makes it safe
        /// to run again. The unique (audit_id, line_key) key allows one count row per
        /// uid|variant|batch per audit. `moredetails` is NOT NULL with no default, so every insert
        /// must supply it.
        /// </summary>
        public const string CreateTablesSql =
            "CREATE TABLE IF NOT EXISTS `stock_audit` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `audit_no` varchar(40) NOT NULL DEFAULT ''," +
            "  `name` varchar(200) NOT NULL DEFAULT ''," +
            "  `location_id` varchar(64) NOT NULL DEFAULT ''," +
            "  `location_name` varchar(200) NOT NULL DEFAULT ''," +
            "  `status` varchar(20) NOT NULL DEFAULT 'Open'," +
            "  `created_by` varchar(40) NOT NULL DEFAULT ''," +
            "  `created_by_name` varchar(120) NOT NULL DEFAULT ''," +
            "  `closed_by` varchar(40) NOT NULL DEFAULT ''," +
            "  `closed_by_name` varchar(120) NOT NULL DEFAULT ''," +
            "  `closed_at` datetime DEFAULT NULL," +
            "  `adj_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `moredetails` json NOT NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_stock_audit_status` (`status`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3; " +
            "CREATE TABLE IF NOT EXISTS `stock_audit_line` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `audit_id` int NOT NULL," +
            "  `line_key` varchar(190) NOT NULL," +
            "  `uid` varchar(64) NOT NULL DEFAULT ''," +
            "  `variant_id` varchar(40) NOT NULL DEFAULT ''," +
            "  `batch_no` varchar(100) NOT NULL DEFAULT ''," +
            "  `item_name` varchar(300) NOT NULL DEFAULT ''," +
            "  `label` varchar(300) NOT NULL DEFAULT ''," +
            "  `code` varchar(100) NOT NULL DEFAULT ''," +
            "  `system_qty` double NOT NULL DEFAULT 0," +
            "  `counted_qty` double NOT NULL DEFAULT 0," +
            "  `scans` int NOT NULL DEFAULT 0," +
            "  `counted_by` varchar(40) NOT NULL DEFAULT ''," +
            "  `counted_by_name` varchar(120) NOT NULL DEFAULT ''," +
            "  `first_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  `moredetails` json NOT NULL," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_stock_audit_line_key` (`audit_id`,`line_key`)," +
            "  KEY `ix_stock_audit_line_uid` (`audit_id`,`uid`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";

        private static async Task EnsureTablesAsync()
        {
            // Fast path: each host scope runs the DDL at most once per process. The check is
            // repeated inside the lock because a concurrent caller may have finished while this
            // one waited.
            if (_tablesReady.ContainsKey(Scope)) return;
            await _ddlLock.WaitAsync();
            try
            {
                if (_tablesReady.ContainsKey(Scope)) return;
                await PwaApiServer.ExecAsync(CreateTablesSql, false);
                // The flag is set only after ExecAsync returns, so a failed CREATE leaves it unset
                // and the next request tries again.
                _tablesReady[Scope] = true;
            }
            finally { _ddlLock.Release(); }
        }

        private static string Scope => PelbevanPref.HostScopeKey ?? "";

        /// <summary>
        /// An empty scope leaves the key bare: scope "S1" and key "42" give "S1#42", while no scope
        /// gives "42".
        /// </summary>
        private static string Scoped(string key) => Scope.Length != 0 ? Scope + "#" + key : key;

        private static string JobKey(int auditId) => Scoped(auditId.ToString(CultureInfo.InvariantCulture));

        private const string Open = "Open";
        private const string Posting = "Posting";
        private const string Posted = "Posted";
        private const string Cancelled = "Cancelled";

        private const double Eps = 1e-9;

        /// <summary>
        /// The counts come from correlated subqueries. line_count counts rows, item_count counts
        /// distinct uids (one item with two batches gives 2 and 1), and scan_count is 0 when there
        /// are no lines. `closed` is '' rather than NULL for open audits.
        /// </summary>
        private const string AuditCols =
            "a.`id`,a.`audit_no`,a.`name`,a.`location_id`,a.`location_name`,a.`status`," +
            "a.`created_by`,a.`created_by_name`,a.`closed_by`,a.`closed_by_name`,a.`adj_no`,a.`moredetails`," +
            "DATE_FORMAT(a.`created_at`,'%Y-%m-%dT%H:%i:%s') AS `created`," +
            "COALESCE(DATE_FORMAT(a.`closed_at`,'%Y-%m-%dT%H:%i:%s'),'') AS `closed`," +
            "DATE_FORMAT(a.`updated_at`,'%Y-%m-%dT%H:%i:%s') AS `updated`," +
            "(SELECT COUNT(*) FROM `stock_audit_line` l WHERE l.`audit_id`=a.`id`) AS `line_count`," +
            "(SELECT COUNT(DISTINCT l.`uid`) FROM `stock_audit_line` l WHERE l.`audit_id`=a.`id`) AS `item_count`," +
            "(SELECT COALESCE(SUM(l.`scans`),0) FROM `stock_audit_line` l WHERE l.`audit_id`=a.`id`) AS `scan_count`";

        private const string LineCols =
            "`id`,`line_key`,`uid`,`variant_id`,`batch_no`,`item_name`,`label`,`code`,`system_qty`,`counted_qty`," +
            "`scans`,`counted_by`,`counted_by_name`,`moredetails`," +
            "DATE_FORMAT(`first_at`,'%Y-%m-%dT%H:%i:%s') AS `first`," +
            "DATE_FORMAT(`updated_at`,'%Y-%m-%dT%H:%i:%s') AS `updated`";

        private const int GrnMenuId = 4306;
        private const string ReceiveDenied = "Your PelbeVan privileges don't include Goods Receipt Entry.";

        #endregion

        #region entry point

        private static (int Code, string Body) Ok(object o) => (200, JsonConvert.SerializeObject(o, WithNulls));

        public static async Task<(int Code, string Body)> HandleAsync(
            string method, string path, string[] seg, string query, string body,
            string actorId, string actorName)
        {
            // The browser asked for outlet G#: the whole host request runs against
            // THAT outlet's item catalogue (every helper below reads
            // ItemsModel._itemList).
            var branch = await OutletItemListAsync(false);
            // The outlet catalogue override is pushed only when a branch list came back. It is
            // disposed in the finally, including when EnsureTablesAsync throws, so it does not
            // carry over to later work on this context.
            var outletScope = branch == null ? null : PelbevanPref.PushHostOverrides(new PelbevanPref.HostOverrides
            {
                ItemList = branch
            });
            try
            {
                await EnsureTablesAsync();

                // The goods-receipt and price routes are matched on seg[1] before any audit path,
                // so they take every method and sub-path under those segments.
                if (seg.Length >= 2 && seg[1] == "grn")                          // goods receipt
                    return await HandleGrnAsync(method, path, query, body, actorId, actorName);
                if (seg.Length >= 3 && seg[1] == "price")                        // shelf price check
                    return await HandlePriceAsync(method, path, seg, query, actorId);

                if (method == "GET" && path == "/v1/audit/meta")                  // connected-user parity
                    return await MetaEndpoint(actorId);

                if (method == "GET" && path == "/v1/audit/item-form")            // item-selector options
                    return await ItemFormEndpoint(actorId);
                if (method == "POST" && path == "/v1/audit/items")               // standalone item: item ∈ godown
                    return await CreateItemEndpoint(null, body, actorId, actorName);
                if (method == "GET" && path == "/v1/audit/items")                // standalone items: item ∈ godown
                    return await ItemsEndpoint(query, actorId);
                // This only matches the five-segment form audit/items/{code}/image. The code is
                // URL-unescaped because it arrives path-encoded.
                if (method == "POST" && seg.Length == 5 && seg[1] == "audit" && seg[2] == "items" && seg[4] == "image")
                    return await ItemPhotoEndpoint(null, Uri.UnescapeDataString(seg[3]), body, actorId, actorName);

                if (method == "GET" && path == "/v1/audits")                      // list
                    return await ListEndpoint(query);
                if (method == "GET" && path == "/v1/audit/report-list")           // finished-audit report list
                    return await ReportListEndpoint(query, actorId);
                if (method == "POST" && path == "/v1/audits")                     // open
                    return await CreateEndpoint(body, actorId, actorName);

                if (seg.Length >= 3 && seg[1] == "audits")
                {
                    // A non-numeric audit id is answered as an unknown audit (404), not as a bad
                    // request.
                    if (!int.TryParse(seg[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var auditId))
                        return PwaApiServer.Err(404, "Unknown audit.");
                    var sub = seg.Length > 3 ? seg[3] : "";

                    if (method == "GET" && sub == "") return await DetailEndpoint(auditId, actorId);   // detail + lines
                    if (method == "GET" && sub == "lines") return await LinesEndpoint(auditId, actorId);  // lines
                    if (method == "DELETE" && sub == "lines" && seg.Length == 5)                        // delete wrong entry
                        return await DeleteLineEndpoint(auditId, seg[4], actorId, actorName);
                    if (method == "GET" && sub == "remaining") return await RemainingEndpoint(auditId, query, actorId);
                    if (method == "GET" && sub == "lookup") return await LookupEndpoint(auditId, query, actorId);
                    if (method == "GET" && sub == "search") return await SearchEndpoint(auditId, query);
                    if (method == "POST" && sub == "count") return await CountEndpoint(auditId, body, actorId, actorName);
                    // Four segments mean create; six segments ending in "image" mean a photo for
                    // an existing item. Other lengths fall through to 404.
                    if (method == "POST" && sub == "items" && seg.Length == 4)                          // audit-scoped create (assign to this audit)
                        return await CreateItemEndpoint(auditId, body, actorId, actorName);
                    if (method == "POST" && sub == "items" && seg.Length == 6 && seg[5] == "image")     // existing item photo
                        return await ItemPhotoEndpoint(auditId, Uri.UnescapeDataString(seg[4]), body, actorId, actorName);
                    if (method == "POST" && sub == "post") return await PostEndpoint(auditId, body, actorId, actorName);
                    if (method == "POST" && sub == "cancel") return await CancelEndpoint(auditId, body, actorId, actorName);
                    if (method == "GET" && sub == "report") return await ReportEndpoint(auditId, actorId);
                }

                return PwaApiServer.Err(404, "Unknown endpoint " + path);
            }
            finally { outletScope?.Dispose(); }
        }

        /// <summary>GET /v1/settings — the signed-in company's name for the counter header,
        /// read off the shared database, plus currency, language and amount rounding.</summary>
        public static async Task<(int Code, string Body)> SettingsEndpoint()
        {
            // The `company` column may hold JSON or plain text. JSON is searched for Name, then
            // name, then company. Text that fails to parse is used as-is only if it is non-blank
            // and under 100 characters; otherwise the name stays "PelbeVan".
            var html = await PwaApiServer.ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            var name = "PelbeVan";
            try { var o = JObject.Parse(html); name = (string)o["Name"] ?? (string)o["name"] ?? (string)o["company"] ?? name; }
            catch { if (!string.IsNullOrWhiteSpace(html) && html.Length < 100) name = html; }
            var (currency, lang, rounding) = await PwaApiServer.CurrencyFromPrefAsync();
            return Ok(new { status = "settings", name, currency, language = lang, amountRounding = rounding });
        }

        #endregion

        #region permissions

        private static async Task<AuditPowers> PowersForAsync(string staffId)
        {
            // Per-task account? Its own privileges rule.
            if (_desktopPowers.Value is AuditPowers d) return d;
            try
            {
                string json = await PwaApiServer.ScalarAsync(
                    "SELECT p.`moredetails` FROM `login` l JOIN `powers` p ON p.`power`=l.`staff_power` " +
                    "WHERE l.`staff_id`='" + PwaApiServer.Es(staffId) + "' LIMIT 1;");
                // No matching login/powers row, or any parse failure below, gives the restricted
                // set: no adjustment, no buying price, narration mandatory, no item edit. Keys
                // missing from an existing `stock` object default to true instead.
                if (string.IsNullOrWhiteSpace(json)) return new AuditPowers(false, false, true, false);
                var stock = JObject.Parse(json)["stock"];
                bool edit = stock?["StkAdjstmntBtn"]?.Value<bool>() ?? true;
                bool buying = stock?["ShowBuyingPrice"]?.Value<bool>() ?? true;
                bool narration = stock?["NarrationMandatory"]?.Value<bool>() ?? true;
                bool editItem = stock?["EditItem"]?.Value<bool>() ?? true;
                return new AuditPowers(edit, buying, narration, editItem);
            }
            catch { return new AuditPowers(false, false, true, false); }
        }

        #endregion

        #region PelbeVan item catalogue

        private const string ItemsNotLoaded = "PelbeVan has not finished loading its item list yet — try again in a moment.";

        /// <summary>The whole search index flattened to plain rows — main items, variants, batches,
        /// UOM scans.</summary>
        private static ItemsSearchLibrary[] SearchList()
        {
            // Read it AT each listener's outlet (host dispatch sets the override) — and retry (up to
            // three tries) if a background sync pull is mid-recompute.
            for (int a = 0; a < 3; a++)
                try { return ItemsModel._itemList.ItemSearchList.Where(x => x is { Item: { } }).ToArray(); }
                catch (InvalidOperationException) { Thread.Sleep(50); }
            // After three failed reads, 50 ms apart with the thread blocked, callers get an empty
            // list, just as if no items had loaded.
            return Array.Empty<ItemsSearchLibrary>();
        }

        /// <summary>
        /// Excludes rows whose v equals "dis" (any case), service types and packages.
        /// </summary>
        private static bool IsStockItem(ItemsMain item) =>
            item != null && !string.Equals(item.v, "dis", StringComparison.OrdinalIgnoreCase) &&
            !ItemsTypeHelper.IsServiceType(item.porc) && item.porc != ItemsType.package;

        /// <summary>
        /// One row per UID, ordinal and case-sensitive. The main row is preferred, otherwise the
        /// first row in list order.
        /// </summary>
        private static List<ItemsSearchLibrary> MainRows(ItemsSearchLibrary[] list) =>
            list.GroupBy(x => x.UID, StringComparer.Ordinal)
                .Select(g => g.FirstOrDefault(x => x.IsMain) ?? g.First()).ToList();

        private static List<ItemsSearchLibrary> ScopeRows(ItemsSearchLibrary[] list, AuditRow audit) =>
            MainRows(list).Where(x => IsStockItem(x.Item) && InScope(x.Item, audit)).ToList();
        /// <summary>
        /// An audit with no departments covers every category. An item with a null category matches
        /// only a "" entry.
        /// </summary>
        private static bool InScope(ItemsMain item, AuditRow audit) =>
            audit.Departments.Count > 0 ? audit.Departments.Contains(item.Category ?? "") : true;

        /// <summary>
        /// A VIdx of 0 counts as no variant, giving the same "" as a main row.
        /// </summary>
        private static string VariantIdOf(ItemsSearchLibrary lib) =>
            lib.IsVariant && lib.Variant is { VIdx: not 0 } v ? v.VIdx.ToString(CultureInfo.InvariantCulture) : "";
        private static string BatchNoOf(ItemsSearchLibrary lib) =>
            lib.IsBatch && lib.Batch != null ? (lib.Batch.BatchNo ?? "") : "";
        /// <summary>One count line per uid + variant + batch.</summary>
        private static string KeyOf(string uid, string variantId, string batchNo) => $"{uid}|{variantId}|{batchNo}";

        /// <summary>The search answer a line key points back at — main item, variant or batch.</summary>
        private static ItemsSearchLibrary FindLib(ItemsSearchLibrary[] list, string uid, string variantId, string batchNo)
        {
            // The IsVariant/IsBatch checks stop a plain row with empty parts from matching a
            // variant or batch key. Only a key with both parts empty falls back to the main row,
            // or to any plain row. A variant or batch key with no exact row returns null.
            var rows = list.Where(y => y.UID == uid && !y.IsUOM && !y.IsChild).ToList();
            var hit = rows.FirstOrDefault(y =>
                VariantIdOf(y) == variantId && BatchNoOf(y) == batchNo &&
                y.IsVariant == variantId.Length > 0 && y.IsBatch == batchNo.Length > 0);
            if (hit != null) return hit;
            return variantId.Length == 0 && batchNo.Length == 0
                ? rows.FirstOrDefault(y => y.IsMain) ?? rows.FirstOrDefault(y => !y.IsVariant && !y.IsBatch)
                : null;
        }

        /// <summary>A UOM pack counts as its BASE unit at the declared convert factor, a child scan
        /// counts as its parent, a variant/batch row counts itself, and a plain scan of an item that
        /// has variants or batches yields those rows, largest stock first.</summary>
        private static IEnumerable<(ItemsSearchLibrary Lib, double Factor)> CountTargets(
            ItemsSearchLibrary lib, ItemsSearchLibrary[] list)
        {
            // The pack factor replaces the base targets' factor of 1. A 12-pack yields (base, 12),
            // or one (row, 12) per variant or batch of the base. A non-positive Convert counts as
            // 1. If no base row is found, nothing is yielded.
            if (lib.IsUOM && lib.UOM != null)
            {
                var baseLib = FindLib(list, lib.UID, "", "");
                double f = lib.UOM.Convert > 0 ? lib.UOM.Convert : 1;
                if (baseLib != null) foreach (var t in CountTargets(baseLib, list)) yield return (t.Lib, f);
            }
            else if (lib.IsChild)
            {
                var parent = FindLib(list, lib.UID, "", "");
                if (parent != null) foreach (var t in CountTargets(parent, list)) yield return t;
            }
            else if (lib.IsVariant || lib.IsBatch)
            {
                yield return (lib, 1);
            }
            else
            {
                // Scanning a plain item that has variants or batches yields all of them, sorted so
                // the largest stock comes first. With none, the item counts itself.
                var dims = ItemsSearchLibrary.DeduplicateForSearch(list
                    .Where(y => y.UID == lib.UID && !y.IsUOM && !y.IsChild && (y.IsVariant || y.IsBatch)));
                if (dims.Count == 0)
                    yield return (lib, 1);
                else
                    foreach (var d in dims.OrderByDescending(d => d.Stock)) yield return (d, 1);
            }
        }

        private static List<(ItemsSearchLibrary Lib, double Factor)> ResolveCode(string code, ItemsSearchLibrary[] list)
        {
            // The chain widens step by step: UID first, then barcode, system code, piece-barcode,
            // UOM code, item name, and finally the central-sync product key.
            var scanned = code;
            // Each step runs only if every earlier step matched nothing. All comparisons are exact
            // and case-sensitive except the product key.
            var exact = list.Where(x => x.UID == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.barcode == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.moredetails?.SystemCode == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.piecebarcode == scanned).ToList();
            if (!exact.Any())
            {
                // The UOM step returns at once for the first item carrying that code. Every target
                // takes that UoM entry's factor, and the dedupe and 25-row cap below are skipped.
                var uomHit = list.FirstOrDefault(x => x.Item.moredetails?.UoM?.Any(y => y.Code == scanned) == true);
                if (uomHit != null)
                {
                    var ud = uomHit.Item.moredetails.UoM.First(y => y.Code == scanned);
                    double f = ud.Convert > 0 ? ud.Convert : 1;
                    return CountTargets(uomHit, list).Select(t => (t.Lib, f)).ToList();
                }
            }
            if (!exact.Any()) exact = list.Where(x => x.Item.itemname == scanned).ToList();
            // ProductKey (central-synced items) — PelbeVan's shared printed-receipt format.
            if (!exact.Any())
            {
                // Both sides are normalised and compared case-insensitively. A code that
                // normalises to empty skips this step.
                string key = PelbeVanItemHelper.NormalizeCentralSyncKey(code);
                if (key.Length > 0)
                    exact = list.Where(x =>
                        string.Equals(
                            PelbeVanItemHelper.NormalizeCentralSyncKey(x.Item?.moredetails?.ProductKey),
                            key,
                            StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Targets reached through several matched rows collapse to one per line key, keeping
            // the first. The result is capped at 25 and is empty when nothing matched.
            return exact.SelectMany(l => CountTargets(l, list)).GroupBy(t => KeyOf(t.Lib.UID, VariantIdOf(t.Lib), BatchNoOf(t.Lib))).Select(g => g.First()).Take(25).ToList();
        }

        /// <summary>Variant name and/or batch No/Exp, built from the library row's own parts. Main
        /// and UOM rows carry no suffix.</summary>
        private static string LabelOf(ItemsSearchLibrary lib)
        {
            var parts = new List<string>();
            if (lib.IsVariant && lib.Variant is { } v && !string.IsNullOrWhiteSpace(v.VName))
                parts.Add(v.VName.Trim());
            if (lib.IsBatch && lib.Batch is { } b && !string.IsNullOrWhiteSpace(b.BatchNo))
            {
                string txt = "Batch " + b.BatchNo.Trim();
                // The expiry is shown only for years 1901–8999, so out-of-range dates print no
                // "exp". A variant "Red" with batch "B7" labels as "Red · Batch B7".
                if (b.Exp is { Year: > 1900 and < 9000 } exp)
                    txt += " · exp " + exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                parts.Add(txt);
            }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Cost wins when positive. Otherwise BuyingPrice is used: cost 0 with BuyingPrice 4.5
        /// gives 4.5. A null item gives 0.
        /// </summary>
        private static double UnitCost(ItemsMain item) => item == null ? 0 : (item.cost > 0 ? item.cost : item.BuyingPrice);

        /// <summary>An inventory view model in stock-adjustment mode.</summary>
        private static InventoryVM NewAdjustmentVm() => new() { _purchaseMode = PurchaseMode.StockAdjustment };

        #endregion
    }
}
