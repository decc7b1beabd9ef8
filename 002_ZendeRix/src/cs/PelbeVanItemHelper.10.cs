/*
 * Validates an item and fills in its defaults, then either marks it as changed for a new-inventory
 * flow or syncs it centrally and saves it to the database. UpadateItemToDBAsync reads price,
 * category and variant data from the ItemsMasterVM, normalises fields on the item in place, and
 * reports each step to the user through MessageBox2. It returns true only when the item was saved
 * or updated, or was flagged for the new-inventory path. Every exception is caught and shown, and
 * the method then returns false.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.DB;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.Constants.Constants;
namespace ZendeRix.cs;

/// <summary>
/// Collection of static helper & extension methods used by <see cref="ItemsMasterVM"/>
/// to manage product/category/supplier data.
/// </summary>
public static partial class PelbeVanItemHelper
{



    public static async Task<bool> UpadateItemToDBAsync(ItemsMain _ItemMain, ItemsMasterVM VM)
    {
        try
        {

            // Production manufacture and expiry dates are cleared before saving; a null production
            // block is skipped.
            if (_ItemMain.moredetails?.production != null)
            {
                _ItemMain.moredetails.production.mfg = null;
                _ItemMain.moredetails.production.exp = null;
            }


            if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1))
            {
                var _exp = _ItemMain.moredetails.Mfg.expdate1;
            }

            var mfgDate = DateTime.Now;
            var date = mfgDate.ToString("yyyy-MM-dd");
            if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1_Copy))
            {
                var _exp = _ItemMain.moredetails.Mfg.expdate1_Copy;
            }

            // An MRP of zero takes the tax-inclusive selling price, so 0 with SellingPriceWtax 118
            // becomes 118.
            if (_ItemMain.MRP == 0) _ItemMain.MRP = _ItemMain.SellingPriceWtax;

            _ItemMain.Name = _ItemMain.Name?.Trim() ?? "";
            // The name is trimmed first, so a name of only spaces counts as empty and stops the
            // save.
            if (string.IsNullOrWhiteSpace(_ItemMain.Name))
            {
                await MessageBox2.GetService().ShowMD("Item Name Should not be Empty", "Item Name");
                return false;
            }

            if (string.IsNullOrEmpty(_ItemMain.Quantityin))
            {
                _ItemMain.Quantityin = "NOS";
            }

            _ItemMain.moredetails.SetPackingPrice(VM.SCatTemp.Price1, _ItemMain.VAT, _ItemMain.moredetails.moreDetials?.Cess ?? 0);

            // A non-empty prePrd list turns the item into a production item unless it is
            // OnDemandProduct; a null production block leaves the type as it is.
            if (_ItemMain.moredetails.production?.prePrd.Any() == true && _ItemMain.porc != ItemsType.OnDemandProduct)
            {
                _ItemMain.porc = ItemsType.production;
            }

            if (_ItemMain.IsEdit)
            {
                var del = "DELETE FROM `items` WHERE `UID` = '" + _ItemMain.uidx + "';";
                var updItem = _ItemMain.uidx;
            }

            #region Ecom Categories

            if (SettingsModel._PelbevanSet.ecom.ecwid.Ecwid || SettingsModel._PelbevanSet.ecom.woocom.Woo)
            {
                // The online category id comes from the first department whose Name exactly
                // matches the item's Category.
                if (VM.TempCategories.DepartmentList?.Any(x => x.Name == _ItemMain.moredetails.Category) == true)
                {
                    _ItemMain.moredetails.moreDetials.categoryid = VM.TempCategories.DepartmentList
                           .Where(x => x.Name == _ItemMain.moredetails.Category)
                           .Select(y => y.CatMoredetails.onlineCatId)
                           .FirstOrDefault();
                }
            }

            #endregion

            // Codes flagged for deletion are removed before the UI list is rebuilt, so the
            // refreshed list shows only kept codes.
            _ItemMain.moredetails.CodeAdvList?.Remove(x => x.delete);

            _ItemMain.moredetails.RefreshUICodeAdvList();

            #region  LastPurchaseCost

            // If either cost is non-zero, the item's cost overwrites the details copy, so item 0
            // with details 50 resets details to 0.
            if (_ItemMain.LastPurchaseCost != 0 || _ItemMain.moredetails.LastPurchaseCost != 0)
            {
                _ItemMain.moredetails.LastPurchaseCost = _ItemMain.LastPurchaseCost;
            }

            #endregion

            #region UoM Calc

            // HasUOM is only ever set true here; an empty UoM list leaves the existing value.
            if (_ItemMain.moredetails.UoM.Any())
            {
                _ItemMain.moredetails.HasUOM = true;

            }

            #endregion

            #region Online SubPrice Hint
            // With minqty 5 and unit "kg" the hint reads "For 5 Kg"; any other unit gives "For 5
            // Box", and a minqty of 1 or less leaves the hint unchanged.
            if (_ItemMain.moredetails.ecom.Valtero.minqty > 1)
            {
                if (_ItemMain.Quantityin == "KG" || _ItemMain.Quantityin == "Kg" || _ItemMain.Quantityin == "kg")
                {
                    _ItemMain.moredetails.ecom.Valtero.measuredesc = "For " + _ItemMain.moredetails.ecom.Valtero.minqty + " Kg";
                }
                else
                {
                    _ItemMain.moredetails.ecom.Valtero.measuredesc = "For " + _ItemMain.moredetails.ecom.Valtero.minqty + " Box";
                }
            }
            #endregion

            #region New

            if (!_ItemMain.NewInventory)
            {
                // Build and attach Central Variants payload from VM before persist/sync.
                _ItemMain.moredetails.CentralVariants = VM?.BuildCentralVariantPayload();
                // The finally block clears the variant payload even when the central sync throws;
                // the exception then reaches the outer catch.
                try
                {
                    await SyncItemToCentralAsync(_ItemMain);
                }
                finally
                {
                    _ItemMain.moredetails.CentralVariants = null;
                }
            }
            else
            {
                // New-inventory items are only flagged as changed and return true here, with no
                // central sync or database save.
                _ItemMain.ChangeInInventory = true;
                return true;
            }
            _ItemMain.moredetails.ItemLocations?.Clear();
            // Right after Clear the list is empty, so the current location is added whenever
            // ItemLocations is non-null; a null list makes the check null and skips the add.
            if (_ItemMain.moredetails.ItemLocations?.Any(x => x.BranchId == GuidStore.Branch) == false)
            {
                _ItemMain.moredetails.AddItemLocation(_ItemMain.moredetails.LocationId);
            }
            // Temporary-UID items are inserted, and SaveToDB signals failure by returning the
            // string "Failed"; other items go through UpdateToDB, which returns a bool.
            if (_ItemMain.IsTempUID)
            {
                var __new__ = await _ItemMain.SaveToDB(true, true);
                if (__new__ != "Failed")
                {
                    InsertUserLogs(__new__, _ItemMain.SellingPriceWtax, "New Item", "items", "New", false);
                    MessageBox2.GetService().ShowS(_ItemMain.Name + " added!", "Item added");
                }
                else
                {
                    MessageBox2.GetService().Alert(_ItemMain.Name + " adding failed", "Something went wrong.", MessageType.Notification);
                    return false;
                }
            }
            else
            {
                if (await _ItemMain.UpdateToDB(true, true))
                {
                    InsertUserLogs(_ItemMain.uidx, _ItemMain.SellingPriceWtax, "Update Item", "items", "Update");
                    MessageBox2.GetService().ShowS(_ItemMain.Name + " updated!", "Item updated");
                }
                else
                {
                    MessageBox2.GetService().Alert(_ItemMain.Name + " updation failed", "Something went wrong.", MessageType.Notification);
                    return false;
                }
            }
            #endregion
            return true;

        }
        catch (Exception ex)
        {
            // Any exception from validation, sync or save is shown to the user, and the method
            // reports false.
            await MessageBox2.GetService().ShowMD(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
            return false;
        }
    }
}
