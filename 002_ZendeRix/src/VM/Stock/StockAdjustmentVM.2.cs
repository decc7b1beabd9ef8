/*
 * Backs a stock adjustment screen. Choosing an item through ItemsSearch hands it to
 * PelbeVanInventoryHelper.SelectStockAdjItem, which prepares the inherited working line tempData.
 * Add checks the item and narration, then appends a copy of tempData to Data. Edit takes a row
 * back out of Data into tempData and works out its location. Save turns every row into one SQL
 * script (variant stock, batches, inventory, then more-details rows), runs it once, and on success
 * logs, refreshes stock and batch flags, and disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.BatchModel;
using ZendeRix.VM.Purchase;
using ZendeRix.cs;
using ZendeRix.Models.RestSharpModels;
using static ZendeRix.cs.PelbeVanInventoryHelper;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// Extends InventoryVM and reuses its working line, row collection, header (invMore), location
    /// list and SQL builders.
    /// </summary>
    public class StockAdjustmentVM : InventoryVM
    {
        private ItemsMain _itemsSearch;
        /// <summary>
        /// loadItems returns a Task that is not awaited, so item loading may still be running when
        /// the constructor returns.
        /// </summary>
        public StockAdjustmentVM()
        {
            LoadSettings();
            LocationList();
            loadItems();
            PelbeVanItemHelper.RefreshItemStock(false);
        }

        private async Task loadItems()
        {
            await PelbeVanItemHelper.LoadItems();
        }

        public ItemsMain ItemsSearch
        {
            get => _itemsSearch;
            set
            {
                // Assigning the same reference again does nothing, so the selection step does not
                // run twice for one pick.
                if (_itemsSearch == value)  return;
                _itemsSearch = value;
                OnPropertyChanged(nameof(ItemsSearch));
                // The returned task is not awaited, so the setter returns before
                // SelectStockAdjItem finishes.
                OnItemsSearchLibraryChanged();
            }
        }

        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddBtn => new RelayCommandAsync(async obj =>
        {
            await AddClick();
        });

        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveClick);

        // Action to close the window
        [JsonIgnore]
        public Action? CloseFn { get; set; }

        /// <summary>
        /// Edit and Delete take the clicked row as their command parameter.
        /// </summary>
        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<InventoryData>(EditClick);

        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<InventoryData>(DeleteClick);

        private void DeleteClick(InventoryData obj)
        {
            RemoveData(obj);
        }

        private void EditClick(InventoryData obj)
        {
            EditStockAdj(obj);
        }

        /// <summary>
        /// The window closes only after a successful save, so a failed save keeps the window open
        /// with its rows.
        /// </summary>
        private async Task SaveClick(object obj)
        {
            bool success = await SaveStockAdjustment();
            if (success)
            {
                CloseFn?.Invoke();
            }
        }

        /// <summary>
        /// Adds whatever the working line tempData holds at the moment of the click.
        /// </summary>
        private async Task AddClick()
        {
            StockAdjAdd(tempData);
        }

        /// <summary>
        /// Initializes the Stock Adjustment ViewModel with the supplied ItemsMain.
        /// </summary>
        public async Task Initialize(ItemsMain item)
        {
            // The setter already starts selection when the item changes. Awaiting it again here
            // makes sure tempData is ready before Initialize returns.
            this.ItemsSearch = item;
            await OnItemsSearchLibraryChanged();
        }


        public async Task OnItemsSearchLibraryChanged()
        {
            // Raised even for null, so bindings refresh after ItemsSearch is cleared.
            OnPropertyChanged(nameof(ItemsSearch));
            if (ItemsSearch == null)
                return;   

            await PelbeVanInventoryHelper.SelectStockAdjItem(this, ItemsSearch);
        }

        /// <summary>
        /// Checks run in order: item selected, then narration. Either failure shows a notification
        /// and leaves Data unchanged.
        /// </summary>
        public void StockAdjAdd(InventoryData data)
        {
            // Validate that an item has been selected
            if (!data.ItemSelected || data.Item == null || data.Item.UID == null)
            {
                MessageBox2.GetService().Alert("Please select an item to add stock adjustment.", "Item not selected", MessageType.Notification);
                return;
            }
            // Validate narration
            if (string.IsNullOrWhiteSpace(invMore?.More))
            {
                MessageBox2.GetService().Alert("Please enter narration for stock adjustment.", "Narration Required", MessageType.Notification);
                return;
            }
            // Handle variant properly by replacing variants from the start
            if (data.InvDataMore.HasVariant)
            {
                data.itemVariant.Variants.Clear();
                data.itemVariant.AddVariants(new PurchaseVariants { idx = data.InvDataMore.VIdx, Qty = data.PurchaseQty });
            }
            // The shared narration is copied into the row's Notes because invMore.More is cleared
            // right after each add.
            data.Notes = invMore.More;
            // A ShallowCopy is what goes into Data; the working line is then disposed and used for
            // the next entry.
            this.Data?.Add(data.ShallowCopy());

            // Dispose temp data
            tempData?.Dispose();
            if (invMore != null)
            {
                invMore.More = "";
                OnPropertyChanged(nameof(Narration));
            }
            OnDataChanged();
            // Clearing through the setter raises the change, and the selection step returns early
            // on null.
            ItemsSearch = null;
            tempData.AllowCalcs = true;
        }

        /// <summary>
        /// Moves a row out of Data into tempData for editing. The row remains out of Data until it
        /// is added again.
        /// </summary>
        public async void EditStockAdj(InventoryData data)
        {
            data.IsPurchaseEdit = true;
            data.AllowSearch = true;
            data.AllowCalcs = true;
            // Writes the field directly, so the setter's SelectStockAdjItem call is skipped for
            // the item being edited.
            _itemsSearch = data.Item;
            OnPropertyChanged(nameof(ItemsSearch));
            tempData = data.ShallowCopy();
            tempData.AllowSearch = false;
            tempData.AllowCalcs = true;
            
            // Preserve location info from Data before it gets changed
            string savedLocationId = tempData.InvDataMore.LocationId;
            string savedLocation = tempData.InvDataMore.Location;
            
            // Look up the location from stock_available for this item
            if (data.Item.moredetails.isVariant && data.Item.moredetails.Variant != null)
            {
                // For variants: Get the location from stock_available table for this specific variant
                string vIdx = data.Item.moredetails.Variant.VIdx.ToString();
                // Example: if the variant has rows with stock_actual 5 and 12, ORDER BY DESC with
                // LIMIT 1 returns the location id of the 12 row.
                string queryLocation = $@"
                    SELECT loc_id 
                    FROM stock_available 
                    WHERE uid = '{MySql.Data.MySqlClient.MySqlHelper.EscapeString($"{data.Item.uidx}")}' 
                    AND variant_id = '{MySql.Data.MySqlClient.MySqlHelper.EscapeString(vIdx)}' 
                    AND stock_actual > 0 
                    ORDER BY stock_actual DESC 
                    LIMIT 1";
                
                try
                {
                    string locationWithStock = await PelbeVanDb.MySQLStringAsync(queryLocation);
                    
                    if (!string.IsNullOrEmpty(locationWithStock))
                    {
                        // Remove "LC_" prefix if present
                        string cleanLocationId = locationWithStock.StartsWith("LC_") ? locationWithStock.Substring(3) : locationWithStock;
                        
                        // Find the location by matching the ID
                        var locationMatch = locations?.FirstOrDefault(loc => 
                            loc.Id == cleanLocationId || loc.Id == locationWithStock);
                        
                        if (locationMatch != null)
                        {
                            // Set the location id
                            tempData.InvDataMore.LocationId = locationMatch.Id;
                            tempData.TempLocationId = locationMatch.Id;
                        }
                        else
                        {
                            // Fallback: try matching by location name
                            var locationMatchByName = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                            tempData.InvDataMore.LocationId = locationMatchByName?.Id ?? data.Item.Location;
                            tempData.TempLocationId = locationMatchByName?.Id ?? data.Item.Location;
                        }
                    }
                    else
                    {
                        // No stock available record found, use item's default location
                        var defaultLocationMatch = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                        tempData.InvDataMore.LocationId = defaultLocationMatch?.Id ?? data.Item.Location;
                        tempData.TempLocationId = defaultLocationMatch?.Id ?? data.Item.Location;
                    }
                }
                catch
                {
                    // If query fails, fall back to item's default location
                    var fallbackLocationMatch = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                    tempData.InvDataMore.LocationId = fallbackLocationMatch?.Id ?? data.Item.Location;
                    tempData.TempLocationId = fallbackLocationMatch?.Id ?? data.Item.Location;
                }
            }
            else
            {
                // For non-variant items, use the item's default location
                var locationMatch = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                if (locationMatch != null)
                {
                    tempData.InvDataMore.LocationId = locationMatch.Id;
                    tempData.TempLocationId = locationMatch.Id;
                }
                else
                {
                    // Fallback to item's location if no match found
                    tempData.InvDataMore.LocationId = data.Item.Location;
                    tempData.TempLocationId = data.Item.Location;
                }
            }
            
            // Restore the location saved from the edited line
            if (!string.IsNullOrEmpty(savedLocationId))
            {
                tempData.InvDataMore.LocationId = savedLocationId;
                tempData.TempLocationId = savedLocationId;
            }
            if (!string.IsNullOrEmpty(savedLocation))
            {
                tempData.InvDataMore.Location = savedLocation;
            }
            
            // The search fields are filled so the edit form shows the selected item's code and
            // name.
            tempData.TempSelectedItem = data.Item.ShallowCopy(true);
            tempData.UIDSearch = data.Item.code;
            tempData.NameSearch = data.Item.Name;
            Data.Remove(data);
            OnDataChanged();
            tempData.AllowPredictPurchaseAmount = true;
            tempData.IsItemSelected = true;
            tempData.ItemSearchPopup = false;
            tempData.AllowSearch = true;
        }

        /// <summary>
        /// Reads and writes the narration in invMore.More. Writes are ignored while invMore is
        /// null.
        /// </summary>
        public string Narration
        {
            get => invMore?.More ?? string.Empty;
            set
            {
                if (invMore != null)
                {
                    invMore.More = value;
                    OnPropertyChanged(nameof(Narration));
                }
            }
        }

        /// <summary>
        /// Returns true only when the SQL script ran successfully. The print parameter is not used
        /// in this method.
        /// </summary>
        public async Task<bool> SaveStockAdjustment(bool print = false)
        {
            bool success = false;
            if (Data.Count == 0)
            {
                MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", MessageType.Notification);
                return false;
            }
            // Validate that at least one item has narration
            if (string.IsNullOrWhiteSpace(invMore?.More))
            {
                // True when every row's Notes is blank. Save therefore goes ahead if either the
                // header narration or any row note is filled in.
                bool hasItemLevelNarration = Data.All(x => string.IsNullOrWhiteSpace(x.Notes));
                if (hasItemLevelNarration)
                {
                    MessageBox2.GetService().Alert("Please enter narration for stock adjustment.", "Narration Required", MessageType.Notification);
                    return false;
                }
            }
            string invNo = "";
            string _sql = "";

            int res = 0;
            // An empty InvId marks a new adjustment, which gets a fresh number. Otherwise the
            // existing id and number are reused.
            if (invMore.InvId == "")
            {
                (res, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(PurchaseMode.StockAdjustment);
            }
            else
            {
                res = ZendeRixHelper.ConvertToInt(invMore.InvId);
                invNo = invMore.InvNo;
            }

            // Stock adjustments carry no purchase amount
            Data.All(x => { x.PurchaseAmt = 0; return true; });
            // The pieces are joined in order (variant stock, batches, inventory, more details) and
            // run as a single MySQLWorkAsync call.
            _sql += VariantStockAdjSql(invNo, "StockAdjustment");
            
            // Create and update batches for stock adjustment
            _sql += GenerateBatchSql(invNo, "StockAdjustment");

            string x2 = _sql;

            // res is the numeric inventory id, either newly allocated or taken from InvId.
            string y = await GenerateInventorySql(res, invNo, PurchaseMode.StockAdjustment);
            _sql = x2 + "\n" + y;
            
            // Generates stock adjustment-specific SQL for inventory more details table
            _sql += "\n" + GenerateStockAdjustmentMoreDetailsSql(invNo);

            // All follow-up work happens only on success. On failure false is returned and Data is
            // left as it was.
            if (await PelbeVanDb.MySQLWorkAsync(_sql))
            {
                MessageBox2.GetService().ShowS("Stock Adjustment Successfully", "", 2);
                success = true;
                ReloadStockAvailable();
                PelbeVanItemHelper.InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
                
                // Items of rows with a batch number are marked HasBatch and written to the
                // database. The item list is then reloaded once.
                if (Data.Any(x => !string.IsNullOrEmpty(x.InvDataMore?.Batch?.BatchNo)))
                {
                    bool _reloadItems = false;
                    foreach (var data in Data)
                    {
                        if (!string.IsNullOrEmpty(data.InvDataMore?.Batch?.BatchNo))
                        {
                            // Update item in database and memory
                            if (data.TempSelectedItem?.moredetails != null)
                            {
                                data.TempSelectedItem.moredetails.HasBatch = true;
                                _reloadItems = true;
                                await data.TempSelectedItem.UpdateToDB(false, true);
                            }
                        }
                    }
                    if (_reloadItems) PelbeVanItemHelper.LoadItems();
                }
                
                // Disposal happens after the follow-ups, which still read Data.
                Dispose();
            }
            return success;
        }

        /// <summary>
        /// Hides the base DeepCopy. MemberwiseClone copies every field, and then the working line,
        /// supplier, header, rows and previous stock are replaced with ShallowCopies inside new
        /// collections. tempData, invMore, Data and PreviousStockAvailable must be non-null here;
        /// only SupplierX is checked.
        /// </summary>
        public new StockAdjustmentVM DeepCopy()
        {
            var copy = (StockAdjustmentVM)MemberwiseClone();

            copy.tempData = tempData.ShallowCopy();

            if (SupplierX != null)
            {
                copy.SupplierX = SupplierX.ShallowCopy();
            }
            copy.invMore = invMore.ShallowCopy();
            copy.Data = new ObservableCollection<InventoryData>();
            foreach (var data in Data)
            {
                copy.Data.Add(data.ShallowCopy());
            }
            copy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (var sa in PreviousStockAvailable)
            {
                copy.PreviousStockAvailable.Add(sa.ShallowCopy());
            }

            return copy;
        }
    }
}
