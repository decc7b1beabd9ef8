/*
 * Serves the inventory and purchase screens with static async routines. It recomputes the
 * available stock for a selected item from live stock rows, filtered by location, batch and
 * variant. It checks stock before accepting a batch change and loads a filtered inventory report,
 * streaming rows off the calling thread and joining them in memory with the cached item list. It
 * also reloads purchase-return lines and restores a line's unit and sale pricing through ordered
 * fallbacks. The stock recalculation shares static _prev fields across calls, so its early-return
 * check depends on the previous non-forced call.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Sets PurchaseStock and ActualQty for the selected item at its current location, batch
        /// and variant. A call with the same item, batch, variant and location as the last
        /// remembered one returns early unless ReloadStock is true.
        /// </summary>
        public static async Task OnItemBatchLocChanged(InventoryData tempData, bool ReloadStock = false)
        {
            //  حماية من NULL و rapid-fire (Debounce) 
            if (tempData == null || tempData.TempSelectedItem == null)
            {
                return;
            }
        
            //  Debounce: لو القيم نفسها آخر مرة، نتجاهل 
            if (tempData.TempSelectedItem.uidx == _prevUID
                && tempData.InvDataMore.Batch.BatchNo == _prevBatchNo
                && tempData.InvDataMore.VIdx == _prevVIdx
                && !ReloadStock)
            {
                // Both tests must hold, so a different location id always reloads, even when both
                // locations are set.
                if (tempData.InvDataMore.LocationId == _prevLocationId && string.IsNullOrEmpty(tempData.InvDataMore.LocationId) == _prevLocationBool)
                {
                    return;
                }
            }

            // A forced reload does not update the remembered key, so the next normal call still
            // compares against the last non-forced combination.
            if (!ReloadStock)
            {
                _prevUID = tempData.TempSelectedItem.uidx;
                _prevBatchNo = tempData.InvDataMore.Batch.BatchNo;
                _prevVIdx = tempData.InvDataMore.VIdx;
                _prevLocationId = tempData.InvDataMore.LocationId;
                _prevLocationBool = string.IsNullOrEmpty(tempData.InvDataMore.LocationId);
            }

            // Fetches every live stock row for the item; the location, batch and variant filtering
            // happens in memory below.
            List<StockAvailableModel> curQty = await PelbeVanItemHelper.GetLiveStockAvailableForItem(tempData.TempSelectedItem.uidx);

            // --- Normalize values to match stock rows (DB has Loc_id row for this lookup; match that shape)
            string adjLocId = tempData.InvDataMore.LocationId ?? string.Empty;
            // Location ids are matched with the "LC_" prefix: "12" becomes "LC_12", "LC_12" stays
            // unchanged, and an empty id stays empty so only rows without a Loc_id match.
            if (!string.IsNullOrEmpty(adjLocId) && !adjLocId.StartsWith("LC_")) adjLocId = "LC_" + adjLocId;

            string adjBatchNo = tempData.InvDataMore.Batch?.BatchNo ?? string.Empty;

            // Variant in DB may be NULL for default, or a numeric index for variants
            string adjVariantId = tempData.InvDataMore.VIdx == 0 ? string.Empty : tempData.InvDataMore.VIdx.ToString();

            // --- Summation: compare location / batch / variant (empty batch or variant means no filter on that level)
            tempData.PurchaseStock = curQty
                .Where(x =>
                    (string.IsNullOrEmpty(adjLocId) ? string.IsNullOrEmpty(x.Loc_id) : x.Loc_id == adjLocId)
                    && (string.IsNullOrEmpty(adjBatchNo) || x.Batch_id == adjBatchNo)
                    && (string.IsNullOrEmpty(adjVariantId) || x.Variant_id == adjVariantId)
                )
                .Sum(x => (x.Stock_in - x.Stock_out) + (x.Stock_in_hold - x.Stock_out_hold));

            // Each matching row adds net stock plus net held stock, e.g. in 10, out 3, hold in 2,
            // hold out 1 gives 8. With no matching rows the sum is 0, so both quantities become 0.
            tempData.ActualQty = tempData.PurchaseStock;
        }

        /// <summary>
        /// Ignores the call when either argument is null. When the outofstock setting is on, a
        /// batch whose stock at the line's location and variant is below LeastQty is refused and
        /// the line keeps its old batch.
        /// </summary>
        public static async Task ChangeBatch(InventoryData? invoiceData, BatchDetails? batchDetails)
        {
            if (invoiceData == null || batchDetails == null) return;

            if (SettingsModel._PelbevanSet.outofstock)
            {
                double currentStock = await PelbeVanItemHelper.GetCurrentStock(new ItemStockCheckMd(invoiceData.Item.uidx, invoiceData.InvDataMore.LocationId, batchDetails.BatchNo, invoiceData.InvDataMore.VIdx));
                
                // Example: stock 2 with LeastQty 5 shows the alert and returns before the batch is
                // assigned.
                if (currentStock < invoiceData.LeastQty)
                {   
                    MessageBox2.GetService().Alert("Insufficient stock for the selected batch", " Available stock: " + currentStock, Constants.MessageType.Notification);
                    return;
                }
            }

            invoiceData.InvDataMore.Batch = batchDetails.ShallowCopy();
        }


        //Load Inventory Item Bsed on item
        public static async Task LoadInventoryItem(InventoryListbyItems InventoryMain)
        {
            // The Ref and date filters always apply; dates are formatted as yyyy-MM-dd so both
            // ends of the Date(Date) range are inclusive whole days.
            List<string> filters = new List<string>
            {
                "Ref!='Disable'",
                "Date(Date) >= '" + InventoryMain.Datefrom.ToString("yyyy-MM-dd") + "'",
                "Date(Date) <= '" + InventoryMain.Dateto.ToString("yyyy-MM-dd") + "'"
            };

            // Add supplier filter if needed
            if (!string.IsNullOrEmpty(InventoryMain.Supplier) && InventoryMain.Supplier != "All")
            {
                // Text from the screen passes through EscapeMySqlLiteral before it is embedded in
                // the query; a supplier of "All" adds no supplier filter.
                filters.Add($"Supplier = '{EscapeMySqlLiteral(InventoryMain.Supplier)}'");
            }

            // Add search filter if needed
            if (!string.IsNullOrEmpty(InventoryMain.Search))
            {
                filters.Add($"uid = '{EscapeMySqlLiteral(InventoryMain.Search)}'");
            }

            // Add BillNumber filter if needed
            if (!string.IsNullOrEmpty(InventoryMain.BillNumber))
            {
                filters.Add($"invid = '{EscapeMySqlLiteral(InventoryMain.BillNumber)}'");
            }

            // Combine all filters with AND
            string filterClause = string.Join(" AND ", filters);
            // The cross join initialises the user variable @a to 0, so slno numbers the rows 1, 2,
            // 3 in newest-first order. The query returns at most 5000 rows and always excludes
            // Damage rows and Stock Adjustment suppliers.
            string query = $"SELECT @a:=@a+1 as 'slno', x.* from(select invid as 'ID', uid as 'UID', `Date` as 'Date', ROUND(ItemBuyingPrice,2) as 'BPrice', ROUND(ItemSellingPrice,2) as 'SellingPrice', Supplier, Qty, ROUND((ItemBuyingPrice * Qty),2) as 'TotalPrice(WP)', ROUND((ItemSellingPrice*Qty),2) as 'TotalPrice(SP)', BillNo FROM `inventory` WHERE Mode!='Damage' AND Supplier!='Stock Adjustment' AND {filterClause} ORDER BY Date DESC LIMIT 5000)x, (SELECT @a:= 0) AS a;";
            

            // 2. Dictionary for fast lookup (Microsecond speed)
            var itemDict = ItemsModel._itemList.ItemList.ToDictionary(x => x.uidx, x => x);

            // 3. List to hold Inventory Data
            var tempList = new List<vmInventoryReports>();

            // 4. Background Streaming (Non-blocking)
            await Task.Run(async () =>
            {
                // Apke MySQLStreamAsync ko hum DbDataReader samajh kar process kar rahe hain
                await foreach (Inventory row in PelbeVanDb.MySQLStreamAsync(query, r => new Inventory
                {
                    Slno = (r["slno"] != DBNull.Value ? Convert.ToInt32(r["slno"]) : 0),
                    InvId = (r["ID"] != DBNull.Value ? Convert.ToInt32(r["ID"]) : 0),
                    Uid = (r["UID"] ?? "").ToString(),
                    Date = (r["Date"] != DBNull.Value ? Convert.ToDateTime(r["Date"]) : DateTime.MinValue),
                    ItemBuyingPrice = (r["BPrice"] != DBNull.Value ? Convert.ToDouble(r["BPrice"]) : 0.0),
                    ItemSellingPrice = (r["SellingPrice"] != DBNull.Value ? Convert.ToDouble(r["SellingPrice"]) : 0.0),
                    Supplier = (r["Supplier"] ?? "").ToString(),
                    Qty = (r["Qty"] != DBNull.Value ? Convert.ToDouble(r["Qty"]) : 0.0),
                    ItemBuyingPricectn = (r["TotalPrice(WP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(WP)"]) : 0.0),
                    ItemSellingPricectn = (r["TotalPrice(SP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(SP)"]) : 0.0),
                    BillNo = (r["BillNo"] ?? "").ToString()
                }))
                {
                    // Maps each streamed row to a report row; the ?? defaults give empty strings
                    // or zeros where a field is null.
                    var temp = new vmInventoryReports
                    {
                        Slno = ZendeRixHelper.ConvertToInt(row.Slno.ToString() ?? string.Empty),
                        ID = row.InvId.ToString() ?? string.Empty,
                        UID = row.Uid,
                        Date = row.Date ?? DateTime.MinValue,
                        Bprice = row.ItemBuyingPrice ?? 0.0,
                        SellingPrice = row.ItemSellingPrice ?? 0.0,
                        Supplier = row.Supplier ?? string.Empty,
                        Qty = row.Qty ?? 0.0,
                        Totalpricewp = row.ItemBuyingPricectn ?? 0.0,
                        Totalpricesp = row.ItemSellingPricectn ?? 0.0,
                        Billno = row.BillNo ?? string.Empty
                    };

                    // Memory Join (Instant)
                    if (itemDict.TryGetValue(temp.UID, out var itemMatch))
                    {
                        // Only rows whose UID is found in the cached item list get names, codes,
                        // MRP and the WTax prices, which TaxCalc derives from the row prices and
                        // the item's VAT; other rows keep their defaults.
                        temp.ItemName = itemMatch.Name;
                        temp.Code = itemMatch.code;
                        temp.PartNumber = itemMatch.NameAli;
                        temp.Mrp = itemMatch.MRP;
                        temp.Description = itemMatch.Description;
                        temp.SellingPriceWTax = ZendeRixHelper.TaxCalc(temp.SellingPrice, itemMatch.VAT, true);
                        temp.BuyingPriceWTAX = ZendeRixHelper.TaxCalc(temp.Bprice, itemMatch.VAT, true);
                    }

                    // Rows are collected in a local list inside the background task.
                    // InventoryMain.Data is only cleared and refilled after the await, once every
                    // row has been read.
                    tempList.Add(temp);
                }
            });

            InventoryMain.Data.Clear();

            foreach (var item in tempList)
            {
                InventoryMain.Adddata(item);
            }
        }

        /// <summary>
        /// Doubles each backslash and each single quote, so a'b\ becomes a''b\\ inside a quoted
        /// MySQL literal.
        /// </summary>
        private static string EscapeMySqlLiteral(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Loads the invoice's lines in Return mode from the inventory table, then marks as
        /// selected each line whose InvNo appears in the order's ReturnPurchases.
        /// </summary>
        public static async Task LoadPurchaseReturn(PurchaseReturnVM _vm, string InvNo)
        {
            await LoadInventory(_vm, InvNo, Constants.PurchaseMode.Return, "inventory");
                
            if (_vm.PurchaseList.Any() && _vm.invMore.Orderx.ReturnPurchases.Any())
            {
                // All is used only to visit the lines; the lambda always returns true, so every
                // element is reached.
                _vm.PurchaseList.All(x =>
                {
                    
                    if(_vm.invMore.Orderx.ReturnPurchases.Contains(x.InvNo)) x.IsSelected = true;
                    
                    return true;
                });
            }
        }

        /// <summary>
        /// Resolves the unit in order: the item's UomString, then UnitOfMain.ToUQC, then
        /// items.Quantityin looked up by UIDSearch, then Item.Quantityin. The database lookup is
        /// skipped for the "v2" and "Return" sources, compared case-insensitively.
        /// </summary>
        private static async Task ApplyPurchaseUnitFromSourceAsync(InventoryData invTemp, InvetoryItem sourceItem, string sourceRef)
        {
            var unitValue = sourceItem.moredetails?.UomString;

            if (string.IsNullOrWhiteSpace(unitValue))
            {
                unitValue = sourceItem.invModel?.UnitOfMain?.ToUQC;
            }

            var isReturnOrV2 =
                string.Equals(sourceRef, "v2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sourceRef, "Return", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(unitValue) && !isReturnOrV2 && !string.IsNullOrEmpty(invTemp.UIDSearch))
            {
                unitValue = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT Quantityin FROM items WHERE UID = '{EscapeMySqlLiteral(invTemp.UIDSearch)}'");
            }

            if (string.IsNullOrWhiteSpace(unitValue))
            {
                unitValue = invTemp.Item?.Quantityin;
            }

            if (string.IsNullOrWhiteSpace(unitValue))
            {
                // When no source yields a unit, the line is left untouched, including
                // IsItemSelected.
                return;
            }

            unitValue = unitValue.Trim();
            invTemp.IsItemSelected = true;
            invTemp.MainUoMString = unitValue;

            // An InventoryMore unit that is already set is kept; only a blank one takes the
            // resolved value.
            if (invTemp.InventoryMore != null && string.IsNullOrWhiteSpace(invTemp.InventoryMore.UomString))
            {
                invTemp.InventoryMore.UomString = unitValue;
            }
        }

        /// <summary>
        /// Purchase return rows store line sell price as inc-tax in inventory; ExecuteAdd must not re-calc as if it were ex-tax.
        /// </summary>
        private static void RestoreInventoryLineSalesPricing(
            InventoryData invTemp,
            double savedSellingPriceExTax,
            bool saleInclSetting)
        {
            var more = invTemp.InvDataMore;
            // The saved tax rate is used when it is flagged as saved, even if it is zero, or when
            // it is positive. Otherwise the rate is derived from the saved prices, and as a last
            // resort the item's VAT is used.
            if (more?.SalesTaxSaved == true)
            {
                invTemp.SalesTax = more.SalesTax;
            }
            else if (more != null && more.SalesTax > 0)
            {
                invTemp.SalesTax = more.SalesTax;
            }
            else if (more != null && more.SaleIncPrice > 0 && Math.Abs(savedSellingPriceExTax) > 1e-7)
            {
                // Example: inclusive 118 over exclusive 100 gives 18; with cess 1 the sales tax is
                // 17, and Math.Max keeps it from going below 0. The 1e-7 check above prevents
                // division by a near-zero price.
                var totalRate = Math.Round((more.SaleIncPrice / savedSellingPriceExTax - 1.0) * 100.0, 6);
                invTemp.SalesTax = Math.Max(0, totalRate - invTemp.cess);
            }
            else
            {
                invTemp.SalesTax = invTemp.Item.VAT;
            }

            // When the saved line price already includes tax, that price is used as is and the
            // recalculation below is skipped.
            if (more?.SaleIncTax == true && more.SaleIncPrice > 0)
            {
                invTemp.SalesTaxInclPerUnit = true;
                invTemp.SaleAmtPerUnit = more.SaleIncPrice;
                return;
            }

            var baseAmt = savedSellingPriceExTax;
            // A near-zero saved exclusive price falls back to the item's SellingPrice.
            if (Math.Abs(baseAmt) < 1e-7)
            {
                baseAmt = invTemp.Item.SellingPrice;
            }

            // When either the global inclusive setting or the item's SPInclTax flag is on, the
            // line is marked inclusive and the base amount is passed through TaxCalc with
            // SalesTaxCessInc.
            if (saleInclSetting || invTemp.Item.SPInclTax)
            {
                invTemp.SalesTaxInclPerUnit = true;
                baseAmt = ZendeRixHelper.TaxCalc(baseAmt, invTemp.SalesTaxCessInc, true);
            }

            invTemp.SaleAmtPerUnit = baseAmt;
        }
    }
}
