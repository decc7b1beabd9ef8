/*
 * Serves the JSON API of a web stock-count client, plus goods-receipt and shelf-price tabs;
 * HandleAsync splits the path and dispatches to endpoints that return a status and a body. Audits
 * and their count lines sit in two MySQL tables made on first use. Each scan upserts one line per
 * uid|variant|batch key, with the expected quantity read through the inventory view model at the
 * audit's location. Posting moves an audit from Open to Posting, and a background job builds one
 * stock adjustment, verifies it in its transaction and marks it Posted, or reopens the audit with
 * the error. Caches, post jobs and table flags are static and keyed by host scope, and HostAsync
 * or DesktopAsync put the caller's powers in an AsyncLocal before HandleAsync runs.
 */
using MySqlConnector;
using static ZendeRix.Helper.PwaApiServer;
using ZendeRix.Helper;
using static ZendeRix.Models.ItemsModel;
using System.IO;
using BarcodeStandard;
using static ZendeRix.Models.InvetoryModel;
using System.Data.Common;
using System.Collections.ObjectModel;
using ZendeRix.Models.SalesModel;
using System.Net.Http;
using System.Text.Json;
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
using ZendeRix.VM.Purchase;

namespace ZendeRix.Helper
{
    public static partial class PwaStockAuditApi
    {
        #region audit schema

        /// <summary>
        /// Two statements in one string, both IF NOT EXISTS, so running it again on an existing
        /// database changes nothing. The unique key on (audit_id, line_key) is what lets
        /// CountEndpoint's INSERT … ON DUPLICATE KEY UPDATE merge repeat scans into one row. The
        /// (audit_id, uid) index serves the DISTINCT uid lookups. Both moredetails columns are NOT
        /// NULL JSON with no default, so every insert must supply a value, as InsertAuditAsync and
        /// CountEndpoint do. audit_no starts empty and is filled right after the insert.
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

        /// <summary>
        /// Runs the DDL at most once per host scope per process. The first check skips the
        /// semaphore once the flag is set. If ExecAsync throws, the flag stays unset and the next
        /// request tries again.
        /// </summary>
        private static async Task EnsureTablesAsync()
        {
            if (_tablesReady.ContainsKey(Scope)) return;
            await _ddlLock.WaitAsync();
            try
            {
                // Second check under the lock: two requests that missed together would otherwise
                // both run the DDL.
                if (_tablesReady.ContainsKey(Scope)) return;
                await PwaApiServer.ExecAsync(CreateTablesSql, false);
                // Set only after the DDL succeeded, so a failed attempt is retried.
                _tablesReady[Scope] = true;
            }
            finally { _ddlLock.Release(); }
        }

        /// <summary>
        /// An absent host scope key becomes the empty string, so every unscoped request shares one
        /// cache slot and one table-ready flag.
        /// </summary>
        private static string Scope => PelbevanPref.HostScopeKey ?? "";

        /// <summary>
        /// Example: scope "S1" and key "LC_5" give "S1#LC_5"; with no scope the key stays "LC_5".
        /// </summary>
        private static string Scoped(string key) => Scope.Length != 0 ? Scope + "#" + key : key;

