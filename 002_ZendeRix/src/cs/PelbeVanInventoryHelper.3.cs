/*
 * Static inventory helpers load report rows, reshape invoice lines and restore per-line pricing.
 * LoadInventoryItem builds a filtered SQL query and streams its rows on a background thread. It
 * enriches each row from the in-memory item list and only then replaces the model's data.
 * LoadPurchaseReturn loads an invoice in return mode and marks lines already returned.
 * MergeBatchGroupRows collapses batch-split rows into one line each. Private helpers fill a line's
 * unit of measure and restore its sale and wholesale prices from saved details.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.Sealed.PurchaseClasses;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CollectionsGeneric = System.Collections.Generic;
using CollectionsObjectModel = System.Collections.ObjectModel;

namespace ZendeRix.cs;

/// <summary>
///pelbevan Purchase and Sale Inventory Helper Class
/// </summary>
public partial class PelbeVanInventoryHelper
{    
    /// <summary>
    /// Asynchronously loads inventory items from the database and populates the provided inventory list model.
    /// </summary>
    /// <remarks>This method streams inventory data from the database and merges it with item details
    /// defined in the item model. Optional filters are applied based on the provided inventory main properties,
    /// including date range, supplier, search term, and bill number. Only the most recent 5000 records within
    /// the specified date range are loaded.</remarks>
    /// <param name="InventoryMain">An object containing optional filters such as Datefrom, Dateto, Supplier, Search, and BillNumber used to
    /// query inventory records. Must not be null.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static async Task LoadInventoryItem(InventoryListbyItems InventoryMain)
    {
        // These conditions always apply: disabled refs are excluded, plus the branch-scope
        // condition. Dates are formatted as yyyy-MM-dd against Date(Date), so the range covers
        // both end days in full whatever their time part.
        var whereConditions = new List<string>
    {
        "Ref!='Disable'",                                                      // Exclude Disabled    
        $"Date(Date) >= '{InventoryMain.Datefrom:yyyy-MM-dd}'",
        $"Date(Date) <= '{InventoryMain.Dateto:yyyy-MM-dd}'",
        PelbeVanBranchScope.ReportCond("`outlet_id`")
    };

        // "All" or an empty value means no supplier filter.
        if (!string.IsNullOrEmpty(InventoryMain.Supplier) && InventoryMain.Supplier != "All")
        {
            // Backslashes are doubled before quotes are doubled, so the value stays inside its SQL
            // literal; for example a'b becomes a''b.
            whereConditions.Add($"Supplier = '{InventoryMain.Supplier.Replace("\\", "\\\\").Replace("'", "''")}'");
        }

        // The search text must equal the uid exactly; there is no partial match.
        if (!string.IsNullOrEmpty(InventoryMain.Search))
        {
            whereConditions.Add($"uid = '{InventoryMain.Search.Replace("\\", "\\\\").Replace("'", "''")}'");
        }
        if (!string.IsNullOrEmpty(InventoryMain.BillNumber))
        {
            // The bill number filter compares against invid, not the BillNo column.
            whereConditions.Add($"invid = '{InventoryMain.BillNumber.Replace("\\", "\\\\").Replace("'", "''")}'");
        }

        // The base conditions guarantee the clause is never empty.
        string whereClause = string.Join(" AND ", whereConditions);

        // The cross join with (SELECT @a:=0) resets the counter, so slno numbers the rows 1, 2, 3…
        // in date-descending order. Damage rows and stock adjustments are excluded, and at most
        // 5000 rows are returned. Totals are computed from the unrounded prices and then rounded.
        string query = $"SELECT @a:=@a+1 as 'slno', x.* from(" +
            $"select invid as 'ID', uid as 'UID', `Date` as 'Date', ROUND(ItemBuyingPrice,2) as 'BPrice', ROUND(ItemSellingPrice,2) as 'SellingPrice', " +
        $"Supplier, Qty, ROUND((ItemBuyingPrice * Qty),2) as 'TotalPrice(WP)', ROUND((ItemSellingPrice*Qty),2) as 'TotalPrice(SP)', " +
        $"BillNo FROM `inventory` WHERE Mode!='Damage' AND Supplier!='Stock Adjustment' AND {whereClause} " +
        "ORDER BY Date DESC LIMIT 5000)x, " +
        "(SELECT @a:= 0) AS a;";


        // Every uidx in the item list must be unique, or ToDictionary throws before any query
        // runs.
        var itemDict = ItemsModel._itemList.ItemList.ToDictionary(x => x.uidx, x => x);

        // Rows collect here and reach InventoryMain.Data only after streaming finishes.
        List<vmInventoryReports> tempList = new();

        // Offload to a background thread to prevent ICollectionView CollectionChanged access violation
        await Task.Run(async () =>
        {
            // The mapper turns DBNull into 0, an empty string or DateTime.MinValue, so later null
            // fallbacks rarely apply.
            await foreach (var inv in PelbeVanDb.MySQLStreamAsync(query, r => new Inventory
            {
                Slno = r["slno"] != DBNull.Value ? Convert.ToInt32(r["slno"]) : 0,
                InvId = r["ID"] != DBNull.Value ? Convert.ToInt32(r["ID"]) : 0,
                Uid = r["UID"]?.ToString() ?? "",
                Date = r["Date"] != DBNull.Value ? Convert.ToDateTime(r["Date"]) : DateTime.MinValue,
                ItemBuyingPrice = r["BPrice"] != DBNull.Value ? Convert.ToDouble(r["BPrice"]) : 0,
                ItemSellingPrice = r["SellingPrice"] != DBNull.Value ? Convert.ToDouble(r["SellingPrice"]) : 0,
                Supplier = r["Supplier"]?.ToString() ?? "",
                Qty = r["Qty"] != DBNull.Value ? Convert.ToDouble(r["Qty"]) : 0,
                ItemBuyingPricectn = r["TotalPrice(WP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(WP)"]) : 0,
                ItemSellingPricectn = r["TotalPrice(SP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(SP)"]) : 0,
                BillNo = r["BillNo"]?.ToString() ?? ""
            }))
            {
                var _vm = new vmInventoryReports
                {
                    Slno = ZendeRixHelper.ConvertToInt(inv.Slno?.ToString() ?? string.Empty),
                    ID = inv.InvId.ToString(),
                    UID = inv.Uid,
                    Date = inv.Date ?? DateTime.MinValue,
                    Bprice = inv.ItemBuyingPrice ?? 0,
                    SellingPrice = inv.ItemSellingPrice ?? 0,
                    Supplier = inv.Supplier ?? string.Empty,
                    Qty = inv.Qty ?? 0,
                    Totalpricewp = inv.ItemBuyingPricectn ?? 0,
                    Totalpricesp = inv.ItemSellingPricectn ?? 0,
                    Billno = inv.BillNo
                };


                // A row whose UID is missing from the item list keeps its name, code, MRP and
                // tax-inclusive prices unset.
                if (itemDict.TryGetValue(_vm.UID, out var item))
                {
                    _vm.ItemName = item.Name;
                    _vm.Code = item.code;
                    _vm.PartNumber = item.NameAli;
                    _vm.Mrp = item.MRP;
                    _vm.Description = item.Description;
                    // Both tax-inclusive prices use the item's VAT rate with the rounded prices
                    // read from the query.
                    _vm.SellingPriceWTax = ZendeRixHelper.TaxCalc(_vm.SellingPrice, item.VAT, true);
                    _vm.BuyingPriceWTAX = ZendeRixHelper.TaxCalc(_vm.Bprice, item.VAT, true);
                }

                tempList.Add(_vm);
            }
        });

        // The old contents are cleared only after every row has loaded, so a failed stream leaves
        // the previous data in place.
        InventoryMain.Data.Clear();
        foreach (var item in tempList)
            InventoryMain.Adddata(item);
    }

    /// <summary>
    /// Loads the invoice lines through LoadInventory in return mode. It then flags every line whose
    /// InvNo appears in the order's ReturnPurchases list.
    /// </summary>
    public static async Task LoadPurchaseReturn(PurchaseReturnVM _vm, string InvNo)
    {
        await LoadInventory(_vm, InvNo, PurchaseMode.Return);

        //update list is billno available

        if (_vm.PurchaseList.Any() && _vm.invMore.Orderx.ReturnPurchases.Any())
        {
            // All serves as a loop here: the lambda always returns true, so every row is visited.
            _vm.PurchaseList.All(x =>
            {
                if (_vm.invMore.Orderx.ReturnPurchases.Contains(x.InvNo))
                {
                    x.IsSelected = true;
                }
                return true;
            });
        }
    }
    /// <summary>
    /// Re-merges per-batch rows back into a single "parent" line for legacy Return invoices.
    /// 
    /// Only sales mode loads saved batch splits as individual line items. When the invoice
    /// is in return mode we need the legacy behaviour: a single line with a merged inventory
    /// model and the full batch split list so the user can handle batches manually.
    /// </summary>
    internal static List<InventoryRow> MergeBatchGroupRows(List<InventoryRow> rows)
    {
        // Without any batch group the same list instance is returned untouched.
        bool hasGroups = rows.Any(x => !string.IsNullOrEmpty(x.MoreDetailsJson?.BatchGroup));
        if (!hasGroups) return rows;

        var result = new List<InventoryRow>();
        // Groups are keyed by batch group plus UID, so one batch group holding two items stays as
        // two lines.
        var done = new Dictionary<string, List<InventoryRow>>();

        foreach (var row in rows)
        {
            string bg = row.MoreDetailsJson?.BatchGroup ?? "";
            if (string.IsNullOrEmpty(bg))
            {
                result.Add(row);
                continue;
            }

            // For example, group "B1" with UID "X" gives the key "B1|X".
            string key = bg + "|" + row.UID;
            if (!done.TryGetValue(key, out var group))
            {
                done[key] = group = new List<InventoryRow>();
                // Only the first row of a group takes a slot in the result; later rows join its
                // group list and drop out.
                result.Add(row); // insert at first occurrence → preserves order
            }
            group.Add(row);
        }

        // Reconstruct parent-child split lists
        foreach (var group in done.Values)
        {
            var parentRow = group[0];
            // The parent's details object is reused and changed in place, so the original row sees
            // the new splits too.
            var mm = parentRow.MoreDetailsJson!;
            mm.BatchSplits = new CollectionsObjectModel.ObservableCollection<BatchDetails>(
                group.Select(m =>
                {
                    // Each split is a shallow copy of that row's batch, or an empty batch if it
                    // has none. Its quantity is made positive, so a row of -3 gives a split of 3.
                    var b = (m.MoreDetailsJson!.Batch ?? new BatchDetails()).ShallowCopy();
                    b.Qty = Math.Abs(m.Qty);
                    return b;
                }));
            // A group of one row keeps no splits and loses its group tag, so it behaves like a
            // plain line.
            if (group.Count == 1)
            {
                mm.BatchSplits = [];
                mm.BatchGroup  = "";
            }
            mm.BillDiscountAlloc = group.Sum(m => m.MoreDetailsJson!.BillDiscountAlloc);

            // Qty, Free, itemDiscount and the bill discount allocation are summed over the group;
            // all other fields come from the first row. Rows of -2 and -3 merge to Qty -5 with
            // splits of 2 and 3.
            var merged = new InventoryRow
            {
                UID             = parentRow.UID,
                ItemName        = parentRow.ItemName,
                Supplier        = parentRow.Supplier,
                Qty             = group.Sum(m => m.Qty),
                ItemBuyingPrice = parentRow.ItemBuyingPrice,
                ItemSellingPrice= parentRow.ItemSellingPrice,
                Tax             = parentRow.Tax,
                Discount        = parentRow.Discount,
                MRP             = parentRow.MRP,
                Free            = group.Sum(m => m.Free),
                Cess            = parentRow.Cess,
                itemDiscount    = group.Sum(m => m.itemDiscount ?? 0),
                Mode            = parentRow.Mode,
                SupplierId      = parentRow.SupplierId,
                Notes           = parentRow.Notes,
                Date            = parentRow.Date,
                Ref             = parentRow.Ref,
                InvNo           = parentRow.InvNo,
                InvId           = parentRow.InvId,
                MoreDetailsJson = mm
            };

            // The merged row takes the parent's slot, keeping the original line order.
            int idx = result.IndexOf(parentRow);
            result[idx] = merged;
        }

        return result;
    }

    /// <summary>
    /// The unit is taken from the first non-blank source. The order is the source's saved
    /// UomString, then its main unit code, then a database lookup of the item's Quantityin, then
    /// the loaded item's Quantityin.
    /// </summary>
    private static async Task ApplyPurchaseUnitFromSourceAsync(InventoryData invTemp, InvetoryItem sourceItem, string sourceRef)
    {
        string? uom = sourceItem.moredetails?.UomString;
        if (string.IsNullOrWhiteSpace(uom))
            uom = sourceItem.invModel?.UnitOfMain?.ToUQC;
        // The comparison ignores case. "v2" and "Return" sources skip the database lookup.
        bool isLegacyLookup = string.Equals(sourceRef, "v2", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(sourceRef, "Return", StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(uom) && !isLegacyLookup && !string.IsNullOrEmpty(invTemp.UIDSearch))
        {
            uom = await PelbeVanDb.MySQLStringAsync(
                $"SELECT Quantityin FROM items WHERE UID = '{invTemp.UIDSearch.Replace("\\", "\\\\").Replace("'", "''")}'", "", false);
        }
        if (string.IsNullOrWhiteSpace(uom))
            uom = invTemp.Item?.Quantityin;

        // If no unit is found, nothing changes and the line is not marked as selected.
        if (string.IsNullOrWhiteSpace(uom))
            return;

        uom = uom.Trim();
        invTemp.IsItemSelected = true;
        invTemp.MainUoMString = uom;
        // An existing UomString on the line's details is never overwritten.
        if (invTemp.InventoryMore != null && string.IsNullOrWhiteSpace(invTemp.InventoryMore.UomString))
            invTemp.InventoryMore.UomString = uom;
    }
    /// <summary>
    /// The tax rate comes from the first rule that matches. These are a saved-tax flag, a positive
    /// saved rate, a rate derived from the saved inclusive price, and finally the item's VAT.
    /// </summary>
    private static void RestoreInventoryLineSalesPricing(InventoryData invTemp, double savedSellingPriceExTax, bool saleInclSetting)
    {
        var more = invTemp.InvDataMore;
        if (more?.SalesTaxSaved == true)
        {
            invTemp.SalesTax = more.SalesTax;
        }
        else if (more != null && more.SalesTax > 0)
        {
            invTemp.SalesTax = more.SalesTax;
        }
        else if (more != null && more.SaleIncPrice > 0 && Math.Abs(savedSellingPriceExTax) > 0.0000001)
        {
            // With an inclusive price of 118 and an ex-tax price of 100, the effective rate is 18.
            // With a cess of 1 the sales tax becomes 17, and it is never below 0.
            var effTax = Math.Round((more.SaleIncPrice / savedSellingPriceExTax - 1) * 100, 6);
            invTemp.SalesTax = Math.Max(0, effTax - invTemp.cess);
        }
        else
        {
            invTemp.SalesTax = invTemp.Item.VAT;
        }

        // A saved inclusive price is used as is and ends the method.
        if (more?.SaleIncTax == true && more.SaleIncPrice > 0)
        {
            invTemp.SalesTaxInclPerUnit = true;
            invTemp.SaleAmtPerUnit = more.SaleIncPrice;
            return;
        }

        var sellAmt = savedSellingPriceExTax;
        // A zero saved price falls back to the item's current selling price.
        if (Math.Abs(sellAmt) < 0.0000001)
            sellAmt = invTemp.Item.SellingPrice;

        // Either the global setting or the item's own flag makes the price tax-inclusive. It is
        // then grossed up by the tax-plus-cess rate.
        if (saleInclSetting || invTemp.Item.SPInclTax)
        {
            invTemp.SalesTaxInclPerUnit = true;
            sellAmt = ZendeRixHelper.TaxCalc(sellAmt, invTemp.SalesTaxCessInc, true);
        }
        invTemp.SaleAmtPerUnit = sellAmt;
    }

    private static void RestoreInventoryLineWholesalePricing(InventoryData invTemp)
    {
        var more = invTemp.InvDataMore;
        // Nothing is restored unless a tax-inclusive wholesale price was saved and is positive.
        if (more?.WholesaleIncTax != true || more.WholesaleIncPrice <= 0)
            return;

        var ex = invTemp.OnlineAmtPerUnit;
        invTemp.OWTaxInclPerUnit = true;
        invTemp.OnlineAmtPerUnit = ex;
        // The wholesale amount is set from the saved inclusive price.
        invTemp.WholeSaleAmtPerUnit = more.WholesaleIncPrice;
    }
}
