using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        public async Task SimulateScan(InventoryData _inventoryData, IEnumerable<string> activeCartUids)
        {

            _inventoryData.Item.Name = _inventoryData.NameSearch;
            // A missing code becomes an empty string before line endings are normalized.
            _inventoryData.Item.code = (_inventoryData.UIDSearch??"").ReplaceLineEndings();
            // A zero sales tax counts as unset and takes the default rate, so an explicit 0%
            // cannot be kept here.
            _inventoryData.Item.VAT = _inventoryData.SalesTax == 0 ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.SalesTax;
            _inventoryData.Item.BuyingPriceWtax = _inventoryData.PurchaseAmtUnit;
            _inventoryData.Item.SellingPriceWtax = _inventoryData.SaleAmtPerUnit;


            _inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax == 0 ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.PurchaseTax;
            _inventoryData.Item.moredetails.PurchaseTaxDiff = true;

            // Anything not being edited, already on a temporary UID, or flagged new loses its UID
            // and goes to the add screen as a temporary entry.
            if (!_inventoryData.Item.IsEdit || _inventoryData.Item.IsTempUID || _inventoryData.IsNewItem)
            {
                _inventoryData.Item.UID = null;
                _inventoryData.Item.IsTempUID = true;
            }

            _inventoryData.Item.AvailableUoMListChange();
            _inventoryData.Item.NewInventory = true;
            _inventoryData.Item.ChangeInInventory = false;
            

            var item = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, activeCartUids);
            // Purchase entry changes only when the add screen reports a change.
            if (item.ChangeInInventory)
            {
                _inventoryData.Item = item.ShallowCopy(true);
                _inventoryData.AllowSearch = false;
                _inventoryData.NameSearch = _inventoryData.Item.Name;
                _inventoryData.UIDSearch = _inventoryData.Item.code;
                _inventoryData.AllowCalcs = true;
                _inventoryData.IsNewItem = true;
                _inventoryData.IsUpdateItem = false;
                // First argument is true when the variant list is null or empty.
                await _inventoryData.OnItemSelected(_inventoryData.itemVariant?.Variants?.Any() != true, true);
            }
        }
    }
}
