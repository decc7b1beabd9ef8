using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZendeRix.cs;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Goods-receipt documents that are not disabled or converted, for the GRN page's "existing document"
        /// picker. Searchable by inventory number / supplier / bill.
        /// </summary>
        public static async Task<List<GrnPickItem>> GetGrnPickListAsync(string search)
        {
            var rows = new List<GrnPickItem>();
            // A null or blank search lists all open documents, with no LIKE filter and no
            // parameters.
            search = (search ?? "").Trim();

            var parms = new Dictionary<string, object>();
            string extra = "";
            if (search.Length > 0)
            {
                extra = "AND (`InvNo` LIKE @q OR `Supplier` LIKE @q OR `BillNo` LIKE @q) ";
                // Backslash is doubled first so the escapes added for % and _ are not themselves
                // escaped again. These characters then match literally in LIKE, e.g. "50%" becomes
                // "%50\%%".
                parms["@q"] = "%" + search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            }

            // Rows whose moredetails is not valid JSON have no readable Status, so they are kept.
            // Per-document fields come from MAX because the grouping is by InvNo only. The 300
            // newest documents are returned.
            string sqlCommand = "SELECT `InvNo`, MAX(`Supplier`) AS `Supplier`, MAX(`BillNo`) AS `BillNo`, MAX(`Date`) AS `Date`, COUNT(*) AS `Lines`, SUM(`TotalPrice`) AS `Amount` FROM `goodsreceipt` WHERE (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.Status','') NOT IN ('Disabled','Converted')) " + extra + PelbeVanBranchScope.And("`outlet_id`") + " GROUP BY `InvNo` ORDER BY MAX(`Date`) DESC LIMIT 300";
            await foreach (var (Title, Subtitle, BillNo, Date, Lines, Amount)
                in PelbeVanDb.MySQLStreamAsync<(string, string, string, DateTime, double, double)>(
                    sqlCommand,
                    r => (PelbeVanDb.SafeStr(r, "InvNo"), PelbeVanDb.SafeStr(r, "Supplier"), PelbeVanDb.SafeStr(r, "BillNo"), r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date"), PelbeVanDb.SafeDouble(r, "Lines"), PelbeVanDb.SafeDouble(r, "Amount")), "", parms.Count > 0 ? parms : null))
            {
                // COUNT arrives as a double and is cast back to int. A count of exactly 1 gives "1
                // item", anything else gets "items".
                rows.Add(new GrnPickItem
                {
                    InvNo = Title,
                    Supplier = Subtitle,
                    BillNo = BillNo,
                    Date = Date,
                    Lines = (int)Lines,
                    Amount = Amount,
                    Title = Title + "  ·  " + Subtitle,
                    Subtitle = Date.ToString("dd-MMM-yyyy") + "  ·  " + Lines + " item" + (Lines == 1 ? "" : "s"),
                });
            }
            return rows;
        }

        public static async Task<InvetoryList?> BuildFromPurchaseRequestAsync(string purchaseInvNo)
        {
            // Escaped once here: the request number is reused in the queries below.
            string invNo = PelbeVanDb.MEs(purchaseInvNo);

            // What this request has ALREADY been brought into stock for, per item + location + batch,
            // so the prefill only carries what is still to come.
            var alreadyStocked = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so uid, location or batch values differing only in
            // letter case share one received total.
            await foreach (var (key, qty) in PelbeVanDb.MySQLStreamAsync<(string Key, double Qty)>(
                $"SELECT `uid`, COALESCE(`moredetails`->>'$.LocationId','') AS `Loc`, COALESCE(`moredetails`->>'$.GrnBatchNo','') AS `Batch`, " +
                $"SUM(`Qty`) AS `Qty` FROM `goodsreceipt` WHERE {GrnLiveWhere} AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') = '{invNo}' " +
                $"GROUP BY `uid`, `Loc`, `Batch`",
                r => (Key: ReceivedKey(PelbeVanDb.SafeStr(r, "uid"), PelbeVanDb.SafeStr(r, "Loc"), PelbeVanDb.SafeStr(r, "Batch")), Qty: PelbeVanDb.SafeDouble(r, "Qty"))))
            {
                alreadyStocked[key] = qty;
            }

            var Data = new InvetoryList
            {
                Data = new ObservableCollection<InvetoryItem>(),
                SavePurBool = false,
            };
            Data._invetorymore.PurchaseRef = purchaseInvNo;

            // slNo advances only for kept lines, so numbering stays 1..n without gaps for skipped
            // lines.
            int slNo = 1;
            // Only the lines of this request that are still awaiting a GRN.
            string sqlCommand =
                $"SELECT i.`uid`, i.`Itemname`, i.`ItemBuyingPrice`, i.`ItemSellingPrice`, i.`Tax`, i.`mrp`, i.`Supplier`, i.`SupplierId`, " +
                $"COALESCE(i.`moredetails`->>'$.LocationId','') AS `Loc`, COALESCE(i.`moredetails`->>'$.Batch.BatchNo','') AS `Batch`, {PurchaseLineBaseQtySql} AS `Qty` " +
                $"FROM `inventory` i WHERE i.`InvNo` = '{invNo}' AND {AwaitingGrnLineWhere}";

            await foreach (var row in PelbeVanDb.MySQLStreamAsync<(
                string Uid, string Name, double BuyingPrice, double SellingPrice, double Tax, double Mrp,
                string Supplier, string SupplierId, string Loc, string Batch, double Qty)>(
                sqlCommand,
                r => (
                    Uid: PelbeVanDb.SafeStr(r, "uid"),
                    Name: PelbeVanDb.SafeStr(r, "Itemname"),
                    BuyingPrice: PelbeVanDb.SafeDouble(r, "ItemBuyingPrice"),
                    SellingPrice: PelbeVanDb.SafeDouble(r, "ItemSellingPrice"),
                    Tax: PelbeVanDb.SafeDouble(r, "Tax"),
                    Mrp: PelbeVanDb.SafeDouble(r, "mrp"),
                    Supplier: PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId: PelbeVanDb.SafeStr(r, "SupplierId"),
                    Loc: PelbeVanDb.SafeStr(r, "Loc"),
                    Batch: PelbeVanDb.SafeStr(r, "Batch"),
                    Qty: PelbeVanDb.SafeDouble(r, "Qty"))))
            {
                // Take off what previous documents of THIS request already brought in, matching the same
                // location + batch (no batch info → plain quantity).
                string key = ReceivedKey(row.Uid, row.Loc, row.Batch);
                double already = alreadyStocked.GetValueOrDefault(key);
                // A request line takes only what is still unclaimed under its key, and the
                // remainder stays for later lines. E.g. 10 already stocked, lines of 6 and 8: the
                // first is fully covered, leaving 4, so the second keeps 8 - 4 = 4.
                double covered = Math.Min(already, row.Qty);
                alreadyStocked[key] = already - covered;

                // Rounding to 4 places stops floating-point leftovers such as 1e-12 from turning
                // into a line.
                double remaining = Math.Round(row.Qty - covered, 4);
                if (remaining <= 0)
                {
                    continue; // fully received, nothing to put in this document
                }

                // Track the supplier for the document; if several suppliers remain, the last one wins.
                Data.Supplier = row.Supplier;
                Data.SupplierId = row.SupplierId;

                // If the in-memory item list is not loaded or lacks this uid, the barcode and
                // Quantityin stay empty.
                var master = ZendeRix.Models.ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.uidx == row.Uid);

                var dt = new InvetoryItem
                {
                    SearchItems = false,
                    IsActiveItem = true,
                    SlNo = slNo++,
                };
                dt.Itemuid = dt.uid = row.Uid;
                dt.NewItemname = dt.Itemname = row.Name;
                dt.Tax = row.Tax;
                dt.BuyingPriceDummy = row.BuyingPrice;
                dt.ItemSellingPrice = row.SellingPrice;
                dt.ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(row.SellingPrice, row.Tax, true);
                dt.MRP = row.Mrp;
                dt.Supplier = row.Supplier;
                dt.SupplierId = row.SupplierId;
                dt.barcodeD = master?.code ?? "";
                dt.Quantityin = master?.Quantityin ?? "";

                // The location and batch ride along into the GRN page.
                dt.moredetails.LocationId = row.Loc;
                dt.moredetails.GrnBatchNo = row.Batch;

                dt.Qty = dt.UpdatedQty = remaining;
                // SearchItems stays false until every field above is filled in, and is turned on
                // just before ChengeAll runs.
                dt.SearchItems = true;
                dt.ChengeAll();

                Data.Data.Add(dt);
            }

            // Null means no line of the request is still awaiting stock, and callers must handle
            // that.
            return Data.Data.Count > 0 ? Data : null;
        }

        /// <summary>
        /// Reload variant data for one line, using its document number to pick the right variant set.
        /// </summary>
        /// <param name="InventoryData">The inventory line.</param>
        /// <param name="purchaseInvNo">Invoice no captured on the line's document.</param>
        /// <param name="purchaseInvId">Invoice id captured on the line's document.</param>
        public static async Task LoadVariantAsync(InventoryData InventoryData, string purchaseInvNo, string purchaseInvId)
        {
            // With no item uid, itemVariant is left untouched.
            if (string.IsNullOrEmpty(InventoryData?.Item?.uidx)) return;

            string uidx = PelbeVanDb.MEs(InventoryData.Item.uidx);

            // ========== 1. TRY MATCH BY DOCUMENT (invoice no / id) ==========
            var variantSearch = new List<string>();
            if (!string.IsNullOrWhiteSpace(purchaseInvNo))
                variantSearch.Add($"'{PelbeVanDb.MEs(purchaseInvNo)}'");
            // An id of "0" counts as no id.
            if (!string.IsNullOrWhiteSpace(purchaseInvId) && purchaseInvId != "0")
                variantSearch.Add($"'{PelbeVanDb.MEs(purchaseInvId)}'");
            if (variantSearch.Count > 0)
            {
                // Distinct avoids listing the same value twice when the invoice number and id are
                // equal.
                string inList = string.Join(", ", variantSearch.Distinct());
                string variantJsonInv = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'inventory' " +
                    $"AND COALESCE(`moredetails`->>'$.invId','') IN ({inList}) " +
                    $"ORDER BY `id` DESC LIMIT 1;", "", false);

                if (ZendeRixHelper.IsValidJson(variantJsonInv))
                {
                    // An exact match whose Variants list is empty does not return, so it falls
                    // through to the inventory and master lookups.
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJsonInv) ?? new ItemVariant();
                    // An exact document match keeps the scanned layout as it was saved.
                    if (InventoryData.itemVariant.Variants.Any())
                        return;
                }
            }

            // ========== 2. INVENTORY MODE ==========
            string variantJson = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'inventory' ORDER BY `id` DESC LIMIT 1;", "", false);

            if (ZendeRixHelper.IsValidJson(variantJson))
            {
                InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJson);
            }

            // ========== 3. MASTER MODE (FINAL FALLBACK) ==========
            if (InventoryData.itemVariant == null || !InventoryData.itemVariant.Variants.Any())
            {
                string itemVariantJson = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'items' ORDER BY `id` DESC LIMIT 1;", "", false);

                if (ZendeRixHelper.IsValidJson(itemVariantJson))
                {
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(itemVariantJson) ?? new ItemVariant();
                }
            }

            // ========== ENDS: CLEAR CHOICES ==========
            // Loaded via a fallback, not an exact document match: start without scanned codes or quantities.
            if (InventoryData.itemVariant?.Variants?.Any() == true)
            {
                // All is used only for its side effect. The lambda always returns true, so every
                // variant is visited, because All would stop at the first false.
                InventoryData.itemVariant.Variants.All(x =>
                {
                    x.CodeList.Clear();
                    x.Qty = 0;
                    return true;
                });
            }
        }
    }
}
