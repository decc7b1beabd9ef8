using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace ZendeRix.cs
{
public partial class PelbeVanInventoryHelper
{
public static async Task OpenItemEditorAsync(InventoryData _inventoryData, IEnumerable<string> activeCartUids)
{
_inventoryData.Item.Name = _inventoryData.NameSearch;
_inventoryData.Item.code = (_inventoryData.UIDSearch ?? "").ReplaceLineEndings();
// A zero rate counts as unset and takes the default, as purchase tax does below.
_inventoryData.Item.VAT = _inventoryData.SalesTax == 0d ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.SalesTax;
_inventoryData.Item.BuyingPriceWtax = _inventoryData.PurchaseAmtUnit;
_inventoryData.Item.SellingPriceWtax = _inventoryData.SaleAmtPerUnit;
_inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax == 0d ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.PurchaseTax;
_inventoryData.Item.moredetails.PurchaseTaxDiff = true;
// Unless editing a non-new item with a permanent UID, the UID is cleared and marked temporary.
if (!_inventoryData.Item.IsEdit || _inventoryData.Item.IsTempUID || _inventoryData.IsNewItem)
{
_inventoryData.Item.UID = null;
_inventoryData.Item.IsTempUID = true;
}
_inventoryData.Item.AvailableUoMListChange();
_inventoryData.Item.NewInventory = true;
// Cleared first, so only a save inside the editor sets the flag checked below.
_inventoryData.Item.ChangeInInventory = false;
ItemsMain edited = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, activeCartUids);
if (!edited.ChangeInInventory)
return;
_inventoryData.Item = edited.ShallowCopy(true);
_inventoryData.AllowSearch = false;
_inventoryData.NameSearch = _inventoryData.Item.Name;
_inventoryData.UIDSearch = _inventoryData.Item.code;
_inventoryData.AllowCalcs = true;
_inventoryData.IsNewItem = true;
_inventoryData.IsUpdateItem = false;
// Null variant data also counts as having no variants.
bool noVariants = !(_inventoryData.itemVariant?.Variants?.Any() ?? false);
await _inventoryData.OnItemSelected(noVariants, true);
}
}
}
