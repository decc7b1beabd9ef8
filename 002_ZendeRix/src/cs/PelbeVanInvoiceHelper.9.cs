using ZendeRix.Constants;
using ZendeRix.Interface;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Threading.Tasks;
using System.Timers;

namespace ZendeRix.cs;

public partial class PelbeVanInvoiceHelper
{
    /// <summary>
    /// Fills the current invoice line from a search hit. Price, quantity, variant fields and the
    /// booking self flag the line already held are carried over; everything else comes from the
    /// item.
    /// </summary>
    public static async Task AddItemFromSearchWithInitialQtyAsync(ItemsMain _item, InvoiceMainDatas _InvoiceDtx)
    {
        try
        {
            string? _VName = "";
            string? _VCode = "";
            string? _VCode1 = "";
            string? _VCode2 = "";
            double cost = 0;
            // These two flags are cleared even when _item is null, and in that case nothing else
            // on the line changes.
            _InvoiceDtx._InvoiceData.OSFA = false;
            _InvoiceDtx._InvoiceData.OSFA_View = false;
            if (_item != null)
            {
                // The search stock figure is taken once and zeroed on the item. It is shown as the
                // line stock further down before the live figures replace it.
                cost = _item.stockcalc;
                _item.stockcalc = 0;
                // These are read before the line is disposed so they can be reapplied after it is
                // refilled.
                double price = _InvoiceDtx._InvoiceData.price;
                double qty = _InvoiceDtx._InvoiceData.qty;
                _VName = _InvoiceDtx._InvoiceData.moreDetails.VName;
                _VCode = _InvoiceDtx._InvoiceData.moreDetails.VCode;
                bool _MultiVCode = _InvoiceDtx._InvoiceData.moreDetails.MultiCode;
                bool _SingleVCode = _InvoiceDtx._InvoiceData.moreDetails.SingleCode;
                string? _InvNo = _InvoiceDtx._InvoiceData.moreDetails.InvNo;
                bool _hasVarient = _InvoiceDtx._InvoiceData.moreDetails.HasVarient;
                bool _isVarient = _InvoiceDtx._InvoiceData.moreDetails.IsVariant;
                int _VIdx = _InvoiceDtx._InvoiceData.moreDetails.VIdx;
                bool bookSelf = false;
                if (_InvoiceDtx.BillMode == BillMode.BookSale || _InvoiceDtx.BillMode == BillMode.BookOrder || _InvoiceDtx.BillMode == BillMode.BookEst)
                {
                    // The self flag is only kept for booking bill modes. Any other mode writes
                    // false back at the restore below.
                    bookSelf = _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self == true;
                }
                _InvoiceDtx._InvoiceData.Dispose();
                _InvoiceDtx._InvoiceData.moreDetails.isUOM = _item.moredetails.isUOM;
                _InvoiceDtx._InvoiceData.moreDetails.HasUOM = _item.moredetails.HasUOM;
                string qtyin = "";
                _InvoiceDtx.UI.qtyEnable = true;
                _InvoiceDtx._InvoiceData.qtyUnits.Clear();
                _InvoiceDtx._InvoiceData.Name = _item.Name;
                _InvoiceDtx._InvoiceData.Code = _item.code;
                var u = _InvoiceDtx._InvoiceData.uid = _item.uidx;
                _VCode2 = _VCode1 = u;
                _InvoiceDtx._InvoiceData.uniqid = Guid.NewGuid().ToString("N");
                qtyin = _item.Quantityin;
                // Sprice0 always holds the item's own selling price. It stays the fallback for the
                // price-level choice, even when a carried-over price is applied.
                _InvoiceDtx._InvoiceData.Sprice0 = _InvoiceDtx._InvoiceData.price = _item.SellingPrice;
                _InvoiceDtx._InvoiceData.Tax = _item.VAT;
                _InvoiceDtx._InvoiceData.Cess = _item.moredetails.moreDetials.Cess;
                _InvoiceDtx._InvoiceData.moreDetails.IncTax = _item.SPInclTax;
                // The tax-inclusive price is only seeded when no price was carried over.
                if (_item.SPInclTax && price == 0)
                {
                    _InvoiceDtx._InvoiceData.PriceincTax = Math.Round(_item.SellingPriceWtax, 6);
                }
                if (price != 0)
                {
                    _InvoiceDtx._InvoiceData.price = price;
                }
                _InvoiceDtx._InvoiceData.Sprice1 = _item.SellingPrice1;
                _InvoiceDtx._InvoiceData.Sprice2 = _item.SellingPrice2;
                _InvoiceDtx._InvoiceData.SpriceCtn = _item.SellingPriceCtn;
                _InvoiceDtx._InvoiceData.moreDetails.descri = _InvoiceDtx._InvoiceData.itemdetails.Des = _item.Description;
                _InvoiceDtx._InvoiceData.moreDetails.nick = _item.moredetails.StockDetails.nick;
                _InvoiceDtx._InvoiceData.moreDetails.Color = _item.moredetails.StockDetails.Colour;
                _InvoiceDtx._InvoiceData.moreDetails.Part = _item.moredetails.StockDetails.Part;
                _InvoiceDtx._InvoiceData.moreDetails.Company = _item.company;
                _InvoiceDtx._InvoiceData.moreDetails.Brand = _item.Brand;
                _InvoiceDtx._InvoiceData.moreDetails.Size = _item.size;
                _InvoiceDtx._InvoiceData.itemdetails.BPrice = _item.cost;
                var itemInList = ItemsModel._itemList?.GetItemByUid(_item.uidx);
                if (itemInList != null)
                {
                    itemInList.PurchaseAvgCost = null;
                }

                // An unrecognised price type falls back to cost. A zero result then falls back to
                // BuyingPrice.
                if (Models.PelbevanPref._orgRules.ItemPricetype == "cost")
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.cost;
                }
                else if (Models.PelbevanPref._orgRules.ItemPricetype == "BuyingPrice")
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.BuyingPrice;
                }
                else
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.cost;
                }

