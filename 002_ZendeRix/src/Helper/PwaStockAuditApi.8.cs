using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using Newtonsoft.Json.Linq;
using ZendeRix.Models.SalesModel;
using System.Net.Http;
using System.Text.Json;
using ZendeRix.Constants;

namespace ZendeRix.Helper
{
    public static partial class PwaStockAuditApi
    {
        // ───── GRN ─────

        private static (InvetoryList? list, string? error) BuildStandaloneReceipt(GrnSupplierRow supplier,
            Dictionary<string, double> wanted,
            ItemsSearchLibrary[] list)
        {
            var byUid = ItemsByUid(list);
            var grn = new InvetoryList
            {
                Data = new System.Collections.ObjectModel.ObservableCollection<InvetoryItem>(),
                Supplier = supplier.Name,
                SupplierId = supplier.Id,
            };

            // SlNo advances only for rows actually added, so numbers stay consecutive when
            // quantities are skipped.
            int slNo = 1;
            foreach (var (uid, qty) in wanted)
            {
                // Zero, negative or near-zero quantities make no row at all.
                if (qty <= Eps) continue;
                // A single unknown or non-stock item fails the whole receipt, and no partial note
                // is returned.
                if (!byUid.TryGetValue(uid, out ItemsMain? item) || !IsStockItem(item))
                    return (null, $"Item {uid} is not a stock item in PelbeVan.");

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
                // SearchItems is switched back on only after every field above is set, and before
                // ChengeAll runs.
                row.SearchItems = true;
                row.ChengeAll();
                grn.Data.Add(row);
            }

            // The note is empty when wanted is empty or every quantity was at or below Eps.
            return grn.Data.Count == 0
                ? (null, "Nothing was received.")
                : (grn, null);
        }

        private static void SetReceived(InvetoryItem item, double qty)
        {
            // At or below Eps, the row is kept with its quantity but marked inactive.
            item.IsActiveItem = qty > Eps;
            item.Qty = qty;
            item.UpdatedQty = qty;
            item.ChengeAll();
        }

        // ───── Routing ─────

        public static async Task<(int status, string body)> HostAsync(string method, string path, string query,
            string body, HostCaller caller)
        {
            // This throws rather than returning an error status when called outside a host scope.
            if (PelbevanPref.HostScopeKey == null)
                throw new InvalidOperationException(
                    "PwaStockAuditApi.HostAsync needs a host scope (PelbevanPref.PushHostOverrides with a ScopeKey).");

            // The caller's powers are set before dispatch so the handlers below read them.
            _desktopPowers.Value = new AuditPowers(caller.CanPost, caller.ShowCost, caller.NarrationMandatory,
                caller.CanCreateItem);

            // "/v1/price/items/U7" becomes ["v1","price","items","U7"], and leading and trailing
            // slashes are dropped before splitting.
            var seg = path.Trim('/').Split('/');
            return await HandleAsync(method, path, seg, query, body ?? "", caller.ActorId, caller.ActorName);
        }

        /// <summary>
        /// This is true only outside a host scope and when an item list override is set.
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
            // Anything but GET is refused with 405 before the path is checked.
            if (method != "GET") return PwaApiServer.Err(405, "Method not allowed.");
            if (path == "/v1/price/lookup") return PriceLookupEndpoint(query);
            if (path == "/v1/price/search") return PriceSearchEndpoint(query);
            // The item reference is unescaped because it carries '|' separators from PriceRef,
            // e.g. "U7%7Cv%7C3" becomes "U7|v|3".
            if (seg.Length == 4 && seg[2] == "items") return await PriceDetailEndpoint(Uri.UnescapeDataString(seg[3]), query, actorId);
            return PwaApiServer.Err(404, "Unknown endpoint " + path);
        }

        /// <summary>Disabled ("dis") items are never shown.</summary>
        private static bool IsSellable(ItemsMain? item) => item != null && !string.Equals(item.v, "dis", StringComparison.OrdinalIgnoreCase);

