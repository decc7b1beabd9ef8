using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The PWA's stock-audit endpoints (/api/pwa/stock-audit/*) — a mobile physical stock count.
    ///
    /// <para>This part holds the item list and search used while counting, the count and cancel endpoints,
    /// the new-item form (suggestions and creation) and a few small helpers. Counts are stored per line of
    /// an audit, keyed by <c>audit_id+line_key</c>, with a rolling history of who counted what and when.</para>
    /// </summary>
    public static partial class PwaStockAuditApi
    {
        // -------------------------------------------------------------- item list & search

        /// <summary>
        /// The items endpoint: every stock item (see <c>IsStockItem</c>), optionally filtered by <c>q</c> against
        /// the spaces-stripped caps search field. Names that start with <c>q</c> sort first, then alphabetically.
        /// Paged by <c>offset</c> / <c>limit</c>, with each row's current stock when it can be read.
        /// </summary>
        private static async Task<(int Status, string Body)> ItemsEndpoint(string query, string actorId)
        {
            var list = SearchList();
            // An unloaded item list gives 503 rather than an empty result, which would look like
            // "no items".
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);
            var powers = await PowersForAsync(actorId);

            // Spaces are stripped and letters upper-cased, so "ab c" matches "ABC" in the caps
            // search field with an ordinal compare.
            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // A negative offset becomes 0. A missing or non-numeric offset or limit falls back to
            // 0 and 60. The limit is clamped to 1..200.
            int offset = int.TryParse(PwaApiServer.GetQueryParam(query, "offset"), out int o) ? Math.Max(0, o) : 0;
            int limit = int.TryParse(PwaApiServer.GetQueryParam(query, "limit"), out int l) ? Math.Clamp(l, 1, 200) : 60;

            var baseRows = MainRows(list).Where(x => IsStockItem(x.Item));
            IEnumerable<ItemsSearchLibrary> rows = q.Length == 0
                ? baseRows : baseRows.Where(x => x.ItemSearchCaps.Contains(q, StringComparison.Ordinal));
            // With an empty q every row gets key 1, which leaves a plain case-insensitive
            // alphabetical order.
            var ordered = rows
                .OrderBy(x => q.Length > 0 && x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // Every row's stock, one bulk call.
            Dictionary<string, List<StockRow>> stock = null;
            // If the bulk read fails, stock stays null and every row reports null rather than 0.
            // This way unknown stock is not shown as empty.
            try { stock = await BulkStockAsync("", false); } catch { /* keep the list usable */ }

            var page = ordered.Skip(offset).Take(limit)
                .Select(x => new
                {
                    uid = x.UID, name = x.Name, translate = x.Translate ?? "", code = x.Item.code ?? "", category = x.Item.Category ?? "",
                    unit = x.Item.Quantityin ?? "",
                    price = Math.Round(x.Item.SellingPriceWtax, 2), mrp = x.Item.MRP,
                    stock = stock != null ? (double?)StockTotal(stock, x.UID) : null,
                    imageUrl = ImageUrl(x.Item),
                }).ToList();
            // total is the filtered count before paging, so the client can page through it.
            return Ok(new { total = ordered.Count, canCreateItem = powers.CanCreateItem, items = page });
        }

        /// <summary>
        /// Catalogue search for the "add a new line to this audit" picker, matched against the spaces-stripped
        /// caps search field. Needs at least 2 characters and returns at most 40 rows, without stock figures.
        /// </summary>
        private static Task<(int Status, string Body)> SearchEndpoint(int id, string query)
        {
            var list = SearchList();
            if (list.Length == 0)
                return Task.FromResult(PwaApiServer.Err(503, ItemsNotLoaded));

            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // Fewer than 2 characters returns 200 with an empty array, not an error.
            if (q.Length < 2)
                return Task.FromResult(Ok(Array.Empty<object>()));
            var hits = MainRows(list).Where(x => IsStockItem(x.Item) && x.ItemSearchCaps.Contains(q, StringComparison.Ordinal))
                .OrderBy(x => x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(40)
                .Select(x => new { uid = x.UID, name = x.Name, translate = x.Translate ?? "", code = x.Item.code ?? "", category = x.Item.Category ?? "", unit = x.Item.Quantityin ?? "" })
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
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            // Only an open audit accepts counts. This is checked before the body is parsed.
            if (audit.Status != Open)
                return PwaApiServer.Err(409, "This audit is " + audit.Status.ToLowerInvariant() + " — no more counts can be added.");
            var list = SearchList();
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);

            var req = ParseBody(body);
            string uid = ((string)req["uid"] ?? "").Trim();
            string variantId = ((string)req["variantId"] ?? "").Trim();
            string batchNo = ((string)req["batchNo"] ?? "").Trim();
            string code = ((string)req["code"] ?? "").Trim();
            string mode = ((string)req["mode"] ?? "add").Trim().ToLowerInvariant();
            // Only a JSON number is accepted here. A string like "5" becomes NaN and gets a 400,
            // unlike the item form's Num, which parses strings.
            double qty = req["qty"]?.Type is JTokenType.Integer or JTokenType.Float ? req["qty"].Value<double>() : double.NaN;
            if (mode is not ("add" or "set"))
                return PwaApiServer.Err(400, "mode must be add or set.");
            if (double.IsNaN(qty) || double.IsInfinity(qty) || Math.Abs(qty) > 1_000_000_000d)
                return PwaApiServer.Err(400, "Enter a valid quantity.");
            // Set takes an absolute count, so it must be zero or more. Add may be negative to take
            // some off.
            if (mode == "set" && qty < 0)
                return PwaApiServer.Err(400, "A counted quantity cannot be negative.");
            // A near-zero add would only bump scans and history without changing the count.
            if (mode == "add" && Math.Abs(qty) < Eps)
                return PwaApiServer.Err(400, "Nothing to add.");

            var lib = FindLib(list, uid, variantId, batchNo);
            if (lib == null)
                return PwaApiServer.Err(404, "That item is not in PelbeVan's item list any more.");
            var item = lib.Item;
            if (!IsStockItem(item))
                return PwaApiServer.Err(400, item.Name + " is not a stock item (service, package or disabled) — it has no stock to count.");

            string key = KeyOf(uid, variantId, batchNo);
            var existing = await LoadLineByKeyAsync(id, key);
            // In add mode on an existing line, the stored system figure is reused and stock is not
            // read again.
            double systemQty = existing?.SystemQty ?? 0;
            if (existing == null || mode == "set")
            {
                var (qty0, vid, bn) = await SystemStockAsync(lib, audit);
                systemQty = qty0;
                // The stock lookup can settle on a different variant or batch than the client
                // sent. The line key is rebuilt from the resolved pair, so counts for the same
                // stock land on one row. The row is then looked up again under that key.
                if (vid != variantId || bn != batchNo)
                {
                    variantId = vid;
                    batchNo = bn;
                    key = KeyOf(uid, variantId, batchNo);
                    existing = await LoadLineByKeyAsync(id, key);
                    // In add mode an existing row keeps the system figure it was first given. Only
                    // set mode replaces it with the fresh reading.
                    if (existing != null && mode == "add") systemQty = existing.SystemQty;  // keep the row's first reading
                }
            }
            // A negative add is a take-off. With no row yet there is nothing to subtract from, and
            // the insert would otherwise create a zero line.
            if (mode == "add" && existing == null && qty < 0)
                return PwaApiServer.Err(400, "Nothing counted for this item yet — there is nothing to take off.");

            // 'h' in moredetails is the line's rolling 50-entry history.
            string countedSql = mode == "set" ? $"GREATEST(0,{ N(qty) })" : $"GREATEST(0,`counted_qty` + { N(qty) })";
            string label = LabelOf(FindLib(list, uid, variantId, batchNo) ?? lib);
            var entry = new JObject { ["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), ["by"] = actorName, ["act"] = mode, ["qty"] = qty };
            // The entry is escaped into a SQL string and cast, so it is stored as a JSON object
            // rather than as a quoted string.
            string hist = "CAST('" + PwaApiServer.Es(entry.ToString(Formatting.None)) + "' AS JSON)";
            // The upsert relies on a unique key over audit_id+line_key. A new row starts with
            // scans 1 and a one-entry history. On an existing row, system_qty changes only in set
            // mode, and code is overwritten only when one was sent. When the history already holds
            // 50 entries, the oldest is removed before the append, so it never grows past 50.
            await PwaApiServer.ExecAsync(
                "INSERT INTO `stock_audit_line` (`audit_id`,`line_key`,`uid`,`variant_id`,`batch_no`,`item_name`,`label`,`code`,`system_qty`,`counted_qty`,`scans`,`counted_by`,`counted_by_name`,`first_at`,`moredetails`) VALUES (" +
                $"{id},'{PwaApiServer.Es(key)}','{PwaApiServer.Es(uid)}','{PwaApiServer.Es(variantId)}','{PwaApiServer.Es(batchNo)}','{PwaApiServer.Es(item.Name)}','{PwaApiServer.Es(label)}','{PwaApiServer.Es(code)}'," + $"{N(systemQty)},GREATEST(0,{ N(qty) }),1,'{PwaApiServer.Es(actorId)}','{PwaApiServer.Es(actorName)}',NOW(),JSON_OBJECT('h',JSON_ARRAY({hist}))) " +
                "ON DUPLICATE KEY UPDATE `counted_qty`=" + countedSql + ", " +
                (mode == "set" ? $"`system_qty`={ N(systemQty) }, " : "") +
                $"`scans`=`scans`+1, `counted_by`='{PwaApiServer.Es(actorId)}', `counted_by_name`='{PwaApiServer.Es(actorName)}', " +
                (code.Length > 0 ? $"`code`='{PwaApiServer.Es(code)}', " : "") +
                "`moredetails`=JSON_ARRAY_APPEND(IF(JSON_LENGTH(COALESCE(JSON_EXTRACT(`moredetails`,'$.h'),JSON_ARRAY())) >= 50, JSON_REMOVE(`moredetails`,'$.h[0]'), IF(JSON_EXTRACT(`moredetails`,'$.h') IS NULL, JSON_SET(`moredetails`,'$.h',JSON_ARRAY()), `moredetails`)), '$.h', " + hist + ");", false);

            // The row is read back because GREATEST may have clamped the total. For example,
            // counted 3 with add -5 stores 0, not -2.
            var line = await LoadLineByKeyAsync(id, key);
            if (line == null) return PwaApiServer.Err(500, "The count was not saved.");
            var powers = await PowersForAsync(actorId);
            return Ok(LineDto(line, HideSystem(audit, powers), item, powers.ShowCost));
        }

        /// <summary>POST .../stock-audit/{id}/cancel — abandon an open audit. The audit row stays (status 'Cancelled')
        /// for the record. Only the starter or an adjuster may cancel.</summary>
        private static async Task<(int Status, string Body)> CancelEndpoint(int id, string body, string actorId, string actorName)
        {
            var audit = await LoadAuditAsync(id);
            if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
            var powers = await PowersForAsync(actorId);
            // Either the CanPost power or being the audit's creator is enough.
            if (!powers.CanPost && audit.CreatedBy != actorId)
                return PwaApiServer.Err(403, "Only the person who started this audit, or someone allowed to adjust stock, can cancel it.");

            var req = ParseBody(body);
            string reason = ((string)req["reason"] ?? "").Trim();
            var by = LogEntry("cancelled", actorId, actorName, reason.Length > 0 ? "Cancelled: " + reason : Cancelled);
            // The status test is in the WHERE clause, so only an audit that is still open changes.
            // Zero rows means it is no longer open.
            int n = await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `status`='{Cancelled}', `closed_by`='{PwaApiServer.Es(actorId)}', `closed_by_name`='{PwaApiServer.Es(actorName)}', `closed_at`=NOW(), " +
                $"`moredetails`={AppendLogSql(by)} WHERE `id`={id} AND `status`='{Open}';", false);
            if (n == 0) return PwaApiServer.Err(409, "This audit is already " + audit.Status.ToLowerInvariant() + ".");
            return await DetailEndpoint(id, actorId);
        }


        // -------------------------------------------------------------- create item (PWA item form)

        /// <summary>GET /api/pwa/stock-audit/item-form — suggestions for the new-item form: the categories in use,
        /// the most used units and tax rates, and whether the actor may create items and see cost.</summary>
        private static async Task<(int Status, string Body)> ItemFormEndpoint(string actorId)
        {
            var powers = await PowersForAsync(actorId);
            var allItems = MainRows(SearchList()).Select(x => x.Item).Where(IsStockItem).ToList();
            var defaultUnits = new[] { "NOS", "KG", "LTR", "PCS", "BOX" };
            // Numeric-looking units are dropped. The defaults are appended so each counts at least
            // once. Groups are case-insensitive and ranked by use, and the first spelling seen is
            // kept. For example, three items with "kg" plus the default "KG" make one group of 4
            // shown as "kg". At most 30 are returned.
            var units = allItems.Select(i => (i.Quantityin ?? "").Trim()).Where(u => u.Length > 0 && !double.TryParse(u, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                .Concat(defaultUnits).GroupBy(u => u.ToUpperInvariant()).OrderByDescending(g => g.Count()).Select(g => g.First()).Take(30).ToList();
            // 0 is always added as a candidate. Rates are rounded to 2 places, the 12 most used
            // are kept, and those are then sorted ascending.
            var taxRates = allItems.Select(i => i.VAT).Append(0d).GroupBy(v => Math.Round(v, 2)).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(12).OrderBy(v => v).ToList();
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
            // The audit is checked before permissions, so a closed audit answers 409 even to
            // someone without the create power.
            if (id.HasValue)
            {
                var a = await LoadAuditAsync(id.Value);
                if (a == null) return PwaApiServer.Err(404, "Audit not found.");
                if (a.Status != Open) return PwaApiServer.Err(409, "This audit is " + a.Status.ToLowerInvariant() + ".");
            }
            if (!(await PowersForAsync(actorId)).CanCreateItem)
                return PwaApiServer.Err(403,
                    "Your PelbeVan privileges don't allow adding items (User Privileges → Stock → Edit item).");
            if (PelbeVanDb.IsViewOnlyMode)
                return PwaApiServer.Err(403, "This PelbeVan is in view-only mode — items cannot be added from it.");
            var list = SearchList();
            if (list.Length == 0)
                return PwaApiServer.Err(503, ItemsNotLoaded);

            var req = ParseBody(body);

            // A missing or unparsable field counts as 0. Strings are parsed with the invariant
            // culture, so "12.5" reads as 12.5 but "12,5" gives 0.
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
            if (name.Length == 0) return PwaApiServer.Err(400, "Enter the item name.");
            if (name.Length > 300) return PwaApiServer.Err(400, "The name is too long.");
            if (selling < 0 || mrp < 0 || buying < 0) return PwaApiServer.Err(400, "Prices cannot be negative.");
            if (tax < 0 || tax > 100) return PwaApiServer.Err(400, "Enter a tax rate between 0 and 100.");
            if (barcode.Length > 100) return PwaApiServer.Err(400, "The barcode is too long.");
            if (barcode.Length > 0)
            {
                // The loaded list is checked first, then the items table directly for items the
                // list lacks. A barcode equal to another item's UID also clashes. Rows with
                // v='dis' are ignored.
                var clash = ResolveCode(barcode, list).Select(t => t.Item1).FirstOrDefault();
                string owner = clash != null ? clash.Name + " (UID " + clash.UID + ")" : "";
                if (owner.Length == 0)   // also check the items table directly
                    owner = (await PwaApiServer.QueryAsync($"SELECT `UID`,`Name` FROM `items` WHERE (`code`='{PwaApiServer.Es(barcode)}' OR `UID`='{PwaApiServer.Es(barcode)}') AND `v`!='dis' LIMIT 1;",
                        r => PwaApiServer.S(r, "Name") + " (UID " + PwaApiServer.S(r, "UID") + ")")).FirstOrDefault() ?? "";
                if (owner.Length > 0) return PwaApiServer.Err(409, "That barcode already belongs to " + owner + ".");
            }
            var item = new ItemsMain();
            item.IsTempUID = true;      // a temporary UID until saved
            item.Name = name;
            item.code = barcode;
            item.Category = category;
            item.Quantityin = unit.Length > 0 ? unit : "NOS";
            item.porc = ZendeRix.Constants.ItemsType.goods;
            item.VAT = tax;
            item.SPInclTax = true;      // the PWA field is tax-inclusive — always
            item.BPInclTax = true;
            item.SellingPriceWtax = selling;
            item.BuyingPriceWtax = buying;
            // BuyingPrice is read only after VAT and BuyingPriceWtax are set. It is rounded to 6
            // places.
            item.cost = Math.Round(item.BuyingPrice, 6);
            // An MRP of 0 or a missing MRP takes the selling price.
            item.MRP = mrp > 0 ? mrp : selling;
            if (alias.Length > 0) item.moredetails.StockDetails.nick = alias;
            // Undecodable base64 gives null, so the item is created without a photo rather than
            // rejected.
            byte[] photo = DecodePhoto(req);
            if (photo != null)
            {
                // A rejected photo returns 400 before anything is synced or saved.
                try { item.moredetails.img.Fname = PwaItemImages.SaveUploadedPhoto(photo); }
                catch (InvalidDataException ex) { return PwaApiServer.Err(400, ex.Message); }
            }

            // Sync runs before SaveToDB, and its failure does not stop the save.
            try { await PelbeVanItemHelper.SyncItemToCentralAsync(item); } catch { /* central sync is best-effort */ }
            // The own location is added only when ItemLocations exists and lacks it. With a null
            // list the comparison is null, not false, and this is skipped.
            if (item.moredetails.ItemLocations?.Any(delegate (LocationModel l) { return l.LocationCode == item.moredetails.LocationId; }) == false)
                item.moredetails.AddItemLocation(item.moredetails.LocationId);
            string uid = await item.SaveToDB(false, true);
            // SaveToDB reports failure with the string "Failed" instead of a UID.
            if (uid == "Failed") return PwaApiServer.Err(500, "The item could not be saved.");
            try { await ReloadItemsOnUiThreadAsync(); } catch { /* list refresh is best-effort */ }
            // listed is false when the reload failed or the new UID is not yet in the list. The
            // item is saved either way.
            bool listed = FindLib(SearchList(), uid, "", "") != null;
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
            if (item?.moredetails?.img == null) return null;
            string fname = item.moredetails.img.Fname ?? "";
            int urlCount = item.moredetails.img.url?.Count ?? 0;
            if (fname.Length == 0 && urlCount == 0) return null;
            // The key includes the file name and URL count, so a changed photo misses the cache
            // and resolves fresh.
            string key = Scoped(item.uidx + "|" + fname + "|" + urlCount);
            if (_imageUrls.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.Item1 < ImageUrlTtl) return hit.Item2;
            string url;
            try { url = PwaItemImages.UrlFor(item.uidx, fname, JsonConvert.SerializeObject(item.moredetails.img.url)); }
            catch { url = null; }  // a failed lookup means no image
            // The cache is cleared whole once it passes 20000 entries, which bounds memory without
            // per-entry eviction.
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
            int comma = b64.IndexOf(',');
            // A data URL is cut at its first comma. Plain base64 has no comma and passes through
            // unchanged.
            if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                b64 = b64.Substring(comma + 1);
            try { return Convert.FromBase64String(b64); }
            catch (FormatException) { return null; }
        }
    }
}
