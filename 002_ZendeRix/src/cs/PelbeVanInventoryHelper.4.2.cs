/*
 * Turns a saved purchase document into a new purchase bill held by an InventoryVM, disables a
 * purchase invoice by reversing its effects, and loads the variant matrix for one purchase line.
 * convertToInventory copies the document header and payment state, resolves the supplier from the
 * static supplier list, and then rebuilds each line. For each line it works out prices against the
 * static item list and records stock movement rows in _vm.PreviousStockAvailable. DisablePurchase
 * relies on LoadInventory to fill that same collection, negates every row, marks the invoice and
 * its account transactions as disabled, and then reverses stock and balances. LoadVariant reads
 * the latest variant JSON for an item, falls back from purchase data to the item grid, and clears
 * quantities so receiving starts from zero.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Purchase/inventory helpers.
    /// </summary>
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// The document header is copied onto _vm.invMore and its ids are cleared so it saves as a
        /// new document, unless it comes from a purchase order. One payment entry is built from the
        /// header, then every source line is converted and added through _vm.AddData, and totals
        /// are recomputed at the end. Any exception is shown as a warning and is not rethrown.
        /// ProgressBar is cleared only when the try block completes.
        /// </summary>
        public static async Task convertToInventory(InvetoryList? _invList, InventoryVM _vm, PurchasePipelineMode ConvertFrom)
        {
            try
                {
                    // The progress bar stays on while lines are added one by one; ProgressPerc
                    // grows by ProgressStep for each line.
                    _vm.ProgressBar = true;

                    // Holds the current source line's Ref on each pass and is handed to
                    // ApplyPurchaseUnitFromSourceAsync; it starts empty before the first line.
                    string _ = "";
                    // Working unit buying price for the current line, possibly adjusted by TaxCalc
                    // before it is stored.
                    double _t = 0.0;

                    // A null document loads nothing; only the progress bar is switched on and then
                    // off again.
                    if (_invList != null)
                    {
                        _vm.invMore = _invList._invetorymore.ShallowCopy();
                        // IsConvertBill flags the copy as a converted bill, and clearing InvId and
                        // InvNo makes saving create a new number. PrevInv keeps the source number
                        // as the link back to the source document.
                        _vm.invMore.IsConvertBill = true;
                        _vm.invMore.InvId = "";
                        _vm.invMore.InvNo = "";
                        _vm.invMore.PrevInv = _invList.InvNo;
                        _vm.invMore.PDate = _invList.Date;
                        // The payment state is reset before the single payment entry below is
                        // added, so entries from the source document do not pile up.
                        _vm.invMore.PayX.Dispose();
                        // Stock rows from any earlier load are dropped so that only this
                        // document's movements are collected below.
                        _vm.PreviousStockAvailable.Clear();

                        // Only the first matching branch runs, and each branch except Credit adds
                        // exactly one AdditionalPayment for the full Total. For example, ccc
                        // "Bank" with pcr "City" sets XBank, BankName "City" and a Bank entry of
                        // Total. Credit only sets XDue and adds no entry, and an unmatched value
                        // adds nothing.
                        if (_vm.invMore.ccc == "Cash")
                        {
                            _vm.invMore.PayX.XCash = true;
                            _vm.invMore.PayX.addPay.Add(new AdditionalPayment() { amt = _vm.invMore.Total, ccc = "Cash" });
                        }
                        else if (_vm.invMore.pcr == "Card")
                        {
                            _vm.invMore.PayX.XCard = true;
                            _vm.invMore.PayX.addPay.Add(new AdditionalPayment() { amt = _vm.invMore.Total, ccc = "Card" });
                        }
                        else if (_vm.invMore.ccc == "Bank")
                        {
                            _vm.invMore.PayX.XBank = true;
                            _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                            _vm.invMore.PayX.addPay.Add(new AdditionalPayment() { amt = _vm.invMore.Total, ccc = "Bank" });
                        }
                        else if (_vm.invMore.ccc == "Due")
                        {
                            _vm.invMore.PayX.XDue = true;
                            _vm.invMore.PayX.addPay.Add(new AdditionalPayment() { amt = _vm.invMore.Total, ccc = "Due" });
                        }
                        else if (_vm.invMore.ccc == "Part")
                        {
                            _vm.invMore.PayX.XPart = true;
                            _vm.invMore.PayX.addPay.Add(new AdditionalPayment() { amt = _vm.invMore.Total, ccc = "Due" });
                        }
                        else if (_vm.invMore.pcr == "Credit")
                        {
                            _vm.invMore.PayX.XDue = true;
                        }
                        // Set from the copied header total for now; it is synced again after all
                        // lines are added and totals are recomputed.
                        _vm.invMore.PayX.invTotal = _vm.invMore.Total;

                        // Keep the purchase order's id and number when converting from a purchase order.
                        if (ConvertFrom == PurchasePipelineMode.PurchaseOrder)
                        {
                            // A purchase order keeps its own InvId and InvNo, so the bill saves
                            // against that document instead of a new number.
                            _vm.invMore.InvId = _invList.InvId.ToString();
                            _vm.invMore.InvNo = _invList.InvNo;
                        }

                        // Resolve supplier id → display name. Do not set SearchSupplier before SupplierX is loaded.
                        string _supid = _invList.SupplierId;
                        // An empty supplier id skips the lookup, and SupplierX keeps whatever
                        // value the view model already had.
                        if (!string.IsNullOrEmpty(_supid))
                        {
                            // The shared supplier list is loaded on first use only, which lets the
                            // per-line name lookups below use it without a reload.
                            if (!ZendeRix.Models.SupplierModel._SupplierList.Supplier.Any())
                            {
                                await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
                            }
                        

                            // When the id is not in the list, SupplierX is left unchanged. A match
                            // is taken as a shallow copy of the first supplier with that id.
                            if (ZendeRix.Models.SupplierModel._SupplierList.Supplier.Where(x=>x.SupplierId == _supid).Any())
                            {
                                _vm.SupplierX = ZendeRix.Models.SupplierModel._SupplierList.Supplier.Any(x => x.SupplierId == _supid)
                                ? ZendeRix.Models.SupplierModel._SupplierList.Supplier.Where(x => x.SupplierId == _supid).First().ShallowCopy()
                                : new Supplier_model();
                            }

                        }
                        
                        // The search text always takes the document's supplier name, whether or
                        // not the id lookup found a supplier.
                        _vm.SearchSupplier = _invList.Supplier;
                    
                        // Each source line becomes one InventoryData that is fully priced and
                        // given stock rows before it is added to the view model.
                        foreach (InvetoryItem item in _invList.Data)
                                {

                                InventoryData? invTemp = new InventoryData
                                {
                                    AllowSearch = false,
                                    UIDSearch = item.uid
                                };

                                // Prefer the parent row with this UID; otherwise take any row with this UID.
                                invTemp.Item = ZendeRix.Models.ItemsModel._itemList.ItemList?.Where(x => !x.moredetails.isChild).FirstOrDefault(x => x.uidx == invTemp.UIDSearch)
                                ?? ZendeRix.Models.ItemsModel._itemList.ItemList?.FirstOrDefault(x => x.uidx == invTemp.UIDSearch);

                                // Populate Item object from item data for cost calculation
                                if (invTemp.Item == null || string.IsNullOrEmpty(invTemp.Item.Name))
                                {
                                    // An item missing from the shared list, or found without a
                                    // name, is replaced by or filled into a placeholder. It gets
                                    // the line's uid and name, so later steps can rely on a
                                    // non-null Item, which the null-forgiving VAT read below
                                    // depends on.
                                    if (invTemp.Item == null)
                                    {
                                        invTemp.Item = new Models.ItemsMain();
                                    }
                                    if (!string.IsNullOrEmpty(invTemp.UIDSearch))
                                    {
                                        invTemp.Item.UID = invTemp.UIDSearch;
                                    }
                                    if (!string.IsNullOrEmpty(item.Itemname))
                                    {
                                        invTemp.Item.Name = item.Itemname;
                                    }
                                }

                                // The automatic calculations are switched off before the price
                                // fields are assigned one at a time. The cost is then computed
                                // once by the explicit CalculateCost call after every field is
                                // set.
                                invTemp.CalcPrevCost = true;
                                invTemp.AllowPredictPurchaseAmount = false;
                                invTemp.AllowCalcs = false;

                                // The line's Ref is passed to the unit conversion step below
                                // through this variable.
                                _ = item.Ref;

                                // Purchase pipeline lines use Supplier (name); resolve id for lookups/ref/save.
                                string itemSuppId = item.moredetails?.suppId ?? "";
                                string supDisp = "";

                                if (string.IsNullOrEmpty(itemSuppId))
                                {
                                    itemSuppId = _invList.SupplierId;
                                }

                                if (string.IsNullOrEmpty(itemSuppId))
                                {
                                    itemSuppId = invTemp.Item?.moredetails?.suppId ?? "";
                                }

                                // Only the already loaded supplier list is searched here. If the
                                // id is unknown, the name falls back to the document's supplier
                                // name, and if that is empty, to the line's own Supplier.
                                if (!string.IsNullOrEmpty(itemSuppId))
                                {
                                    supDisp = ZendeRix.Models.SupplierModel._SupplierList.Supplier.FirstOrDefault(s => s.SupplierId == itemSuppId)?.Supplier ?? "";
                                }

                                if (string.IsNullOrEmpty(supDisp))
                                {
                                    supDisp = string.IsNullOrEmpty(_invList.Supplier) ? (item.Supplier ?? "") : _invList.Supplier;
                                }

                            // The line's extra details are taken as a copy, and suppId is then
                            // overwritten with the resolved id only when one was found. The
                            // display name goes to InvDataMore.Supplier separately.
                            invTemp.InventoryMore = item.moredetails.DeepCopy(true);
                            if (!string.IsNullOrEmpty(itemSuppId))
                            {
                                invTemp.InventoryMore.suppId = itemSuppId;
                            }
                            invTemp.InvDataMore.Supplier = supDisp;

                            // Apply the purchase unit and pack conversion from the source line.
                            await ApplyPurchaseUnitFromSourceAsync(invTemp, item, _);

                            // Purchase tax comes from the source line, while sales tax comes from
                            // the catalogue item, or from the placeholder when the item was not
                            // found.
                            invTemp.PurchaseTax = item.Tax;
                            invTemp.SalesTax = invTemp.Item!.VAT;
                            invTemp.SaleAmtPerUnit = item.ItemSellingPrice;

                            // A positive selling price on the source line marks this line as also
                            // setting a sale price; zero or negative leaves IsSale unchanged.
                            if (invTemp.SaleAmtPerUnit > 0)
                            {
                                invTemp.InvDataMore.IsSale = true;
                            }

                            // PrevOnEditQty starts equal to the purchase quantity, so it can be
                            // compared later to find how much an edit changed.
                            invTemp.PurchaseQty =  invTemp.PrevOnEditQty = item.Qty;

                            // Tax-inclusive buying comes from the purchase settings by default and
                            // is forced on when the item itself is flagged BPInclTax. It is never
                            // forced off here.
                            invTemp.PurchaseTaxIncl = _vm.InvSet.PurchaseIncl;
                            if (invTemp.Item?.BPInclTax ?? false)
                            {
                                invTemp.PurchaseTaxIncl = true;
                            }

                            // When buying is tax-inclusive, the source buying price is passed
                            // through TaxCalc with the line's purchase tax before it becomes the
                            // unit amount.
                            _t = item.BuyingPrice;
                            if (invTemp.PurchaseTaxIncl)
                            {
                                _t = ZendeRixHelper.TaxCalc(_t, invTemp.PurchaseTax, true);
                            }

                            invTemp.PurchaseAmtUnit = (_t);
                            // The line amount is unit price × quantity × pack conversion. For
                            // example, 50 × 4 packs × 12 per pack gives 2400. UoMConvert has been
                            // set by the purchase unit step above.
                            invTemp.PurchaseAmt = _t * invTemp.PurchaseQty * invTemp.UoMConvert;

                            // IncTax follows only the item's own flag, not the purchase setting
                            // used for PurchaseTaxIncl.
                            invTemp.InvDataMore.IncTax = invTemp.Item?.BPInclTax ?? false;

                            // Stores the price per base unit, with Math.Max keeping the divisor at
                            // least 1. For example, a unit amount of 60 with UoMConvert 12 gives
                            // 5, while a UoMConvert of 0 gives 60.
                            invTemp.OldPurchasePrice = invTemp.PurchaseAmtUnit / Math.Max(invTemp.UoMConvert, 1);

                            invTemp.DiscountPercent = item.itemDiscountP;
                            invTemp.MRP = item.MRP;
                            invTemp.DiscountAmt = item.itemDiscount;
                            invTemp.FreeQty = item.Free;
                            invTemp.Notes = item.Notes;

                            invTemp.IsUpdateItem = true;
                            invTemp.IsNewItem = false;

                            // This reads PriceAfterDiscPerUnit before CalculateCost runs, so it
                            // records the value as it stands at this point.
                            invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                            invTemp.OWTaxInclPerUnit = false;

                            // Online and wholesale prices come from the first item list row with
                            // this uid, without the parent-row preference used for Item. When no
                            // row matches, both are 0.
                            invTemp.OnlineAmtPerUnit =
                                ZendeRix.Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any()
                                ? ZendeRix.Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice1
                                : 0;

                            invTemp.WholeSaleAmtPerUnit =
                                ZendeRix.Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any()
                                ? ZendeRix.Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice2
                                : 0;



                            // Runs once, after every price, tax, discount and quantity field has
                            // been assigned.
                            invTemp.CalculateCost();

                            // Advances the progress once for each converted line.
                            _vm.ProgressPerc += _vm.ProgressStep;


                            // Record stock movement: in for goods receipt/purchase, out for damage, on hold for purchase orders.
                            if (invTemp.itemVariant.Variants.Any())
                            {
                                foreach (PurchaseVariants variant in invTemp.itemVariant.Variants)
                                {
                                    // A single-code variant gives one row carrying the variant's
                                    // whole Qty.
                                    if (variant.SingleCode)
                                    {
                                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = invTemp.UIDSearch!,
                                            Variant_id = variant.idx == 0 ? "" : variant.idx.ToString(),
                                            Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                            Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId,
                                            Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? variant.Qty : 0,
                                            Stock_out = ConvertFrom == PurchasePipelineMode.Damage ? variant.Qty * ((_vm._purchaseMode == PurchaseMode.Purchase) ? 1 : -1) : 0,
                                            Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0
                                        });
                                    }
                                    else if (variant.MultiCode && variant.CodeList.Any())
                                    {
                                        // A multi-code variant gives one row for each code, each
                                        // with stock in or out of 1. A variant that is neither
                                        // single-code nor multi-code with codes adds no row.
                                        foreach (PurchaseVariants.VariantCode code in variant.CodeList)
                                        {
                                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                                            {
                                                UID = invTemp.UIDSearch!,
                                                Variant_id = variant.idx == 0 ? "" : variant.idx.ToString(),
                                                Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                                Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId,
                                                Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? 1 : 0,
                                                Stock_out = ConvertFrom == PurchasePipelineMode.Damage ? (_vm._purchaseMode == PurchaseMode.Purchase ? 1 : -1) : 0,
                                                Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0
                                            });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Lines without variants give one row using TotalQtyWithFree, so
                                // free quantity moves stock together with the purchased quantity.
                                _vm.AddPreviousStockAvailable(new StockAvailableModel
                                {
                                    UID = invTemp.UIDSearch!,
                                    Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                    Variant_id = invTemp.InvDataMore.VIdx == 0 ? "" : invTemp.InvDataMore.VIdx.ToString(),
                                    Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId,
                                    Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? invTemp.TotalQtyWithFree : 0,
                                    Stock_out = ConvertFrom == PurchasePipelineMode.Damage ? invTemp.TotalQtyWithFree * ((_vm._purchaseMode == PurchaseMode.Purchase) ? 1 : -1) : 0,
                                    Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? invTemp.TotalQtyWithFree : 0
                                });
                            }



                            // The line is added only after its cost and stock rows are ready.
                            await _vm.AddData(invTemp);

                            // Awaits a 10 ms delay after each line, which yields control between
                            // lines.
                            await Task.Delay(10, default);
                        }

                        // Copies the payment type back from the rebuilt payment state onto the
                        // header.
                        _vm.invMore.ccc = _vm.invMore.PayX.ccc;

                        // The order here matters: the data change is signalled, the TDS/TCS
                        // percentages are restored, and only then is Total recomputed, so invTotal
                        // below gets the recomputed value.
                        _vm.OnDataChanged();
                        _vm.invMore.RestoreTdsTcsPercentages();

                        _vm.IsEdit = _invList.Edit;

                        _vm.invMore.OnTotalChanged();

                        // Re-syncs the payment total with the Total recomputed from the added
                        // lines.
                        _vm.invMore.PayX.invTotal = _vm.invMore.Total;

                        _vm.tempData.Dispose();

                    }

                    _vm.ProgressBar = false;

            }
            catch (Exception ex)
            {
                // The error message is shown as a warning. The method then simply returns, and the
                // lines added before the failure stay in the view model.
                MessageBox2.GetService().ShowI(ex.Message, "", Constants.MessageBoxImage.Warning);
            }

        }

        /// <summary>
        /// Marks a purchase invoice as disabled by updating its reference status and reverses all stock and balance changes.
        /// </summary>
        /// <param name="invNo">Invoice number to disable</param>
        /// <param name="_type">Document type name used in messages</param>
        /// <returns>True once the disable was carried out; false on cancellation, empty input or failure</returns>
        public static async Task<bool> DisablePurchase(string invNo, string _type = "Purchase")
        {
            // Declining the confirmation returns false before any lookup or database change.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    if (invNo == "")
                    {
                        MessageBox2.GetService().ShowN($"No " + _type + " selected", "", MessageBoxImage.Warning);
                        return false;
                    }

                    // A fresh view model is loaded in Purchase mode, and LoadInventory fills
                    // PreviousStockAvailable with the invoice's recorded stock rows.
                    InventoryVM _vm = new();
                    await LoadInventory(_vm, invNo, PurchaseMode.Purchase, "inventory");

                    // An invoice with no stock rows is not disabled at all, and no database change
                    // is made.
                    if (!_vm.PreviousStockAvailable.Any())
                    {
                        MessageBox2.GetService().ShowN($"{_type} list is empty", "", MessageBoxImage.Warning);
                        return false;
                    }

                    // Negate stock values to reverse the inventory impact
                    if (_vm.PreviousStockAvailable.Any())
                    {
                        // All is used only to visit every row, because the lambda always returns
                        // true. Each stock field is negated so that applying the rows undoes the
                        // original movement. For example, Stock_in 10 becomes -10, and a zero
                        // field stays 0.
                        _vm.PreviousStockAvailable.All(x =>
                        {
                            x.Stock_in = (x.Stock_in != 0) ? x.Stock_in * -1 : 0;
                            x.Stock_out = (x.Stock_out != 0) ? x.Stock_out * -1 : 0;
                            x.Stock_in_hold = (x.Stock_in_hold != 0) ? x.Stock_in_hold * -1 : 0;
                            x.Stock_out_hold = (x.Stock_out_hold != 0) ? x.Stock_out_hold * -1 : 0;
                            return true;
                        });
                    }

                    // The invoice number is escaped because it is placed inside quotes in the SQL
                    // text; a null number becomes an empty string.
                    string safeInvNo = global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(invNo ?? "");

                    // One batch marks the inventory row by setting Ref and marks the Purchase-type
                    // account transactions by setting PelbevanRef, both matched on the invoice
                    // number.
                    string sql =
                        // Mark invoice as disabled
                        $"UPDATE `inventory` SET Ref = 'Disable' WHERE `InvNo`='{safeInvNo}'; " +
                        $"UPDATE `acctransaction` SET `PelbevanRef`='Disable' WHERE `Reference`='{safeInvNo}' AND `Type`='Purchase';";

                    // These lines are read before the UPDATE below sets PelbevanRef to 'Disable'
                    // on the same acctransaction rows.
                    List<PelbeVanAccountBalanceHelper.AccTranLineMeta> purchaseDisableLines = await PelbeVanAccountBalanceHelper.FetchAllPurchaseAcctransactionLinesAsync(invNo);

                    // Execute database update to disable invoice
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        // Record disable action in audit log (still record the original total for the log)
                        await PelbeVanItemHelper.InsertUserLogs(invNo, _vm.invMore.Total, _vm._purchaseMode.ToString(), "inventory", "Disable");

                        // Restore stock availability by applying negated stock values
                        await PelbeVanItemHelper.UpdateStockAvailable(_vm.PreviousStockAvailable);

                        // The fetched account lines are reapplied with a factor of -1 to reverse
                        // their deltas. An empty fetch skips this step.
                        if (purchaseDisableLines.Count > 0)
                        {
                            await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(purchaseDisableLines, -1);
                        }

                        // The supplier balance is adjusted only when the loaded supplier has an
                        // id, with the negated invoice total passed as the third delta.
                        if (!string.IsNullOrWhiteSpace(_vm.SupplierX?.SupplierId))
                        {
                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_vm.SupplierX.SupplierId, 0, -_vm.invMore.Total, 0, 0);
                        }

                        MessageBox2.GetService().ShowI($"{_type} Disabled", "", MessageBoxImage.Warning);
                    }
                    return true;
                }
                catch
                {
                    // Any exception returns false without a message to the user.
                    return false;
                }
                
            }
            // Reached only when the confirmation is declined.
            return false;
        }



        /// <summary>
        /// Purchase/inventory only — do not use for Sales.
        /// Loads the variant matrix for receiving: prefer the latest purchase line (<c>itemvariant.mode = 'inventory'</c>), else the item grid (<c>mode = 'items'</c>); quantities and codes of the loaded variants are then cleared.
        /// </summary>
        /// <param name="InventoryData">Purchase line; <see cref="InventoryData.Item"/> must be set. Updates <see cref="InventoryData.itemVariant"/>.</param>
        public static async Task LoadVariant(InventoryData InventoryData)
        {
            // InventoryData.Item must be non-null here; a null uidx is escaped as an empty string.
            string safeUid = global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(InventoryData.Item.uidx ?? "");

            // Takes the newest purchase-side variant record for this item, by highest id.
            var returnV = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `refno` = '" + safeUid + "' AND `mode` = 'inventory' ORDER BY `id` DESC LIMIT 1;", "", false);
            // Invalid or empty JSON leaves itemVariant as it was before the call.
            if (ZendeRixHelper.IsValidJson(returnV))
            {
                InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(returnV)!;
            }


            // Falls back to the item grid when there is no purchase record or it has no variants.
            if (InventoryData.itemVariant == null || !InventoryData.itemVariant.Variants.Any())
            {
                var returnI = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `refno` = '" + safeUid + "' AND `mode` = 'items' ORDER BY `id` DESC LIMIT 1;", "", false);

                if (ZendeRixHelper.IsValidJson(returnI))
                {
                    // A JSON value that deserializes to null is replaced by an empty ItemVariant.
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(returnI) ?? new ItemVariant();
                }
            }


            // The loaded variants keep their structure, but each has its codes and quantity
            // cleared, so receiving starts every variant at zero.
            if (InventoryData.itemVariant!.Variants.Any())
            {
                InventoryData.itemVariant.Variants
                .All(x =>
                {
                    x.CodeList.Clear();
                    x.Qty = 0;
                    return true;
                });
            }
        }
    }
}
