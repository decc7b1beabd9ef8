/*
 * Saves an item and then its variants. A flag stops a second save from starting while one is
 * running, and the flag is cleared even if the save throws. After the item saves and has a uidx,
 * its 'items' variant row is replaced by one row that holds all of its variants as JSON. The item
 * list is reloaded unless the item is marked NewInventory.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM
    {
        private async Task SaveItemVariantToDB(string uid)
        {
            // Deletes only rows with mode 'items', so rows with other modes for this item remain.
            string deleteQuery = "DELETE FROM `itemvariant` WHERE `mode` = 'items' AND `refno` = '" + PelbeVanDb.MEs(uid) + "'; ";
            var variants = ItemTemp.moredetails.itemVariant?.Variants;
            // A null or empty variant list only deletes the rows.
            if (variants == null || !variants.Any())
            {
                await PelbeVanDb.MySQLWorkAsync(deleteQuery, "", "");
                return;
            }

            var vo = new ItemVariant { IsInventoryAdd = false };
            foreach (var v in variants)
            {
                // Null text becomes "". SingleCode variants are stored with Qty 0.
                vo.Variants.Add(new PurchaseVariants
                {
                    Type = v.Type ?? "",
                    Name = v.Name ?? "",
                    Code = v.Code ?? "",
                    idx = v.idx,
                    Qty = v.SingleCode ? 0d : v.Qty,
                    Price = v.Price,
                    SingleCode = v.SingleCode,
                    MultiCode = v.MultiCode,
                    CodeList = v.CodeList
                });
            }

            string json = PelbeVanDb.MEs(JsonConvert.SerializeObject(vo, ZendeRixHelper.JsonSettings));
            string insertQuery = $"INSERT INTO `itemvariant` (`mode`, `refno`, `moredetails`) VALUES ('items', '{PelbeVanDb.MEs(uid)}', '{json}');";
            // Delete and insert are sent in a single call, so the old row is replaced.
            await PelbeVanDb.MySQLWorkAsync(deleteQuery + insertQuery, "", "");
        }

        private async Task<bool> SaveItemAsync()
        {
            // A call made during a save returns false.
            if (_isSaving) return false;
            _isSaving = true;
            bool saved = false;
            try
            {

            ItemTemp.Name = ItemName?.Trim() ?? "";
            ItemTemp.moredetails.PurchaseTax = PurchaseTax;
            // HasVariant is only ever set to true here and never cleared.
            if (ItemTemp.moredetails.itemVariant?.Variants?.Any() == true)
                ItemTemp.moredetails.Variant.HasVariant = true;

            CalculateReminderDateFromDays();
            saved = await PelbeVanItemHelper.SaveNewItem(ItemTemp, this);

            // Variants are written only after the item save succeeds.
            if (saved && !string.IsNullOrEmpty(ItemTemp.uidx))
            {
                await SaveItemVariantToDB(ItemTemp.uidx);
                if (!ItemTemp.NewInventory)
                    await PelbeVanItemHelper.LoadItems();
            }

            }
            finally
            {
                _isSaving = false;
            }
            return saved;
        }
    }
}
