using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The item catalogue in memory (load, reload for a host outlet, stock refresh) and the item
    /// master save with its central sync.
    /// </summary>
    public static partial class PelbeVanItemHelper
    {
        private static readonly SemaphoreSlim _loadItemsGate = new(1, 1);

        /// <summary>
        /// Saves the item of the item master: it is checked and prepared (name, unit, packing
        /// price, production type, codes), synced to Central, then updated or inserted; the
        /// result popup is shown by the save. Returns whether it was stored.
        /// </summary>
        public static Task<bool> SaveNewItem(ItemsMain _ItemMain, ItemsMasterVM VM)
            => _ItemMain == null || VM == null ? Task.FromResult(false) : ApplySaveTransactionAsync(_ItemMain, VM);

        /// <summary>
        /// Reads every item from `items` into the loaded catalogue (ItemsModel._itemList, or the
        /// pushed host outlet's list), rebuilds the active list and the scan library, hides the
        /// POS-off categories and refreshes the shown stock. Loads run one at a time.
        /// </summary>
        public static async Task LoadItems()
        {
            var list = ItemsModel._itemList;
            if (list == null) return;
            await _loadItemsGate.WaitAsync();
            list.isItemsLoading = true;
            try
            {
                var rows = await PelbeVanDb.MySQLSelectTAsync<Items>("SELECT * FROM `items` ORDER BY `Name`;");
                if (rows == null) return;
                list.ItemList = rows.Select(r => new ItemsMain(r)).ToList();
                list.ReloadItemListActive();
                list.ItemUpdatedTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(LoadItems));
                return;
            }
            finally
            {
                list.isItemsLoading = false;
                _loadItemsGate.Release();
            }

            // The host outlet's list has no category screen or stock badges of this counter.
            if (PelbevanPref.ItemListOverride == null)
            {
                await RefreshItemList();
                InvalidateLiveStockCache();
                await RefreshItemStock();
            }
        }

        /// <summary>
        /// Loads the catalogue of the host outlet whose overrides the caller pushed
        /// (PelbevanPref.PushHostOverrides): LoadItems fills PelbevanPref.ItemListOverride then.
        /// </summary>
        public static Task LoadItemsForHostAsync() => LoadItems();

        /// <summary>The stock refresh of the catalogue; <paramref name="dropLiveCache"/> first drops the cached live stock rows.</summary>
        public static Task RefreshItemStock(bool dropLiveCache)
        {
            if (dropLiveCache) InvalidateLiveStockCache();
            return RefreshItemStock();
        }

        /// <summary>
        /// Sends an item flagged for Central (AddToCentralSync) to Central and keeps the id Central
        /// gives it on the item. Items not flagged are left alone.
        /// </summary>
        public static async Task SyncItemToCentralAsync(ItemsMain item)
        {
            if (item?.moredetails == null || !item.moredetails.AddToCentralSync) return;
            try
            {
                string? id = await PelbeVanCentralSyncHelper.AddItem(item);
                if (!string.IsNullOrEmpty(id))
                    item.moredetails.CentralSyncId = id;
            }
            catch (Exception ex)
            {
                // The local save goes on; the item is sent again on its next save.
                MessageBox2.GetService().Debug(ex.Message, nameof(SyncItemToCentralAsync));
            }
        }

    }
}
