/*
 * Fills an inventory view model's temporary entry state from an item picked in a search, and keeps
 * a static holder for an invoice helper service. ItemSelectedInventory resolves the item's batch,
 * then copies identity, tax and price fields into tempData and sets the variant and batch details.
 * It picks a stock location: for a variant, the branch location with the most stock from the
 * database; otherwise the default location. If that fails, it falls back to the item's own
 * location or the branch item location. It then calls OnItemBatchLocChanged and seeds ActualQty
 * from the PurchaseStock that call leaves. PelbeVanInvoiceHelper2 needs SetService to run before
 * GetService.
 */
using ZendeRix.Models;
using ZendeRix.Models.Cart;
using ZendeRix.Sinc.Utils;
using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Called when an item is selected in the item search.
        /// Populates the inventory data from the selected item.
        /// </summary>
        public static async Task ItemSelectedInventory(ItemsMain _itemsMain, InventoryVM _vm)
        {
            // A null selection returns at once and leaves every tempData field as it was.
            if (_itemsMain != null)
            {
                // Every later field is read from the resolved item, not the argument, so the batch
                // details below come from what ResolveItemWithBatch returns.
                _itemsMain = ResolveItemWithBatch(_itemsMain);

                _vm.tempData.SelectFromList = true;
                // Two separate shallow copies let Item be edited without changing
                // TempSelectedItem's top-level fields, while nested objects such as moredetails
                // stay shared.
                _vm.tempData.TempSelectedItem = _itemsMain.ShallowCopy();
                _vm.tempData.Item = _vm.tempData.TempSelectedItem.ShallowCopy();
                _vm.tempData.NameSearch = _vm.tempData.TempSelectedItem.Name;
                _vm.tempData.UIDSearch = _vm.tempData.TempSelectedItem.uidx;
                _vm.tempData.AllowCalcs = true;
                _vm.tempData.HasActQty = true;
                _vm.tempData.PurchaseTaxIncl = true;
                _vm.tempData.InvDataMore.IncTax = _itemsMain.BPInclTax;
                // An item-level purchase tax of zero falls back to VAT, so PurchaseTax 0 with VAT
                // 5 gives a rate of 5.
                _vm.tempData.PurchaseTax = _itemsMain.moredetails?.PurchaseTax != 0 ? _itemsMain.moredetails.PurchaseTax : _itemsMain.VAT;
                // A positive cost is passed through TaxCalc at the chosen rate; otherwise
                // BuyingPriceWtax is used as is, and either result is rounded to six decimals.
                _vm.tempData.PurchaseAmtUnit = Math.Round(_itemsMain.cost > 0 ? ZendeRixHelper.TaxCalc(_itemsMain.cost, _vm.tempData.PurchaseTax) : _itemsMain.BuyingPriceWtax, 6);
                // Both quantities start at zero; ActualQty is overwritten at the end from
                // PurchaseStock.
                _vm.tempData.ActualQty = 0;
                _vm.tempData.PurchaseQty = 0;
                _vm.tempData.IsItemSelected = true;

                if (_itemsMain.moredetails.isVariant && _itemsMain.moredetails.Variant != null)
                {
                    // When sale prices include tax, the purchase tax rate chosen above is also the
                    // rate applied to SellingPrice.
                    _vm.tempData.SaleAmtPerUnit = _vm.tempData.SalesTaxInclPerUnit ? ZendeRixHelper.TaxCalc(_itemsMain.SellingPrice, _vm.tempData.PurchaseTax) : _itemsMain.SellingPrice;
                    _vm.tempData.InvDataMore.VIdx = _itemsMain.moredetails.Variant.VIdx;
                    _vm.tempData.InvDataMore.HasVariant = true;
                    _vm.tempData.InvDataMore.VName = _itemsMain.moredetails.Variant.VName;
                    _vm.tempData.InvDataMore.VType = _itemsMain.moredetails.Variant.VType;
                    _vm.tempData.InvDataMore.SingleCode = _itemsMain.moredetails.Variant.SingleCode;
                    _vm.tempData.InvDataMore.MultiCode = _itemsMain.moredetails.Variant.MultiCode;
                    // VCode takes the item's own code, while the other variant fields come from
                    // the Variant object.
                    _vm.tempData.InvDataMore.VCode = _itemsMain.code;
                }
                else
                {
                    _vm.tempData.InvDataMore.VIdx = 0;
                    _vm.tempData.InvDataMore.HasVariant = false;
                }
                if (_itemsMain.moredetails.isBatch && _itemsMain.moredetails.Batch != null)
                {
                    // The chained assignment keeps TempBatchNo and the line's batch number equal.
                    _vm.tempData.InvDataMore.Batch.BatchNo = _vm.tempData.TempBatchNo = _itemsMain.moredetails.Batch.BatchNo;
                    _vm.tempData.InvDataMore.Batch.Exp = _itemsMain.moredetails.Batch.Exp;
                    _vm.tempData.InvDataMore.Batch.Mfg = _itemsMain.moredetails.Batch.Mfg;
                    _vm.tempData.InvDataMore.Batch.BatchId = _itemsMain.moredetails.Batch.BatchId;
                    _vm.tempData.InvDataMore.IsBatch = true;
                    _vm.tempData.InvDataMore.Location = _itemsMain.Location;
                }
                else
                {
                    _vm.tempData.InvDataMore.Batch.BatchNo = _vm.tempData.TempBatchNo = "";
                    _vm.tempData.InvDataMore.Batch.Mfg = null;
                    _vm.tempData.InvDataMore.Batch.Exp = null;
                    // Without a selected batch, IsBatch still follows HasBatch, so a batch-tracked
                    // item stays in batch mode with an empty batch number.
                    _vm.tempData.InvDataMore.IsBatch = _itemsMain.moredetails.HasBatch;
                }

                // Variant with stock: query stock_available for this variant at a
                // branch-scoped location (only rows with stock), highest first. Otherwise default-location logic.
                if (_itemsMain.moredetails.isVariant && _itemsMain.moredetails.Variant != null)
                {
                    // The variant id is an int, so the text put into the query holds only digits
                    // and an optional sign.
                    int variantId = _itemsMain.moredetails.Variant.VIdx;
                    string vid = variantId.ToString();
                    string stockLocQuery = $@"
                    SELECT loc_id 
                    FROM stock_available 
                    WHERE uid = '{MySqlConnector.MySqlHelper.EscapeString(_itemsMain.uidx ?? "")}' 
                    AND variant_id = '{vid}' 
                    AND stock_actual > 0 
                    AND {ZendeRix.Models.ItemsModel.LocationListModel.BranchStockLocCond("loc_id")}
                    ORDER BY stock_actual DESC 
                    LIMIT 1";

                    try
                    {
                        // The result is the first column of the single row, and it is empty when
                        // no branch location has positive stock.
                        string locationWithStock = await PelbeVanDb.MySQLStringAsync(stockLocQuery);
                        // The returned id is matched against the locations list first as is, then
                        // with the prefix stripped; if neither matches, the item's Location is
                        // used.
                        if (!string.IsNullOrEmpty(locationWithStock))
                        {
                            // Strip "LC_" prefix if present - stock_available stores without prefix
                            string cleanLocationId = locationWithStock.StartsWith("LC_") ? locationWithStock.Substring(3) : locationWithStock;
                            // Make sure this location id is in locations collection
                            var loc = _vm.locations?.FirstOrDefault(l => l.Id == locationWithStock); if (loc != null) { _vm.tempData.InvDataMore.LocationId = loc.Id; _vm.tempData.TempLocationId = loc.Id; } else { var loc2 = _vm.locations?.FirstOrDefault(l => l.Id == cleanLocationId); _vm.tempData.InvDataMore.LocationId = loc2?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc2?.Id ?? _itemsMain.Location; }
                        }
                        else
                        {
                            var loc3 = _vm.locations?.FirstOrDefault(l => l.isDefault); _vm.tempData.InvDataMore.LocationId = loc3?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc3?.Id ?? _itemsMain.Location;
                        }
                    }
                    catch
                    {
                        // Any failure of the query falls back the same way as an empty result: the
                        // default location, else the item's Location.
                        var loc4 = _vm.locations?.FirstOrDefault(l => l.isDefault); _vm.tempData.InvDataMore.LocationId = loc4?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc4?.Id ?? _itemsMain.Location;
                    }
                }
                else
                {
                    var defaultLoc = _vm.locations?.FirstOrDefault(l => l.isDefault); if (defaultLoc != null) { _vm.tempData.InvDataMore.LocationId = defaultLoc.Id; _vm.tempData.TempLocationId = defaultLoc.Id; } else { _vm.tempData.InvDataMore.LocationId = _itemsMain.Location; _vm.tempData.TempLocationId = _itemsMain.Location; }
                }
                // Single-location install: ensure line location matches the branch item location when selection did not persist
                if (!ZendeRix.Models.ItemsModel.LocationListModel.ShowsMainStock &&
                    (_vm.locations == null || !_vm.locations.Any(l => l.Id == _vm.tempData.InvDataMore.LocationId)))
                {
                    // This runs only when main stock is hidden and the chosen id is missing from
                    // the locations list, or the list is null.
                    _vm.tempData.InvDataMore.LocationId = _vm.tempData.TempLocationId = PelbeVanBranchScope.ItemLocationId;
                }

                // This call comes after batch and location are settled so it sees their final
                // values; ActualQty then copies the PurchaseStock it leaves.
                await OnItemBatchLocChanged(_vm.tempData, preserveItemDetails: true);
                _vm.tempData.ActualQty = _vm.tempData.PurchaseStock;
                _vm.tempData.ItemSearchPopup = false;
            }
        }
    }
    /// <summary>
    /// Service locator that holds the IPelbeVanInvoiceHelper implementation.
    /// </summary>
    public class PelbeVanInvoiceHelper2
    {
        /// <summary>
        /// The field is public and static, so one instance is shared process-wide and can also be
        /// assigned without SetService.
        /// </summary>
        public static IPelbeVanInvoiceHelper _currentService;

        public static void SetService(IPelbeVanInvoiceHelper service)
        {
            // A later call replaces the earlier service, and passing null makes GetService throw
            // again.
            _currentService = service;
        }

        public static IPelbeVanInvoiceHelper GetService()
        {
            // GetService throws until a non-null service has been stored.
            if (_currentService == null)
                throw new InvalidOperationException("IPelbeVanInvoiceHelper is not set.");
            return _currentService;
        }
    }
}
