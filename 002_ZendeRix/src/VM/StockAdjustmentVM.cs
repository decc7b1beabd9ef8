/*
 * Manages a stock adjustment document on top of InventoryVM. Picking an item through ItemsSearch
 * hands it to the inventory helper, and EditStockAdj moves a row out of Data into tempData so it
 * can be reworked. SaveStockAdjustment gets or reuses an invoice id and number, then writes the
 * variant, batch and inventory SQL in one MySQLWork call. On success it reloads stock, logs the
 * save, flags batch items and disposes the view model. DeepCopy gives a clone with its own
 * collections and top-level objects.
 */
using ZendeRix.VM.Purchase;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.AdminPanel;
using static ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM
{
    public class StockAdjustmentVM : InventoryVM
    {
        /// <summary>
        /// Backing field for ItemsSearch; the setter ignores an assignment of the same reference,
        /// so the lookup does not run again.
        /// </summary>
        private ItemsModel.ItemsMain _itemsSearch;
        public ItemsModel.ItemsMain ItemsSearch
        {
            get
            {
                return _itemsSearch;
            }
            set
            {
                if (_itemsSearch == value)
                    return;
                _itemsSearch = value;
                OnItemsSearchLibraryChanged();
            }
        }

        /// <summary>
        /// Notification is raised before the null check, so the view also sees a cleared selection;
        /// only a non-null item goes to SelectStockAdjItem.
        /// </summary>
        private async void OnItemsSearchLibraryChanged()
        {
            OnPropertyChanged("ItemsSearch");

            if (ItemsSearch == null)
                return;

            await ZendeRix.cs.PelbeVanInventoryHelper.SelectStockAdjItem(this, ItemsSearch);
        }
      
        public void EditStockAdj(InventoryData data)
        {
            data.IsPurchaseEdit = true;
            data.AllowSearch = true;
            data.AllowCalcs = true;
            // tempData and its TempSelectedItem are separate copies, so edits in the form do not
            // change the row or item still held elsewhere.
            this.tempData = data.ShallowCopy();
            this.tempData.TempSelectedItem = data.Item.ShallowCopy(true);

            this.tempData.UIDSearch = data.Item.code;
            this.tempData.NameSearch = data.Item.Name;
            this.tempData.ActualQty = data.ActualQty;
            this.tempData.PurchaseStock = data.PurchaseStock;

            // The row is copied before it is removed, and OnDataChanged refreshes anything bound
            // to the list.
            this.Data.Remove(data);
            this.OnDataChanged();

            this.tempData.AllowPredictPurchaseAmount = true;
            this.tempData.IsItemSelected = true;
            this.tempData.ItemSearchPopup = false;
        }
        public async Task<bool> SaveStockAdjustment(bool print = false)
        {
            bool success = false;

            // An empty list shows an alert and returns false without touching the database.
            if (this.Data.Count == 0)
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", Constants.MessageType.Notification);
                return false;
            }

            string invNo = "";
            string sql = "";
            int invId = 0;

            // An empty InvId marks a new document, so a fresh id and number are taken for
            // StockAdjustment mode; otherwise the existing pair is reused.
            if (this.invMore.InvId == "")
            {
                (invId,invNo) = PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.StockAdjustment);
            }
            else
            {
                invId = this.invMore.InvId.ConvertToInt();
                invNo = this.invMore.InvNo;
            }
            // The Where predicate sets PurchaseAmt to 0 on every row and the empty loop body only
            // makes the lazy query run.
            foreach (InventoryData data in Data.Where(x => { x.PurchaseAmt = 0; return true; }))
            {
            }
            // All statements go to the database as one concatenated script, and the success branch
            // runs only when MySQLWork returns true.
            if (PelbeVanDb.MySQLWork(sql + VariantStockAdjSql(invNo, "StockAdjustment") + GenerateBatchSql(invNo, "StockAdjustment") + "\n" + GenerateInventorySql(invId, invNo, PurchaseMode.StockAdjustment), "", ""))
            {
                MessageBox2.GetService().ShowS("Stock Adjustment Successfully", "", 2);
                success = true;

                await ReloadStockAvailable();

                PelbeVanItemHelper.InsertUserLogs(invNo, this.invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);

                if (Data.Any(x => !string.IsNullOrEmpty(x.InvDataMore?.Batch?.BatchNo)))
                {
                    bool _reloadItems = false;
                    // Same predicate pattern: each row with a batch number marks its item HasBatch
                    // and saves it, and the item list is reloaded once afterwards.
                    foreach (InventoryData data in this.Data.Where(x =>
                    {
                        if (!string.IsNullOrEmpty(x.InvDataMore?.Batch?.BatchNo))
                        {
                            x.TempSelectedItem.moredetails.HasBatch = true;
                            _reloadItems = true;
                            x.TempSelectedItem.UpdateToDB();
                        }
                        return true;
                    }))
                    {
                    }
                    if (_reloadItems)
                        PelbeVanItemHelper.LoadItems();
                }
                // The view model is disposed only after a successful save; on failure it keeps its
                // rows and returns false.
                this.Dispose();
            }
            return success;
        }
        /// <summary>
        /// MemberwiseClone shares references, so tempData, SupplierX (when not null), invMore, Data
        /// and PreviousStockAvailable are replaced with new instances holding shallow copies of
        /// each element.
        /// </summary>
        public StockAdjustmentVM DeepCopy()
        {
            StockAdjustmentVM copy = (StockAdjustmentVM)MemberwiseClone();
            copy.tempData = this.tempData.ShallowCopy();
            if (this.SupplierX != null)
            {
                copy.SupplierX = this.SupplierX.ShallowCopy();
            }
            copy.invMore = this.invMore.ShallowCopy();

            copy.Data = new System.Collections.ObjectModel.ObservableCollection<InventoryData>();
            foreach (InventoryData data in this.Data)
            {
                copy.Data.Add(data.ShallowCopy());
            }
            copy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (StockAvailableModel av in this.PreviousStockAvailable)
            {
                copy.PreviousStockAvailable.Add(av.ShallowCopy());
            }
            return copy;
        }
    }
}