                if (_InvoiceDtx._InvoiceData.BuyingPrice == 0)
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.BuyingPrice;
                }

                if (Models.PelbevanPref._orgRules.TaxInc)
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = ZendeRixHelper.TaxCalc(_InvoiceDtx._InvoiceData.BuyingPrice, _item.VAT, true);
                }
                _InvoiceDtx._InvoiceData.MRP = _item.MRP;
                _InvoiceDtx._InvoiceData.alias = _item.NameAli;
                _InvoiceDtx._InvoiceData.Bundle = _item.bundle;
                _InvoiceDtx._InvoiceData.child = _item.moredetails.isChild;
                _InvoiceDtx._InvoiceData.childID = _item.moredetails.ChildID;
                _InvoiceDtx._InvoiceData.item_More = _item.moredetails.DeepCopy(true);
                _InvoiceDtx._InvoiceData.Porc = _item.porc;
                _InvoiceDtx._InvoiceData.moreDetails.porc = _item.porc;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.L = _item.moredetails.Dimen.L;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.W = _item.moredetails.Dimen.W;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.T = _item.moredetails.Dimen.T;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.CftCalc = _item.moredetails.Dimen.CftCalc;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.Sqf = _item.moredetails.Dimen.Sqf;
                _InvoiceDtx._InvoiceData.moreDetails.SubVal = _item.moredetails.Sub.Val;
                _InvoiceDtx._InvoiceData.moreDetails.Subper = _item.moredetails.Sub.Period;
                // Carried-over values win when set. False booleans, empty strings and a zero VIdx
                // fall back to the item's variant.
                _InvoiceDtx._InvoiceData.moreDetails.VName = !string.IsNullOrEmpty(_VName) ? _VName : _item.moredetails.Variant.VName;
                var _VCodeTmp = _item.moredetails.Variant?.VCode;
                // Unlike the fields around it, the item's own variant code wins over the
                // carried-over one. The item code is the last fallback.
                _InvoiceDtx._InvoiceData.moreDetails.VCode = !string.IsNullOrEmpty(_VCodeTmp) ? _VCodeTmp : !string.IsNullOrEmpty(_VCode) ? _VCode : _item.code;
                _InvoiceDtx._InvoiceData.moreDetails.MultiCode = _MultiVCode ? _MultiVCode : _item.moredetails.Variant.MultiCode;
                _InvoiceDtx._InvoiceData.moreDetails.SingleCode = _SingleVCode ? _SingleVCode : _item.moredetails.Variant.SingleCode;
                _InvoiceDtx._InvoiceData.moreDetails.InvNo = !string.IsNullOrEmpty(_InvNo) ? _InvNo : _item.moredetails.Variant.InvNo;
                _InvoiceDtx._InvoiceData.moreDetails.HasVarient = _hasVarient ? _hasVarient : _item.moredetails.Variant.HasVariant;
                _InvoiceDtx._InvoiceData.moreDetails.HasBatch = _item.moredetails.HasBatch;
                _InvoiceDtx._InvoiceData.moreDetails.IsBatch = _item.moredetails.isBatch;
                _InvoiceDtx._InvoiceData.moreDetails.Batch = _item.moredetails?.Batch?.ShallowCopy();
                // The batch list is rebuilt from search rows with this uid. Rows without a batch
                // number are skipped.
                if (_InvoiceDtx._InvoiceData.moreDetails.HasBatch)
                {
                    _InvoiceDtx._InvoiceData.item_More.BatchList.Clear();
                    var batchItems = ItemsModel._itemList.ItemSearchList.Where(x => x.ItemUid == u);
                    foreach (var batchItem in batchItems)
                    {
                        if (batchItem.Batch != null && !string.IsNullOrEmpty(batchItem.Batch.BatchNo))
                        {
                            _InvoiceDtx._InvoiceData.item_More.BatchList.Add(batchItem.Batch);
                        }
                    }
                }
                _InvoiceDtx._InvoiceData.moreDetails.IsVariant = _isVarient ? _isVarient : _item.moredetails.isVariant;
                _InvoiceDtx._InvoiceData.moreDetails.VIdx = _VIdx != 0 ? _VIdx : _item.moredetails.Variant.VIdx;
                _InvoiceDtx._InvoiceData.moreDetails.CentralSyncId = _item.moredetails.CentralSyncId;
                _InvoiceDtx._InvoiceData.moreDetails.VType = _item.moredetails.Variant.VType ?? "";
                _InvoiceDtx._InvoiceData.moreDetails.VCentralSyncId = _item.moredetails.Variant.CentralSyncId ?? "";
                ItemWarrantyGuaranteeHelper.ApplyFromItemMaster(_InvoiceDtx._InvoiceData, _item, _InvoiceDtx.invDate, false);

                // Recomputes the derived prices now that price and tax are set. It runs again
                // after the price level, price groups and discount change the price.
                _InvoiceDtx._InvoiceData.OnPriceWithoutTaxChange();

                // Always sync pref from disk so stale in-memory flags never skip location hydration.
                SettingsModel.RefreshSameItemLocationFromDisk();
                // Started here and awaited together with the customer price task, so both run
                // while the price-group and price-level steps execute.
                Task singleLocationTask = SettingsModel.IsSameItemLocationBillingActive
                    ? ApplyConfiguredBillingLocationAsync(_InvoiceDtx, _item)
                    : PopulateCartStockLocationsAsync(_InvoiceDtx._InvoiceData, _item);

                _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = bookSelf;
                // Cleared so price groups from the previously selected item do not remain.
                _InvoiceDtx._InvoiceData.priceGroupList.Clear();
                // A customer with a group only gets rows of that group. A customer whose group is
                // exactly "" gets the ungrouped rows.
                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid))
                {
                    if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                        {
                            foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                                if (mprice.PriceGroup == _InvoiceDtx.Customerx.group)
                                {
                                    _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                                }
                        }                     
                    }
                    
                    if (_InvoiceDtx.Customerx.group == "")
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                        {
                            foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                                if (mprice.PriceGroup == _InvoiceDtx.Customerx.group)
                                {
                                    _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                                }
                        }                       
                    }
                }
                else
                {
                    // With no customer, only ungrouped rows that carry a group price are added.
                    if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                    {
                        foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                            if (mprice.PriceGroup == "" && !string.IsNullOrEmpty(mprice.GroupPrice))
                            {
                                _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                            }
                    }
                }

                // "W" uses Sprice2 and "O" uses Sprice1, each falling back to Sprice0 when zero.
                // Any other non-empty value uses Sprice0. All of these override a carried-over
                // price.
                if (!string.IsNullOrEmpty(_InvoiceDtx.MultiP))
                {
                    if (_InvoiceDtx.MultiP == "W")
                    {
                        if (_InvoiceDtx._InvoiceData.Sprice2 != 0)
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice2;
                        }
                        else
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                        }
                    }
                    else if (_InvoiceDtx.MultiP == "O")
                    {
                        if (_InvoiceDtx._InvoiceData.Sprice1 != 0)
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice1;
                        }
                        else
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                        }
                    }
                    else
                    {
                        _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                    }
                }

                // Only a carried-over quantity other than 1 is written back. For example, a
                // previous qty of 3 leaves the new line at 3.
                if (qty != 1)
                {
                    _InvoiceDtx._InvoiceData.qty = qty;
                }

                // The base unit converts 1:1 unless the line is a child or UOM item, in which case
                // it uses the item bundle.
                double bundle = 1;
                if (_InvoiceDtx._InvoiceData.child || _InvoiceDtx._InvoiceData.moreDetails.isUOM)
                {
                    bundle = _item.bundle;
                }

                priceselectfun(_InvoiceDtx);
                Task priceTask = CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);
                await Task.WhenAll(singleLocationTask, priceTask);

                // This runs after the await so it follows the stock-location population started
                // above.
                if (!SettingsModel.IsSameItemLocationBillingActive)
                {
                    ApplyDefaultItemSaleLocation(_InvoiceDtx, _item);
                }

                // The discount is applied after price levels and customer group prices have
                // settled the price.
                FindItemDiscount(_InvoiceDtx._InvoiceData, _item, _InvoiceDtx.Customerx.group);
                // The base unit must be added first, because the selected unit below is
                // qtyUnits.First().
                _InvoiceDtx._InvoiceData.AddqtyUnits(qtyin, bundle, _InvoiceDtx._InvoiceData.price, _InvoiceDtx._InvoiceData.Code, _InvoiceDtx._InvoiceData.moreDetails.isUOM);
                // Child lines only get the base unit.
                if (!_InvoiceDtx._InvoiceData.child)
                {
                    // Master DZN units are skipped because a DZN unit is always appended last. It
                    // is priced at 12 times the current price, so 2.50 gives 30.00.
                    foreach (var x in _item.moredetails.UoM.Where(x => x.ToUQC != "DZN"))
                    {
                        _InvoiceDtx._InvoiceData.AddqtyUnits(x.ToUQC, x.Convert, x.Price, x.BCode, true);
                    }
                    // A carton unit is only offered when the bundle is not 1 and the carton price
                    // is set and differs from the selling price.
                    if (_item.bundle != 1 && _item.SellingPriceCtn != 0 && _item.SellingPriceCtn != _item.SellingPrice)
                    {
                        _InvoiceDtx._InvoiceData.AddqtyUnits("CTN", _item.bundle, _item.SellingPriceCtn, _item.code);
                    }
                    _InvoiceDtx._InvoiceData.AddqtyUnits("DZN", 12, _InvoiceDtx._InvoiceData.price * 12, _InvoiceDtx._InvoiceData.Code);
                }
                _InvoiceDtx._InvoiceData.qtyin = _InvoiceDtx._InvoiceData.qtyUnits.First();
                _InvoiceDtx._InvoiceData.OnPriceWithoutTaxChange();
                // Rental items always get a stock figure, whatever the stock display settings are.
                if (SettingsModel._PelbevanSet.stockonbill || SettingsModel._PelbevanSet.outofstock || _InvoiceDtx._InvoiceData.Porc == ItemsType.Rental)
                {
                    // The search figure is shown straight away. A zero figure keeps any non-zero
                    // stock already on the line. Both are replaced by the live totals below.
                    if (cost != 0 || _InvoiceDtx._InvoiceData.stock == 0)
                    {
                        _InvoiceDtx._InvoiceData.stock = cost;
                        _InvoiceDtx.ItemSearchVM?.SetBillingStockBreakdown(cost, 0, 0);
                    }
                    var _stocks = await PelbeVanItemHelper.GetLiveStockAvailableForItem(_InvoiceDtx._InvoiceData.uid);
                    string? filterLoc = _InvoiceDtx._InvoiceData.moreDetails.LocationId ?? string.Empty;
                    // Live stock rows are filtered by location ids in the "LC_" form.
                    if (!string.IsNullOrEmpty(filterLoc) && !filterLoc.StartsWith("LC_"))
                    {
                        filterLoc = "LC_" + filterLoc;
                    }
                    // For multi-code variants, if the line location has no rows for this variant
                    // code, the line moves to the first matching row's location. Rows for the
                    // current order_id are preferred.
                    if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.VCode))
                    {
                        string lineLoc = PelbeVanItemHelper.NormalizeStockLocationId(filterLoc);
                        var branchScope = _stocks
                            .Where(x => x.mseq == SettingsModel.order_id && x.VariantCode == _InvoiceDtx._InvoiceData.moreDetails.VCode)
                            .ToList();
                        if (!branchScope.Any())
                        {
                            branchScope = _stocks.Where(x => x.VariantCode == _InvoiceDtx._InvoiceData.moreDetails.VCode).ToList();
                        }
                        if (branchScope.Any() &&
                            !branchScope.Any(x => string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(x.Loc_id), lineLoc, StringComparison.OrdinalIgnoreCase)))
                        {
                            string first = PelbeVanItemHelper.NormalizeStockLocationId(branchScope[0].Loc_id);
                            _InvoiceDtx._InvoiceData.moreDetails.LocationId = first;
                            _InvoiceDtx._InvoiceData.moreDetails.Location = PelbeVanItemHelper.GetLocalLocationName(branchScope[0].Loc_id);
                            EnsureSavedLocationInStockList(_InvoiceDtx._InvoiceData);
                            _InvoiceDtx._InvoiceData.LocationListChange();
                            // The filter is kept in the "LC_" form to match the new location.
                            filterLoc = string.IsNullOrEmpty(first) ? string.Empty : "LC_" + first;
                        }
                    }
                    string? filterBatchNo = _InvoiceDtx._InvoiceData.moreDetails.Batch?.BatchNo ?? string.Empty;
                    // The variant filter is the VIdx text, or empty when VIdx is 0. Multi-code
                    // lines append "✰" and the code, so VIdx 4 with code "A1" gives "4✰A1".
                    string? filterVariantId = (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0 ? _InvoiceDtx._InvoiceData.moreDetails.VIdx.ToString() : "");
                    if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                        filterVariantId = filterVariantId + "✰" + _InvoiceDtx._InvoiceData.moreDetails.VCode;
                    var billingTotals = PelbeVanItemHelper.SumStockDisplayTotals(
                        PelbeVanItemHelper.FilterLiveStockRows(_stocks, filterLoc, filterBatchNo, filterVariantId));
                    // The line stock becomes the forecast total for the filtered rows, replacing
                    // the search figure.
                    _InvoiceDtx._InvoiceData.stock = billingTotals.Forecast;
                    _InvoiceDtx.ItemSearchVM?.SetBillingStockBreakdown(
                        billingTotals.Forecast,
                        billingTotals.StockInHold,
                        billingTotals.StockOutHold);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is only shown as an alert, and the line may be left partly filled.
            MessageBox2.GetService().Alert(ex.Message,"Item Search",MessageType.Error);
        }
    }
}
