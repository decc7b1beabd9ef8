using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Convert Inventory List To InventoryVM 
        /// </summary>
        /// <param name="_invList">list to convert</param>
        /// <param name="_vm">where we need to convert</param>
        /// <param name="ConvertFrom">convert from where</param>
        /// <returns></returns>
        public static async Task convertToInventory(InvetoryList _invList, InventoryVM _vm, PurchasePipelineMode ConvertFrom)
        {
            try
            {
                _vm.ProgressBar = true;
                if (_invList != null)
                {
                    _vm.invMore = _invList._invetorymore.ShallowCopy();
                    _vm.invMore.IsConvertBill = true;
                    // Id and number are cleared so the converted bill saves as a new document.
                    // Only a purchase order source gets them back, further down.
                    _vm.invMore.InvId = "";
                    _vm.invMore.InvNo = "";
                    _vm.invMore.PrevInv = _invList.InvNo;
                    _vm.invMore.PDate = _invList.Date;
                    _vm.invMore.PayX.Dispose();
                    _vm.PreviousStockAvailable.Clear();

                    // ccc is checked for Cash before pcr is checked for Card. Bank takes the bank
                    // name from pcr. Part books the whole total as a "Due" payment. Anything
                    // unmatched falls back to cash.
                    if (_vm.invMore.ccc == "Cash")
                    {
                        _vm.invMore.PayX.XCash = true;
                    }
                    else if (_vm.invMore.pcr == "Card")
                    {
                        _vm.invMore.PayX.XCard = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Card" });
                    }
                    else if (_vm.invMore.ccc == "Bank")
                    {
                        _vm.invMore.PayX.XBank = true;
                        _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Bank" });
                    }
                    else if (_vm.invMore.ccc == "Due")
                    {
                        _vm.invMore.PayX.XDue = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                    }
                    else if (_vm.invMore.ccc == "Part")
                    {
                        _vm.invMore.PayX.XPart = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                    }
                    else if (_vm.invMore.pcr == "Credit")
                        _vm.invMore.PayX.XDue = true;
                    else
                        _vm.invMore.PayX.XCash = true;
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;

                    // A purchase order keeps its own id and number on the converted bill.
                    if (ConvertFrom == PurchasePipelineMode.PurchaseOrder)
                    {
                        _vm.invMore.InvId = _invList.InvId.ToString();
                        _vm.invMore.InvNo = _invList.InvNo;
                    }

                    var _supid = _invList.SupplierId;
                    // An empty SupplierId means an ad-hoc supplier. Only the name reaches
                    // SearchSupplier and SupplierX is left unchanged.
                    if (!string.IsNullOrEmpty(_supid))//only if was not created as ad-hoc
                    {
                        // The supplier list is loaded on demand when empty, since it is also read
                        // per line below.
                        if (!_SupplierList.Supplier.Any())
                            await _SupplierList.LoadSupplier();
                        if (_SupplierList.Supplier.Where(x => x.SupplierId == _supid).Any())
                        {
                            _vm.SupplierX = _SupplierList.Supplier.Any(x => x.SupplierId == _supid) ?
                            _SupplierList.Supplier.Where(x => x.SupplierId == _supid).First().ShallowCopy() :
                            new Supplier_model();

                        }
                    }
                    _vm.SearchSupplier = _invList.Supplier;


                    foreach (var item in _invList.Data)
                    {
                        InventoryData invTemp = new InventoryData();
                        invTemp.AllowSearch = false;
                        invTemp.UIDSearch = item.uid;
                        // A non-child item with this uid is preferred, and any item with the uid
                        // is the fallback.
                        invTemp.Item = ItemsModel._itemList.ItemList?.Where(x => x.moredetails.isChild == false).FirstOrDefault(x => x.uidx == invTemp.UIDSearch);

                        //If uid not exist in sales where ! isChild and i there isChild true
                        if (invTemp.Item == null)
                            invTemp.Item = ItemsModel._itemList.ItemList?.FirstOrDefault(x => x.uidx == invTemp.UIDSearch);

                        //create a placeholder item if it not exist
                        if (invTemp.Item == null || string.IsNullOrEmpty(invTemp.Item.Name))
                        {
                            if (invTemp.Item == null)
                                invTemp.Item = new ItemsMain();

                            if (!string.IsNullOrEmpty(invTemp.UIDSearch))
                                invTemp.Item.UID = invTemp.UIDSearch;

                            if (!string.IsNullOrEmpty(item.Itemname))
                                invTemp.Item.Name = item.Itemname;
                        }

                        invTemp.CalcPrevCost = true;
                        invTemp.AllowPredictPurchaseAmount = false;
                        invTemp.AllowCalcs = false;
                        var uom = item.Ref;

                        // The supplier id comes from the line first, then the bill, then the item
                        // master. The name comes from the supplier list, then the bill's name,
                        // then the line's name.
                        string itemSuppId = item.moredetails?.suppId ?? "";
                        string supplierName = "";
                        if (string.IsNullOrEmpty(itemSuppId))
                            itemSuppId = _invList.SupplierId;
                        if (string.IsNullOrEmpty(itemSuppId))
                            itemSuppId = invTemp.Item?.moredetails?.suppId ?? "";
                        if (!string.IsNullOrEmpty(itemSuppId))
                            supplierName = _SupplierList.Supplier.FirstOrDefault(s => s.SupplierId == itemSuppId)?.Supplier ?? "";
                        if (string.IsNullOrEmpty(supplierName))
                            supplierName = string.IsNullOrEmpty(_invList.Supplier) ? (item.Supplier ?? "") : _invList.Supplier;

                        invTemp.InventoryMore = item.moredetails.DeepCopy(true);
                        if (!string.IsNullOrEmpty(itemSuppId))
                            invTemp.InventoryMore.suppId = itemSuppId;
                        invTemp.InvDataMore.Supplier = supplierName;

                        // The purchase unit is applied before pricing, because UoMConvert is read
                        // when PurchaseAmt and OldPurchasePrice are computed.
                        await ApplyPurchaseUnitFromSourceAsync(invTemp, item, uom);

                        invTemp.PurchaseTax = item.Tax;
                        invTemp.SalesTax = invTemp.Item.VAT;
                        invTemp.SaleAmtPerUnit = item.ItemSellingPrice;
                        if (invTemp.SaleAmtPerUnit > 0)
                            invTemp.InvDataMore.IsSale = true;
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty = item.Qty;
                        invTemp.PurchaseTaxIncl = _vm.InvSet.PurchaseIncl;

                        // An item priced tax-inclusive forces inclusive tax on the line, whatever
                        // the purchase setting says.
                        if (invTemp.Item?.BPInclTax == true)
                            invTemp.PurchaseTaxIncl = true;

                        double ItemBuyingPrice = item.BuyingPrice;
                        // The buying price only passes through TaxCalc when the line is
                        // tax-inclusive.
                        if (invTemp.PurchaseTaxIncl)
                            ItemBuyingPrice = ZendeRixHelper.TaxCalc(ItemBuyingPrice, invTemp.PurchaseTax, invTemp.PurchaseTaxIncl);

                        invTemp.PurchaseAmtUnit = ItemBuyingPrice;
                        // Line amount is unit price × qty × conversion, e.g. 10 × 3 × 12 = 360.
                        invTemp.PurchaseAmt = ItemBuyingPrice * invTemp.PurchaseQty * invTemp.UoMConvert;
                        invTemp.InvDataMore.IncTax = invTemp.Item?.BPInclTax == true;
                        // The Math.Max keeps a conversion of 0 or below 1 from dividing by less
                        // than 1, e.g. 120 / 12 = 10, while 120 with conversion 0 stays 120.
                        invTemp.OldPurchasePrice = invTemp.PurchaseAmtUnit / Math.Max(invTemp.UoMConvert, 1.0);

                        // When a percent is present, the amount is carried too if set. With
                        // neither, both are zeroed.
                        if (item.itemDiscountP > 0)
                        {
                            invTemp.DiscountPercent = item.itemDiscountP;
                            if (item.itemDiscount > 0)
                                invTemp.DiscountAmt = item.itemDiscount;
                        }
                        else if (item.itemDiscount > 0)
                            invTemp.DiscountAmt = item.itemDiscount;
                        else
                            invTemp.DiscountPercent = invTemp.DiscountAmt = 0;

                        invTemp.MRP = item.MRP;                                                                           
                        invTemp.FreeQty = item.Free;
                        invTemp.Notes = item.Notes;
                        invTemp.IsUpdateItem = true;
                        invTemp.IsNewItem = false;

                        invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                        invTemp.OWTaxInclPerUnit = false;
                        // Online and wholesale prices come from the first item matching the uid,
                        // or 0 when none matches.
                        invTemp.OnlineAmtPerUnit = ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any() ?
                                                   ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice1 :
                                                   0;
                        invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any() ?
                                                      ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice2 :
                                                      0;
                        invTemp.CalculateCost();

                        _vm.ProgressPerc += _vm.ProgressStep;

                        // Goods receipt rows flagged GrnStockIn get no PreviousStockAvailable
                        // entry. They carry the GRN number, location and batch instead, so this
                        // conversion records no earlier movement for them.
                        if (ConvertFrom == PurchasePipelineMode.GoodsReceipt && item.moredetails?.GrnStockIn == true)
                        {
                            // Flag from GR row: item explicitly opted for additive stock.
                            invTemp.InvDataMore.StockByGrn = true;
                            invTemp.InvDataMore.GrnRef = _invList.InvNo;
                            if (!string.IsNullOrEmpty(item.moredetails.LocationId))
                                invTemp.InvDataMore.LocationId = item.moredetails.LocationId;
                            if (!string.IsNullOrEmpty(item.moredetails.GrnBatchNo))
                                invTemp.InvDataMore.Batch.BatchNo = item.moredetails.GrnBatchNo;
                        }
                        //variants and multiple code variants
                        else if (invTemp.itemVariant.Variants.Any())
                        {
                            foreach (var variant in invTemp.itemVariant.Variants)
                            {
                                if (variant.SingleCode)
                                {
                                    // Variant index 0 maps to an empty Variant_id and locations
                                    // get the "LC_" prefix. Goods receipt and purchase fill
                                    // Stock_in, purchase order fills Stock_in_hold, and only
                                    // Damage fills Stock_out, positive when _purchaseMode is 0 and
                                    // negative otherwise.
                                    _vm.AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = invTemp.UIDSearch,
                                        Variant_id = ((variant.idx == 0) ? "" : variant.idx.ToString()),
                                        Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                        Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                        Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? variant.Qty : 0,
                                        Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? (variant.Qty * (((int)_vm._purchaseMode == 0) ? 1 : -1)) : 0,
                                        Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0,
                                    });
                                }
                                else if (variant.MultiCode && variant.CodeList.Any())
                                {
                                    // Multi-code variants add one entry per code with Stock_in 1,
                                    // while Stock_in_hold still takes the whole variant.Qty for
                                    // each code.
                                    foreach (var item_ in variant.CodeList)
                                    {
                                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = invTemp.UIDSearch,
                                            Variant_id = ((variant.idx == 0) ? "" : variant.idx.ToString()),
                                            Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                            Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                            Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? 1 : 0,
                                            Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? (((int)_vm._purchaseMode == 0) ? 1 : -1) : 0,
                                            Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0,
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                UID = invTemp.UIDSearch,
                                Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                Variant_id = ((invTemp.InvDataMore.VIdx == 0) ? "" : invTemp.InvDataMore.VIdx.ToString()),
                                Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? invTemp.TotalQtyWithFree : 0,
                                Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? (invTemp.TotalQtyWithFree * (((int)_vm._purchaseMode == 0) ? 1 : -1)) : 0,
                                Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? invTemp.TotalQtyWithFree : 0,
                            });
                        }

                        await _vm.AddData(invTemp);
                        // A 10 ms delay per line means 100 lines take at least one extra second.
                        await Task.Delay(10);
                    }

                    // Totals are recomputed after all lines are added, and the payment total is
                    // refreshed to match. A cash bill then pays the full new total.
                    _vm.invMore.OnTotalChanged();
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    if (_vm.invMore.PayX.XCash)
                    {
                        _vm.invMore.PayX.cash = _vm.invMore.Total;
                        _vm.invMore.PayX.CalcTotalBalance();
                    }
                    _vm.invMore.ccc = _vm.invMore.PayX.ccc;
                    _vm.OnDataChanged();
                    _vm.invMore.RestoreTdsTcsPercentages();

                    _vm.IsEdit = _invList.Edit;
                    _vm.invMore.OnTotalChanged();
                    _vm.tempData.Dispose();
                }
                _vm.ProgressBar = false;
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so the caller cannot tell whether conversion
                // finished.
                MessageBox2.GetService().ShowI(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Disable inventory
        /// </summary>
        /// <param name="invNo"></param>
        /// <param name="_type"></param>
        /// <returns></returns>
        public static async Task<bool> DisablePurchase(string invNo, string _type = "Purchase")
        {
            // Any answer other than Yes returns false before anything is loaded or changed.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
            {
                try
                {
                    if (invNo == "")
                    {
                        MessageBox2.GetService().ShowN("No " + _type + " selected");
                        return false;
                    }

                    var _vm = new InventoryVM();
                    // Loading fills PreviousStockAvailable with the bill's recorded movements. A
                    // bill without any is refused as empty.
                    await LoadInventory(_vm, invNo, PurchaseMode.Purchase, "inventory");


                    if (!_vm.PreviousStockAvailable.Any())
                    {
                        MessageBox2.GetService().ShowN(_type + " list is empty");
                        return false;
                    }


                    //Reset SalesQty with revert to previous state
                    if (_vm.PreviousStockAvailable.Any())
                    {
                        // All is used only to visit every entry; the lambda always returns true,
                        // so none is skipped. Each recorded movement is negated into its reversing
                        // delta (Stock_in 5 becomes -5), and zero stays 0 instead of becoming
                        // -0.0.
                        _vm.PreviousStockAvailable.All(x =>
                        {
                            x.Stock_in = (x.Stock_in != 0) ? x.Stock_in * -1.0 : 0;
                            x.Stock_out = (x.Stock_out != 0) ? x.Stock_out * -1.0 : 0;
                            x.Stock_in_hold = (x.Stock_in_hold != 0) ? x.Stock_in_hold * -1.0 : 0;
                            x.Stock_out_hold = (x.Stock_out_hold != 0) ? x.Stock_out_hold * -1.0 : 0;
                            return true;
                        });
                    }

                    // The number is escaped because it is interpolated straight into the SQL text.
                    var safeInvNo = MySqlConnector.MySqlHelper.EscapeString(invNo ?? "");
                    // One batch marks the inventory row and its Purchase-type ledger rows as
                    // Disable.
                    var sql = $"UPDATE `inventory` SET Ref = 'Disable' WHERE `InvNo`='{safeInvNo}'; " +
                              $"UPDATE `acctransaction` SET `PelbevanRef`='Disable' WHERE `Reference`='{safeInvNo}' AND `Type`='Purchase';";

                    // The purchase lines are fetched before the UPDATE below runs, so they are
                    // read as they were before being marked Disable.
                    var purchaseDisableLines = await PelbeVanAccountBalanceHelper.FetchAllPurchaseAcctransactionLinesAsync(invNo);

                    // The user log, stock reversal and balance reversal run only when the batch
                    // succeeds.
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        await PelbeVanItemHelper.InsertUserLogs(
                            UID: invNo,
                            Amount: _vm.invMore.Total,
                            Type: _vm._purchaseMode.ToString(),
                            Table: "inventory",
                            Activity: "Disable");

                        await PelbeVanItemHelper.UpdateStockAvailable(_vm.PreviousStockAvailable);

                        // Revert balance effects: re-negate the per-row debits/credits,
                        // then subtract the bill total from the supplier's payable.
                        if (purchaseDisableLines.Count > 0)
                            await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(purchaseDisableLines, -1, "", "");
                        // An ad-hoc supplier without an id gets no balance change. Otherwise the
                        // bill total is subtracted through the third delta.
                        if (!string.IsNullOrWhiteSpace(_vm.SupplierX?.SupplierId))
                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_vm.SupplierX.SupplierId, 0, -_vm.invMore.Total, 0, 0, "", "");

                        MessageBox2.GetService().ShowI($"{_type} Disabled");
                    }

                    return true;
                }
                catch
                {
                    // Failures return false with no message shown.
                    return false;
                }
            }

            return false;
        }
    }
}