        /// <summary>
        /// Audit 42 under scope "S1" gives "S1#42", so equal audit ids in two scopes never share a
        /// post-job slot.
        /// </summary>
        private static string JobKey(int auditId) => Scoped(auditId.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// The status values written to stock_audit.status: Open can become Posting or Cancelled,
        /// Posting becomes Posted, and a failed or stranded Posting goes back to Open.
        /// </summary>
        private const string Open = "Open";
        private const string Posting = "Posting";
        private const string Posted = "Posted";
        private const string Cancelled = "Cancelled";

        /// <summary>
        /// Tolerance below which a difference of doubles counts as zero, used for match/over/under
        /// and for skipping empty adjustments.
        /// </summary>
        private const double Eps = 1e-9;

        /// <summary>
        /// Needs the table alias a, and every query mapped with MapAudit must select exactly these
        /// aliases. Dates come back as text in the form yyyy-MM-ddTHH:mm:ss, a NULL closed_at
        /// becomes ''. Three correlated subqueries give line_count, item_count (distinct uids) and
        /// scan_count (summed scans, 0 when there are no lines).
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

        /// <summary>
        /// The columns MapLine reads; first_at and updated_at come back as text aliased first and
        /// updated.
        /// </summary>
        private const string LineCols =
            "`id`,`line_key`,`uid`,`variant_id`,`batch_no`,`item_name`,`label`,`code`,`system_qty`,`counted_qty`," +
            "`scans`,`counted_by`,`counted_by_name`,`moredetails`," +
            "DATE_FORMAT(`first_at`,'%Y-%m-%dT%H:%i:%s') AS `first`," +
            "DATE_FORMAT(`updated_at`,'%Y-%m-%dT%H:%i:%s') AS `updated`";

        /// <summary>
        /// The menu id CanReceiveAsync looks for among the integers in the login's menu list.
        /// </summary>
        private const int GrnMenuId = 4306;
        /// <summary>
        /// The 403 message returned by the goods-receipt endpoints when CanReceiveAsync says no.
        /// </summary>
        private const string ReceiveDenied = "Your PelbeVan privileges don't include Goods Receipt Entry.";

        #endregion

        #region entry point

        /// <summary>
        /// Serialises with NullValueHandling.Include, so a withheld figure (systemQty, unitCost and
        /// the like) reaches the client as an explicit null instead of a missing key.
        /// </summary>
        private static (int Code, string Body) Ok(object o) => (200, JsonConvert.SerializeObject(o, WithNulls));

        /// <summary>
        /// seg is the path split on '/': "/v1/audits/12/lines/7" gives
        /// ["v1","audits","12","lines","7"]. So seg[1] picks the area, seg[2] the audit id and
        /// seg[3] the sub-resource. The grn and price prefixes are tested before everything else.
        /// </summary>
        public static async Task<(int Code, string Body)> HandleAsync(
            string method, string path, string[] seg, string query, string body,
            string actorId, string actorName)
        {
            // The browser asked for outlet G#: the whole host request runs against
            // THAT outlet's item catalogue (every helper below reads
            // ItemsModel._itemList).
            var branch = await LoadOutletItemsAsync(false);
            // With an outlet list, the override makes every read of ItemsModel._itemList inside
            // this request see that outlet's catalogue. The finally block disposes it, so the
            // override never outlives the request.
            var outletScope = branch == null ? null : PelbevanPref.PushHostOverrides(new PelbevanPref.HostOverrides
            {
                ItemList = branch
            });
            try
            {
                // Runs before any branch, including goods receipt and price checks, so the audit
                // tables exist whatever endpoint is hit first.
                await EnsureTablesAsync();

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
                // Five segments: /v1/audit/items/{uid}/image. The uid is URL-unescaped, and a null
                // audit id means no audit has to be open.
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
                    // A non-numeric audit id is answered like an unknown audit (404), not as a bad
                    // request.
                    if (!int.TryParse(seg[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var auditId))
                        return PwaApiServer.Err(404, "Unknown audit.");
                    // An empty sub means the path ended at the id, which the first branch below
                    // treats as the detail view.
                    var sub = seg.Length > 3 ? seg[3] : "";

                    if (method == "GET" && sub == "") return await DetailEndpoint(auditId, actorId);   // detail + lines
                    if (method == "GET" && sub == "lines") return await LinesEndpoint(auditId, actorId);  // lines
                    // seg[4] is the line id; DeleteLineEndpoint parses it itself.
                    if (method == "DELETE" && sub == "lines" && seg.Length == 5)                        // delete wrong entry
                        return await DeleteLineEndpoint(auditId, seg[4], actorId, actorName);
                    if (method == "GET" && sub == "remaining") return await RemainingEndpoint(auditId, query, actorId);
                    if (method == "GET" && sub == "lookup") return await LookupEndpoint(auditId, query, actorId);
                    if (method == "GET" && sub == "search") return await SearchEndpoint(auditId, query);
                    if (method == "POST" && sub == "count") return await CountEndpoint(auditId, body, actorId, actorName);
                    // Four segments: /v1/audits/{id}/items creates an item and logs it on this
                    // audit.
                    if (method == "POST" && sub == "items" && seg.Length == 4)                          // audit-scoped create (assign to this audit)
                        return await CreateItemEndpoint(auditId, body, actorId, actorName);
                    // Six segments: /v1/audits/{id}/items/{uid}/image, with the uid in seg[4].
                    if (method == "POST" && sub == "items" && seg.Length == 6 && seg[5] == "image")     // existing item photo
                        return await ItemPhotoEndpoint(auditId, Uri.UnescapeDataString(seg[4]), body, actorId, actorName);
                    if (method == "POST" && sub == "post") return await PostEndpoint(auditId, body, actorId, actorName);
                    if (method == "POST" && sub == "cancel") return await CancelEndpoint(auditId, body, actorId, actorName);
                    if (method == "GET" && sub == "report") return await ReportEndpoint(auditId, actorId);
                }

                // Any method/path pair that no branch claimed, including unknown sub-resources
                // under an audit.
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
            // The fallback name when the column is empty, unreadable or too long.
            var name = "PelbeVan";
            // The first non-null of Name, name or company is used. A null scalar or text that is
            // not a JSON object throws and falls into the catch.
            try { var o = JObject.Parse(html); name = (string)o["Name"] ?? (string)o["name"] ?? (string)o["company"] ?? name; }
            catch { if (!string.IsNullOrWhiteSpace(html) && html.Length < 100) name = html; }
            // Currency, language and rounding come from the stored preferences in one call.
            var (currency, lang, rounding) = await PwaApiServer.CurrencyFromPrefAsync();
            return Ok(new { status = "settings", name, currency, language = lang, amountRounding = rounding });
        }

        #endregion

        #region permissions

        /// <summary>
        /// A value in the AsyncLocal (set by HostAsync or DesktopAsync) wins over the database.
        /// Otherwise the caller's power row is read. No row, blank JSON or any exception gives the
        /// restricted set: no posting, no cost, narration required, no item creation. A power row
        /// that lacks one of the four stock flags counts that flag as true.
        /// </summary>
        private static async Task<AuditPowers> PowersForAsync(string staffId)
        {
            // Per-task account? Its own privileges rule.
            if (_desktopPowers.Value is AuditPowers d) return d;
            try
            {
                // The staff id is escaped with Es before it goes into the SQL text. LIMIT 1 takes
                // the first matching login.
                string json = await PwaApiServer.ScalarAsync(
                    "SELECT p.`moredetails` FROM `login` l JOIN `powers` p ON p.`power`=l.`staff_power` " +
                    "WHERE l.`staff_id`='" + PwaApiServer.Es(staffId) + "' LIMIT 1;");
                if (string.IsNullOrWhiteSpace(json)) return new AuditPowers(false, false, true, false);
                var stock = JObject.Parse(json)["stock"];
                // StkAdjstmntBtn becomes CanPost, the right to post an audit as a stock
                // adjustment.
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
            // Reached only when all three reads threw InvalidOperationException (50 ms apart). An
            // empty array is what callers read as "catalogue not loaded" and answer with 503. Rows
            // with a null Item are filtered out above, so callers can use x.Item without checks.
            return Array.Empty<ItemsSearchLibrary>();
        }

        /// <summary>
        /// A stock item is any non-null item not marked "dis", whose type is neither a service type
        /// nor a package. Only these are counted, listed or zeroed.
        /// </summary>
        private static bool IsStockItem(ItemsMain item) =>
            item != null && !string.Equals(item.v, "dis", StringComparison.OrdinalIgnoreCase) &&
            !ItemsTypeHelper.IsServiceType(item.porc) && item.porc != ItemsType.package;

        /// <summary>
        /// One row per UID: the row flagged IsMain if there is one, otherwise the first row of that
        /// UID in list order. The grouping is ordinal.
        /// </summary>
        private static List<ItemsSearchLibrary> MainRows(ItemsSearchLibrary[] list) =>
            list.GroupBy(x => x.UID, StringComparer.Ordinal)
                .Select(g => g.FirstOrDefault(x => x.IsMain) ?? g.First()).ToList();

        /// <summary>
        /// The audit's worklist, made of stock items of the audit's departments, one row per UID.
        /// </summary>
        private static List<ItemsSearchLibrary> ScopeRows(ItemsSearchLibrary[] list, AuditRow audit) =>
            MainRows(list).Where(x => IsStockItem(x.Item) && InScope(x.Item, audit)).ToList();
        /// <summary>
        /// An audit with no departments covers the whole catalogue. Otherwise the item's Category
        /// must equal one department exactly (ordinal, null read as "").
        /// </summary>
        private static bool InScope(ItemsMain item, AuditRow audit) =>
            audit.Departments.Count > 0 ? audit.Departments.Contains(item.Category ?? "") : true;

        /// <summary>
        /// A VIdx of 0 counts as no variant, so the id is the empty string and the line key has an
        /// empty middle part.
        /// </summary>
        private static string VariantIdOf(ItemsSearchLibrary lib) =>
            lib.IsVariant && lib.Variant is { VIdx: not 0 } v ? v.VIdx.ToString(CultureInfo.InvariantCulture) : "";
        /// <summary>
        /// Only batch rows give a batch number, and a null number becomes "".
        /// </summary>
        private static string BatchNoOf(ItemsSearchLibrary lib) =>
            lib.IsBatch && lib.Batch != null ? (lib.Batch.BatchNo ?? "") : "";
        /// <summary>One count line per uid + variant + batch.</summary>
        private static string KeyOf(string uid, string variantId, string batchNo) => $"{uid}|{variantId}|{batchNo}";

        /// <summary>The search answer a line key points back at — main item, variant or batch.</summary>
        private static ItemsSearchLibrary FindLib(ItemsSearchLibrary[] list, string uid, string variantId = "", string batchNo = "")
        {
            // UOM pack rows and child rows are left out, since they share the item's UID but are
            // never count targets themselves.
            var rows = list.Where(y => y.UID == uid && !y.IsUOM && !y.IsChild).ToList();
            // The row's variant id and batch number must equal the request, and its flags must
            // agree with them. Example: uid "U1", variantId "3", batchNo "" matches only a variant
            // row with VIdx 3 that is not a batch row.
            var hit = rows.FirstOrDefault(y =>
                VariantIdOf(y) == variantId && BatchNoOf(y) == batchNo &&
                y.IsVariant == variantId.Length > 0 && y.IsBatch == batchNo.Length > 0);
            if (hit != null) return hit;
            // The fallback applies only to a plain request: the main row, else the first row that
            // is neither variant nor batch. A request naming a variant or batch that no longer
            // exists gives null, never the main item.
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
            // A pack scan resolves to its base item, and whatever the base expands to carries the
            // pack's Convert factor. Example: a pack of 12 of an item with two batches yields both
            // batch rows with factor 12. A Convert of zero or less is read as 1.
            if (lib.IsUOM && lib.UOM != null)
            {
                var baseLib = FindLib(list, lib.UID, "", "");
                double f = lib.UOM.Convert > 0 ? lib.UOM.Convert : 1;
                if (baseLib != null) foreach (var t in CountTargets(baseLib, list)) yield return (t.Lib, f);
            }
            else if (lib.IsChild)
            {
                // A child row counts as its parent, through the parent's own expansion with that
                // expansion's factors.
                var parent = FindLib(list, lib.UID, "", "");
                if (parent != null) foreach (var t in CountTargets(parent, list)) yield return t;
            }
            else if (lib.IsVariant || lib.IsBatch)
            {
                // A variant or batch row is already a single countable row.
                yield return (lib, 1);
            }
            else
            {
                // The item's variant and batch rows, passed through the library's
                // DeduplicateForSearch.
                var dims = ItemsSearchLibrary.DeduplicateForSearch(list
                    .Where(y => y.UID == lib.UID && !y.IsUOM && !y.IsChild && (y.IsVariant || y.IsBatch)));
                // Without variant or batch rows, the plain item is the one target. Otherwise the
                // scan offers each variant/batch, largest stock first, and never the plain item.
                if (dims.Count == 0)
                    yield return (lib, 1);
                else
                    foreach (var d in dims.OrderByDescending(d => d.Stock)) yield return (d, 1);
            }
        }

        /// <summary>
        /// Tries one match rule after another and stops at the first that finds anything. UID, item
        /// barcode, system code, piece barcode, UoM code, exact name and the normalised
        /// central-sync key are tried in that order, so a later rule never adds to an earlier hit.
        /// Each hit is expanded by CountTargets, then duplicates by line key are dropped and at
        /// most 25 remain.
        /// </summary>
        private static List<(ItemsSearchLibrary Lib, double Factor)> ResolveCode(string code, ItemsSearchLibrary[] list)
        {
            // The chain widens step by step: UID first, then barcode, system code, piece-barcode,
            // UOM code, item name, and finally the central-sync product key.
            var scanned = code;
            // Exact, case-sensitive comparisons throughout, unlike the case-insensitive PriceHits.
            var exact = list.Where(x => x.UID == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.code == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.moredetails?.SystemCode == scanned).ToList();
            if (!exact.Any()) exact = list.Where(x => x.Item.piecebarcode == scanned).ToList();
            if (!exact.Any())
            {
                // Only the first item whose UoM list holds the scanned code is used, and this
                // branch returns at once with that pack's factor.
                var uomHit = list.FirstOrDefault(x => x.Item.moredetails?.UoM?.Any(y => y.Code == scanned) == true);
                if (uomHit != null)
                {
                    // The matched UoM entry's Convert (1 when zero or less) replaces whatever
                    // factor CountTargets produced.
                    var ud = uomHit.Item.moredetails.UoM.First(y => y.Code == scanned);
                    double f = ud.Convert > 0 ? ud.Convert : 1;
                    return CountTargets(uomHit, list).Select(t => (t.Lib, f)).ToList();
                }
            }
            if (!exact.Any()) exact = list.Where(x => x.Item.Name == scanned).ToList();
            // ProductKey (central-synced items) — PelbeVan's shared printed-receipt format.
            if (!exact.Any())
            {
                // Both the scanned code and each item's CentralSyncId go through the same
                // normalisation. An empty normalised key skips this rule.
                string key = PelbeVanItemHelper.NormalizeCentralSyncKey(code);
                if (key.Length > 0)
                    exact = list.Where(x =>
                        string.Equals(
                            PelbeVanItemHelper.NormalizeCentralSyncKey(x.Item?.moredetails?.CentralSyncId),
                            key,
                            StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Targets reached from several hits (for example two barcodes of one batch) collapse
            // to the first per uid|variant|batch key, and at most 25 are returned.
            return exact.SelectMany(l => CountTargets(l, list)).GroupBy(t => KeyOf(t.Lib.UID, VariantIdOf(t.Lib), BatchNoOf(t.Lib))).Select(g => g.First()).Take(25).ToList();
        }

        /// <summary>Variant name and/or batch No/Exp, built from the library row's own parts. Main
        /// and UOM rows carry no suffix.</summary>
        private static string LabelOf(ItemsSearchLibrary lib)
        {
            // Example: variant "Red" with batch "B7" gives "Red · Batch B7 · exp yyyy-MM-dd". A
            // plain item gives "".
            var parts = new List<string>();
            if (lib.IsVariant && lib.Variant is { } v && !string.IsNullOrWhiteSpace(v.VName))
                parts.Add(v.VName.Trim());
            if (lib.IsBatch && lib.Batch is { } b && !string.IsNullOrWhiteSpace(b.BatchNo))
            {
                string txt = "Batch " + b.BatchNo.Trim();
                // An expiry year outside 1901–8999 is left off the label.
                if (b.Exp is { Year: > 1900 and < 9000 } exp)
                    txt += " · exp " + exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                parts.Add(txt);
            }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Cost when it is positive, else the buying price. A null item is valued at 0, so its
        /// lines carry no write-off value.
        /// </summary>
        private static double UnitCost(ItemsMain item) => item == null ? 0 : (item.cost > 0 ? item.cost : item.BuyingPrice);

        /// <summary>An inventory view model in stock-adjustment mode.</summary>
        private static InventoryVM NewAdjustmentVm() => new() { _purchaseMode = PurchaseMode.StockAdjustment };

        #endregion
    
        /// <summary>
        /// Turns the search row into an item, lets SelectStockAdjItem fill vm.tempData, then moves
        /// that line to the audit's location and recalculates it. PurchaseStock then holds the
        /// system quantity there. The returned object is vm.tempData itself, so a second call on
        /// the same vm works on the same object; AddAdjustmentLineAsync takes a copy before that
        /// happens.
        /// </summary>
        private static async Task<InventoryData> PrepareLineAsync(InventoryVM vm, ItemsSearchLibrary lib, AuditRow audit)
        {
            var item = PelbeVanItemHelper.BarcodeLibToItem(lib, 1).Item1;
            // The exception leaves the endpoint or post job that asked for the line. Inside
            // PostJobAsync it ends in the catch that reopens the audit.
            if (item == null) throw new InvalidOperationException("Item " + lib.UID + " could not be read.");

            vm.tempData.AllowSearch = false;
            await PelbeVanInventoryHelper.SelectStockAdjItem(vm, item);

            var t = vm.tempData;
            // Set again on the tempData read after selection, which is the object the rest of this
            // method edits.
            t.AllowSearch = false;
            // Both location fields get the audit's location id before OnItemBatchLocChanged runs,
            // so the stock it reads is the audit location's.
            t.InvDataMore.LocationId = audit.LocationId;
            t.TempLocationId = audit.LocationId;
            t.InvDataMore.Location = audit.LocationName;
            // Recalculates the line for the location just set. Its result is the PurchaseStock and
            // the variant/batch the caller reads next.
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(t, true);

            return t;
        }


        /// <summary>
        /// The same rule as the search-row overload: HasVariant with a non-zero VIdx, else "".
        /// </summary>
        private static string VariantIdOf(InventoryData t) => (t.InvDataMore.HasVariant && t.InvDataMore.VIdx != 0)
            ? t.InvDataMore.VIdx.ToString(CultureInfo.InvariantCulture) : "";


        /// <summary>
        /// A line without InvDataMore or without a batch gives "", matching BatchNoOf on search
        /// rows.
        /// </summary>
        private static string BatchNoOf(InventoryData t) => t.InvDataMore?.Batch?.BatchNo ?? "";


        /// <summary>
        /// Uses a throwaway view model, so reading the system figure never adds a line to any
        /// adjustment. It also returns the variant/batch the prepared line settled on, which
        /// CountEndpoint compares with the requested one.
        /// </summary>
        private static async Task<(double qty, string variantId, string batchNo)> SystemStockAsync(
            ItemsSearchLibrary lib, AuditRow audit)
        {
            var p = await PrepareLineAsync(NewAdjustmentVm(), lib, audit);
            return (p.PurchaseStock, VariantIdOf(p), BatchNoOf(p));
        }


        // The ledger keys a location as "LC_" + Id; the empty id stands for Main Stock.
        private static string LocKey(string locationId) => string.IsNullOrEmpty(locationId) ? ""
            : locationId.StartsWith("LC_", StringComparison.Ordinal) ? locationId : "LC_" + locationId;


        // One aggregate query for the whole location, cached per scope.
        private static async Task<Dictionary<string, List<StockRow>>> BulkStockAsync(string locationId, bool fresh = false)
        {
            // Example: "5" becomes "LC_5", "LC_5" stays as it is, and "" stays "" for Main Stock.
            var loc = LocKey(locationId);
            // The cache is keyed per host scope and location, so two scopes never share a
            // snapshot.
            var cacheKey = Scoped(loc);
            // Fast path without the lock, for a cached snapshot younger than BulkStockTtl (60 s).
            // A fresh read skips it.
            if (!fresh && _bulkStock.TryGetValue(cacheKey, out var cached)
                && DateTime.UtcNow - cached.fetched < BulkStockTtl) return cached.map;

            // Serialised per scope, so concurrent misses run the query only once.
            var bulkLock = _bulkLocks.GetOrAdd(Scope, _ => new SemaphoreSlim(1, 1));
            await bulkLock.WaitAsync();
            try
            {
            // Checked again under the lock: a request that waited usually finds the snapshot its
            // predecessor just built.
            if (!fresh && _bulkStock.TryGetValue(cacheKey, out cached)
                && DateTime.UtcNow - cached.fetched < BulkStockTtl) return cached.map;

            // Wraps the shared stock-available query as a derived table, keeps the rows whose
            // LocId (NULL read as '') equals the ledger key, and sums StockIn − StockOut per uid,
            // variant and batch.
            var rows = await PwaApiServer.QueryLongAsync(
                "SELECT `UID`, `VariantId`, `BatchNo`, SUM(`StockIn` - `StockOut`) AS `q` FROM (" +
                new LargeQueryModel().GenerateStockAvailableQuery(null, null, false) +
                ") x WHERE COALESCE(`LocId`,'') = '" + PwaApiServer.Es(loc) +
                "' GROUP BY `UID`, `VariantId`, `BatchNo`;",
                r => (uid: PwaApiServer.S(r, "UID"), variantId: PwaApiServer.S(r, "VariantId"),
                      batchNo: PwaApiServer.S(r, "BatchNo"), qty: PwaApiServer.D(r, "q")), 300);
            // uid → one StockRow per variant/batch, with ordinal keys to match the UIDs of the
            // search list.
            var map = rows.GroupBy(r => r.uid, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(r => new StockRow(r.variantId, r.batchNo, r.qty)).ToList(),
                    StringComparer.Ordinal);

            // A fresh read also refreshes the cache, so the readers that follow get the post-time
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
        /// Maps one AuditCols row. Counts come from the subquery aliases, and Scans is read with D
        /// because SUM returns a decimal.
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
            // Unreadable moredetails becomes an empty object, so the audit counts as not blind,
            // with no departments and no log.
            try { a.More = ParseJson(S(r, "moredetails")); } catch { a.More = new JObject(); }
            // Only non-empty strings of the departments array become departments. Without that
            // array the audit covers the whole catalogue.
            if (a.More["departments"] is JArray depts)
                foreach (var d in depts) { var s = (string)d ?? ""; if (s.Length > 0) a.Departments.Add(s); }
            return a;
        }


        /// <summary>
        /// Maps one LineCols row. first and updated arrive as preformatted text.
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
            // Unreadable moredetails becomes an empty object, and the line's history then shows as
            // empty.
            try { l.More = ParseJson(S(r, "moredetails")); } catch { l.More = new JObject(); }
            return l;
        }


        /// <summary>
        /// Blank input gives an empty object. JSON that is not an object makes JObject.Load throw,
        /// and MapAudit and MapLine catch that.
        /// </summary>
        private static JObject ParseJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new JObject();
            // DateParseHandling.None keeps date-like strings such as log "at" values as strings
            // instead of turning them into DateTime tokens that reserialise in another format.
            using var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(raw))
            { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            return JObject.Load(reader);
        }


        /// <summary>
        /// A blank body reads as {}. Malformed JSON is not caught here and leaves the calling
        /// endpoint as an exception.
        /// </summary>
        private static JObject ParseBody(string body) => string.IsNullOrWhiteSpace(body) ? new JObject() : ParseJson(body);


        // Full precision, invariant, so a locale decimal separator cannot corrupt a JSON number.
        private static string N(double d) => d.ToString("R", CultureInfo.InvariantCulture);


        // A "Posting" audit whose posting task is no longer running: posted from this host (or from no
        // recorded host) without a live job, by a local process that has exited, or untouched for two hours.
        private static bool PostingIsStranded(AuditRow audit)
        {
            // PostEndpoint records ThisHost ("machine:pid") as postingHost. LoadAuditAsync asks
            // only when this process holds no job for the audit, so a match here means this
            // process's job is gone.
            var posterHost = (string)audit.More["postingHost"] ?? "";
            // An empty host means no poster was recorded, and the audit is treated as stranded.
            if (posterHost == ThisHost || posterHost.Length == 0) return true;

            // "host:<pid>" from a process which is no longer running.
            var colon = posterHost.LastIndexOf(':');
            // Another process on this machine: "TILL1:4120" on machine TILL1 checks whether pid
            // 4120 is still running.
            if (colon > 0 && string.Equals(posterHost.Substring(0, colon), System.Environment.MachineName,
                    StringComparison.OrdinalIgnoreCase) && int.TryParse(posterHost.Substring(colon + 1), out var pid))
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // read as stranded.
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); return p.HasExited; }
                catch (ArgumentException) { return true; }
            }

            // Anything else: judge by age.
            if (DateTime.TryParse(audit.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                return DateTime.Now - t > TimeSpan.FromHours(2);
            // A poster on another machine, with an UpdatedAt that does not parse, is not stranded.
            // A parsable UpdatedAt counts as stranded once it is more than two hours older than
            // local now.
            return false;
        }


        // Other audits at this Location which are live: Open, still Posting, or Posted after this one
        // was created.
        private static async Task<List<AuditRow>> OverlappingAuditsAsync(AuditRow audit)
        {
            // In SQL: other audits at the same location that are Open or Posting, or were Posted
            // with a closed_at at or after this audit's created_at. The department overlap is
            // checked in C# below.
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
        /// Audits still in flight: counting (Open) or being posted (Posting).
        /// </summary>
        private static bool IsOpenish(AuditRow a) => a.Status == Open || a.Status == Posting;


        // The items already counted by the given audits.
        private static async Task<HashSet<string>> CountedUidsAsync(System.Collections.Generic.IEnumerable<AuditRow> audits)
        {
            // The audits' ids, joined below into one IN list.
            var ids = audits.Select(a => a.Id).ToList();
            var set = new HashSet<string>(StringComparer.Ordinal);
            // An empty id list returns an empty set without a query, since IN () would not be
            // valid SQL.
            if (ids.Count == 0) return set;
            // One query for all given audits, giving the distinct UIDs that have at least one line
            // in any of them.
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
        /// The short form of each overlapping audit, for the report's otherAudits and the stored
        /// post result.
        /// </summary>
        private static JArray OverlapsJson(List<AuditRow> overlaps) => new JArray(overlaps.Select(o => (JObject)new JObject
            { ["id"] = o.Id, ["auditNo"] = o.No, ["name"] = o.Name, ["status"] = o.Status,
              ["createdBy"] = o.CreatedByName, ["createdAt"] = o.CreatedAt, ["closedAt"] = o.ClosedAt,
              ["itemCount"] = o.Items }));


        /// <summary>
        /// Loads one audit and repairs an abandoned post on the way. A Posting audit with no job
        /// slot in this process, judged stranded by PostingIsStranded, is put back to Open with a
        /// postError, and then read again.
        /// </summary>
        private async static Task<AuditRow> LoadAuditAsync(int id)
        {
            var audit = (await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;",
                MapAudit)).FirstOrDefault();
            // PostEndpoint holds the job slot while it changes the status, so an audit being
            // posted right now is never taken for stranded.
            if (audit != null && audit.Status == Posting && !_postJobs.ContainsKey(JobKey(id)) && PostingIsStranded(audit))
            {
                // The WHERE on status Posting keeps a status written since the read (Posted, or
                // Open again) from being overwritten.
                await ExecAsync("UPDATE `stock_audit` SET `status`='" + Open + "', " +
                    "`moredetails`=JSON_SET(`moredetails`,'$.postError','Posting was interrupted before anything was saved " +
                    "(PelbeVan was closed or restarted). Nothing was adjusted — post again.') " +
                    "WHERE `id`=" + id + " AND `status`='" + Posting + "';", false);
                // Read again so the caller sees the Open status and the postError just written.
                audit = (await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;",
                    MapAudit)).FirstOrDefault();
            }
            return audit;
        }


        /// <summary>
        /// Newest first (latest updated_at, then highest id), which is the order the lines reach
        /// the client in.
        /// </summary>
        private static Task<List<LineRow>> LoadLinesAsync(int auditId) => QueryAsync(
            "SELECT " + LineCols + " FROM `stock_audit_line` WHERE `audit_id`=" + auditId + " ORDER BY `updated_at` DESC, `id` DESC;",
            MapLine);


        /// <summary>
        /// At most one row, since (audit_id, line_key) is unique. The key is escaped before it goes
        /// into the SQL.
        /// </summary>
        private static async Task<LineRow> LoadLineByKeyAsync(int auditId, string key) => (await QueryAsync(
            "SELECT " + LineCols + " FROM `stock_audit_line` WHERE `audit_id`=" + auditId + " AND `line_key`='" + Es(key) + "' LIMIT 1;",
            MapLine)).FirstOrDefault();


        // A blind audit hides the expected quantity from anyone who cannot post.
        private static bool HideSystem(AuditRow audit, AuditPowers powers) => audit.Blind && !powers.CanPost;


        /// <summary>
        /// The audit as the client sees it. progress is null unless the caller passes it, and
        /// systemHidden tells the client whether the expected figures are withheld.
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
            // Counted minus system: positive for a gain, negative for a shortfall.
            var diff = l.CountedQty - l.SystemQty;
            var cost = UnitCost(item);
            // Example: counted 8, system 10, unit cost 2.5 gives differenceQty −2 and
            // writeOffValue −5. On a blind audit the system quantity, the difference and both cost
            // fields are null. Without the cost power only the two cost fields are null.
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
        /// The keys are unique because MainRows already holds one row per UID; rows without an Item
        /// are dropped.
        /// </summary>
        private static Dictionary<string, ItemsMain> ItemsByUid(ItemsSearchLibrary[] list)
            => MainRows(list).Where(x => x.Item != null).ToDictionary(x => x.UID, x => x.Item, StringComparer.Ordinal);


        // ------------------------------------------------------------------ departments

        private static async Task<(int code, string body)> MetaEndpoint(string actorId)
        {
            // Powers come first, so the permission flags in the answer are the caller's own.
            var powers = await PowersForAsync(actorId);
            // The search list is read once and reused for the departments and the item count.
            var list = SearchList();

            // Main Stock has the empty id.
            var locations = new List<object>();
            // Main Stock is offered only where the location list shows main-stock rows, with the
            // empty id that LocKey maps to Main Stock.
            if (ItemsModel.LocationListModel.ShowsMainStock) locations.Add(new { id = "", location = "Main Stock" });
            // Active locations shown locally, leaving out centrally synced ones.
            try
            {
                // Active locations shown locally, leaving out centrally synced ones. A failure
                // while reading the list leaves only Main Stock (or nothing).
                foreach (var l in ItemsModel._locationList.ActiveLocations
                             .Where(x => x.locationMore?.CentralSync != true && x.ShowInLocal))
                    if (!string.IsNullOrEmpty(l.Id)) locations.Add(new { id = l.Id, location = l.Location });
            }
            catch { }

            // Departments are the trimmed, non-empty categories of stock items, each with its item
            // count, sorted case-insensitively.
            var departments = MainRows(list)
                .Where(x => IsStockItem(x.Item))
                .GroupBy(x => (x.Item.Category ?? "").Trim())
                .Where(g => g.Key.Length > 0)
                .Select(g => new { name = g.Key, items = g.Count() })
                .OrderBy(d => d.name, StringComparer.OrdinalIgnoreCase).ToList();
            // snapshotReady tells the client whether the item list has loaded. An empty list still
            // returns 200 here, unlike the 503 of the scan endpoints.
            return Ok(new { locations, departments,
                items = MainRows(list).Count(x => IsStockItem(x.Item)),
                snapshotReady = list.Length != 0,
                permissions = new { post = powers.CanPost, cost = powers.ShowCost,
                    narrationMandatory = powers.NarrationMandatory,
                    canCreateItem = powers.CanCreateItem } });
        }


        private static async Task<(int code, string body)> ListEndpoint(string query)
        {
            // A missing status lists every audit.
            var status = GetQueryParam(query, "status") ?? "";
            // "open" covers Open and Posting, "closed" covers Posted and Cancelled, and any other
            // value lists all.
            var where = status switch
            {
                "open" => "WHERE a.`status` IN ('" + Open + "','" + Posting + "')",
                "closed" => "WHERE a.`status` IN ('" + Posted + "','" + Cancelled + "')",
                _ => "WHERE 1=1",
            };
            where += PelbeVanBranchScope.And("a.`outlet_id`");   // an outlet's history stays with its outlet
            // Newest 200 only.
            var rows = await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a " + where +
                " ORDER BY a.`id` DESC LIMIT 200;", MapAudit);

            // The list carries no caller's powers.
            var powers = new AuditPowers(false, false, true, false);
            // The restricted powers mean systemHidden is true for every blind audit in the list,
            // whoever asks.
            return Ok(rows.Select(a => (object)AuditDto(a, powers)).ToList());
        }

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
            // Blank or missing fields become empty strings, and every text field is trimmed.
            var b = ParseBody(body);
            var name = ((string?)b["name"] ?? "").Trim();
            var locationId = ((string?)b["locationId"] ?? "").Trim();
            // The ledger prefix is stripped, so location_id is stored as the bare id: "LC_5"
            // becomes "5".
            if (locationId.StartsWith("LC_", StringComparison.Ordinal)) locationId = locationId[3..];
            var locationName = "Main Stock";
            // An empty id means Main Stock, which is refused where the location list hides
            // main-stock rows.
            if (locationId.Length == 0 && !ItemsModel.LocationListModel.ShowsMainStock)
                return PwaApiServer.Err(400, "Main Stock belongs to the main outlet — choose one of this outlet's stock locations.");

            if (locationId.Length > 0)
            {
                ItemsModel.LocationModel? loc = null;
                // A failure while reading the location list counts as an inactive location.
                try { loc = ItemsModel._locationList.ActiveLocations.FirstOrDefault(x => x.Id == locationId); }
                catch { }
                if (loc == null) return PwaApiServer.Err(400, "That stock location is not active in PelbeVan.");
                locationName = loc.Location;
            }

            // Trimmed, empties dropped and duplicates removed (ordinal). No departments means the
            // audit covers every stock item.
            var deps = (b["departments"] as JArray)?.Select(d => ((string?)d ?? "").Trim())
                                                     .Where(d => d.Length > 0).Distinct().ToList() ?? new List<string>();
            // blind and notes go into moredetails; blind later hides system figures from staff who
            // cannot post.
            var blind = (bool?)b["blind"] ?? false;
            var notes = ((string?)b["notes"] ?? "").Trim();
            // A blank name becomes the location name plus " count " plus today's date in dd MMM
            // yyyy form.
            if (name.Length == 0) name = locationName + " count " + DateTime.Now.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Cut to 200 characters to fit the name column.
            if (name.Length > 200) name = name[..200];

            // Warning rule (server decides): another Open count on the same stock with any shared department scope.
            var startText = "Started for " + locationName;
            // Another Open or Posting audit at the same location whose departments overlap only
            // adds a warning to the creation log entry. Any failure while checking is ignored.
            try
            {
                // An empty set stands for the whole catalogue, so it overlaps every other audit,
                // as an untagged other audit does.
                var depSet = new HashSet<string>(deps, StringComparer.Ordinal);
                // Compared with the bare location id, in the same form as it is stored.
                var others = (await PwaApiServer.QueryAsync($"SELECT {AuditCols} FROM `stock_audit` a WHERE a.`location_id`='{PwaApiServer.Es(locationId)}' AND a.`status` IN ('{Open}','{Posting}') ORDER BY a.`id`;", MapAudit))
                    .Where(o => depSet.Count == 0 || o.Departments.Count == 0 || o.Departments.Overlaps(depSet)).ToList();
                if (others.Count > 0)
                    startText += " — " + string.Join(", ", others.Select(o => o.No)) + (others.Count == 1 ? " is" : " are")
                        + " also open on this stock; uncounted items can't be set to zero until " + (others.Count == 1 ? "it is" : "they are")
                        + " posted or cancelled";
            }
            catch { /* warning only — never blocks the create */ }

            // The starting moredetails: departments, blind, notes and a log of one entry whose
            // text carries any overlap warning.
            var more = new JObject
            {
                ["departments"] = new JArray(deps), ["blind"] = blind, ["notes"] = notes, ["log"] = new JArray(LogEntry("created", actorId, actorName, startText)),
            };

            // InsertAuditAsync returns "" when no id came back, which fails the parse and gives a
            // 500.
            if (!int.TryParse(await InsertAuditAsync(name, locationId, locationName, actorId, actorName, more), out var id))
                return PwaApiServer.Err(500, "The audit could not be created.");
            // Answers with the same body a GET of the new audit would return.
            return await DetailEndpoint(id, actorId);
        }


        /// <summary>
        /// INSERT + sheet number in one multi-statement round trip: the new row gets <c>AUD-</c> plus its id padded
        /// to four digits, and the new id comes back (empty when none was returned).
        /// </summary>
        private static async Task<string> InsertAuditAsync(string name, string locationId, string locationName, string actorId, string actorName, JObject more)
        {
            // One round trip: the insert, then an UPDATE that sets audit_no to "AUD-" plus the new
            // id left-padded with zeros to four characters (id 7 gives "AUD-0007"), then a SELECT
            // of that id. LAST_INSERT_ID() stays the same across the three statements of this
            // connection.
            var sql = "INSERT INTO `stock_audit` (`name`,`location_id`,`location_name`,`status`,`created_by`,`created_by_name`,`moredetails`) VALUES (" +
                      $"'{PwaApiServer.Es(name)}','{PwaApiServer.Es(locationId)}','{PwaApiServer.Es(locationName)}','{Open}','{PwaApiServer.Es(actorId)}','{PwaApiServer.Es(actorName)}','{PwaApiServer.Es(more.ToString(Formatting.None))}');" +
                      " UPDATE `stock_audit` SET `audit_no`=CONCAT('AUD-',LPAD(LAST_INSERT_ID(),4,'0')) WHERE `id`=LAST_INSERT_ID();" +
                      " SELECT LAST_INSERT_ID() AS `id`;";
            // Only the first value of the multi-statement result is used.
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
            // The entry is serialised, escaped and cast to JSON, so it is appended as an object
            // and not as a string.
            var q = "CAST('" + PwaApiServer.Es(entry.ToString(Formatting.None)) + "' AS JSON)";
            // In three cases: at 200 or more entries the oldest ($.log[0]) is removed before the
            // append, so the log stays at 200; a missing $.log is created as an empty array first;
            // otherwise moredetails is used as it is.
            return "JSON_ARRAY_APPEND(" +
                   "IF(JSON_LENGTH(COALESCE(JSON_EXTRACT(`moredetails`,'$.log'),JSON_ARRAY())) >= 200, " +
                   "JSON_REMOVE(`moredetails`,'$.log[0]'), IF(JSON_EXTRACT(`moredetails`,'$.log') IS NULL, JSON_SET(`moredetails`,'$.log',JSON_ARRAY()), `moredetails`))" +
                   ", '$.log', " + q + ")";
        }


        /// <summary>The detail dto: the audit row plus its progress.</summary>
        private static async Task<(int, string)> DetailEndpoint(int id, string actorId)
        {
            // LoadAuditAsync may reopen a stranded post before anything is shown.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            // Progress is computed for this caller, so match/over/under follow their powers.
            return Ok(AuditDto(audit, powers, await ProgressAsync(audit, powers)));
        }


        /// <summary>
        /// Progress maths from the loaded search list — scope rows, counted rows inside and outside scope, scope rows
        /// not counted, line/scan totals and the counted total, plus match/over/under counts (withheld when system
        /// figures are hidden).
        /// </summary>
        private static async Task<object> ProgressAsync(AuditRow audit, AuditPowers powers)
        {
            // An empty list gives zero scope rows and catalogueLoaded false; the counts from the
            // lines still come back.
            var list = SearchList();
            var scope = ScopeRows(list, audit);
            // Progress counts UIDs, not lines: an item counted in three batches is one counted
            // item.
            var scopeUids = new HashSet<string>(scope.Select(x => x.UID), StringComparer.Ordinal);
            var lines = await LoadLinesAsync(audit.Id);
            // UIDs with at least one line in this audit.
            var countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
            var hide = HideSystem(audit, powers);
            var match = 0; var over = 0; var under = 0;
            // Each line is sorted by its own difference: match within Eps, over above it, under
            // below it.
            foreach (var l in lines)
            {
                var d = l.CountedQty - l.SystemQty;
                if (Math.Abs(d) < Eps) match++; else if (d > 0) over++; else under++;
            }
            // Example: 100 scope UIDs and 40 counted UIDs, 35 of them in scope, give countedScope
            // 35, countedOut 5 and remaining 65. match, over and under are null when system
            // figures are hidden.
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
            // LoadAuditAsync may reopen a stranded post before the lines are read.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            // The item lookup supplies unit, cost and image. A line whose item has left the list
            // gets no unit, zero cost and no image.
            var items = ItemsByUid(SearchList());
            var hide = HideSystem(audit, powers);
            var lines = await LoadLinesAsync(id);
            // hide and powers.ShowCost decide which figures each LineDto withholds.
            return Ok(lines.Select(l => LineDto(l, hide, items.GetValueOrDefault(l.Uid), powers.ShowCost)).ToList());
        }


        /// <summary>DELETE one line and append a removed entry to the audit's log in the same round trip.</summary>
        private static async Task<(int, string)> DeleteLineEndpoint(int id, string lineIdRaw, string actorId, string actorName)
        {
            // A non-numeric line id is answered like an unknown line.
            if (!int.TryParse(lineIdRaw, out var lineId)) return PwaApiServer.Err(404, "Line not found.");
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            // Lines can change only while the audit is Open; Posting, Posted and Cancelled answer
            // 409 with the status in lower case.
            if (audit.Status != Open) return PwaApiServer.Err(409, "This audit is " + audit.Status.ToLowerInvariant() + " — its counts can no longer change.");
            // The line must belong to this audit, so an id from another audit gives 404.
            var line = (await PwaApiServer.QueryAsync($"SELECT {LineCols} FROM `stock_audit_line` WHERE `audit_id`={id} AND `id`={lineId} LIMIT 1;", MapLine)).FirstOrDefault();
            if (line == null) return PwaApiServer.Err(404, "Line not found.");
            var item = line.Label.Length > 0 ? line.ItemName + " (" + line.Label + ")" : line.ItemName;
            // The log text names the item (with its label when it has one) and the counted
            // quantity being removed.
            var entry = LogEntry("removed", actorId, actorName, "Removed " + item + " — counted " + N(line.CountedQty));
            // The delete and the log append go out as one statement batch.
            await PwaApiServer.ExecAsync($"DELETE FROM `stock_audit_line` WHERE `audit_id`={id} AND `id`={lineId}; " +
                                         $"UPDATE `stock_audit` SET `moredetails`={AppendLogSql(entry)} WHERE `id`={id};", false);
            // 204 with an empty body.
            return (204, "");
        }


        /// <summary>
        /// GET the "not yet counted" worklist: the audit's scope rows minus its counted line uids, filtered by
        /// <c>?q=</c> and <c>?filter=instock</c> and paged by <c>?offset=</c>/<c>?limit=</c> (at most 500). When the
        /// stock figures can't be read they come back empty with <c>stockError</c> set (HTTP 200).
        /// </summary>
        private static async Task<(int, string)> RemainingEndpoint(int id, string query, string actorId)
        {
            // LoadAuditAsync may reopen a stranded post first.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var list = SearchList();
            // Without the item list there is no scope to compare against, so the request fails
            // with 503 instead of returning an empty worklist.
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);
            var hide = HideSystem(audit, powers);
            // Spaces are removed and the text upper-cased to match ItemSearchCaps: "coca cola"
            // becomes "COCACOLA".
            var q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // A negative offset becomes 0; a missing or unreadable one means 0.
            var offset = int.TryParse(PwaApiServer.GetQueryParam(query, "offset"), out var o) ? Math.Max(0, o) : 0;
            // The limit is clamped to 1–500, default 100.
            var limit = int.TryParse(PwaApiServer.GetQueryParam(query, "limit"), out var n) ? Math.Clamp(n, 1, 500) : 100;
            var filter = PwaApiServer.GetQueryParam(query, "filter") ?? "all";

            // An item with any line counts as done, whatever batch or variant the line is for.
            var countedUids = new HashSet<string>(await PwaApiServer.QueryAsync($"SELECT DISTINCT `uid` FROM `stock_audit_line` WHERE `audit_id`={id};", r => PwaApiServer.S(r, "uid")), StringComparer.Ordinal);
            // Scope rows (stock items of the audit's departments, one per UID) not yet counted.
            var remaining = ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)).ToList();

            // A stock failure leaves the figures empty and flagged with stockError instead of failing the request.
            Dictionary<string, List<StockRow>>? stock = null;
            string? stockError = null;
            // A failed stock read leaves stock null and sets stockError; the worklist is still
            // returned.
            try { stock = await BulkStockAsync(audit.LocationId, false); }
            catch (Exception ex) { stockError = "Stock figures are unavailable right now: " + ex.Message; }

            // Filters on the caps search text.
            if (q.Length > 0) remaining = remaining.Where(x => x.ItemSearchCaps.Contains(q, StringComparison.Ordinal)).ToList();
            // The instock filter keeps items whose summed stock is non-zero, negative included.
            // Without stock figures it is ignored.
            if (filter == "instock" && stock != null)
                remaining = remaining.Where(x => Math.Abs(StockTotal(stock, x.UID)) > Eps).ToList();

            // Sorted by category, then by name, both case-insensitively.
            var sorted = remaining.OrderBy(x => x.Item.Category ?? "", StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The sum over every remaining item, not only the returned page, and 0 without stock
            // figures.
            var total = stock == null ? 0.0 : remaining.Sum(x => StockTotal(stock, x.UID));
            var inStockCount = stock == null ? 0 : remaining.Count(x => Math.Abs(StockTotal(stock, x.UID)) > Eps);
            // count is the total before paging, so the client can page through it. inStockCount
            // and total are null on a hidden audit.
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
            // LoadAuditAsync may reopen a stranded post first.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var list = SearchList();
            // Without the item list no code can be resolved, so the answer is 503.
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);
            var hide = HideSystem(audit, powers);
            // A code takes precedence over a uid when both are given.
            var code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
            var uid = (PwaApiServer.GetQueryParam(query, "uid") ?? "").Trim();

            List<(ItemsSearchLibrary Lib, double Factor)> targets;
            // A scan goes through the full fallback chain of ResolveCode, including pack factors.
            if (code.Length > 0) targets = ResolveCode(code, list);
            else if (uid.Length > 0)
            {
                // A pick names the exact row; a stale variant or batch id gives null and so no
                // candidates.
                var lib = FindLib(list, uid, (PwaApiServer.GetQueryParam(query, "variantId") ?? "").Trim(), (PwaApiServer.GetQueryParam(query, "batchNo") ?? "").Trim());
                // Factor 1 for a picked row.
                targets = lib == null ? new() : new() { (lib, 1.0) };
                // A picked plain item gets the same expand-or-count choice a scan gives.
                if (lib != null && !lib.IsVariant && !lib.IsBatch) targets = CountTargets(lib, list).ToList();
            }
            else return PwaApiServer.Err(400, "Scan a barcode or pick an item.");

            // Existing lines are indexed by key, so each candidate can show what was already
            // counted for it.
            var lines = await LoadLinesAsync(id);
            // The keys are unique because the table has a unique key on (audit_id, line_key).
            var byKey = lines.ToDictionary(l => l.Key, StringComparer.Ordinal);
            var candidates = new List<object>();
            // At most 12 candidates, each prepared through the view model with its own stock read.
            foreach (var (lib, factor) in targets.Take(12))
            {
                var item = lib.Item;
                // The system quantity and the variant/batch the prepared line settles on; the key
                // built from them is the one CountEndpoint will use.
                var (systemQty, variantId, batchNo) = await SystemStockAsync(lib, audit);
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
            // capped is how many resolved targets were left out beyond the 12 shown: 20 targets
            // give capped 8.
            return Ok(new { code, candidates, capped = Math.Max(0, targets.Count - 12) });
        }

        // -------------------------------------------------------------- item list & search

        /// <summary>
        /// The items endpoint: every stock item (see <c>IsStockItem</c>), optionally filtered by <c>q</c> against
        /// the spaces-stripped caps search field. Names that start with <c>q</c> sort first, then alphabetically.
        /// Paged by <c>offset</c> / <c>limit</c>, with each row's current stock when it can be read.
        /// </summary>
        private static async Task<(int Status, string Body)> ItemsEndpoint(string query, string actorId)
        {
            // An empty list is answered with 503 instead of an empty page.
            var list = SearchList();
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);

            // The same normalisation as the other searches: spaces out, upper case.
            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            int offset = int.TryParse(PwaApiServer.GetQueryParam(query, "offset"), out int o) ? Math.Max(0, o) : 0;
            // The limit is clamped to 1–200, default 60.
            int limit = int.TryParse(PwaApiServer.GetQueryParam(query, "limit"), out int l) ? Math.Clamp(l, 1, 200) : 60;

            // Main rows of stock items only, one per UID.
            var baseRows = MainRows(list).Where(x => IsStockItem(x.Item));
            IEnumerable<ItemsSearchLibrary> rows = q.Length == 0
                ? baseRows : baseRows.Where(x => x.ItemSearchCaps.Contains(q, StringComparison.Ordinal));
            // With a query, names whose space-free upper-case form starts with it come first; then
            // everything is sorted by name, case-insensitively.
            var ordered = rows
                .OrderBy(x => q.Length > 0 && x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // Every row's stock, one bulk call.
            Dictionary<string, List<StockRow>> stock = null;
            // Stock is read for the empty location id, that is Main Stock. A failure leaves stock
            // null and each row's stock null.
            try { stock = await BulkStockAsync("", false); } catch { /* keep the list usable */ }

            // Paged after sorting; price is the tax-inclusive selling price rounded to 2 places.
            var page = ordered.Skip(offset).Take(limit)
                .Select(x => new
                {
                    uid = x.UID, name = x.Name, translate = x.NameAli ?? "", code = x.Item.code ?? "", category = x.Item.Category ?? "",
                    unit = x.Item.Quantityin ?? "",
                    price = Math.Round(x.Item.SellingPriceWtax, 2), mrp = x.Item.MRP,
                    stock = stock != null ? (double?)StockTotal(stock, x.UID) : null,
                    imageUrl = ImageUrl(x.Item),
                }).ToList();
            // total counts every match before paging.
            return Ok(new { total = ordered.Count, canCreateItem = powers.CanCreateItem, items = page });
        }


        /// <summary>
        /// Catalogue search for the "add a new line to this audit" picker, matched against the spaces-stripped
        /// caps search field. Needs at least 2 characters and returns at most 40 rows, without stock figures.
        /// </summary>
        private static Task<(int Status, string Body)> SearchEndpoint(int id, string query)
        {
            // Synchronous; Task.FromResult keeps the return type of the other endpoints.
            var list = SearchList();
            if (list.Length == 0)
                return Task.FromResult(PwaApiServer.Err(503, ItemsNotLoaded));

            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // Fewer than two characters after normalisation gives an empty array.
            if (q.Length < 2)
                return Task.FromResult(Ok(Array.Empty<object>()));
            // Prefix matches first, then by name, at most 40, with no stock figures.
            var hits = MainRows(list).Where(x => IsStockItem(x.Item) && x.ItemSearchCaps.Contains(q, StringComparison.Ordinal))
                .OrderBy(x => x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(40)
                .Select(x => new { uid = x.UID, name = x.Name, translate = x.NameAli ?? "", code = x.Item.code ?? "", category = x.Item.Category ?? "", unit = x.Item.Quantityin ?? "" })
                .ToList();
            return Task.FromResult(Ok(hits));
        }


        // -------------------------------------------------------------- count / cancel

        /// <summary>
        /// POST .../stock-audit/{id}/count — body { uid, variantId, batchNo, code, qty, mode: "add" | "set" }.
        /// "add" adds a signed <c>qty</c> to the line's counted quantity (never below zero); "set" replaces the
        /// counted quantity and re-reads the system figure. A new line reads the item's system stock once.
        /// Every change is appended to the line's history.
        /// </summary>
        private static async Task<(int Status, string Body)> CountEndpoint(int id, string body, string actorId, string actorName)
        {
            // LoadAuditAsync may reopen a stranded post first.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            // Only an Open audit takes counts.
            if (audit.Status != Open)
                return PwaApiServer.Err(409, "This audit is " + audit.Status.ToLowerInvariant() + " — no more counts can be added.");
            var list = SearchList();
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);

            // A malformed body throws out of this endpoint before any check below.
            var req = ParseBody(body);
            string uid = ((string)req["uid"] ?? "").Trim();
            string variantId = ((string)req["variantId"] ?? "").Trim();
            string batchNo = ((string)req["batchNo"] ?? "").Trim();
            string code = ((string)req["code"] ?? "").Trim();
            // A missing mode means add.
            string mode = ((string)req["mode"] ?? "add").Trim().ToLowerInvariant();
            // Only JSON numbers are accepted; a string such as "5" becomes NaN and is refused
            // below.
            double qty = req["qty"]?.Type is JTokenType.Integer or JTokenType.Float ? req["qty"].Value<double>() : double.NaN;
            if (mode is not ("add" or "set"))
                return PwaApiServer.Err(400, "mode must be add or set.");
            // NaN, infinity and magnitudes above one billion are refused.
            if (double.IsNaN(qty) || double.IsInfinity(qty) || Math.Abs(qty) > 1_000_000_000d)
                return PwaApiServer.Err(400, "Enter a valid quantity.");
            if (mode == "set" && qty < 0)
                return PwaApiServer.Err(400, "A counted quantity cannot be negative.");
            // An add of zero (within Eps) changes nothing, so it is refused.
            if (mode == "add" && Math.Abs(qty) < Eps)
                return PwaApiServer.Err(400, "Nothing to add.");

            // The exact variant/batch row, or the main row for a plain request.
            var lib = FindLib(list, uid, variantId, batchNo);
            if (lib == null)
                return PwaApiServer.Err(404, "That item is not in PelbeVan's item list any more.");
            var item = lib.Item;
            // Services, packages and disabled items have no stock and are refused with their name.
            if (!IsStockItem(item))
                return PwaApiServer.Err(400, item.Name + " is not a stock item (service, package or disabled) — it has no stock to count.");

            // The key the line is stored under, unless the prepared line settles on another
            // variant/batch below.
            string key = KeyOf(uid, variantId, batchNo);
            var existing = await LoadLineByKeyAsync(id, key);
            // An existing line keeps the system quantity read when it was first counted.
            double systemQty = existing?.SystemQty ?? 0;
            // A new line, or any set, reads the system stock now. An add to an existing line does
            // not, so repeat scans keep the first reading.
            if (existing == null || mode == "set")
            {
                var (qty0, vid, bn) = await SystemStockAsync(lib, audit);
                systemQty = qty0;
                // The prepared line can settle on another variant/batch than the one asked for;
                // the line is then stored under that key and the existing line is looked up again.
                if (vid != variantId || bn != batchNo)
                {
                    variantId = vid;
                    batchNo = bn;
                    key = KeyOf(uid, variantId, batchNo);
                    existing = await LoadLineByKeyAsync(id, key);
                    // Only for an add: a set keeps the fresh reading just taken.
                    if (existing != null && mode == "add") systemQty = existing.SystemQty;  // keep the row's first reading
                }
            }
            // A negative add needs a line to take from.
            if (mode == "add" && existing == null && qty < 0)
                return PwaApiServer.Err(400, "Nothing counted for this item yet — there is nothing to take off.");

            // 'h' in moredetails is the line's rolling 50-entry history.
            string countedSql = mode == "set" ? $"GREATEST(0,{ N(qty) })" : $"GREATEST(0,`counted_qty` + { N(qty) })";
            // The label comes from the row the count settled on, falling back to the requested
            // row.
            string label = LabelOf(FindLib(list, uid, variantId, batchNo) ?? lib);
            // One history entry: the time, the actor's name, the mode and the signed quantity.
            var entry = new JObject { ["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), ["by"] = actorName, ["act"] = mode, ["qty"] = qty };
            string hist = "CAST('" + PwaApiServer.Es(entry.ToString(Formatting.None)) + "' AS JSON)";
            // An upsert on the (audit_id, line_key) unique key, so two first scans at the same
            // moment end as one line. A new row starts with max(0, qty), one scan and a history of
            // one entry. A duplicate adds or sets the counted quantity, replaces the system
            // quantity only on set, adds a scan, records the counter, replaces the code only when
            // one was sent, and appends to the history, dropping the oldest entry once there are
            // 50.
            await PwaApiServer.ExecAsync(
                "INSERT INTO `stock_audit_line` (`audit_id`,`line_key`,`uid`,`variant_id`,`batch_no`,`item_name`,`label`,`code`,`system_qty`,`counted_qty`,`scans`,`counted_by`,`counted_by_name`,`first_at`,`moredetails`) VALUES (" +
                $"{id},'{PwaApiServer.Es(key)}','{PwaApiServer.Es(uid)}','{PwaApiServer.Es(variantId)}','{PwaApiServer.Es(batchNo)}','{PwaApiServer.Es(item.Name)}','{PwaApiServer.Es(label)}','{PwaApiServer.Es(code)}'," + $"{N(systemQty)},GREATEST(0,{ N(qty) }),1,'{PwaApiServer.Es(actorId)}','{PwaApiServer.Es(actorName)}',NOW(),JSON_OBJECT('h',JSON_ARRAY({hist}))) " +
                "ON DUPLICATE KEY UPDATE `counted_qty`=" + countedSql + ", " +
                (mode == "set" ? $"`system_qty`={ N(systemQty) }, " : "") +
                $"`scans`=`scans`+1, `counted_by`='{PwaApiServer.Es(actorId)}', `counted_by_name`='{PwaApiServer.Es(actorName)}', " +
                (code.Length > 0 ? $"`code`='{PwaApiServer.Es(code)}', " : "") +
                "`moredetails`=JSON_ARRAY_APPEND(IF(JSON_LENGTH(COALESCE(JSON_EXTRACT(`moredetails`,'$.h'),JSON_ARRAY())) >= 50, JSON_REMOVE(`moredetails`,'$.h[0]'), IF(JSON_EXTRACT(`moredetails`,'$.h') IS NULL, JSON_SET(`moredetails`,'$.h',JSON_ARRAY()), `moredetails`)), '$.h', " + hist + ");", false);

            // Read back so the answer holds the stored totals after the upsert.
            var line = await LoadLineByKeyAsync(id, key);
            if (line == null) return PwaApiServer.Err(500, "The count was not saved.");
            var powers = await PowersForAsync(actorId);
            // The line as this caller may see it.
            return Ok(LineDto(line, HideSystem(audit, powers), item, powers.ShowCost));
        }


        /// <summary>POST .../stock-audit/{id}/cancel — abandon an open audit. The audit row stays (status 'Cancelled')
        /// for the record. Only the starter or an adjuster may cancel.</summary>
        private static async Task<(int Status, string Body)> CancelEndpoint(int id, string body, string actorId, string actorName)
        {
            // LoadAuditAsync may reopen a stranded post first.
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            // Cancelling needs the post power or the creator's id.
            if (!powers.CanPost && audit.CreatedBy != actorId)
                return PwaApiServer.Err(403, "Only the person who started this audit, or someone allowed to adjust stock, can cancel it.");

            var req = ParseBody(body);
            string reason = ((string)req["reason"] ?? "").Trim();
            // The log text carries the reason when one was given, else the word Cancelled.
            var by = LogEntry("cancelled", actorId, actorName, reason.Length > 0 ? "Cancelled: " + reason : Cancelled);
            // The WHERE on status Open makes the cancel conditional: a Posting, Posted or already
            // Cancelled audit is not touched.
            int n = await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `status`='{Cancelled}', `closed_by`='{PwaApiServer.Es(actorId)}', `closed_by_name`='{PwaApiServer.Es(actorName)}', `closed_at`=NOW(), " +
                $"`moredetails`={AppendLogSql(by)} WHERE `id`={id} AND `status`='{Open}';", false);
            // No row changed means the audit was no longer Open; the message uses the status read
            // before the update.
            if (n == 0) return PwaApiServer.Err(409, "This audit is already " + audit.Status.ToLowerInvariant() + ".");
            // Answers with the refreshed detail, now showing Cancelled.
            return await DetailEndpoint(id, actorId);
        }



        // -------------------------------------------------------------- create item (PWA item form)

        /// <summary>GET /api/pwa/stock-audit/item-form — suggestions for the new-item form: the categories in use,
        /// the most used units and tax rates, and whether the actor may create items and see cost.</summary>
        private static async Task<(int Status, string Body)> ItemFormEndpoint(string actorId)
        {
            // Suggestions come from the stock items of the loaded list. An empty list still
            // answers, with only the defaults.
            var powers = await PowersForAsync(actorId);
            var allItems = MainRows(SearchList()).Select(x => x.Item).Where(IsStockItem).ToList();
            var defaultUnits = new[] { "NOS", "KG", "LTR", "PCS", "BOX" };
            // Non-numeric units of the catalogue plus five defaults, grouped case-insensitively,
            // ordered by how often they occur, keeping the first spelling, at most 30. Each
            // default adds one to its own count, so it appears even in an empty catalogue.
            var units = allItems.Select(i => (i.Quantityin ?? "").Trim()).Where(u => u.Length > 0 && !double.TryParse(u, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                .Concat(defaultUnits).GroupBy(u => u.ToUpperInvariant()).OrderByDescending(g => g.Count()).Select(g => g.First()).Take(30).ToList();
            // Rates rounded to 2 places, with 0 always among them, the 12 most used, then sorted
            // ascending for display.
            var taxRates = allItems.Select(i => i.VAT).Append(0d).GroupBy(v => Math.Round(v, 2)).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(12).OrderBy(v => v).ToList();
            // Distinct non-empty categories, compared and sorted case-insensitively.
            var categories = allItems.Select(i => (i.Category ?? "").Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            return Ok(new { canCreateItem = powers.CanCreateItem, showCost = powers.ShowCost, categories, units, taxRates });
        }


        /// <summary>
        /// POST .../stock-audit/item — create a stock item from the PWA item form: a <see cref="ItemsMain"/> flagged
        /// <c>IsTempUID</c>, synced to central when possible and saved with <c>SaveToDB</c>; the item list is then
        /// reloaded. Selling and purchase prices are tax-inclusive at the entered rate; cost is the purchase price
        /// net of tax. MRP defaults to the selling price. The barcode must not belong to another item. Needs the
        /// create-item power, otherwise 403. Optional single photo: body.imageBase64 (a plain base64 string of
        /// the file bytes, or a full data URL). With an audit id, the audit must be open and gets a log entry.
        /// </summary>
        private static async Task<(int Status, string Body)> CreateItemEndpoint(int? id, string body, string actorId, string actorName)
        {
            // With an audit id the audit must exist and be Open. Without one the item is created
            // on its own.
            if (id.HasValue)
            {
                var a = await LoadAuditAsync(id.Value);
                if (a == null) return PwaApiServer.Err(404, "Audit not found.");
                if (a.Status != Open) return PwaApiServer.Err(409, "This audit is " + a.Status.ToLowerInvariant() + ".");
            }
            // Needs the create-item power; checked before view-only mode and before the list.
            if (!(await PowersForAsync(actorId)).CanCreateItem)
                return PwaApiServer.Err(403,
                    "Your PelbeVan privileges don't allow adding items (User Privileges → Stock → Edit item).");
            if (PelbeVanDb.IsViewOnlyMode)
                return PwaApiServer.Err(403, "This PelbeVan is in view-only mode — items cannot be added from it.");
            var list = SearchList();
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);

            var req = ParseBody(body);

            // Reads a price field: a JSON number as is, a numeric string parsed invariant,
            // anything else (missing, blank, not finite) as 0.
            double Num(string field)
            {
                var token = req[field];
                if (token == null) return 0;
                if (token.Type is JTokenType.Integer or JTokenType.Float) return token.Value<double>();
                return token.Type == JTokenType.String
                    && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    && double.IsFinite(v) ? v : 0;
            }

            string name = ((string)req["name"] ?? "").Trim();
            string alias = ((string)req["alias"] ?? "").Trim();
            string barcode = ((string)req["barcode"] ?? "").Trim();
            string category = ((string)req["category"] ?? "").Trim();
            string unit = ((string)req["unit"] ?? "").Trim();
            double selling = Num("sellingPrice");
            double mrp = Num("mrp");
            double buying = Num("buyingPrice");
            double tax = Num("taxRate");
            // Checks run before any side effect: name, lengths, prices, tax rate, barcode.
            if (name.Length == 0) return PwaApiServer.Err(400, "Enter the item name.");
            if (name.Length > 300) return PwaApiServer.Err(400, "The name is too long.");
            if (selling < 0 || mrp < 0 || buying < 0) return PwaApiServer.Err(400, "Prices cannot be negative.");
            // A tax rate must lie between 0 and 100, both included.
            if (tax < 0 || tax > 100) return PwaApiServer.Err(400, "Enter a tax rate between 0 and 100.");
            if (barcode.Length > 100) return PwaApiServer.Err(400, "The barcode is too long.");
            if (barcode.Length > 0)
            {
                // The barcode is checked against everything ResolveCode matches, so a UID,
                // barcode, system code, piece barcode, pack code, name or central key already in
                // use counts as a clash.
                var clash = ResolveCode(barcode, list).Select(t => t.Item1).FirstOrDefault();
                string owner = clash != null ? clash.Name + " (UID " + clash.UID + ")" : "";
                // If the list holds no match, the items table is queried for a non-disabled item
                // whose code or UID equals the barcode.
                if (owner.Length == 0)   // also check the items table directly
                    owner = (await PwaApiServer.QueryAsync($"SELECT `UID`,`Name` FROM `items` WHERE (`code`='{PwaApiServer.Es(barcode)}' OR `UID`='{PwaApiServer.Es(barcode)}') AND `v`!='dis' LIMIT 1;",
                        r => PwaApiServer.S(r, "Name") + " (UID " + PwaApiServer.S(r, "UID") + ")")).FirstOrDefault() ?? "";
                // A clash answers 409 and names the owning item and its UID.
                if (owner.Length > 0) return PwaApiServer.Err(409, "That barcode already belongs to " + owner + ".");
            }
            var item = new ItemsMain();
            item.IsTempUID = true;      // a temporary UID until saved
            item.Name = name;
            item.code = barcode;
            item.Category = category;
            // An empty unit becomes NOS.
            item.Quantityin = unit.Length > 0 ? unit : "NOS";
            // Always created as goods, so it counts as a stock item.
            item.porc = ZendeRix.Constants.ItemsType.goods;
            item.VAT = tax;
            item.SPInclTax = true;      // the PWA field is tax-inclusive — always
            item.BPInclTax = true;
            // Both prices are given tax-inclusive at VAT, as the tax-inclusive flags above say.
            item.SellingPriceWtax = selling;
            item.BuyingPriceWtax = buying;
            // Cost is BuyingPrice, read after the tax-inclusive buying price was set, rounded to 6
            // places.
            item.cost = Math.Round(item.BuyingPrice, 6);
            // An MRP of zero falls back to the selling price.
            item.MRP = mrp > 0 ? mrp : selling;
            if (alias.Length > 0) item.moredetails.StockDetails.nick = alias;
            // An absent or undecodable photo gives null, and the item is saved without one.
            byte[] photo = DecodePhoto(req);
            if (photo != null)
            {
                // A photo rejected by SaveUploadedPhoto answers 400 before anything is saved.
                try { item.moredetails.img.Fname = PwaItemImages.SaveUploadedPhoto(photo); }
                catch (InvalidDataException ex) { return PwaApiServer.Err(400, ex.Message); }
            }

            // A failed central sync is ignored and the item is saved anyway.
            try { await PelbeVanItemHelper.SyncItemToCentralAsync(item); } catch { /* central sync is best-effort */ }
            // Adds the item's own location to its location list when that list lacks it; a null
            // list skips this.
            if (item.moredetails.ItemLocations?.Any(delegate (LocationModel l) { return l.Id == item.moredetails.LocationId; }) == false)
                item.moredetails.AddItemLocation(item.moredetails.LocationId);
            // SaveToDB returns the new UID, or "Failed".
            string uid = await item.SaveToDB(false, true);
            if (uid == "Failed") return PwaApiServer.Err(500, "The item could not be saved.");
            // A failed reload is ignored; listed below tells the client whether the new item is
            // already searchable.
            try { await ReloadItemsOnUiThreadAsync(); } catch { /* list refresh is best-effort */ }
            bool listed = FindLib(SearchList(), uid, "", "") != null;
            // Only an audit-scoped create writes to the audit's log.
            if (id.HasValue)
            {
                var log = LogEntry("item", actorId, actorName, $"Added new item {name} (UID {uid}{(barcode.Length > 0 ? ", barcode " + barcode : "")})");
                await PwaApiServer.ExecAsync($"UPDATE `stock_audit` SET `moredetails`={AppendLogSql(log)} WHERE `id`={id.Value};", false);
            }
            return Ok(new { uid, name, barcode, listed });
        }


        // -------------------------------------------------------------- small helpers

        /// <summary>
        /// Resolved, cached image URL for an item from its stored photo (file name or url list). Null when the
        /// item has no image at all, so the client draws its placeholder. Keyed on photo identity, so a
        /// new/changed photo resolves fresh.
        /// </summary>
        private static string ImageUrl(ItemsMain item)
        {
            // No img record, or an img without a file name and without urls, gives null so the
            // client shows its placeholder.
            if (item?.moredetails?.img == null) return null;
            string fname = item.moredetails.img.Fname ?? "";
            int urlCount = item.moredetails.img.url?.Count ?? 0;
            if (fname.Length == 0 && urlCount == 0) return null;
            // The key holds the item, file name and url count, so a new photo misses the cache at
            // once: "S1#U9|a.jpg|0".
            string key = Scoped(item.uidx + "|" + fname + "|" + urlCount);
            // A cached answer younger than 60 s is reused, null included.
            if (_imageUrls.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.Item1 < ImageUrlTtl) return hit.Item2;
            string url;
            // A failed lookup is read as no image.
            try { url = PwaItemImages.UrlFor(item.uidx, fname, JsonConvert.SerializeObject(item.moredetails.img.url)); }
            catch { url = null; }  // a failed lookup means no image
            // Past 20,000 entries the whole cache is cleared instead of aged.
            if (_imageUrls.Count > 20000) _imageUrls.Clear();
            _imageUrls[key] = (DateTime.UtcNow, url);
            return url;
        }


        /// <summary>The optional photo from the create-item request: body.imageBase64 — a plain base64 string
        /// (possibly the whole data: URL). Null when absent or undecodable.</summary>
        private static byte[] DecodePhoto(JObject req)
        {
            string b64 = ((string)req["imageBase64"] ?? "").Trim();
            if (b64.Length == 0)
                return null;
            // A data URL keeps only what follows its first comma: "data:image/png;base64,AAAA"
            // gives "AAAA".
            int comma = b64.IndexOf(',');
            if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                b64 = b64.Substring(comma + 1);
            // Invalid base64 gives null, which callers read as no photo.
            try { return Convert.FromBase64String(b64); }
            catch (FormatException) { return null; }
        }

    /// <summary>Attach a photo (json {imageBase64}) to a known item. With an audit id the audit must
    /// exist and be Open, and the photo is written to its log.
    /// Returns {uid, image} — the thumbnail URL.</summary>
    static async Task<ValueTuple<int, string>> ItemPhotoEndpoint(
        int? id, string uid, string body, string actorId, string actorName)
    {
        // With an audit id the audit must exist and be Open. Without one the photo is taken on its
        // own.
        if (id.HasValue)
        {
            var a = await LoadAuditAsync(id.Value);
            if (a == null) return PwaApiServer.Err(404, "Audit not found.");
            if (a.Status != Open) return PwaApiServer.Err(409,
                $"This audit is {a.Status.ToLowerInvariant()}.");
        }
        // Attaching a photo needs the same power as creating an item.
        var pw = await PowersForAsync(actorId);
        if (!pw.CanCreateItem) return PwaApiServer.Err(403,
            "Your PelbeVan privileges don't allow editing items (User Privileges → Stock → Edit item).");
        if (ZendeRix.cs.PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403,
            "This PelbeVan is in view-only mode.");
        // The item must be in the loaded list and have an Item.
        if (FindLib(SearchList(), uid) is not ItemsSearchLibrary lib || lib.Item == null)
            return PwaApiServer.Err(404, "That item is not in PelbeVan's item list.");

        // Despite the variable name, any format SaveUploadedPhoto accepts passes.
        var png = DecodePhoto(ParseBody(body));
        if (png == null) return PwaApiServer.Err(400, "No photo was received.");
        string fname;
        // A rejected file answers 400 before the database is touched.
        try { fname = PwaItemImages.SaveUploadedPhoto(png); }
        catch (InvalidDataException ex) { return PwaApiServer.Err(400, ex.Message); }

        // When img is already an object its other fields are kept and only Fname is set;
        // anything else (missing, a plain string) is replaced by a new object holding Fname.
        var epoch = ZendeRix.cs.PelbeVanHelper1.TimeToEpoch(DateTime.Now);
        // A text fragment that substitutes an empty JSON object when moredetails is not valid
        // JSON, repeated three times in the update below.
        const string conn = "IF(JSON_VALID(`moredetails`), `moredetails`, JSON_OBJECT())";
        // Only $.img.Fname changes in JSON, and last_updated gets the current epoch, which also
        // moves the item watermark.
        var exists = await PwaApiServer.ExecAsync(
            $"UPDATE `items` SET `moredetails`=JSON_SET(" +
            $"IF(JSON_TYPE(JSON_EXTRACT({conn},'$.img'))='OBJECT', {conn}, JSON_SET({conn},'$.img',JSON_OBJECT())), " +
            $"'$.img.Fname','{PwaApiServer.Es(fname)}'), `last_updated`='{epoch}' " +
            $"WHERE `UID`='{PwaApiServer.Es(uid)}';", watched: true);
        // No row changed means no item with that UID.
        if (exists == 0) return PwaApiServer.Err(404, "That item no longer exists.");
        // A failed reload leaves the saved row in place; the URL below then falls back.
        try { await ReloadItemsOnUiThreadAsync(); } catch { /* best-effort: the row is already saved */ }
        // Only an audit-scoped photo is logged.
        if (id.HasValue)
            await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `moredetails`={AppendLogSql(LogEntry("item", actorId, actorName, $"Took a photo for {lib.Item.Name} (UID {uid})"))} WHERE `id`={id.Value};");
        var reloadedItem = FindLib(SearchList(), uid)?.Item;
        // With no resolved URL yet, the client gets an image path whose v parameter changes with
        // each upload.
        return Ok(new { uid, image = ImageUrl(reloadedItem) ?? $"/v1/items/{Uri.EscapeDataString(uid)}/image?v={epoch}" });
    }


    /// <summary>Reload the item list after an item changed. The reload runs on the UI thread and is
    /// awaited for at most 60 seconds.</summary>
    static async Task ReloadItemsOnUiThreadAsync()
    {
        // The outlet item list is loaded separately, so it is refreshed as well.
        if (OnOutletItemList)
        {
            // An outlet list is rebuilt first and skips its cache; a failure there is ignored.
            try { await LoadOutletItemsAsync(true); } catch { /* best-effort */ }
        }
        // Completes from the UI thread; RunContinuationsAsynchronously keeps the waiting request
        // off the UI thread when it resumes.
        var mirror = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Suppressing flow keeps this request's AsyncLocal values, including the caller's
            // powers and host overrides, out of the work queued on the UI thread.
            using (ExecutionContext.SuppressFlow()) // never capture — or resume on — a pooled request context
                ZendeRix.cs.UiThreadBridge.InvokeOnUiThread!(async () =>
                {
                    // Success or failure of the reload is handed back through the completion
                    // source.
                    try { await ZendeRix.cs.PelbeVanItemHelper.LoadItems(); mirror.TrySetResult(); }
                    catch (Exception ex) { mirror.TrySetException(ex); }
                });
        }
        catch (Exception ex) { mirror.TrySetException(ex); }
        // WaitAsync throws TimeoutException after 60 s; the reload itself keeps running on the UI
        // thread.
        await mirror.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }


    // ─── the audit report (counted, uncounted, variance summary, the activity log) ──────────────

    static async Task<ValueTuple<int, string>> ReportEndpoint(int id, string actorId)
    {
        // LoadAuditAsync may reopen a stranded post first.
        var audit = await LoadAuditAsync(id);
        if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
        var powers = await PowersForAsync(actorId);
        // A blind audit's report is refused to anyone who cannot post.
        if (HideSystem(audit, powers))
            return PwaApiServer.Err(403, "This is a blind count — the result is shown to staff who can adjust stock.");
        // The audit's change log goes with both kinds of report.
        var log = audit.More["log"] ?? new JArray();
        // A Posted audit with a stored result returns that snapshot as written at posting time,
        // not a recalculation.
        if (audit.Status == Posted && audit.More["result"] is JObject r)
        {
            // StripCost edits the result object parsed for this request, not any stored data.
            if (!powers.ShowCost) StripCost(r);
            return Ok(new { audit = AuditDto(audit, powers), posted = true, result = r, log });
        }

        // A live report: counted lines are valued at today's unit cost from the loaded list.
        var list = SearchList();
        var items = ItemsByUid(list);
        var lines = await LoadLinesAsync(id);
        var counted = lines.Select(l =>
            ResultLine(l.Uid, l.ItemName, l.Label, l.VariantId, l.BatchNo,
                       l.SystemQty, l.CountedQty, UnitCost(items.GetValueOrDefault(l.Uid)),
                       items.GetValueOrDefault(l.Uid)?.Quantityin ?? "", l.CountedByName, false)).ToList();

        // Items in the audit's scope that were never scanned here. Those counted by an overlapping
        // audit are reported apart (countedElsewhere); of the rest, withStock/qty/value are the
        // items with stock that zeroing the uncounted would adjust.
        var uncounted = new JObject();
        // A failed overlap query leaves the list empty, so the report has no other audits and no
        // zero block.
        var overlaps = new List<AuditRow>();
        try { overlaps = await OverlappingAuditsAsync(audit); } catch { /* report without the section */ }
        try
        {
            // UIDs counted in this audit; any of their batches makes the item counted.
            var countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
            // UIDs counted by overlapping audits, reported apart because zeroing must not touch
            // them.
            var countedElsewhere = await CountedUidsAsync(overlaps);
            var remaining = ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)).ToList();
            // A stock snapshot of the audit's location, possibly up to 60 s old here, unlike the
            // fresh read at posting.
            var stock = await BulkStockAsync(audit.LocationId);
            var elsewhere = remaining.Where(x => countedElsewhere.Contains(x.UID)).ToList();
            remaining = remaining.Where(x => !countedElsewhere.Contains(x.UID)).ToList();
            // The uncounted items with non-zero stock, the ones that "set uncounted to zero" would
            // adjust.
            var withStock = remaining.Where(x => Math.Abs(StockTotal(stock, x.UID)) > Eps).ToList();
            uncounted["items"] = remaining.Count;
            uncounted["withStock"] = withStock.Count;
            uncounted["countedElsewhere"] = elsewhere.Count;
            // qty is the stock that zeroing would remove; value (cost power only) is that stock at
            // unit cost, rounded to 2 places.
            uncounted["qty"] = withStock.Sum(x => StockTotal(stock, x.UID));
            if (powers.ShowCost) uncounted["value"] =
                Math.Round(withStock.Sum(x => StockTotal(stock, x.UID) * UnitCost(x.Item)), 2);
        }
        catch (Exception ex) { uncounted["error"] = ex.Message; }

        // The live report has no zeroed lines, so its zeroedLines is 0 and its totals come from
        // counted lines only.
        var report = Summarize(counted, new List<JObject>());
        report["lines"] = new JArray(counted);
        report["uncounted"] = uncounted;
        report["otherAudits"] = OverlapsJson(overlaps);
        // The reason posting with zeroing is blocked: any overlapping audit still Open or Posting.
        // Empty when there is none.
        report["zeroBlockedBy"] = overlaps.Any(IsOpenish)
            ? OverlapBlockMessage(audit, overlaps.Where(IsOpenish).ToList()) : "";
        // Removes the cost totals, line cost fields and uncounted value for staff without the cost
        // power.
        if (!powers.ShowCost) StripCost(report);
        return Ok(new { audit = AuditDto(audit, powers), posted = false, result = report, log });
    }


    /// <summary>One result line. variance=counted−system; variance_value=variance×unit cost
    /// (negative = shrinkage). zeroed marks a line that is set to zero because it was not counted.</summary>
    static JObject ResultLine(string uid, string name, string label, string variantId, string batchNo,
        double system, double counted, double unitCost, string unit, string countedBy, bool zeroed) => new()
    {
        ["uid"] = uid, ["name"] = name, ["label"] = label, ["variantId"] = variantId, ["batchNo"] = batchNo,
        ["unit"] = unit, ["systemQty"] = system, ["countedQty"] = counted,
        ["variance"] = counted - system, ["unitCost"] = unitCost,
        ["varianceValue"] = Math.Round((counted - system) * unitCost, 2),
        ["countedBy"] = countedBy, ["zeroed"] = zeroed
    };


    /// <summary>A result line's number (variance, quantities); missing or not a number is 0.</summary>
    static double LineNumberOrZero(JObject line, string key)
    {
        // A missing or non-numeric value reads as 0.
        try { return (double?)line[key] ?? 0; }
        catch { return 0; }
    }

    /// <summary>A line's variance at the item's unit cost: positive for a gain, negative for a loss.</summary>
    static double LineValue(Dictionary<string, ItemsMain> items, LineQty line) =>
        (line.Counted - line.System) * UnitCost(items.GetValueOrDefault(line.Uid));


    /// <summary>
    /// Counts matched, over and short on counted lines only; zeroedLines counts the zero lines.
    /// adjustedLines and the quantity/value totals cover both lists. Example: variances +2, −3 and
    /// 0 give matched 1, over 1, short 1, qtyGain 2, qtyLoss −3 and adjustedLines 2.
    /// </summary>
    static JObject Summarize(List<JObject> counted, List<JObject> zeroed)
    {
        // Zeroed lines join the gain/loss totals.
        var all = counted.Concat(zeroed).ToList();
        return new JObject
        {
            ["countedLines"] = counted.Count,
            ["matched"] = counted.Count(o => Math.Abs(LineNumberOrZero(o, "variance")) < Eps),
            ["over"] = counted.Count(o => LineNumberOrZero(o, "variance") > Eps),
            ["short"] = counted.Count(o => LineNumberOrZero(o, "variance") < -Eps),
            ["zeroedLines"] = zeroed.Count,
            ["adjustedLines"] = all.Count(o => Math.Abs(LineNumberOrZero(o, "variance")) > Eps),
            ["qtyGain"] = all.Where(o => LineNumberOrZero(o, "variance") > 0).Sum(o => LineNumberOrZero(o, "variance")),
            ["qtyLoss"] = all.Where(o => LineNumberOrZero(o, "variance") < 0).Sum(o => LineNumberOrZero(o, "variance")),
            ["valueGain"] = Math.Round(all.Where(o => LineNumberOrZero(o, "varianceValue") > 0).Sum(o => LineNumberOrZero(o, "varianceValue")), 2),
            ["valueLoss"] = Math.Round(all.Where(o => LineNumberOrZero(o, "varianceValue") < 0).Sum(o => LineNumberOrZero(o, "varianceValue")), 2),
            ["netValue"] = Math.Round(all.Sum(o => LineNumberOrZero(o, "varianceValue")), 2)
        };
    }


    /// <summary>Remove the cost fields from a result's lines/totals for users who may not see
    /// costs.</summary>
    static void StripCost(JObject report)
    {
        // The money totals.
        foreach (var k in new[] { "valueGain", "valueLoss", "netValue" }) report.Remove(k);
        // Per-line cost fields of both line lists.
        foreach (var arr in new[] { "lines", "zeroed" })
            if (report[arr] is JArray a)
                foreach (var o in a.OfType<JObject>()) { o.Remove("unitCost"); o.Remove("varianceValue"); }
        // The value of uncounted stock.
        if (report["uncounted"] is JObject u) u.Remove("value");
    }


    /// <summary>Start posting an audit: json {narration, zeroUncounted}. The status moves from Open to
    /// Posting only once, and the adjustments run as one background job. Returns 202 with the audit.</summary>
    static async Task<ValueTuple<int, string>> PostEndpoint(int id, string body, string actorId, string actorName)
    {
        // LoadAuditAsync may reopen a stranded post first.
        var audit = await LoadAuditAsync(id);
        if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
        var powers = await PowersForAsync(actorId);
        // Posting needs the stock-adjustment power.
        if (!powers.CanPost) return PwaApiServer.Err(403,
            "Your PelbeVan privileges don't allow stock adjustment (User Privileges → Stock → Stock Adjustment).");
        if (ZendeRix.cs.PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403,
            "This PelbeVan is in view-only mode — stock cannot be adjusted from it.");
        // Only an Open audit can start posting.
        if (audit.Status != Open) return PwaApiServer.Err(409,
            $"This audit is already {audit.Status.ToLowerInvariant()}.");
        // Refused at once without the item list, before anything changes.
        if (SearchList().Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);

        var req = ParseBody(body);
        var narration = ((string)req["narration"] ?? "").Trim();
        // Missing means no zeroing.
        var zeroUncounted = req["zeroUncounted"]?.Value<bool>() ?? false;
        // An empty narration is refused only when the power requires one.
        if (narration.Length == 0 && powers.NarrationMandatory)
            return PwaApiServer.Err(400, "Enter a narration for the stock adjustment.");
        // Narration is cut to 400 characters.
        if (narration.Length > 400) narration = narration.Substring(0, 400);

        // Zeroing is refused while an overlapping audit is Open or Posting. The job checks this
        // again before it writes anything.
        if (zeroUncounted)
        {
            var blocking = (await OverlappingAuditsAsync(audit)).Where(IsOpenish).ToList();
            if (blocking.Count > 0) return PwaApiServer.Err(409, OverlapBlockMessage(audit, blocking));
        }

        // Hold the job slot while the status is switched, so only one post of this audit can start.
        var gate = new TaskCompletionSource();
        // The slot holds a placeholder task while the status changes. A second post of the same
        // audit in this process gets 409, and LoadAuditAsync will not take the audit for stranded
        // in the meantime.
        if (!_postJobs.TryAdd(JobKey(id), gate.Task))
            return PwaApiServer.Err(409, "This audit is already being posted.");
        int claimed;
        try
        {
            // The conditional update claims the audit, and the post settings and postingHost go
            // into moredetails. Across processes only the request whose update changes the row
            // proceeds.
            claimed = await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `status`='{Posting}', `moredetails`=JSON_SET(`moredetails`,'$.postError',''," +
                $"'$.narration','{PwaApiServer.Es(narration)}','$.zeroUncounted',{(zeroUncounted ? "true" : "false")}," +
                $"'$.postingHost','{PwaApiServer.Es(ThisHost)}') " +
                $"WHERE `id`={id} AND `status`='{Open}';");
        }
        catch
        {
            // A failed update frees the slot before the exception leaves, so the audit can be
            // posted again.
            _postJobs.TryRemove(JobKey(id), out _);
            throw;
        }
        // No row changed: another process moved the audit off Open first.
        if (claimed == 0)
        {
            _postJobs.TryRemove(JobKey(id), out _);
            return PwaApiServer.Err(409, "Someone else is already posting this audit.");
        }

        var jobKey = JobKey(id);
        // The placeholder is replaced by the real job, whose finally frees the slot when posting
        // ends either way.
        _postJobs[jobKey] = Task.Run(async () =>
        {
            try { await PostJobAsync(id, narration, zeroUncounted, actorId, actorName); }
            finally { _postJobs.TryRemove(jobKey, out _); }
        });
        // Completes the placeholder task now that the real job holds the slot.
        gate.SetResult();
        // Read again so the 202 answer shows Posting.
        audit = await LoadAuditAsync(id);
        // 202: the adjustment is still being built, and the client polls the detail for Posted or
        // postError.
        return (202, JsonConvert.SerializeObject(AuditDto(audit, powers)));
    }

        // --------------------------------------------------------------------
        // Endpoints.
        // --------------------------------------------------------------------

        private async static Task PostJobAsync(int id, string narration, bool zeroUncounted, string actorId, string actorName)
        {
            // Any exception from here down ends in the catch, which reopens the audit with the
            // error.
            try
            {
                // Read straight from the table, without LoadAuditAsync's stranded check, since
                // this job owns the Posting status.
                List<AuditRow> rows = await QueryAsync("SELECT " + AuditCols + " FROM `stock_audit` a WHERE a.`id`=" + id + " LIMIT 1;", MapAudit);
                // An audit that is gone throws here and reaches the catch.
                AuditRow audit = rows.First();

                ItemsSearchLibrary[] list = SearchList();
                // Without the item list no line can be built; the PostFailure text becomes the
                // audit's postError.
                if (list.Length == 0)
                    throw new PostFailure(ItemsNotLoaded);
                Dictionary<string, ItemsMain> items = ItemsByUid(list);
                List<LineRow> lines = await LoadLinesAsync(id);

                // The audit number in brackets ends every narration, so the adjustment can be
                // traced back to the audit.
                string tag = "[" + audit.No + "]";
                // The narration, or a default naming the audit, each ending in the tag.
                string notes = narration.Length > 0 ? narration + " " + tag : "Stock audit " + audit.No + " — " + audit.Name + " " + tag;
                // Cut to 490 characters.
                if (notes.Length > 490)
                    notes = notes.Substring(0, 490);
                // One view model collects every line, so the whole post becomes one stock
                // adjustment.
                InventoryVM vm = NewAdjustmentVm();
                DateTime now = DateTime.Now;
                vm.invMore.More = notes;
                // The purchase, due and stock dates all get the same posting moment.
                vm.invMore.PDate = vm.invMore.DDate = vm.invMore.SDate = now;

                var resultLines = new List<JObject>();
                var zeroedLines = new List<JObject>();
                var problems = new List<string>();
                // uid → net quantity the adjustment should move, summed over the item's lines, for
                // VerifyAdjustmentAsync.
                var expected = new Dictionary<string, double>(StringComparer.Ordinal);
                var expectedName = new Dictionary<string, string>(StringComparer.Ordinal);

                // What the adjustment is expected to move per item, checked after it is written.
                void Expect(string uid, string name, double qty)
                {
                    // An item counted in two batches adds both deltas: −2 and +1 give −1.
                    expected[uid] = expected.GetValueOrDefault(uid) + qty;
                    expectedName[uid] = name;
                }

                // Each counted line gives a result line; only non-zero differences give an
                // adjustment line.
                foreach (LineRow l in lines)
                {
                    // The difference against the system quantity stored on the line when it was
                    // counted.
                    double delta = l.CountedQty - l.SystemQty;
                    ItemsMain itm = items.GetValueOrDefault(l.Uid);
                    // Matched lines are kept in the result too.
                    resultLines.Add(ResultLine(l.Uid, l.ItemName, l.Label, l.VariantId, l.BatchNo, l.SystemQty, l.CountedQty, UnitCost(itm), itm?.Quantityin ?? "", l.CountedByName, false));
                    // Nothing to adjust for this line.
                    if (Math.Abs(delta) < Eps)
                        continue;

                    // The exact variant/batch the line was counted under; gone from the list means
                    // a problem.
                    ItemsSearchLibrary lib = FindLib(list, l.Uid, l.VariantId, l.BatchNo);
                    if (lib == null)
                    {
                        // Problems are collected instead of thrown, so the shop sees every bad
                        // line at once.
                        problems.Add((l.ItemName + " " + l.Label).Trim() + " — no longer in the item list");
                        continue;
                    }
                    // Adds the line to vm, or returns a reason it could not.
                    string err = await AddAdjustmentLineAsync(vm, lib, audit, l.SystemQty, l.CountedQty, l.VariantId, l.BatchNo, notes);
                    if (err != null)
                    {
                        problems.Add((l.ItemName + " " + l.Label).Trim() + " — " + err);
                        continue;
                    }
                    // Recorded only for lines that made it into the adjustment.
                    Expect(l.Uid, l.ItemName, delta);
                }

                // Zero-uncounted: at a location, anything not counted has no stock. Items this
                // audit never counted get a zero line too — unless another audit counted them, in
                // which case this audit must NOT move that stock a second time. Stock is the
                // SERVER'S current stock read at post time.
                List<AuditRow> overlaps = await OverlappingAuditsAsync(audit);
                // Uncounted items with stock that another audit counted, skipped rather than
                // zeroed.
                int skippedOther = 0;
                string label;
                // Zero-uncounted runs only when the post asked for it.
                if (zeroUncounted)
                {
                    // Another IN-FLIGHT audit of the same scope would zero these items through its
                    // own post as well — posting both would move the stock twice, so stop.
                    List<AuditRow> live = overlaps.Where(IsOpenish).ToList();
                    // Checked again at run time: an overlapping audit may have opened since
                    // PostEndpoint checked.
                    if (live.Count > 0)
                        throw new PostFailure("Nothing was posted. " + OverlapBlockMessage(audit, live));

                    // Items with any line in this audit, none of which are zeroed.
                    HashSet<string> countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
                    // Items counted by overlapping audits, including ones Posted since this audit
                    // was created.
                    HashSet<string> countedElsewhere = await CountedUidsAsync(overlaps);
                    // One read of the current stock for every in-scope item.
                    Dictionary<string, List<StockRow>> stock = await BulkStockAsync(audit.LocationId, fresh: true);
                    // Each scope row not counted here.
                    foreach (ItemsSearchLibrary row in ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)))
                    {
                        // An item with no stock record at this location has nothing to zero.
                        if (!stock.TryGetValue(row.UID, out List<StockRow> pieces))
                            continue;
                        // Counted by another audit: left alone, and counted in skippedOther only
                        // when it holds stock.
                        if (countedElsewhere.Contains(row.UID))
                        {
                            // Another audit counted this item; its count is the one the stock
                            // book must keep.
                            if (pieces.Any(p => Math.Abs(p.Qty) > Eps))
                                skippedOther++;
                            continue;
                        }
                        // The stock rows summed per variant/batch, so each piece becomes one
                        // zeroing line.
                        foreach ((string vid, string bno, double qty) piece in
                                 pieces.GroupBy(p => (p.VariantId, p.BatchNo)).Select(g => (g.Key.VariantId, g.Key.BatchNo, qty: g.Sum(x => x.Qty))))
                        {
                            // A piece whose stock already sums to zero needs no line.
                            if (Math.Abs(piece.qty) < Eps) continue;
                            ItemsSearchLibrary lib = FindLib(list, row.UID, piece.vid, piece.bno);
                            // Without a list row the label is built from the ids: "Variant 3 ·
                            // Batch B7".
                            label = lib != null ? LabelOf(lib) : string.Join(" · ", new[] { piece.vid.Length > 0 ? "Variant " + piece.vid : "", piece.bno.Length > 0 ? "Batch " + piece.bno : "" }.Where(s => s.Length > 0));
                            // A piece whose variant/batch is not in the list cannot be prepared,
                            // so it is a problem.
                            if (lib == null)
                            {
                                problems.Add((row.Name + " " + label).Trim() + " — its batch/variant is not in the item list, so it cannot be zeroed");
                                continue;
                            }
                            // System is the current stock piece, counted is 0, so the line removes
                            // exactly that stock.
                            string err = await AddAdjustmentLineAsync(vm, lib, audit, piece.qty, 0, piece.vid, piece.bno, notes);
                            if (err != null)
                            {
                                problems.Add((row.Name + " " + label).Trim() + " — " + err);
                                continue;
                            }
                            // The verification expects a move of minus the piece: a stock of 4
                            // expects −4.
                            Expect(row.UID, row.Name, -piece.qty);
                            // Zeroed result lines carry no counter name and are marked zeroed.
                            zeroedLines.Add(ResultLine(row.UID, row.Name, label, piece.vid, piece.bno, piece.qty, 0, UnitCost(row.Item), row.Item?.Quantityin ?? "", "", true));
                        }
                    }
                }

                // Any problem stops the post before anything is written. Up to 20 are listed, with
                // a count of the rest.
                if (problems.Count > 0)
                    throw new PostFailure("Nothing was posted. Fix or remove these lines and post again:\n• " + string.Join("\n• ", problems.Take(20)) + (problems.Count > 20 ? "\n… and " + (problems.Count - 20) + " more" : ""));

                // The summary is built before the SQL, so it is the one stored with the audit.
                JObject summary = Summarize(resultLines, zeroedLines);
                summary["lines"] = new JArray(resultLines);
                summary["zeroed"] = new JArray(zeroedLines);
                summary["narration"] = notes;
                summary["postedAt"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                summary["postedBy"] = actorName;
                // Overlapping audits are listed only when there were any.
                if (overlaps.Count > 0)
                    summary["otherAudits"] = OverlapsJson(overlaps);
                if (skippedOther > 0)
                    summary["skippedOtherAudits"] = skippedOther;

                // Build the adjustment SQL through InventoryVM's own pipeline.
                string invNo = "";
                string trail = "";
                int invId = 0;
                // With no lines to adjust (all counts matched and nothing zeroed) no number is
                // taken and no adjustment SQL is built; the audit still closes.
                if (vm.Data.Count > 0)
                {
                    // Recalculates the collected lines before the SQL is generated.
                    vm.OnDataChanged();
                    (int numeric, string no) = await ZendeRix.cs.PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.StockAdjustment);
                    // The number comes from the stock adjustment counter; an id of zero or less,
                    // or a blank number, fails the post.
                    invId = numeric;
                    invNo = no;
                    if (invId <= 0 || string.IsNullOrWhiteSpace(invNo))
                        throw new PostFailure("Nothing was posted: PelbeVan could not take the next stock adjustment number. Check the database connection and post again.");
                    // The number must be on the view model before the SQL that quotes it is
                    // generated.
                    vm.invMore.InvNo = invNo;
                    // The variant, batch, inventory and header SQL, in that order, as one script.
                    string variantSql = vm.VariantStockAdjSql(invNo, Constants.PurchaseMode.StockAdjustment.ToString());
                    string batchSql = vm.GenerateBatchSql(invNo, Constants.PurchaseMode.StockAdjustment.ToString());
                    string invSql = await vm.GenerateInventorySql(invId, invNo, Constants.PurchaseMode.StockAdjustment);
                    string moreSql = vm.GenerateStockAdjustmentMoreDetailsSql(invNo);
                    trail = variantSql + batchSql + "\n" + invSql + "\n" + moreSql;
                }
                // Empty when nothing was adjusted.
                summary["adjustmentNo"] = invNo;

                // The log says "closed" with no adjustment, or names the adjustment and its line
                // count.
                string logDetail = invNo.Length == 0
                    ? "Closed — every count matched, nothing to adjust"
                    : "Posted as stock adjustment " + invNo + " (" + vm.Data.Count + " line" + (vm.Data.Count == 1 ? "" : "s") + ")";
                JObject entry = LogEntry("posted", actorId, actorName, logDetail);
                // Marks the audit Posted with the adjustment number, closer and close time,
                // appends the log entry, stores the summary as $.result and clears postError. It
                // has no status condition; it runs in the same ExecTransactionAsync call as the
                // adjustment SQL and the verification.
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
                // After the transaction call returns, every stock cache is dropped so the next
                // read shows the adjusted stock.
                if (vm.Data.Count > 0)
                {
                    // Clears the snapshots of every scope, not only this one.
                    _bulkStock.Clear();
                    cs.PelbeVanItemHelper.InvalidateLiveStockCache();
                    // A failed reload of the view model's stock is ignored.
                    try { await vm.ReloadStockAvailable(); } catch { }
                    // The user log records the adjustment number and total.
                    cs.PelbeVanItemHelper.InsertUserLogs(invNo, vm.invMore.Total, Constants.PurchaseMode.StockAdjustment.ToString(), "inventory", Constants.PurchaseMode.StockAdjustment.ToString());
                }
            }
            catch (Exception ex)
            {
                // A PostFailure message is shown as it is; any other exception gets a prefix
                // saying nothing was adjusted.
                string why = ex is PostFailure ? ex.Message : "Posting failed — nothing was adjusted: " + ex.Message;
                // Back to Open so the audit can be fixed and posted again.
                try
                {
                    // The full exception text is kept only for unexpected failures, cut to 4000
                    // characters.
                    string detail = ex is PostFailure ? "" : ex.ToString();
                    if (detail.Length > 4000) detail = detail.Substring(0, 4000);
                    // Back to Open only if the audit is still Posting, so a status written by
                    // anything else stays.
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
            // Reads on the posting connection and transaction, so it sees the rows the script just
            // wrote.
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
            // The quantities the adjustment holds, per uid, under this number and the
            // StockAdjustment mode.
            Dictionary<string, double> actual = (await QueryInTxAsync("SELECT `uid`, SUM(`Qty`) AS `q` FROM `inventory` WHERE `InvNo`='" + no + "' AND `Mode`='StockAdjustment' GROUP BY `uid`;", r2 => (S(r2, "uid"), D(r2, "q")))).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);

            var problems = new List<string>();
            foreach ((string uid, double want) in expected)
            {
                // A net move within Eps is not expected in the adjustment.
                if (Math.Abs(want) < Eps) continue; // rounds to nothing — deliberately dropped
                double got = actual.GetValueOrDefault(uid);
                // Each expected item must match within 0.0001: expected −2 and found −2 passes,
                // found −1 adds a problem.
                if (Math.Abs(got - want) > 0.0001)
                    problems.Add(names.GetValueOrDefault(uid, uid) + " — should move " + N(want) + ", the adjustment holds " + N(got));
            }
            // Any adjustment line the audit never asked for.
            foreach ((string uid, double got) in actual)
                if (Math.Abs(got) > 0.0001 && Math.Abs(expected.GetValueOrDefault(uid)) < Eps)
                    problems.Add("item " + uid + " — not in this audit, yet the adjustment moves " + N(got));
            // No rows at all while moves were expected gets its own message.
            if (actual.Count == 0 && expected.Values.Any(q => Math.Abs(q) >= Eps))
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " was written but no lines reached the database. Post again; if it repeats, the stock adjustment save is failing.");
            // Up to 20 mismatches are listed, with a count of the rest.
            if (problems.Count > 0)
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " did not come out as the audit counted it:\n• " + string.Join("\n• ", problems.Take(20)) + (problems.Count > 20 ? "\n… and " + (problems.Count - 20) + " more" : "") + "\nPost again; if it repeats, report it with this message.");

