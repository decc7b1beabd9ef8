/*
 * Screen model for a manual stock adjustment, built on the shared inventory model. An item picked
 * through ItemsSearch is loaded into tempData, StockAdjAdd checks it and moves a copy into the
 * Data list, and EditStockAdj moves a listed row back into tempData for editing.
 * SaveStockAdjustment builds every SQL statement for the document into one string, runs it with a
 * single database call, then refreshes stock and item data. ItemsSearch, tempData, invMore and
 * Data are shared by these steps, so a row must be added or edited through them before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM.Common;
using ZendeRix.VM.Purchase;
using System.Windows.Input;
namespace ZendeRix.VM.Stock;

public class StockAdjustmentVM : InventoryVM
{

    ItemsMain? _itemsSearch { get; set; } = null;

    /// <summary>
    /// Locations are loaded before any row is edited, because both StockAdjAdd and EditStockAdj
    /// match ids against the locations list; the item load runs in the background and is not
    /// awaited.
    /// </summary>
    public StockAdjustmentVM()
    {
        LoadSettings();
        _purchaseMode = Constants.PurchaseMode.StockAdjustment;
        LocationList();
        _ = loadItems();
        PelbeVanItemHelper.RefreshItemStock();
    }

    async Task loadItems()
    {
        await PelbeVanItemHelper.LoadItems();
    }

    /// <summary>
    /// Only a real change runs the selection, and the setter does not wait for it, so callers that
    /// need tempData filled first use Initialize instead.
    /// </summary>
    public ItemsMain ItemsSearch
    {
        get => _itemsSearch;
        set
        {
            if (_itemsSearch == value) return;
            _itemsSearch = value;
            OnPropertyChanged(nameof(ItemsSearch));
            OnItemsSearchLibraryChanged();
        }
    }

    [JsonIgnore]
    public IAsyncCommand AddBtn
    {
        // Each read of these command properties builds a new command object around the same
        // handler.
        get => new RelayCommandAsync(async (_obj) => await AddClick());
    }
    [JsonIgnore]
    public IAsyncCommand SaveBtn
    {
        get => new RelayCommandAsync(async (_obj) => await SaveClick(_obj));
    }
    [JsonIgnore]
    public Action? CloseFn { get; set; }

    [JsonIgnore]
    public System.Windows.Input.ICommand EditBtn
    {
        get => new RelayCommand<InventoryData>((_data) => EditClick(_data));
    }
    [JsonIgnore]
    public System.Windows.Input.ICommand DeleteBtn
    {
        get => new RelayCommand<InventoryData>((_data) => DeleteClick(_data));
    }

    void DeleteClick(InventoryData obj)
    {
        RemoveData(obj);
    }

    void EditClick(InventoryData obj)
    {
        EditStockAdj(obj);
    }

    async Task SaveClick(object obj)
    {
        if (await SaveStockAdjustment())
        {
            CloseFn?.Invoke();
        }
    }

    async Task AddClick()
    {
        StockAdjAdd(tempData);
    }

    /// <summary>
    /// Writes the backing field, so the selection runs once and awaited (the setter would start a
    /// second one that finishes later and overwrites what is typed); the caller waits until
    /// tempData has been filled.
    /// </summary>
    public async Task Initialize(ItemsMain item)
    {
        _itemsSearch = item;
        await OnItemsSearchLibraryChanged();
    }

    /// <summary>
    /// A null selection only raises the change notice, so clearing ItemsSearch after an add leaves
    /// tempData as it is.
    /// </summary>
    public async Task OnItemsSearchLibraryChanged()
    {
        OnPropertyChanged(nameof(ItemsSearch));
        if(ItemsSearch is null) return;
        await PelbeVanInventoryHelper.SelectStockAdjItem(this,ItemsSearch);
    }

    /// <summary>
    /// Stops at the first failed check with a notice and adds nothing, so the entry form keeps what
    /// the user typed.
    /// </summary>
    public void StockAdjAdd(InventoryData data)
    {
        if (!data.ItemSelected || data.Item == null || string.IsNullOrEmpty(data.Item.UID))
        {
            MessageBox2.GetService().Alert("Please select an item to add stock adjustment.", "Item not selected", Constants.MessageType.Notification);
            return;
        }
        
        // Validate that location is actually selected (not just defaulting to first location)
        if (locations == null || !locations.Any(l => l.Id == (data.TempLocationId ?? "")))
        {
            MessageBox2.GetService().Alert("Please select a location for the stock adjustment.", "Location Required", Constants.MessageType.Notification);
            return;
        }

        // Narration is required when the stock settings demand it
        if (IsNarrationMandatory)
        {
            if (string.IsNullOrWhiteSpace(invMore?.More))
            {
                MessageBox2.GetService().Alert("Please enter narration for stock adjustment.", "Narration Required", Constants.MessageType.Notification);
                return;
            }
        }

        // A variant row keeps exactly one variant entry: the old list is cleared and rebuilt from
        // the selected variant index and the entered quantity.
        if (data.InvDataMore.HasVariant)
        {
            data.itemVariant.Variants.Clear();
            data.itemVariant.AddVariants(new PurchaseVariants() { idx = data.InvDataMore.VIdx, Qty = data.PurchaseQty });
        }

        // Copy the header narration into the item notes
        data.Notes = invMore.More;

        // The copy is put in the list before tempData is disposed and the narration cleared, so
        // the listed row holds the values as they were when Add was pressed.
        Data?.Add(data.ShallowCopy());  
        tempData?.Dispose();
        if (invMore != null)
        {
            invMore.More = "";
            OnPropertyChanged(nameof(Narration));
        }
        OnDataChanged();
        ItemsSearch = null;
        tempData.AllowCalcs = true;
    }

    /// <summary>
    /// Moves a listed row back into the entry form; the row is taken out of Data, so it returns to
    /// the list only when it is added again.
    /// </summary>
    public async void EditStockAdj(InventoryData data)
    {
        data.IsPurchaseEdit = true;
        data.AllowSearch = true;
        data.AllowCalcs = true;
        // The backing field is written directly so that the setter's item selection does not run
        // and refill tempData over the copied row.
        _itemsSearch = data.Item;
        OnPropertyChanged(nameof(ItemsSearch));
        tempData = data.ShallowCopy();
        tempData.AllowSearch = false;
        tempData.AllowCalcs = true;
        
        string savedLocationId = tempData.InvDataMore.LocationId;
        string savedLocation = tempData.InvDataMore.Location;
        
        // For a variant item, the location comes from stock_available: the location in this branch
        // with the largest positive stock for this item and variant.
        if (data.Item.moredetails.isVariant && data.Item.moredetails.Variant != null)
        {

            string variantId = data.Item.moredetails.Variant.VIdx.ToString();
            string itemUid = MySqlConnector.MySqlHelper.EscapeString(Convert.ToString(data.Item.uidx) ?? "");
            string queryLocationWithStock = $@"
                    SELECT loc_id 
                    FROM stock_available 
                    WHERE uid = '{itemUid}' 
                    AND variant_id = '{variantId}' 
                    AND stock_actual > 0 
                    AND {LocationListModel.BranchStockLocCond("loc_id")}
                    ORDER BY stock_actual DESC 
                    LIMIT 1";
            
            try
            {
                var locationWithStock = await PelbeVanDb.MySQLStringAsync(queryLocationWithStock);
                
                if (!string.IsNullOrEmpty(locationWithStock))
                {
                    // The query may return the id with an LC_ prefix, so both the stripped and the
                    // raw forms are matched; for example, LC_7 matches a location whose id is 7 or
                    // LC_7.
                    string cleanLocationId = locationWithStock.StartsWith("LC_") ? locationWithStock.Substring(3) : locationWithStock;
                    var foundLocation = locations?.FirstOrDefault(loc => loc.Id == cleanLocationId || loc.Id == locationWithStock);
                    if (foundLocation != null)
                    {
                        tempData.InvDataMore.LocationId = foundLocation.Id;
                        tempData.TempLocationId = foundLocation.Id;
                    }
                    else
                    {
                        // When no listed location matches, the item's location name is looked up
                        // instead, and if that fails too the raw name is stored as the id.
                        var locationWithStockName = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                        tempData.InvDataMore.LocationId = locationWithStockName?.Id ?? data.Item.Location;
                        tempData.TempLocationId = locationWithStockName?.Id ?? data.Item.Location;
                    }
                }
                else
                {
                    var locationFromItem = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                    tempData.InvDataMore.LocationId = locationFromItem?.Id ?? data.Item.Location;
                    tempData.TempLocationId = locationFromItem?.Id ?? data.Item.Location;
                }
            }
            catch
            {
                var locationFromItem = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
                tempData.InvDataMore.LocationId = locationFromItem?.Id ?? data.Item.Location;
                tempData.TempLocationId = locationFromItem?.Id ?? data.Item.Location;
            }
        }
        else
        {
            var catLocName = locations?.FirstOrDefault(loc => loc.Location == data.Item.Location);
            if (catLocName != null)
            {
                tempData.InvDataMore.LocationId = catLocName.Id;
                tempData.TempLocationId = catLocName.Id;
            }
            else
            {
                tempData.InvDataMore.LocationId = data.Item.Location;
                tempData.TempLocationId = data.Item.Location;
            }
        }
        
        // A location already saved on the row wins over anything found above, so the stock query
        // and name lookup only decide rows that had no location id.
        if (!string.IsNullOrEmpty(savedLocationId))
        {
            tempData.InvDataMore.LocationId = savedLocationId;
            tempData.TempLocationId = savedLocationId;
        }
        if (!string.IsNullOrEmpty(savedLocation))
        {
            tempData.InvDataMore.Location = savedLocation;
        }
        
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
    /// Defaults to required when the stock access settings are not loaded.
    /// </summary>
    public bool IsNarrationMandatory => Models.Sealed.PelbevanPref._accessLimit?.stock?.NarrationMandatory ?? true;

    public string NarrationPlaceholder => IsNarrationMandatory ? "Narration *" : "Narration";

    public async Task<bool> SaveStockAdjustment(bool print = false)
    {
        bool success = false;
        
        if (Data.Count == 0)
        {
            MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", Constants.MessageType.Notification);
            return false;
        }

        // Narration must be filled when the stock settings make it mandatory
        if (IsNarrationMandatory)
        {
            // Check header narration first
            if (string.IsNullOrWhiteSpace(invMore?.More))
            {
                // If header narration is empty, check if any line has notes
                bool hasLineNotes = Data.Any(x => !string.IsNullOrWhiteSpace(x.Notes));
                if (!hasLineNotes)
                {
                    MessageBox2.GetService().Alert("Please enter narration for stock adjustment.", "Narration Required", Constants.MessageType.Notification);
                    return false;
                }
            }
        }

        ApplyBranchStockLocation(Data);

        if (invMore != null)
        {
            // A stock adjustment has only one date, so the purchase and due dates are set from
            // SDate.
            invMore.PDate = invMore.SDate;
            invMore.DDate = invMore.SDate;
        }
        string invNo = "";
        string _sql = "";
        int _id = 0;
        // An empty InvId means a new document and takes a fresh number; otherwise the existing id
        // and number are reused so the save writes over the same document.
        if (invMore.InvId == "")
        {
            (_id,invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.StockAdjustment);
        }
        else
        {
            _id = ZendeRixHelper.ConvertToInt(invMore.InvId);
            invNo = invMore.InvNo;
        }

        // All four statement groups go to one MySQLWorkAsync call; if it fails, nothing after it
        // runs and the list is kept for another try.
        _sql += VariantStockAdjSql(invNo,"StockAdjustment");
        _sql += GenerateBatchSql(invNo,"StockAdjustment");
        _sql += $"\n{await GenerateInventorySql(_id, invNo, Constants.PurchaseMode.StockAdjustment)}";
        _sql += $"\n{GenerateStockAdjustmentMoreDetailsSql(invNo)}";
        
        if (await PelbeVanDb.MySQLWorkAsync(_sql))
        {
            MessageBox2.GetService().ShowS("Stock Adjustment Successfully", "", 2);
            success = true;
            await ReloadStockAvailable();
            PelbeVanItemHelper.InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);

            // Items saved with a batch number are marked as batch items in their own record, and
            // the item list is reloaded in the background only if at least one was updated.
            if(Data.Any(x => !string.IsNullOrEmpty(x.InvDataMore?.Batch?.BatchNo)))
            {
                bool _reloadItems = false;
                foreach (var item in Data)
                {
                    if (!string.IsNullOrEmpty(item.InvDataMore?.Batch?.BatchNo))
                    {
                        if (item?.TempSelectedItem?.moredetails != null)
                        {
                            item.TempSelectedItem.moredetails.HasBatch = true;
                            _reloadItems = true;
                            await item.TempSelectedItem.UpdateToDB(false, true);
                        }
                    }
                }
                if (_reloadItems)
                    PelbeVanItemHelper.LoadItems();
            }

            // The model is disposed only after a successful save; SaveClick then closes the screen
            // through CloseFn.
            Dispose();
        }
        return success;
    }

    /// <summary>
    /// Starts from a memberwise clone, then gives the copy its own tempData, supplier, header and
    /// new row lists of copied rows, so adding or removing rows in one model leaves the other's
    /// lists as they are; other reference members stay shared.
    /// </summary>
    public StockAdjustmentVM DeepCopy()
    {
        var _copy = (StockAdjustmentVM)MemberwiseClone();
        _copy.tempData = tempData.ShallowCopy();
        if(SupplierX != null)
        {
            _copy.SupplierX = SupplierX.ShallowCopy();
        }
        _copy.invMore = invMore.ShallowCopy();
        
        _copy.Data = [];
        foreach (var tax in Data)
        {
            _copy.Data.Add(tax.ShallowCopy());
        }

        _copy.PreviousStockAvailable = [];
        foreach (var tax in PreviousStockAvailable)
        {
            _copy.PreviousStockAvailable.Add(tax.ShallowCopy());
        }
        return _copy;
    }
}
