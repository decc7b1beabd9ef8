/*
 * Saves the item being edited together with its variant list. SaveSync blocks overlapping saves
 * with the _isSaving flag and copies view-model values into ItemTemp.moredetails. It then saves
 * the item through PelbeVanItemHelper.SaveNewItem. Only if that succeeds and uidx is non-empty
 * does it rewrite the variant row and reload item data. SaveItemVariantToDB replaces the
 * itemvariant row for a uid by deleting it and then, if there are variants, inserting a new one.
 */
using System;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml.Serialization;
using ZendeRix.cs;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Locations;
using static System.Runtime.InteropServices.JavaScript.JSType;
using Newtonsoft.Json;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {

        /// <summary>
        /// The row is keyed by mode 'items' plus refno uid, and each value passes through
        /// PelbeVanDb.MEs before being put into the SQL text.
        /// </summary>
        public async Task SaveItemVariantToDB(string uid)
        {
            // Delete existing record
            var delSql = $"DELETE FROM `itemvariant` WHERE `mode` = 'items' AND `refno` = '{PelbeVanDb.MEs(uid)}'; ";

            // Only insert if Variants has items
            if (ItemTemp.moredetails.itemVariant?.Variants is { } v && v.Any())
            {
                // Builds a new ItemVariant from copies of the source variants, with IsInventoryAdd
                // set to false.
                var itemVariant = new ItemVariant
                {
                    IsInventoryAdd = false
                };

                if (ItemTemp.moredetails.itemVariant != null
                    && ItemTemp.moredetails.itemVariant?.Variants != null
                    && ItemTemp.moredetails.itemVariant?.Variants?.Any() == true)
                {
                    foreach (var item in ItemTemp.moredetails.itemVariant.Variants)
                    {
                        // Variants without a sync id get a 32-hex-digit GUID ("N" format, no
                        // hyphens). This writes to the source variant, so ItemTemp keeps the id
                        // too.
                        if (string.IsNullOrEmpty(item.CentralSyncId))
                            item.CentralSyncId = Guid.NewGuid().ToString("N");

                        // SingleCode variants are stored with Qty 0 whatever their entered
                        // quantity.
                        itemVariant.Variants.Add(new PurchaseVariants
                        {
                            Type = item.Type ?? "",
                            Name = item.Name ?? "",
                            Code = item.Code ?? "",
                            idx = item.idx,
                            Qty = item.SingleCode ? 0 : item.Qty,
                            Price = item.Price,
                            SingleCode = item.SingleCode,
                            MultiCode = item.MultiCode,
                            CodeList = item.CodeList,
                            CentralSyncId = item.CentralSyncId,
                            JalrarixVariantId = item.JalrarixVariantId ?? ""
                        });
                    }
                }

                var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(itemVariant, ZendeRixHelper.JsonSettings));

                // Insert new record
                var insSql = $"INSERT INTO `itemvariant` (`mode`, `refno`, `moredetails`) VALUES ('items', '{PelbeVanDb.MEs(uid)}', '{json}');";

                // The delete and the insert go out as one SQL string in a single call.
                await PelbeVanDb.MySQLWorkAsync(delSql + insSql);
            }

            else
            {
                // No variants – just delete the existing record
                await PelbeVanDb.MySQLWorkAsync(delSql);
            }
        }



        public async Task<bool> SaveSync()
        {
            // A second call during a save returns false at once; the finally block clears the flag
            // even when an exception is thrown.
            if (_isSaving)
                return false;

            _isSaving = true;
            bool success = false;
            try
            {

            // Basic cleanup executed in ViewModel
            ItemTemp.Name = ItemName?.Trim() ?? "";
            ItemTemp.moredetails.PurchaseTax = PurchaseTax;
            ItemTemp.moredetails.LastPurchaseCost = ItemTemp.LastPurchaseCost;

            // Uses a 1e-7 tolerance, so PurchaseTax 5 with VAT 5 leaves the flag alone, while 5
            // against 0 sets it. Nothing here sets it back to false.
            if (Math.Abs(PurchaseTax - ItemTemp.VAT) > 0.0000001)
                ItemTemp.moredetails.PurchaseTaxDiff = true;

            if (ItemTemp.moredetails.itemVariant?.Variants?.Any() == true)
            {
                // HasVariant is only ever set to true here, never cleared.
                ItemTemp.moredetails.Variant.HasVariant = true;
                ItemTemp.NotifyVariantsChanged();
            }

            CalculateReminderDateFromDays();

            success = await PelbeVanItemHelper.SaveNewItem(ItemTemp, this);

            if (success && !string.IsNullOrEmpty(ItemTemp.uidx))
            {
                await SaveItemVariantToDB(ItemTemp.uidx);

                // Refresh main list after save
                if (!ItemTemp.NewInventory)
                    await PelbeVanItemHelper.LoadItems();

                await PelbeVanItemHelper.ReloadVariantsAsync();
            }

            }
            finally
            {
                _isSaving = false;
            }
            return success;
        }


    }
}