            // Exactly one header row must exist under this number; none or two fail the post.
            int headerRows = (await QueryInTxAsync("SELECT COUNT(*) AS `n` FROM `moredetails` WHERE `RefNo`='" + no + "' AND `Table`='inventory' AND `mode`='StockAdjustment';", r2 => Convert.ToInt32(((DbDataReader)r2)["n"], CultureInfo.InvariantCulture))).FirstOrDefault();
            if (headerRows != 1)
                throw new PostFailure("Nothing was posted: stock adjustment " + invNo + " was written without its header. Post again.");
            // The counter row is picked by the branch-scoped counter preference.
            string pref = Es(cs.PelbeVanBranchScope.CounterPref(Constants.VoucherRefMode.stockadjust));
            List<double> counter = await QueryInTxAsync("SELECT `stockadjust` AS `c` FROM `invoiceno` WHERE `global_pref`='" + pref + "' LIMIT 1;", r2 => D(r2, "c"));
            // A counter that is missing or below the number taken means the number came from
            // another database.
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
            // The line is prepared in vm.tempData at the audit's location.
            InventoryData seed = await PrepareLineAsync(vm, lib, audit);
            // The prepared line must be for the same batch/variant that was counted.
            bool rightRow = VariantIdOf(seed) == variantId && BatchNoOf(seed) == batchNo;
            // A shallow copy is what goes into the adjustment, since the next call prepares its
            // line in the same tempData.
            InventoryData line = seed.ShallowCopy();
            seed.Dispose();
            seed.AllowCalcs = true;
            // A line that settled on another variant/batch than the counted one is refused instead
            // of posted against the wrong stock.
            if (!rightRow)
                return "PelbeVan would post it against a different batch/variant than the one counted";
            // PurchaseStock is the system quantity, ActualQty the counted one; the resulting
            // PurchaseQty must equal the audit's delta.
            line.PurchaseStock = system;
            // The counted quantity; the line then works out PurchaseQty from the two.
            line.ActualQty = counted;
            double newInv = counted - system;
            // The line's own PurchaseQty must equal the delta to within 0.000001. Example: system
            // 10 and counted 7 need −3.
            if (Math.Abs(line.PurchaseQty - newInv) > 0.000001)
                return "the adjustment worked out as " + N(line.PurchaseQty) + " instead of " + N(newInv);
            // A variant line gets exactly one variant entry, its own VIdx with the adjusted
            // quantity.
            if (line.InvDataMore.HasVariant)
            {
                line.itemVariant.Variants.Clear();
                line.itemVariant.AddVariants(new PurchaseVariants
                {
                    idx = line.InvDataMore.VIdx,
                    Qty = line.PurchaseQty
                });
            }
            // Each line carries the same narration as the adjustment.
            line.Notes = notes;
            vm.Data.Add(line);
            return null;
        }


        /// <summary>Run one API call from the desktop with the desktop login's stock powers and
        /// identity.</summary>
        public static Task<(int code, string body)> DesktopAsync(string method, string path, string query = "", object body = null)
        {
            // The desktop login's stock flags; a missing flag denies, except that narration then
            // counts as required.
            var stk = Models.Sealed.PelbevanPref._runtime.AccessLimit?.stock;
            var powers = new AuditPowers(
                stk?.StkAdjstmntBtn ?? false,
                stk?.ShowBuyingPrice ?? false,
                stk?.NarrationMandatory ?? true,
                stk?.EditItem ?? false);
            (string actorId, string actorName) = DesktopActor();
            // A null body becomes the empty string, which ParseBody reads as {}.
            string json = body == null ? "" : JsonConvert.SerializeObject(body);
            // Split the same way HostAsync does, so the routing in HandleAsync sees the same
            // segments.
            string[] seg = path.Trim('/').Split('/');
            // Task.Run gives the request its own execution context, so the AsyncLocal set inside
            // never leaks back into the desktop caller's.
            return Task.Run(async () =>
            {
                _desktopPowers.Value = powers;
                return await HandleAsync(method, path, seg, query, json, actorId, actorName);
            });
        }


        private static (string id, string name) DesktopActor()
        {
            // The running login supplies the name; the settings supply the staff id.
            var login = Models.Sealed.PelbevanPref._runtime.LoginData;
            string staffId = Models.SettingsModel._PelbevanSet?.staff_id ?? "";
            // A blank staff id, or "---", becomes "login" plus the user id: user 3 gives "login3".
            string actorId = string.IsNullOrWhiteSpace(staffId) || staffId == "---" ? "login" + login?.userId : staffId;
            string actorName = login?.staff_name ?? "";
            // An empty staff name is shown as "PelbeVan".
            return (actorId, string.IsNullOrWhiteSpace(actorName) ? "PelbeVan" : actorName);
        }


        /// <summary>Is the goods-receipt menu among this login's PelbeVan Web menus? Admins always
        /// may receive.</summary>
        private async static Task<bool> CanReceiveAsync(string staffId)
        {
            // A missing login or any failure gives false.
            try
            {
                // The LEFT JOIN still returns a login whose power has no row, with empty menus.
                List<(string power, string menus)> rows = await QueryAsync("SELECT l.`staff_power` AS `power`, COALESCE(p.`deatails`,'') AS `menus` FROM `login` l LEFT JOIN `powers` p ON p.`power`=l.`staff_power` WHERE l.`staff_id`='" + Es(staffId) + "' LIMIT 1;", r2 => (S(r2, "power"), S(r2, "menus")));
                if (rows.Count == 0)
                    return false;
                // A power named admin (any case) may always receive.
                if (string.Equals(rows[0].power, "admin", StringComparison.OrdinalIgnoreCase))
                    return true;
                // The menus column is read as a JSON array; only integer entries are compared with
                // the goods-receipt menu id.
                return JArray.Parse(string.IsNullOrWhiteSpace(rows[0].menus) ? "[]" : rows[0].menus).Any(t => t.Type == JTokenType.Integer && t.Value<int>() == GrnMenuId);
            }
            catch { return false; }
        }


        /// <summary>GRN endpoints of the web app.</summary>
        private async static Task<(int code, string body)> HandleGrnAsync(string method, string path, string query, string body, string actorId, string actorName)
        {
            // Listing is open to everyone; sources, draft and save check CanReceiveAsync
            // themselves.
            if (method == "GET" && path == "/v1/grn") return await GrnListEndpoint(actorId);
            if (method == "GET" && path == "/v1/grn/sources") return await GrnSourcesEndpoint(actorId);
            if (method == "GET" && path == "/v1/grn/suppliers") return await GrnSuppliersEndpoint(query);
            if (method == "GET" && path == "/v1/grn/draft") return await GrnDraftEndpoint(query, actorId);
            // Lookup is synchronous and needs no permission.
            if (method == "GET" && path == "/v1/grn/lookup") return GrnLookupEndpoint(query);
            if (method == "POST" && path == "/v1/grn") return await GrnSaveEndpoint(body, actorId, actorName);
            // Any other goods-receipt path gives 404.
            return Err(404, "Unknown endpoint " + path);
        }


        /// <summary>Run work on the UI thread and hand its result (or failure) back through a task
        /// that gives up after two minutes.</summary>
        private static Task<T> OnUiThreadAsync<T>(Func<Task<T>> work)
        {
            // Continuations resume on the thread pool, not on the UI thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Errors thrown while queueing the work fail the task instead of leaving the caller.
            try
            {
                cs.UiThreadBridge.InvokeOnUiThread(async () =>
                {
                    // The work's result or exception is handed over through the completion source.
                    try { done.TrySetResult(await work()); }
                    catch (Exception ex) { done.TrySetException(ex); }
                });
            }
            catch (Exception ex) { done.TrySetException(ex); }
            // WaitAsync gives up after 120 s with a TimeoutException; the UI work itself is not
            // cancelled.
            return done.Task.WaitAsync(TimeSpan.FromSeconds(120));
        }


        /// <summary>GET /v1/grn — goods-receipt list (Disabled hidden) + whether this login may
        /// receive stock (its PelbeVan Web menus include the goods-receipt menu).</summary>
        private async static Task<(int, string)> GrnListEndpoint(string actorId)
        {
            // Tells the client whether to offer the receive actions.
            bool canReceive = await CanReceiveAsync(actorId);
            // One row per goods-receipt number, Disabled ones left out, newest 60. The purchase
            // reference comes from the line JSON and the order number from the latest header's
            // PrevInv.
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
            // The rows serialise as named tuple fields.
            return Ok(new { canReceive, grns });
        }


        // ---- LPO (purchase order) receiving --------------------------------------------------

        // LIVE = not Disabled. Received = UpdatedQty.
        private static string Plural(int n, string word) => n + " " + word + (n == 1 ? "" : "s");


        /// <summary>
        /// A row is live when its moredetails is not valid JSON or its Status is not Disabled;
        /// alias "l." gives l.`moredetails`.
        /// </summary>
        private static string LpoLiveWhere(string alias = "") => "(NOT JSON_VALID(" + alias + "`moredetails`) OR COALESCE(" + alias + "`moredetails`->>'$.Status','') != 'Disabled')";

        /// <summary>
        /// The received quantity from the JSON UpdatedQty, 0 when it is missing or the JSON is
        /// invalid, as a decimal.
        /// </summary>
        private static string LpoReceivedExpr(string alias = "") => "CAST(COALESCE(CASE WHEN JSON_VALID(" + alias + "`moredetails`) THEN " + alias + "`moredetails`->>'$.UpdatedQty' END,'0') AS DECIMAL(18,4))";

    /// <summary>
    /// Lists the purchases and purchase orders that still have something due.
    /// </summary>
    private static async Task<(int, string)> GrnSourcesEndpoint(string? actorId)
    {
        // Refused with 403 unless the login may receive.
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);

        // Purchases come from the desktop helper on the UI thread; the double-spaced separators of
        // their labels are narrowed.
        var purchases = (await OnUiThreadAsync(PelbeVanInventoryHelper.LoadPurchasesAwaitingGrnAsync))
            .Select(p => new { id = p.InvNo, title = p.Title.Replace("  ·  ", " · "), subtitle = p.Subtitle.Replace("  ·  ", " · ") }).ToList();

        // Orders with more than 0.0001 due in all. Example: ordered 10, received 4 gives 6 due;
        // open counts the lines that still have a quantity due.
        var orders = await PwaApiServer.QueryAsync(
            "SELECT `InvNo`, MAX(`Supplier`) AS `supplier`, DATE_FORMAT(MAX(`Date`),'%Y-%m-%d') AS `date`, " +
            $"SUM(GREATEST(`Qty` - {LpoReceivedExpr()},0)) AS `due`, SUM(CASE WHEN `Qty` - {LpoReceivedExpr()} > 0.0001 THEN 1 ELSE 0 END) AS `open` " +
            "FROM `lpo` WHERE " + LpoLiveWhere() + " GROUP BY `InvNo` HAVING `due` > 0.0001 ORDER BY MAX(`Date`) DESC LIMIT 200;",
            r => new
            {
                id = PwaApiServer.S(r, "InvNo"),
                title = PwaApiServer.S(r, "InvNo") + " · " + PwaApiServer.S(r, "supplier"),
                subtitle = $"{PwaApiServer.S(r, "date")} · {Plural(Convert.ToInt32(r["open"], CultureInfo.InvariantCulture), "line")} · {Math.Round(PwaApiServer.D(r, "due"), 3)} still due"
            });

        return Ok(new { purchases, orders });
    }


    /// <summary>
    /// Live suppliers with an id, scoped to the branch, sorted by name.
    /// </summary>
    private static async Task<List<GrnSupplierRow>> ActiveSuppliersAsync()
    {
        var rows = await PwaApiServer.QueryAsync(
            "SELECT `SupplierId`, `Supplier`, COALESCE(`SupplierMob`,'') AS `phone` FROM `supplier` " +
            "WHERE COALESCE(`status`,'') != 'Disabled' AND COALESCE(`SupplierId`,'') != ''" +
            PelbeVanBranchScope.MasterAnd("suppliers", "`outlet_id`") + " ORDER BY `Supplier`;",
            r => new GrnSupplierRow(PwaApiServer.S(r, "SupplierId"), PwaApiServer.S(r, "Supplier"), PwaApiServer.S(r, "phone")));
        // A row with id "-5" named Local Purchase goes first.
        rows.Insert(0, new GrnSupplierRow("-5", "Local Purchase", "")); // local purchase, pinned first
        return rows;
    }


    /// <summary>
    /// A supplier matches when its name or phone contains the query, case-insensitively.
    /// </summary>
    private static async Task<(int, string)> GrnSuppliersEndpoint(string? query)
    {
        var q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Trim();
        // At most 40 suppliers.
        var rows = (await ActiveSuppliersAsync())
            .Where(s => q.Length == 0 || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Phone.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Take(40)
            .Select(s => new { id = s.Id, name = s.Name, phone = s.Phone })
            .ToList();
        return Ok(rows);
    }


    // ---- GRN draft loading ------------------------------------------------

    private static async Task<(string Supplier, string SupplierId, List<DraftLine> Lines)?> PurchaseDraftAsync(string refNo)
    {
        // Loads the purchase through the desktop helper on the UI thread; null or no data means
        // nothing to receive.
        var note = await OnUiThreadAsync(() => PelbeVanInventoryHelper.LoadPurchaseForGrnAsync(refNo));
        if (note?.Data == null) return null;
        var items = ItemsByUid(SearchList());
        // The key is uid|location|batch, the same form BuildPurchaseReceiptAsync looks up, so the
        // client must send it back unchanged.
        var lines = note.Data.Select(i => new DraftLine(
            $"{i.uid}|{i.moredetails?.LocationId ?? ""}|{i.moredetails?.GrnBatchNo ?? ""}",
            i.uid, i.NewItemname, i.UpdatedQty, i.Quantityin ?? "", i.barcodeD ?? "",
            ImageUrl(items.GetValueOrDefault(i.uid)), i.moredetails?.LocationId ?? "", i.moredetails?.GrnBatchNo ?? "")).ToList();
        return (note.Supplier ?? "", note.SupplierId ?? "", lines);
    }


    private static async Task<(string Supplier, string SupplierId, List<DraftLine> Lines)?> OrderDraftAsync(string refNo)
    {
        // One row per item of the order, with live rows only: ordered and received totals, first
        // supplier and supplier id.
        var rows = await PwaApiServer.QueryAsync(
            "SELECT `uid`, MAX(`Itemname`) AS `name`, MAX(`Supplier`) AS `supplier`, " +
            "MAX(COALESCE(NULLIF(`SupplierId`,''), CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.suppId' END, '')) AS `supplierId`, " +
            $"SUM(`Qty`) AS `ordered`, SUM({LpoReceivedExpr()}) AS `received` " +
            $"FROM `lpo` WHERE `InvNo`='{PwaApiServer.Es(refNo)}' AND {LpoLiveWhere()} GROUP BY `uid` ORDER BY MIN(`slno`), `uid`;",
            r => (uid: PwaApiServer.S(r, "uid"), name: PwaApiServer.S(r, "name"), supplier: PwaApiServer.S(r, "supplier"),
                  supplierId: PwaApiServer.S(r, "supplierId"), ordered: PwaApiServer.D(r, "ordered"), received: PwaApiServer.D(r, "received")));
        // No live lines means nothing to draft.
        if (rows.Count == 0) return null;

        var items = ItemsByUid(SearchList());
        // Due is ordered minus received, rounded to 4 places; items with 0.0001 or less due are
        // dropped.
        var lines = rows.Select(r => new { r, due = Math.Round(r.ordered - r.received, 4) })
                        .Where(x => x.due > 0.0001)
                        .Select(x =>
                        {
                            var item = items.GetValueOrDefault(x.r.uid);
                            // The key is just the uid, which BuildOrderReceiptAsync reads.
                            return new DraftLine(x.r.uid, x.r.uid, x.r.name, x.due, item?.Quantityin ?? "", item?.code ?? "", ImageUrl(item), "", "");
                        })
                        .ToList();
        // An order with nothing due gives null, the same as a missing one.
        return lines.Count == 0 ? null : (rows[0].supplier, rows[0].supplierId, lines);
    }


    /// <summary>
    /// Builds the receiving draft of one document; only "purchase" and "order" sources are known.
    /// </summary>
    private static async Task<(int, string)> GrnDraftEndpoint(string? query, string? actorId)
    {
        // Refused with 403 unless the login may receive.
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);
        var source = (PwaApiServer.GetQueryParam(query, "source") ?? "").Trim();
        var refNo = (PwaApiServer.GetQueryParam(query, "ref") ?? "").Trim();

        var draft = source switch
        {
            "purchase" => await PurchaseDraftAsync(refNo),
            "order" => await OrderDraftAsync(refNo),
            _ => null
        };
        // An unknown source, an unknown document and a fully received one all give 404.
        if (draft == null) return PwaApiServer.Err(404, "Nothing is left to receive on that document.");

        return Ok(new
        {
            source,
            refNo,
            supplier = draft.Value.Supplier,
            supplierId = draft.Value.SupplierId,
            lines = draft.Value.Lines.Select(l => new { key = l.Key, uid = l.Uid, name = l.Name, due = l.Due, unit = l.Unit, code = l.Code, imageUrl = l.ImageUrl })
        });
    }


    /// <summary>
    /// Resolves a scanned code to stock items for the goods-receipt screen.
    /// </summary>
    private static (int, string) GrnLookupEndpoint(string? query)
    {
        var library = SearchList();
        // Without the item list no code resolves, so the answer is 503.
        if (library.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
        var code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
        if (code.Length == 0) return PwaApiServer.Err(400, "Scan a barcode.");
        // Targets of ResolveCode reduced to their stock items, one per item UID.
        var matches = ResolveCode(code, library).Select(t => t.Item1.Item).Where(IsStockItem)
                          .GroupBy(i => i.uidx).Select(g => g.First())
                          .Select(i => new { uid = i.uidx, name = i.Name, code = i.code ?? "", unit = i.Quantityin ?? "", imageUrl = ImageUrl(i) })
                          .ToList();
        return Ok(new { code, items = matches });
    }


    // ---- GRN save ---------------------------------------------------------

    private static async Task<(int, string)> GrnSaveEndpoint(string? body, string? actorId, string? actorName)
    {
        // Refused with 403 unless the login may receive.
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);
        // View-only mode blocks the save.
        if (PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403, "This PelbeVan is in view-only mode.");
        var library = SearchList();
        if (library.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);

        var req = ParseBody(body);
        // A missing source means a receipt without a document.
        var source = ((string?)req["source"] ?? "none").Trim();
        var refNo = ((string?)req["ref"] ?? "").Trim();
        var supplierId = ((string?)req["supplierId"] ?? "").Trim();

        // What was actually scanned this visit. Two lines with the same key
        // add together.
        var wanted = new Dictionary<string, double>(StringComparer.Ordinal);
        // Lines missing from the body or not objects are skipped.
        foreach (var line in (req["lines"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Falls back to uid when key is absent.
            var key = ((string?)line["key"] ?? (string?)line["uid"] ?? "").Trim();
            var token = line["qty"];
            // Only JSON numbers; anything else is NaN and refused below.
            var qty = token is { Type: JTokenType.Float or JTokenType.Integer } ? token.Value<double>() : double.NaN;
            // A line without a key is skipped before its quantity is checked.
            if (key.Length == 0) continue;
            // One bad quantity refuses the whole receipt.
            if (double.IsNaN(qty) || double.IsInfinity(qty) || qty < 0 || qty > 1_000_000_000)
                return PwaApiServer.Err(400, "Enter a valid quantity on every line.");
            // Two lines with the same key add up: 2 and 3 give 5.
            wanted[key] = wanted.GetValueOrDefault(key) + qty;
        }
        // At least one quantity above Eps is needed.
        if (!wanted.Values.Any(q => q > Eps))
            return PwaApiServer.Err(400, "Nothing was received — enter at least one quantity.");

        string? error;
        InvetoryList? note;
        (note, error) = source switch
        {
            "purchase" => await BuildPurchaseReceiptAsync(refNo, wanted),
            "order" => await BuildOrderReceiptAsync(refNo, wanted),
            "none" => (await ActiveSuppliersAsync()).FirstOrDefault(s => s.Id == supplierId) is { } s
                    ? BuildStandaloneReceipt(s, wanted, library)
                    : (null, "Choose the supplier."),
            _ => (null, "Unknown source.")
        };
        // A build error answers 400 with its message.
        if (error != null) return PwaApiServer.Err(400, error);

        // The receipt is dated now and not printed.
        note!.Date = DateTime.Now;
        note.PrintPurchase = false;
        // Only active lines (quantity above Eps) go into the answer's counts.
        var receivedLines = note.Data!.Where(x => x.IsActiveItem).ToList();
        var lineCount = receivedLines.Count;
        var totalQty = receivedLines.Sum(x => x.UpdatedQty);
        // The first active uid, used below to find the saved receipt.
        var firstUid = receivedLines.FirstOrDefault()?.uid ?? "";

        // PelbeVan's save guard is a plain static bool on the UI thread: two PWA
        // requests could pass the check together, so the request itself is
        // queued here and the helper's own check stays as the backstop.
        await _grnSaveLock.WaitAsync();
        try
        {
            // The highest header id before saving; the new receipt's header must lie above it.
            var before = await PwaApiServer.ScalarAsync("SELECT COALESCE(MAX(`id`),0) FROM `moredetails`;");
            var busy = false;
            var saved = await OnUiThreadAsync(() =>
            {
                // The desktop helper's saving flag is checked on the UI thread; when it is set
                // this save stops without saving.
                if (PelbeVanInventoryHelper.IsSavingGR) { busy = true; return Task.FromResult(false); }
                return PelbeVanInventoryHelper.SaveGoodsReceipt(note, false);
            });
            // Busy answers 409 so the client can try again.
            if (busy) return PwaApiServer.Err(409, "PelbeVan is saving another goods receipt right now — try again in a moment.");
            if (!saved) return PwaApiServer.Err(500, "The goods receipt could not be saved — see the message on the PelbeVan PC.");

            // Stock just moved — drop either cache so the next read is live.
            _bulkStock.Clear();
            // The live stock cache of the desktop helper is dropped too.
            PelbeVanItemHelper.InvalidateLiveStockCache(null);

            // SaveGoodsReceipt returns no refno, so it is read back: the newest
            // goods receipt saved after the id seen before saving that holds
            // the first saved uid.
            var refNoOut = await PwaApiServer.ScalarAsync(
                "SELECT m.`RefNo` FROM `moredetails` m WHERE m.`Table`='goodsreceipt' " +
                $"AND m.`id` > {ZendeRixHelper.ConvertToInt(before)} " +
                "AND EXISTS (SELECT 1 FROM `goodsreceipt` g WHERE g.`InvNo`=m.`RefNo` AND g.`uid`='" + PwaApiServer.Es(firstUid) + "') ORDER BY m.`id` DESC LIMIT 1;");
            // refNo may be empty if the read-back finds no header.
            return Ok(new { refNo = refNoOut, lineCount, totalQty, by = actorName });
        }
        finally { _grnSaveLock.Release(); }
    }


    /// <summary>
    /// Copies the scanned quantities onto the loaded purchase, checking each line against what is
    /// still due.
    /// </summary>
    private static async Task<(InvetoryList? Note, string? Error)> BuildPurchaseReceiptAsync(string refNo, Dictionary<string, double> wanted)
    {
        // The purchase is loaded fresh through the desktop helper on the UI thread.
        var original = await OnUiThreadAsync(() => PelbeVanInventoryHelper.LoadPurchaseForGrnAsync(refNo));
        if (original?.Data == null || original.Data.Count == 0)
            return (null, "Nothing is left to receive on that purchase.");

        foreach (var line in original.Data)
        {
            // The same uid|location|batch key the draft sent to the client.
            var key = $"{line.uid}|{line.moredetails?.LocationId ?? ""}|{line.moredetails?.GrnBatchNo ?? ""}";
            // A line the client did not send gets 0 and becomes inactive; wanted keys that match
            // no line are ignored.
            var got = wanted.GetValueOrDefault(key);
            // A purchase caps its lines at what is still due — receiving more
            // is a different document.
            if (got > line.UpdatedQty + Eps)
                return (null, $"{line.NewItemname}: only {Math.Round(line.UpdatedQty, 3)} is still due on {refNo}. Receive the extra separately, without a document.");
            // Sets both quantities and recalculates the line.
            SetReceived(line, got);
        }
        return (original, null);
    }


    /// <summary>
    /// Builds a receipt against a purchase order, capped per item at the due from OrderDraftAsync.
    /// </summary>
    private static async Task<(InvetoryList? Note, string? Error)> BuildOrderReceiptAsync(string refNo, Dictionary<string, double> wanted)
    {
        // The same due figures the draft endpoint showed.
        var draft = await OrderDraftAsync(refNo);
        if (draft == null) return (null, "Nothing is left to receive on that purchase order.");

        // PelbeVan's own goods-receipt machinery reads the purchase order itself;
        // it is pointed at a throwaway note so this request never touches the
        // UI thread's screen.
        var due = draft.Value.Lines.ToDictionary(l => l.Uid, l => l.Due, StringComparer.Ordinal);
        // A scratch list holding only the order number and supplier id is what the desktop helper
        // fills.
        var scratch = new InvetoryList { InvNo = refNo, SupplierId = draft.Value.SupplierId, Data = new ObservableCollection<InvetoryItem>() };
        // The desktop helper reads the order into the scratch list on the UI thread.
        await OnUiThreadAsync(async () =>
        {
            await PelbeVanInventoryHelper.PurchaseItemSelect(scratch, false, "", PurchasePipelineMode.PurchaseOrder);
            return true;
        });
        // Nothing read back means the order could not be read.
        if (scratch.Data == null || scratch.Data.Count == 0)
            return (null, "That purchase order could not be read.");

        // Marks the note as converted from this order.
        scratch._invetorymore.PrevInv = refNo;
        scratch._invetorymore.IsConvertBill = true;
        scratch.Supplier = draft.Value.Supplier;
        scratch.SupplierId = draft.Value.SupplierId;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in scratch.Data)
        {
            // Only the first line of an item takes the scanned quantity; later lines of the same
            // item get 0.
            var got = seen.Add(line.uid) ? wanted.GetValueOrDefault(line.uid) : 0;
            // Each item is capped at its whole due from OrderDraftAsync; a
            // repeated line for the same item receives nothing more.
            if (got > due.GetValueOrDefault(line.uid) + Eps)
                return (null, $"{line.NewItemname}: only {Math.Round(due.GetValueOrDefault(line.uid), 3)} is still due on {refNo}. Receive the extra separately, without a document.");
            // The received markers copied from the order are cleared before the new quantity is
            // set.
            if (line.moredetails != null)
            {
                line.moredetails.Status = "";
                line.moredetails.UpdatedQty = 0;
                line.moredetails.ActualQty = 0;
            }
            // Inactive when nothing was scanned for the item.
            SetReceived(line, got);
        }
        return (scratch, null);
    }

        // ───── GRN ─────

        private static (InvetoryList? list, string? error) BuildStandaloneReceipt(GrnSupplierRow supplier,
            Dictionary<string, double> wanted,
            ItemsSearchLibrary[] list)
        {
            // Items are found by UID, because a receipt without a document takes its keys as UIDs.
            var byUid = ItemsByUid(list);
            // A fresh note for the chosen supplier.
            var grn = new InvetoryList
            {
                Data = new System.Collections.ObjectModel.ObservableCollection<InvetoryItem>(),
                Supplier = supplier.Name,
                SupplierId = supplier.Id,
            };

            int slNo = 1;
            // Each scanned uid with its summed quantity; the serial number counts only the lines
            // added.
            foreach (var (uid, qty) in wanted)
            {
                // Zero quantities are skipped.
                if (qty <= Eps) continue;
                // Any unknown or non-stock uid refuses the whole receipt.
                if (!byUid.TryGetValue(uid, out ItemsMain? item) || !IsStockItem(item))
                    return (null, $"Item {uid} is not a stock item in PelbeVan.");

                // The line is filled from the item's prices and tax, with the selling price incl.
                // tax worked out at its VAT.
                var row = new InvetoryItem
                {
                    SearchItems = false, // no double-lookup when we fill Itemuid directly below
                    IsActiveItem = true,
                    SlNo = slNo++,
                    uid = item.uidx,
                    Itemuid = item.uidx,
                    Itemname = item.Name,
                    NewItemname = item.Name,
                    Tax = item.VAT,
                    BuyingPriceDummy = item.BuyingPrice,
                    ItemSellingPrice = item.SellingPrice,
                    ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT, true),
                    MRP = item.MRP,
                    Supplier = supplier.Name,
                    SupplierId = supplier.Id,
                    barcodeD = item.code ?? "",
                    Quantityin = item.Quantityin ?? "",
                    UpdatedQty = qty,
                    Qty = qty,
                };
                // SearchItems is turned back on only after the fields are set.
                row.SearchItems = true;
                // Recalculates the line from the fields just set.
                row.ChengeAll();
                grn.Data.Add(row);
            }

            // Nothing left after skipping zeros is an error.
            return grn.Data.Count == 0
                ? (null, "Nothing was received.")
                : (grn, null);
        }


        /// <summary>
        /// Marks a line received by the given quantity.
        /// </summary>
        private static void SetReceived(InvetoryItem item, double qty)
        {
            // A quantity of Eps or less makes the line inactive, so it is not received.
            item.IsActiveItem = qty > Eps;
            item.Qty = qty;
            item.UpdatedQty = qty;
            // Recalculates the line after the quantities change.
            item.ChengeAll();
        }


        // ───── Routing ─────

        public static async Task<(int status, string body)> HostAsync(string method, string path, string query,
            string body, HostCaller caller)
        {
            // A host request must run inside a pushed host scope.
            if (PelbevanPref.HostScopeKey == null)
                throw new InvalidOperationException(
                    "PwaStockAuditApi.HostAsync needs a host scope (PelbevanPref.PushHostOverrides with a ScopeKey).");

            // The caller's powers go into the AsyncLocal. HostAsync is async, so the value flows
            // into HandleAsync but does not leak back to the caller's context.
            _desktopPowers.Value = new AuditPowers(caller.CanPost, caller.ShowCost, caller.NarrationMandatory,
                caller.CanCreateItem);

            // "/v1/audits/3" gives ["v1","audits","3"].
            var seg = path.Trim('/').Split('/');
            // A null body becomes "".
            return await HandleAsync(method, path, seg, query, body ?? "", caller.ActorId, caller.ActorName);
        }


        /// <summary>
        /// True only on a desktop request that works on an outlet's item list, when the catalogue
        /// reload must rebuild that list too.
        /// </summary>
        private static bool OnOutletItemList => PelbevanPref.HostScopeKey == null && PelbevanPref.ItemListOverride != null;


        /// <summary>Cheap change check over the items, the variants and the batches tables.</summary>
        private static async Task<string> ItemWatermarkAsync()
            => await PwaApiServer.ScalarAsync(
                   "SELECT CONCAT_WS('|', (SELECT COUNT(*) FROM `items`), (SELECT COALESCE(MAX(`last_updated`),0) FROM `items`), (SELECT COUNT(*) FROM `itemvariant`), (SELECT COALESCE(MAX(`id`),0) FROM `itemvariant`), (SELECT COUNT(*) FROM `batches`));") ??
               "";


        // ───── Item prices tab ─────
        // GET endpoints only: look a code up, search by text, then for the item show its prices,
        // the variant blocks, the packing (UOM) blocks, the cost and the stock by location / variant / batch.

        private static async Task<(int, string)> HandlePriceAsync(string method, string path, string[] seg, string query,
            string actorId)
        {
            // The price tab answers GET only, anything else 405.
            if (method != "GET") return PwaApiServer.Err(405, "Method not allowed.");
            if (path == "/v1/price/lookup") return PriceLookupEndpoint(query);
            if (path == "/v1/price/search") return PriceSearchEndpoint(query);
            // /v1/price/items/{ref} with the reference URL-unescaped.
            if (seg.Length == 4 && seg[2] == "items") return await PriceDetailEndpoint(Uri.UnescapeDataString(seg[3]), query, actorId);
            return PwaApiServer.Err(404, "Unknown endpoint " + path);
        }


        /// <summary>Disabled ("dis") items are never shown.</summary>
        private static bool IsSellable(ItemsMain? item) => item != null && !string.Equals(item.v, "dis", StringComparison.OrdinalIgnoreCase);


        /// <summary>Code hits among the sellable rows, tried one rule after another until one matches;
        /// at most 25, one per stock-list row.</summary>
        private static List<ItemsSearchLibrary> PriceHits(string code, ItemsSearchLibrary[] list)
        {
            // Disabled items are out before any rule.
            var sellable = list.Where(x => IsSellable(x.Item)).ToArray();
            // The row's barcode, or for rows without one the child code, case-insensitively.
            var hits = sellable.Where(x => string.Equals(x.Barcode ?? x.Child?.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
            // Then a pack's barcode, then the item code.
            if (hits.Count == 0) hits = sellable.Where(x => string.Equals(x.UOM?.BCode, code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) hits = sellable.Where(x => string.Equals(x.Item?.code, code, StringComparison.OrdinalIgnoreCase)).ToList();
            // Then an item whose MemberishCode equals the code; one hit at most.
            if (hits.Count == 0)
            {
                // Tags stamped with a memberised item's code resolve to that member.
                var member = sellable.FirstOrDefault(x => string.Equals(x.Item?.MemberishCode, code, StringComparison.OrdinalIgnoreCase));
                if (member != null) hits.Add(member);
            }
            if (hits.Count == 0)
                // The duplicated members riding a retired master, reached only by scanning the code.
                hits = sellable.Where(x => RetiredMasterDupes(x.Item, code).Contains(x)).ToList();
            if (hits.Count == 0)
                hits = list.Where(x => IsSellable(x.Item)
                                       && string.Equals(x.Barcode, code, StringComparison.OrdinalIgnoreCase)
                                       && !x.IsBatch).ToList();
            // One hit per PriceRef, at most 25.
            return hits.GroupBy(PriceRef).Select(g => g.First()).Take(25).ToList();
        }


        /// <summary>
        /// The duplicated members riding a retired master of <paramref name="item"/> under <paramref name="code"/>.
        /// This program records no retired masters, so there are none.
        /// </summary>
        private static IEnumerable<ItemsSearchLibrary> RetiredMasterDupes(ItemsMain? item, string code)
            => Enumerable.Empty<ItemsSearchLibrary>();

        /// <summary>Internal reference that is unique for every stock-list row — variants and packings share the item UID.</summary>
        private static string PriceRef(ItemsSearchLibrary lib)
            => lib.IsChild && lib.Child != null ? lib.UID + "|c|" + lib.Child.Code
             : lib.IsUOM && lib.UOM != null ? lib.UID + "|u|" + lib.UOM.BCode
             : lib.IsVariant && lib.Variant != null ? lib.UID + "|v|" + lib.Variant.VIdx.ToString(CultureInfo.InvariantCulture)
             : lib.UID;


        /// <summary>
        /// Resolves a reference "uid|kind|id" back to a row of a sellable item.
        /// </summary>
        private static ItemsSearchLibrary? FindPriceRow(ItemsSearchLibrary[] list, string uid, string kind, string id)
        {
            // Sellable rows of that UID only.
            var rows = list.Where(x => x.UID == uid && IsSellable(x.Item)).ToList();
            // c picks a child, u a pack, v a variant (a non-batch row first).
            var row = kind switch
            {
                "c" => rows.FirstOrDefault(x => x.IsChild && x.Child != null && x.Child.Code == id),
                "u" => rows.FirstOrDefault(x => x.IsUOM && x.UOM != null && x.UOM.BCode == id),
                "v" => rows.FirstOrDefault(x => x.IsVariant && !x.IsBatch && x.Variant != null && x.Variant.VIdx.ToString(CultureInfo.InvariantCulture) == id)
                       ?? rows.FirstOrDefault(x => x.IsVariant && x.Variant != null && x.Variant.VIdx.ToString(CultureInfo.InvariantCulture) == id),
                _ => null,
            };
            // An unknown kind or id falls back to the main row, then the first row that is neither
            // pack nor child.
            return row
                   ?? rows.FirstOrDefault(x => x.IsMain)
                   ?? rows.FirstOrDefault(x => !x.IsUOM && !x.IsChild);
        }


        /// <summary>The bill-priced item for a stock-list row, so every displayed price comes from one place.</summary>
        private static ItemsMain? Billed(ItemsSearchLibrary lib)
            => PelbeVanItemHelper.BarcodeLibToItem(lib, 1).Item1;


        /// <summary>
        /// Money values are rounded to 2 places.
        /// </summary>
        private static double Money(double v) => Math.Round(v, 2);


        /// <summary>
        /// A hit row's display: name and code from the billed item, price incl. cess.
        /// </summary>
        private static object PriceHitDto(ItemsSearchLibrary lib)
        {
            // Falls back to the row's own item when billing gives null.
            var billed = Billed(lib) ?? lib.Item;
            return new
            {
                value = PriceRef(lib),
                uid = lib.UID,
                name = billed.Name ?? lib.Name,
                detail = PriceRowLabel(lib),
                code = billed.code ?? "",
                unit = billed.Quantityin ?? "",
                price = Money(billed.SellingPriceIncCess),
                image = ImageUrl(lib.Item),
            };
        }


        /// <summary>The row's own sub-label — a packing's or a child's name, else the row's label.</summary>
        private static string PriceRowLabel(ItemsSearchLibrary lib)
        {
            // A pack is labelled with its unit and size: Convert 12, unit BOX, base NOS gives "BOX
            // · 12 NOS".
            if (lib.IsUOM && lib.UOM != null)
            {
                var u = lib.UOM.ToUQC ?? "";
                // A pack with Convert 1 or 0 shows only its unit.
                return lib.UOM.Convert > 0 && lib.UOM.Convert != 1
                    ? $"{u} · {lib.UOM.Convert.ToString("0.###", CultureInfo.InvariantCulture)} {lib.Item?.Quantityin ?? ""}".Trim()
                    : u;
            }

            // A child shows its own name.
            if (lib.IsChild && lib.Child != null) return lib.Child.Name ?? "";
            // Otherwise the variant/batch label.
            return LabelOf(lib);
        }


        /// <summary>Scan resolution — matching rows only, disabled items out.</summary>
        private static (int, string) PriceLookupEndpoint(string? query)
        {
            // An empty code gives 400.
            string code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
            if (code.Length == 0) return PwaApiServer.Err(400, "Scan or type a code.");
            var list = SearchList();
            // Without the item list no code resolves, so the answer is 503.
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            // The matching rows in the price-hit form.
            return Ok(new { code, hits = PriceHits(code, list).Select(PriceHitDto).ToList() });
        }


        /// <summary>Name / alias / code search — prefix matches above the substring ones, disabled items out, at most 40.</summary>
        private static (int, string) PriceSearchEndpoint(string? query)
        {
            // The same normalisation as the audit searches.
            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // An empty query returns no hits, even before the list is checked.
            if (q.Length == 0) return Ok(new { hits = Array.Empty<object>() });
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            // Prefix matches first, then by name, at most 40.
            return Ok(new
            {
                hits = MainRows(list).Where(x => IsSellable(x.Item) && x.ItemSearchCaps.Contains(q, StringComparison.Ordinal))
                    .OrderBy(x => x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(40).Select(PriceHitDto).ToList(),
            });
        }


        /// <summary>
        /// The full price card of one row: prices, variants, packs, cost for those allowed, and
        /// stock.
        /// </summary>
        private static async Task<(int, string)> PriceDetailEndpoint(string reference, string? query, string actorId)
        {
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            // At most three parts, so an id containing '|' stays whole: "U1|u|BX|2" gives
            // ["U1","u","BX|2"].
            string[] br = reference.Split('|', 3);
            // Missing parts are passed as "", which FindPriceRow reads as the main row.
            var lib = FindPriceRow(list, br[0], br.Length > 1 ? br[1] : "", br.Length > 2 ? br[2] : "");
            // Unknown or disabled gives 404.
            if (lib?.Item == null) return PwaApiServer.Err(404, "That item is not in PelbeVan (or is disabled).");

            var item = lib.Item;
            var billed = Billed(lib) ?? item;
            var powers = await PowersForAsync(actorId);
            // Services get no stock section.
            bool isService = ItemsTypeHelper.IsServiceType(item.porc);
            double vat = billed.VAT;
            // Cess from the billed item's details, 0 when missing.
            double cess = billed.moredetails?.moreDetials?.Cess ?? 0;

            // The item's buying cost, worked out on a detached copy.
            object? cost = null;
            // Cost is computed only for staff with the cost power; otherwise it stays null.
            if (powers.ShowCost)
            {
                // The last purchase cost is loaded into a shallow copy passed through
                // DetachEvents, so it is set on the copy and not on the list's item.
                var copy = CloneEventHelper.DetachEvents(item.ShallowCopy());
                try { await copy.LoadLastPurchaseCostAsync(); } catch { }
                cost = new
                {
                    buying = Money(copy.BuyingPrice), buyingIncTax = Money(copy.BuyingPriceWtax),
                    cost = Money(copy.cost), costInc = Money(copy.CostWTax),
                    lastPurchase = Money(copy.LastPurchaseCost), lastPurchaseInc = Money(copy.LastPurchaseCostWithTax),
                };
            }

            // One entry per variant index, from non-batch variant rows.
            var variants = list.Where(x => x.UID == item.uidx && x.IsVariant && !x.IsBatch && x.Variant != null)
                .GroupBy(x => x.Variant!.VIdx).Select(g => g.First())
                .Select(x => new { value = PriceRef(x), label = x.Variant!.VName ?? "", code = x.Variant.VCode ?? "",
                    price = Money(x.VariantPriceWithTax) }).ToList();
            // One entry per pack barcode, each priced through billing.
            var packings = list.Where(x => x.UID == item.uidx && x.IsUOM && x.UOM != null)
                .GroupBy(x => x.UOM!.BCode ?? "").Select(g => g.First())
                .Select(x =>
                {
                    var bill = Billed(x) ?? item;
                    return new { value = PriceRef(x), label = PriceRowLabel(x), code = x.UOM!.BCode ?? "",
                        price = Money(bill.SellingPriceIncCess), mrp = bill.MRP };
                }).ToList();

            // Aliases, groups, brand, maker, supplier and the stock details come from the item;
            // price fields come from the billed form.
            return Ok(new
            {
                value = PriceRef(lib),
                uid = item.uidx, name = billed.Name ?? item.Name, detail = PriceRowLabel(lib),
                nick = billed.moredetails?.StockDetails?.nick ?? "",
                code = billed.code ?? "", unit = billed.Quantityin ?? "", nameAli = item.NameAli ?? "",
                category = item.Category ?? "", group1 = item.main ?? "", group2 = item.sub ?? "",
                brand = item.Brand ?? "", maker = item.company ?? "", supplier = item.Supplier ?? "",
                location = item.Location ?? "",
                colour = item.moredetails?.StockDetails?.Colour ?? "",
                pattern = item.moredetails?.StockDetails?.Pattern ?? "",
                article = item.moredetails?.StockDetails?.ArticleNo ?? "",
                part = item.moredetails?.StockDetails?.Part ?? "",
                size = billed.size ?? "", description = item.Description ?? "", image = ImageUrl(item),
                isService, currency = PelbevanPref._CurrencyList.ISO ?? "",
                vatPercentage = vat, cess,
                rates = new
                {
                    selling = Money(billed.SellingPrice), incCess = Money(billed.SellingPriceIncCess),
                    rate1 = Money(billed.SellingPrice1), rate1IncTax = Money(billed.SellingPriceWtax1),
                    rate2 = Money(billed.SellingPrice2), rate2IncTax = Money(billed.SellingPriceWtax2),
                    mrp = Money(billed.MRP),
                },
                variants, packings,
                showCost = powers.ShowCost,
                cost,
                stock = isService ? null : await PriceStockAsync(item, list),
            });
        }


        /// <summary>The item's stock by location, variant and batch, main stock first.</summary>
        private static async Task<object> PriceStockAsync(ItemsMain item, ItemsSearchLibrary[] list)
        {
            // With HideStock on, rows whose stock_actual is not positive are filtered in SQL, and
            // groups whose sum is not positive are dropped after grouping.
            string hideZero = Models.SettingsModel._PelbevanSet.HideStock ? " AND `stock_actual` > 0" : "";
            // One query for the item's stock rows in the branch's locations.
            var rows = (await PwaApiServer.QueryAsync(
                    "SELECT `loc_id`, `variant_id`, `batch_id`, `stock_in`, `stock_out` FROM `stock_available` " +
                    $"WHERE `uid`='{PwaApiServer.Es(item.uidx)}'{hideZero} " +
                    $"AND {LocationListModel.BranchStockLocCond("`loc_id`")};",
                    r => (loc: PwaApiServer.S(r, "loc_id"), variant: PwaApiServer.S(r, "variant_id"),
                        batch: PwaApiServer.S(r, "batch_id"), qtyIn: PwaApiServer.D(r, "stock_in"),
                        qtyOut: PwaApiServer.D(r, "stock_out"))))
                .Select(r => (location: PelbeVanItemHelper.GetLocalLocationName(r.loc), r.variant, r.batch, r.qtyIn, r.qtyOut))
                .GroupBy(r => (r.location, r.variant, r.batch))
                .Select(g => new
                {
                    location = g.Key.location, variant = g.Key.variant, batch = g.Key.batch,
                    unit = item.Quantityin ?? "", qty = Math.Round(g.Sum(r => r.qtyIn - r.qtyOut), 3),
                })
                .Where(r => !Models.SettingsModel._PelbevanSet.HideStock || r.qty > 0)
                .OrderBy(r => r.location == "Main Stock" ? 0 : 1).ThenBy(r => r.location).ThenBy(r => r.variant).ThenBy(r => r.batch)
                .ToList();

            // The total is the sum of the rounded rows, rounded to 3 places.
            return new { total = Math.Round(rows.Sum(r => r.qty), 3), unit = item.Quantityin ?? "", rows };
        }

        /// <summary>
        /// Lists audits created in a date range, with match counts and gains or losses.
        /// </summary>
        private static async Task<(int, string)> ReportListEndpoint(string query, string actorId)
        {
            // `?from=` / `?to=` are inclusive local dates ("yyyy-MM-dd"); the default window
            // is the last 30 days.
            DateTime? fq = ParseDay(PwaApiServer.GetQueryParam(query, "from"));
            // A missing from means 30 days before today; a missing to means today.
            DateTime from = fq ?? DateTime.Today.AddDays(-30),
                     to   = ParseDay(PwaApiServer.GetQueryParam(query, "to")) ?? DateTime.Today;
            // A reversed range is swapped instead of refused.
            if (to < from) (from, to) = (to, from);

            // Three buckets; any other value lists every status.
            string status = (PwaApiServer.GetQueryParam(query, "status") ?? "all").Trim().ToLowerInvariant();
            // open covers Open and Posting; all and any unknown value add no filter.
            string statusSql = status switch
            {
                "open"      => " AND a.`status` IN ('Open','Posting')",
                "posted"    => " AND a.`status`='Posted'",
                "cancelled" => " AND a.`status`='Cancelled'",
                _           => ""
            };

            // The caller's powers decide which quantity and cost columns are visible.
            AuditPowers powers = await PowersForAsync(actorId);

            // Newest first, capped at 2000 rows.
            List<AuditRow> audits = await PwaApiServer.QueryAsync<AuditRow>(
                $"SELECT {AuditCols} FROM `stock_audit` a " +
                $"WHERE a.`created_at` >= '{from:yyyy-MM-dd}' AND a.`created_at` < '{to.AddDays(1):yyyy-MM-dd}'" +
                statusSql +
                PelbeVanBranchScope.ReportAnd("a.`outlet_id`") +
                " ORDER BY a.`id` DESC LIMIT 2000;",
                MapAudit);

            // Line quantities for every row without a recorded result, in one statement
            // and only when there is something to count.
            List<int> postedIds = audits.Where(a => a.Status != Posted || (a.More["result"] as JObject) == null).Select(a => a.Id).ToList();
            // Lines are fetched only for audits without a stored result; none at all means no
            // query.
            List<LineQty> lines = postedIds.Count == 0 ? new List<LineQty>()
                : await PwaApiServer.QueryAsync(
                    "SELECT `audit_id`,`uid`,`system_qty`,`counted_qty` FROM `stock_audit_line` " +
                    $"WHERE `audit_id` IN ({string.Join(",", postedIds)});",
                    r => new LineQty(Convert.ToInt32(r["audit_id"], CultureInfo.InvariantCulture),
                                     PwaApiServer.S(r, "uid"),
                                     PwaApiServer.D(r, "system_qty"), PwaApiServer.D(r, "counted_qty")));
            // audit id → its lines.
            var linesBy = lines.GroupBy(l => l.AuditId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Item lookup by uid, used to value the derived gains and losses.
            var items = ItemsByUid(SearchList());

            // One row per audit, in the query's newest-first order.
            var rows = new List<object>();
            foreach (AuditRow a in audits)
            {
                // Blind audits hide figures from staff who cannot post.
                bool hideSys = HideSystem(a, powers);
                // A Posted audit with a stored result is read from that snapshot.
                bool hasResult = a.Status == Posted && (a.More["result"] as JObject) != null;
                // zeroed stays 0 unless the stored result gives one.
                int matched, over, @short, zeroed = 0;
                double qtyGain, qtyLoss, gain, loss;
                if (hasResult)
                {
                    // Posted with a recorded result: its counters and totals are read directly.
                    JObject o = (JObject)a.More["result"];
                    // A missing key reads as 0.
                    double Num(string k) => o[k]?.Value<double>() ?? 0;
                    matched = (int)Num("matched"); over = (int)Num("over");
                    @short = (int)Num("short");    zeroed = (int)Num("zeroedLines");
                    qtyGain = Num("qtyGain"); qtyLoss = Num("qtyLoss");
                    gain = Num("valueGain"); loss = Num("valueLoss");
                }
                else
                {
                    // No recorded result: derive the counts from the lines query above.
                    List<LineQty> list = linesBy.GetValueOrDefault(a.Id) ?? new List<LineQty>();
                    // Derived from the current lines; zeroed lines exist only in stored results,
                    // so zeroed stays 0 here.
                    matched  = list.Count(l => Math.Abs(l.Counted - l.System) < Eps);
                    over     = list.Count(l => l.Counted - l.System >  Eps);
                    @short   = list.Count(l => l.Counted - l.System < -Eps);
                    qtyGain  = list.Where(l => l.Counted >  l.System).Sum(l => l.Counted - l.System);
                    qtyLoss  = list.Where(l => l.Counted <  l.System).Sum(l => l.Counted - l.System);
                    // Gains and losses at today's unit cost, rounded to 2 places.
                    gain     = Math.Round(list.Where(l => l.Counted >  l.System).Sum(l => LineValue(items, l)), 2);
                    loss     = Math.Round(list.Where(l => l.Counted <  l.System).Sum(l => LineValue(items, l)), 2);
                }
                // Cost figures need the cost power and an unhidden audit.
                bool showCost = !hideSys && powers.ShowCost;
                // Counts and quantities are null on a hidden audit; money is null without cost.
                rows.Add(new { id = a.Id, no = a.No, name = a.Name, locationId = a.LocationId,
                               locationName = a.LocationName, status = a.Status, blind = a.Blind, departments = a.Departments.OrderBy(d => d).ToList(),
                               created = a.CreatedAt, createdBy = a.CreatedByName, closed = a.ClosedAt, closedBy = a.ClosedByName,
                               adjNo = a.AdjNo, lines = a.Lines, items = a.Items, scans = a.Scans,
                               costRedacted = hideSys, finance = hasResult,
                               matched = hideSys ? (int?)null : matched, over = hideSys ? (int?)null : over, @short = hideSys ? (int?)null : @short,
                               zeroedLines = hideSys ? (int?)null : zeroed,
                               qtyGain = hideSys ? (double?)null : qtyGain, qtyLoss = hideSys ? (double?)null : qtyLoss,
                               gain = showCost ? gain : (double?)null, loss = showCost ? loss : (double?)null,
                               net = showCost ? Math.Round(gain + loss, 2) : (double?)null });
            }
            // The range actually used is echoed back.
            return Ok(new { from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            canViewCost = powers.ShowCost, rows });
        }


        /// <summary>Parses a "yyyy-MM-dd" day; null when absent or malformed.</summary>
        private static DateTime? ParseDay(string s)
        {
            // Exactly yyyy-MM-dd, invariant; anything else gives null and the default applies.
            if (!DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                return null;
            // The day at midnight.
            return day;
        }


        // --------------------------------------------------------------- sessions

        private static readonly ConcurrentDictionary<string, bool> _tablesReady = new(StringComparer.Ordinal);

        /// <summary>
        /// Guards the one-time DDL across requests.
        /// </summary>
        private static readonly SemaphoreSlim _ddlLock = new(1, 1);

        /// <summary>
        /// Job key → running post task; a key in here means a post of that audit is in progress in
        /// this process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> _postJobs = new(StringComparer.Ordinal);

        /// <summary>
        /// Includes nulls, so withheld figures reach the client as explicit nulls.
        /// </summary>
        private static readonly JsonSerializerSettings WithNulls = new() { NullValueHandling = NullValueHandling.Include };


        /// <summary>
        /// Cached stock snapshots per key, with their build time; `_bulkLocks` coalesce
        /// concurrent builds of the same key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime fetched, Dictionary<string, List<StockRow>> map)> _bulkStock = new();

        /// <summary>
        /// One lock per scope, made on first use.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _bulkLocks = new(StringComparer.Ordinal);

        /// <summary>
        /// How long a stock snapshot is reused without a fresh read.
        /// </summary>
        private static readonly TimeSpan BulkStockTtl = TimeSpan.FromSeconds(60);


        /// <summary>Per-process token identifying this host and process.</summary>
        private static readonly string ThisHost = $"{Environment.MachineName}:{Environment.ProcessId}";


        // ---------------------------------------- result images

        private static readonly ConcurrentDictionary<string, (DateTime At, string Url)> _imageUrls = new(StringComparer.Ordinal);

        /// <summary>
        /// How long a resolved image URL is reused.
        /// </summary>
        private static readonly TimeSpan ImageUrlTtl = TimeSpan.FromSeconds(60);


        /// <summary>
        /// The caller's audit powers for the current request; AsyncLocal flows into
        /// awaited child calls of the same request.
        /// </summary>
        private static readonly AsyncLocal<AuditPowers> _desktopPowers = new();


        /// <summary>Serialises GRN saves.</summary>
        private static readonly SemaphoreSlim _grnSaveLock = new(1, 1);


        /// <summary>Cached item lists per outlet; builds run under one lock.</summary>
        private static readonly ConcurrentDictionary<string, OutletItems> _outletItems = new(StringComparer.Ordinal);

        /// <summary>
        /// One lock for building any outlet's list.
        /// </summary>
        private static readonly SemaphoreSlim _outletItemsLock = new(1, 1);

        /// <summary>
        /// How long an outlet list is reused before its watermark is checked again.
        /// </summary>
        private static readonly TimeSpan OutletItemsRecheck = TimeSpan.FromSeconds(30);


        /// <summary>Numeric value of a key in a JSON object; 0 when the key is absent.</summary>
        internal static double NumberOf(JObject o, string k) => o[k]?.Value<double>() ?? 0;


        // --------------------------------------------------------------- shaping

        private sealed record AuditPowers(bool CanPost, bool ShowCost, bool NarrationMandatory, bool CanCreateItem = false);


        /// <summary>
        /// One variant/batch stock figure of an item.
        /// </summary>
        private sealed record StockRow(string VariantId, string BatchNo, double Qty);


        /// <summary>
        /// An audit row as mapped by MapAudit.
        /// </summary>
        private sealed class AuditRow
        {
            public int Id;
            public int Lines;
            public int Items;
            /// <summary>
            /// A double because the summed scans arrive as a decimal.
            /// </summary>
            public double Scans;
            /// <summary>
            /// Read from moredetails on each access; missing means not blind.
            /// </summary>
            public bool Blind => More["blind"]?.Value<bool>() ?? false;
            public string No = "";
            public string Name = "";
            public string LocationId = "";
            public string LocationName = "";
            public string Status = "";
            public string CreatedBy = "";
            public string CreatedByName = "";
            public string ClosedBy = "";
            public string ClosedByName = "";
            /// <summary>
            /// Text in the form yyyy-MM-ddTHH:mm:ss, as formatted by the query.
            /// </summary>
            public string CreatedAt = "";
            public string ClosedAt = "";
            public string UpdatedAt = "";
            public string AdjNo = "";
            public JObject More = new JObject();
            /// <summary>
            /// Exact, case-sensitive department names.
            /// </summary>
            public HashSet<string> Departments = new HashSet<string>(StringComparer.Ordinal);
        }


        /// <summary>
        /// A count line as mapped by MapLine.
        /// </summary>
        private sealed class LineRow
        {
            public int Id;
            public double SystemQty;
            public double CountedQty;
            public int Scans;
            /// <summary>
            /// The uid|variant|batch key.
            /// </summary>
            public string Key = "";
            public string Uid = "";
            public string VariantId = "";
            public string BatchNo = "";
            public string ItemName = "";
            public string Label = "";
            public string Code = "";
            public string CountedBy = "";
            public string CountedByName = "";
            public string FirstAt = "";
            public string UpdatedAt = "";
            public JObject More = new JObject();
        }


        /// <summary>
        /// A failure whose message is shown to the shop as it is; other exceptions get the "nothing
        /// was adjusted" prefix.
        /// </summary>
        private sealed class PostFailure : Exception
        {
            public PostFailure(string message) : base(message)
            {
            }
        }


        /// <summary>
        /// A supplier offered on the goods-receipt screen.
        /// </summary>
        private sealed record GrnSupplierRow(string Id, string Name, string Phone);

		// Record for the value semantics; init-settable so positional
		// construction + `with` edits keep working.
		private sealed record DraftLine(string Key, string Uid, string Name, double Due, string Unit, string Code, string ImageUrl, string Location, string Batch) {
			/// <summary>
			/// Each property re-exposes its positional parameter as init-only.
			/// </summary>
			public string Key { get; init; } = Key;
			public string Uid { get; init; } = Uid;
			public string Name { get; init; } = Name;
			public double Due { get; init; } = Due;
			public string Unit { get; init; } = Unit;
			public string Code { get; init; } = Code;
			public string ImageUrl { get; init; } = ImageUrl;
			public string Location { get; init; } = Location;
			public string Batch { get; init; } = Batch;
		}


		/// <summary>
		/// What the host passes in: the caller's identity and their four powers.
		/// </summary>
		public sealed record HostCaller(string ActorId, string ActorName, bool CanPost, bool ShowCost, bool NarrationMandatory, bool CanCreateItem);


		/// <summary>
		/// A cached outlet list with the watermark it was built at and when it was last checked.
		/// </summary>
		private sealed record OutletItems(ZendeRix.Models.ItemsModel.ItemsMainList Items, string Watermark, System.DateTime CheckedAtUtc);


		/// <summary>
		/// The quantities of one line, for the report list.
		/// </summary>
		private sealed record LineQty(int AuditId, string Uid, double System, double Counted);

    /// <summary>
    /// Item list of the current outlet when the host works under another branch.
    /// Returns null for a single-branch host, inside an explicit host scope, or on the home branch.
    /// </summary>
    private static async Task<ZendeRix.Models.ItemsModel.ItemsMainList?> LoadOutletItemsAsync(bool force)
    {
        // A host scope or a single-branch setup uses the catalogue it already has, so the answer
        // is null.
        if (PelbevanPref.HostScopeKey != null || !PelbeVanBranchScope.IsMultiBranch)
            return null;

        var login = PelbeVanNonRefHelper._loginData;
        // A missing login or a branch id of 0 or below counts as branch 1.
        int homeBranchId = login != null && login.branchId > 0 ? login.branchId : 1;
        // The home branch uses the main catalogue, so the answer is null.
        if (PelbeVanBranchScope.CurrentBranchId == homeBranchId)
            return null;

        // The branch's SQL filter text serves as the cache key, so outlets sharing one filter
        // share one list.
        string key = PelbeVanBranchScope.MasterAnd("items", "`outlet_id`").Trim();
        _outletItems.TryGetValue(key, out var hit);
        // A list checked less than 30 s ago is reused without a query; force skips this.
        if (!force && hit != null && DateTime.UtcNow - hit.CheckedAtUtc < OutletItemsRecheck)
            return hit.Items;

        await _outletItemsLock.WaitAsync();
        try
        {
            // Read again under the lock, since a waiting request may find the list just built.
            _outletItems.TryGetValue(key, out hit);
            if (!force && hit != null && DateTime.UtcNow - hit.CheckedAtUtc < OutletItemsRecheck)
                return hit.Items;

            // A cheap read of row counts and last-change markers of the items, variants and
            // batches tables.
            string watermark = await ItemWatermarkAsync();
            // An unchanged watermark keeps the old list and only restarts its 30 s window.
            if (!force && hit != null && hit.Watermark == watermark)
            {
                _outletItems[key] = hit with { CheckedAtUtc = DateTime.UtcNow };
                return hit.Items;
            }

            // A fresh list is filled, so requests still holding the old one keep using it.
            var items = new ZendeRix.Models.ItemsModel.ItemsMainList();
            var overrides = new PelbevanPref.HostOverrides();
            overrides.ItemList = items;
            // The scope key keeps this outlet's build apart from any other scope.
            overrides.ScopeKey = "outlet" + key;
            // The override makes the host loader fill this list instead of the main one.
            using (PelbevanPref.PushHostOverrides(overrides))
            {
                await PelbeVanItemHelper.LoadItemsForHostAsync();
            }

            // Stored with its watermark and check time.
            _outletItems[key] = new OutletItems(items, watermark, DateTime.UtcNow);
            return items;
        }
        finally
        {
            _outletItemsLock.Release();
        }
    }
}
}