        /// <summary>Code hits among the sellable rows, tried one rule after another until one matches;
        /// at most 25, one per stock-list row.</summary>
        private static List<ItemsSearchLibrary> PriceHits(string code, ItemsSearchLibrary[] list)
        {
            var sellable = list.Where(x => IsSellable(x.Item)).ToArray();
            // When a row has no barcode, its child code is compared instead.
            var hits = sellable.Where(x => string.Equals(x.barcode ?? x.Child?.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) hits = sellable.Where(x => string.Equals(x.UOM?.BCode, code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) hits = sellable.Where(x => string.Equals(x.Item?.code, code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0)
            {
                // Tags stamped with a memberised item's code resolve to that member.
                var member = sellable.FirstOrDefault(x => string.Equals(x.Item?.MemberishCode, code, StringComparison.OrdinalIgnoreCase));
                // Only the first member match is taken.
                if (member != null) hits.Add(member);
            }
            if (hits.Count == 0)
                // The duplicated members riding a retired master, reached only by scanning the code.
                hits = sellable.Where(x => RetiredMasterDupes(x.Item, code).Contains(x)).ToList();
            if (hits.Count == 0)
                hits = list.Where(x => IsSellable(x.Item)
                                       && string.Equals(x.barcode, code, StringComparison.OrdinalIgnoreCase)
                                       && !x.IsBatch).ToList();
            // Rows with the same PriceRef collapse to the first one, and the cap of 25 applies
            // after that.
            return hits.GroupBy(PriceRef).Select(g => g.First()).Take(25).ToList();
        }

        /// <summary>Internal reference that is unique for every stock-list row — variants and packings share the item UID.</summary>
        private static string PriceRef(ItemsSearchLibrary lib)
            => lib.IsChild && lib.Child != null ? lib.UID + "|c|" + lib.Child.Code
             : lib.IsUOM && lib.UOM != null ? lib.UID + "|u|" + lib.UOM.BCode
             : lib.IsVariant && lib.Variant != null ? lib.UID + "|v|" + lib.Variant.VIdx.ToString(CultureInfo.InvariantCulture)
             : lib.UID;

        private static ItemsSearchLibrary? FindPriceRow(ItemsSearchLibrary[] list, string uid, string kind, string id)
        {
            // Disabled items are excluded here, so a reference to one ends in 404.
            var rows = list.Where(x => x.UID == uid && IsSellable(x.Item)).ToList();
            var row = kind switch
            {
                "c" => rows.FirstOrDefault(x => x.IsChild && x.Child != null && x.Child.Code == id),
                "u" => rows.FirstOrDefault(x => x.IsUOM && x.UOM != null && x.UOM.BCode == id),
                "v" => rows.FirstOrDefault(x => x.IsVariant && !x.IsBatch && x.Variant != null && x.Variant.VIdx.ToString(CultureInfo.InvariantCulture) == id)
                       ?? rows.FirstOrDefault(x => x.IsVariant && x.Variant != null && x.Variant.VIdx.ToString(CultureInfo.InvariantCulture) == id),
                _ => null,
            };
            // An unknown kind or an unmatched id still resolves, first to the main row, then to
            // any row that is neither a packing nor a child.
            return row
                   ?? rows.FirstOrDefault(x => x.IsMain)
                   ?? rows.FirstOrDefault(x => !x.IsUOM && !x.IsChild);
        }

        /// <summary>The bill-priced item for a stock-list row, so every displayed price comes from one place.</summary>
        private static ItemsMain? Billed(ItemsSearchLibrary lib)
            => PelbeVanItemHelper.BarcodeLibToItem(lib, 1).Item1;

        /// <summary>
        /// Math.Round defaults to round-half-to-even, so 0.125 becomes 0.12, not 0.13.
        /// </summary>
        private static double Money(double v) => Math.Round(v, 2);

        private static object PriceHitDto(ItemsSearchLibrary lib)
        {
            // When billing gives no item, the stock-list item supplies the shown values.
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
            if (lib.IsUOM && lib.UOM != null)
            {
                var u = lib.UOM.ToUQC ?? "";
                // A factor of 0, below 0, or exactly 1 shows only the unit. Otherwise 12 with unit
                // PCS reads "BOX · 12 PCS", and Trim drops the trailing space when the item has no
                // unit.
                return lib.UOM.Convert > 0 && lib.UOM.Convert != 1
                    ? $"{u} · {lib.UOM.Convert.ToString("0.###", CultureInfo.InvariantCulture)} {lib.Item?.Quantityin ?? ""}".Trim()
                    : u;
            }

            if (lib.IsChild && lib.Child != null) return lib.Child.Name ?? "";
            return LabelOf(lib);
        }

        /// <summary>Scan resolution — matching rows only, disabled items out.</summary>
        private static (int, string) PriceLookupEndpoint(string? query)
        {
            string code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
            if (code.Length == 0) return PwaApiServer.Err(400, "Scan or type a code.");
            var list = SearchList();
            // An empty stock list means the items are not loaded, so it gives 503 rather than an
            // empty result.
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            return Ok(new { code, hits = PriceHits(code, list).Select(PriceHitDto).ToList() });
        }

        /// <summary>Name / alias / code search — prefix matches above the substring ones, disabled items out, at most 40.</summary>
        private static (int, string) PriceSearchEndpoint(string? query)
        {
            // Spaces are stripped and the text is uppercased, and matching is ordinal, so "coca
            // cola" is searched as "COCACOLA".
            string q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Replace(" ", "").ToUpperInvariant();
            // A blank search returns an empty list with success, while a blank code on lookup is a
            // 400.
            if (q.Length == 0) return Ok(new { hits = Array.Empty<object>() });
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            // Name-prefix hits sort before substring hits, then by name ignoring case. The 40 cap
            // is applied after sorting.
            return Ok(new
            {
                hits = MainRows(list).Where(x => IsSellable(x.Item) && x.ItemSearchCaps.Contains(q, StringComparison.Ordinal))
                    .OrderBy(x => x.Name.Replace(" ", "").ToUpperInvariant().StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(40).Select(PriceHitDto).ToList(),
            });
        }

        private static async Task<(int, string)> PriceDetailEndpoint(string reference, string? query, string actorId)
        {
            var list = SearchList();
            if (list.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
            // The split stops at three parts, so a child code that itself holds '|' stays whole:
            // "U7|c|AB|9" gives "U7", "c", "AB|9". A bare UID leaves kind and id empty, which
            // falls back to the main row.
            string[] br = reference.Split('|', 3);
            var lib = FindPriceRow(list, br[0], br.Length > 1 ? br[1] : "", br.Length > 2 ? br[2] : "");
            if (lib?.Item == null) return PwaApiServer.Err(404, "That item is not in PelbeVan (or is disabled).");

            var item = lib.Item;
            // Prices come from the billed item, while descriptive fields come from the stock-list
            // item.
            var billed = Billed(lib) ?? item;
            var powers = await PowersForAsync(actorId);
            bool isService = ItemsTypeHelper.IsServiceType(item.porc);
            double vat = billed.VAT;
            double cess = billed.moredetails?.moreDetials?.Cess ?? 0;

            // The item's buying cost, worked out on a detached copy.
            object? cost = null;
            // Without ShowCost the cost block stays null, and no purchase cost is loaded.
            if (powers.ShowCost)
            {
                var copy = item.ShallowCopy().DetachEvents();
                // A failed cost load is ignored, and the copy's existing values are reported.
                try { await copy.LoadLastPurchaseCostAsync(); } catch { }
                cost = new
                {
                    buying = Money(copy.BuyingPrice), buyingIncTax = Money(copy.BuyingPriceWtax),
                    cost = Money(copy.cost), costInc = Money(copy.CostWTax),
                    lastPurchase = Money(copy.LastPurchaseCost), lastPurchaseInc = Money(copy.LastPurchaseCostWithTax),
                };
            }

            // Batch rows are left out, and only one entry is kept per VIdx.
            var variants = list.Where(x => x.UID == item.uidx && x.IsVariant && !x.IsBatch && x.Variant != null)
                .GroupBy(x => x.Variant!.VIdx).Select(g => g.First())
                .Select(x => new { value = PriceRef(x), label = x.Variant!.VName ?? "", code = x.Variant.VCode ?? "",
                    price = Money(x.VariantPriceWithTax) }).ToList();
            // One entry is kept per packing barcode, with null barcodes grouped together under "".
            var packings = list.Where(x => x.UID == item.uidx && x.IsUOM && x.UOM != null)
                .GroupBy(x => x.UOM!.BCode ?? "").Select(g => g.First())
                .Select(x =>
                {
                    // Each packing is priced through its own billed item, falling back to the main
                    // item.
                    var bill = Billed(x) ?? item;
                    return new { value = PriceRef(x), label = PriceRowLabel(x), code = x.UOM!.BCode ?? "",
                        price = Money(bill.SellingPriceIncCess), mrp = bill.MRP };
                }).ToList();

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
                isService, currency = item.currency ?? "",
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
            // With HideStock on, rows are filtered twice: here per raw row on stock_actual, and
            // again after grouping on the net qty.
            string hideZero = Models.SettingsModel._PelbevanSet.HideStock ? " AND `stock_actual` > 0" : "";
            // Rows are grouped by local location name rather than loc_id, so two locations with
            // the same name merge. Each group's qty is the sum of in minus out, rounded to 3
            // places: in 10 and out 2.5 give 7.5.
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

            // The total adds the already-rounded row quantities and rounds once more.
            return new { total = Math.Round(rows.Sum(r => r.qty), 3), unit = item.Quantityin ?? "", rows };
        }
    }
}
