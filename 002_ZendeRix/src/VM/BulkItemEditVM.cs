/*
 * Holds the rows of a bulk item edit screen and the item settings. Setting a non-empty search key
 * clears the rows and refills them from the in-memory item list with items that are neither child
 * nor variant nor disabled and that match the key. Each match becomes its own view model, and
 * every row is marked as a bulk-change row. An edit on one row can be spread to the other ticked
 * rows through the TryConfirmAndCascade methods, which ask the user first when more than one row
 * is involved. SaveBulkItem writes one item back to the items table, and the settings are read
 * from and written to a JSON file through a static field shared by all instances.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.cs;
using ZendeRix.Constants;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace ZendeRix.VM;
public class BulkItemEditVM : INotifyPropertyChanged
{
    /// <summary>
    /// Read by SearchBulkItem as the search text; it starts empty, so nothing is searched until a
    /// value is set.
    /// </summary>
    private string _BulksearchKey = string.Empty;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private ObservableCollection<ItemsMasterVM> _tempItemList;
    public ObservableCollection<ItemsMasterVM> TempItemList
    {
        // The list is created on first read, and again after null is assigned, so this getter
        // never returns null.
        get => _tempItemList ??= new();
        set => _tempItemList = value;
    }

    /// <summary>
    /// Adds the row and then sets IsBulkChangeItem on every row in the list, not only the new one.
    /// All is used only to visit each element, and its lambda returns true so it never stops early.
    /// CascadeTargets later picks only rows that carry this flag.
    /// </summary>
    public void AddItemMaster(ItemsMasterVM item)
    {


        TempItemList.Add(item);
        TempItemList.All(Temp =>
        {
            Temp.IsBulkChangeItem = true;
            return true;
        });
        OnPropertyChanged(nameof(TempItemList));
    }
    public string BulksearchKey
    {
        get => _BulksearchKey;
        set
        {
            // Assigning the same value returns without a notification or a search.
            if (_BulksearchKey == value) return;
            _BulksearchKey = value;
            OnPropertyChanged(nameof(BulksearchKey));
            // A null or empty key updates the property but leaves the current rows as they are. A
            // non-empty key starts SearchBulkItem without awaiting it, so the setter returns
            // before the list is refilled.
            if (!string.IsNullOrEmpty(_BulksearchKey))
            {

                SearchBulkItem();
            }
        }
    }
    public bool isLoading { get; set; }
    public async Task SearchBulkItem()
    {
        try
        {
            // While a search is running, a new call returns at once, so a key typed during filling
            // does not start a second search.
            if (isLoading) return;
            isLoading = true;
            TempItemList.Clear();
            // The keyword is trimmed and upper-cased so it can be matched against the upper-cased
            // fields; for example " ab " becomes "AB".
            var keyword = BulksearchKey?.Trim().ToUpperInvariant() ?? string.Empty;

            // The filter runs in parallel over the shared item list. ToList fixes the result
            // before the first await, so the loop below works on a snapshot. With ?. and == true,
            // a null field counts as no match instead of throwing.
            var Itemlist = ItemsModel._itemList.ItemList.AsParallel()
                .Where(x => !x.moredetails.isChild && !x.moredetails.isVariant && !x.IsDisable)
                .Where(x =>
                    x.Name?.ToUpperInvariant().Contains(keyword) == true ||
                    x.uidx.Contains(keyword) ||
                    x.moredetails.CentralSyncId?.ToUpperInvariant().Contains(keyword) == true ||
                    x.code?.ToUpperInvariant().Contains(keyword) == true ||
                    x.moredetails.StockDetails.ArticleNo?.ToUpperInvariant().Contains(keyword) == true ||
                    x.moredetails.StockDetails.Part?.ToUpperInvariant().Contains(keyword) == true)
                .ToList();
            foreach (var item in Itemlist)
            {
                // Each match waits 100 ms before it is added, so 30 matches take about 3 seconds
                // to appear in full. Between delays the calling thread is free.
                await Task.Delay(100);
                var vm = new ItemsMasterVM(item) { IsBulkEdit = false };
                AddItemMaster(vm);
                // Change tracking starts on a thread-pool thread and is not awaited. The row is
                // already in the list when it starts.
                _ = Task.Run(() =>
                {
                    vm.EnableChangeTracking();
                });
            }
        }
        finally
        {
            // Resets the guard even when a step above throws, so later searches can run.
            isLoading = false;
        }
    }
    private ItemsMasterVM _selectedItem;
    public ItemsMasterVM SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem == value) return;
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
        }
    }
    /// <summary>
    /// Static, so every instance of this class reads and saves the same settings object.
    /// LoadSettings replaces it as a whole.
    /// </summary>
    public static ItemSettings _ItemSettings = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    public void LoadSettings()
    {
        // The path is relative, so it resolves against the process's current working directory. A
        // missing file leaves the current settings in place.
        if (!File.Exists("settings/ItemSettings.json"))
        {
            return;
        }
        var json = File.ReadAllText("settings/ItemSettings.json");
        // Only text that passes the JSON check replaces the settings; other text keeps the
        // previous object.
        if (ZendeRixHelper.IsValidJson(json))
        {
            _ItemSettings = JsonConvert.DeserializeObject<ItemSettings>(json);
        }

    }
    public void SaveSettings()
    {
        string json = JsonConvert.SerializeObject(_ItemSettings, Formatting.Indented);
        File.WriteAllText("settings/ItemSettings.json", json);
        // Saving the settings also closes the side menu.
        SideLeftMenuShow = false;

    }
    /// <summary>
    /// Replaces the items row that has this UID with the item's current values. A delete and an
    /// insert are sent as one query text, and then a message is shown. The message appears on every
    /// call, so saving five items one by one shows it five times.
    /// </summary>
    public void SaveBulkItem(ItemsMain item)
    {
        // The moredetails object is serialized into its own JSON text and stored in the
        // moredetails column.
        var jsonstring = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings
            );
        // MRP is raised to match the tax-inclusive selling price when that price is higher. With
        // SellingPriceWtax 120 and MRP 100, MRP 120 is stored. An equal or lower price leaves MRP
        // unchanged.
        if (item.SellingPriceWtax > item.MRP)
        {
            item.MRP = item.SellingPriceWtax;
        }
        // The delete comes first, so the insert below takes the place of the existing row with
        // this UID instead of adding a second one.
        string query = "DELETE FROM items WHERE UID = '" + item.uidx.MEs() + "';";
        // The values follow the column list in order. The dated column gets today's date instead
        // of an item value, MaxDisc comes from moredetails.moreDetials.ItemDISCMax, and numbers
        // are turned to text with Convert.ToString under the current culture.
        query += "INSERT INTO `items` (`UID`, `Name`, `Quantityin`, `Category`,`BuyingPrice`, `SellingPrice`, `SellingPrice1`, `SellingPrice2`, `VAT`, `Disc`, `Supplier`, `Qty`, `ReorderLevel`, `Location`, `Description`, `code`, `MRP`, `i`, `size`, `company`, `Brand`,`bundle`, `NameAli`, `expdate`, `CodeAdv`, `Commission`, `plocation`, `point`, `mfgdate`,`maxstock`,`cost`, `sub`,`main`,`dated`,`plu`,`w`,`v`,`MaxDisc`, `wooid`, `wooid1`, `parentid`, `veriation`,`verify`,`porc`,`moredetails`,`isSale`,`SellingPriceWtax`) VALUES ('"
                  + item.uidx.MEs() + "', "
                  + $"'{item.Name.MEs()}', " +
                  $"'{item.Quantityin.MEs()}', " +
                  $"'{item.Category.MEs()}'," +
                  $"'{Convert.ToString(item.BuyingPrice).MEs()}', " +
                  $"'{Convert.ToString(item.SellingPrice).MEs()}', " +
                  $"'{Convert.ToString(item.SellingPrice1).MEs()}', " +
                  $"'{Convert.ToString(item.SellingPrice2).MEs()}', " +
                  $"'{Convert.ToString(item.VAT).MEs()}', " +
                  $"'{Convert.ToString(item.Disc).MEs()}', " +
                  $"'{item.Supplier.MEs()}', " +
                  $"'{item.Qty.MEs()}', '{Convert.ToString(item.ReorderLevel).MEs()}', " +
                  $"'{item.Location.MEs()}', " +
                  $"'{item.Description.MEs()}', " +
                  $"'{item.code.MEs()}', " +
                  $"'{Convert.ToString(item.MRP).MEs()}', " +
                  $"'{Convert.ToString(item.i).MEs()}', " +
                  $"'{item.size.MEs()}', " +
                  $"'{item.company.MEs()}', " +
                  $"'{item.Brand.MEs()}', " +
                  $"'{Convert.ToString(item.bundle).MEs()}', " +
                  $"'{item.NameAli.MEs()}', " +
                  $"'{Convert.ToString(item.expdate).MEs()}', " +
                  $"'{Convert.ToString(item.CodeAdv).MEs()}', " +
                  $"'{Convert.ToString(item.Commission).MEs()}', " +
                  $"'{item.plocation.MEs()}', " +
                  $"'{Convert.ToString(item.point).MEs()}', " +
                  $"'{Convert.ToString(item.mfgdate).MEs()}'," +
                  $"'{Convert.ToString(item.maxstock).MEs()}'," +
                  $"'{Convert.ToString(item.cost).MEs()}'," +
                  $"'{item.sub.MEs()}'," +
                  $"'{item.main.MEs()}', " +
                  $"'{DateTime.Now.ToString("yyyy-MM-dd")}'," +
                  $"'{Convert.ToString(item.plu).MEs()}'," +
                  $"'{Convert.ToString(item.w).MEs()}'," +
                  $"'{Convert.ToString(item.v).MEs()}'," +
                  $"'{Convert.ToString(item.moredetails.moreDetials.ItemDISCMax).MEs()}', " +
                  $"'{item.wooid.MEs()}'," +
                  $"'{item.wooid1.MEs()}'," +
                  $"'{item.parentid.MEs()}'," +
                  $"'{item.veriation.MEs()}'," +
                  $"'{item.verify.MEs()}'," +
                  $"'{Convert.ToString(item.porc).MEs()}'," +
                  $"'{jsonstring.MEs()}'," +
                  $"'{item.isSale.MEs()}'," +
                  $"'{Convert.ToString(item.SellingPriceWtax).MEs()}'); ";
        PelbeVanDb.MySQLWork(query, "", "");
        MessageBox2.GetService().ShowMD("All Edited Items are Updated", "", MessageBoxButton.OK, MessageBoxImage.None, false);
    }

    private bool _isBulkCascadeEnabled;
    /// <summary>
    /// When on, a quantity-in, supplier, category, main, sub or VAT change made on one row is
    /// offered for every selected row (after the user confirms).
    /// </summary>
    [JsonIgnore]
    public bool IsBulkCascadeEnabled
    {
        get => _isBulkCascadeEnabled;
        set
        {
            if (_isBulkCascadeEnabled == value) return;
            _isBulkCascadeEnabled = value;
            OnPropertyChanged(nameof(IsBulkCascadeEnabled));
        }
    }

    /// <summary>
    /// Each TryConfirmAndCascade method passes the field, the old and new text for the prompt, and
    /// the action that sets the value on one row.
    /// </summary>
    public bool TryConfirmAndCascadeQuantityIn(ItemsMasterVM source, string oldValue, string value)
        => TryConfirmAndCascade(source, BulkCascadeField.QuantityIn, oldValue, value, row => row.ApplyBulkQuantityInCascade(value));

    /// <summary>
    /// The prompt shows the supplier name. A null supplier shows as empty text but is still passed
    /// to each row's apply action.
    /// </summary>
    public bool TryConfirmAndCascadeSupplier(ItemsMasterVM source, string oldValue, SupplierModel.Supplier_model value)
        => TryConfirmAndCascade(source, BulkCascadeField.Supplier, oldValue, value?.Supplier, row => row.ApplyBulkSupplierCascade(value));

    public bool TryConfirmAndCascadeCategory(ItemsMasterVM source, string oldValue, DepartmentModelSingle value)
        => TryConfirmAndCascade(source, BulkCascadeField.Category, oldValue, value?.Category, row => row.ApplyBulkCategoryCascade(value));

    /// <summary>
    /// After Yes, rows of another department are left unchanged even though the prompt counts them.
    /// A null value is applied to every row.
    /// </summary>
    public bool TryConfirmAndCascadeMainCategory(ItemsMasterVM source, string oldValue, CategorySingleModel value)
        => TryConfirmAndCascade(source, BulkCascadeField.MainCategory, oldValue, value?.Main, row =>
        {
            // A main category belongs to one department: it is given only to rows of that department.
            if (value == null || string.Equals(row.ItemTemp.Category, value.Category, StringComparison.OrdinalIgnoreCase))
                row.ApplyBulkMainCascade(value);
        });

    public bool TryConfirmAndCascadeSubCategory(ItemsMasterVM source, string oldValue, SubCategorySingleModel value)
        => TryConfirmAndCascade(source, BulkCascadeField.SubCategory, oldValue, value?.Sub, row =>
        {
            // A sub category needs both the department and the main category to match. A row with
            // the right department but another main category is skipped.
            if (value == null || (string.Equals(row.ItemTemp.Category, value.Category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(row.ItemTemp.main, value.Main, StringComparison.OrdinalIgnoreCase)))
                row.ApplyBulkSubCascade(value);
        });

    /// <summary>
    /// The doubles are turned to text only for the prompt, in the current culture's format. The
    /// double itself is what gets applied.
    /// </summary>
    public bool TryConfirmAndCascadeVat(ItemsMasterVM source, double oldValue, double value)
        => TryConfirmAndCascade(source, BulkCascadeField.Vat, oldValue.ToString(), value.ToString(), row => row.ApplyBulkVatCascade(value));

    /// <summary>
    /// The rows a change on the source row is offered to: the source row and the other selected
    /// rows of the list (neither the new-entry row nor newly added items).
    /// </summary>
    private List<ItemsMasterVM> CascadeTargets(ItemsMasterVM source)
    {
        // The source is left out here and inserted at index 0, so it appears once and first; the
        // No branch of ConfirmCascadeAsync relies on that. Other rows must be flagged as
        // bulk-change rows and ticked, and a null ItemTemp counts as not ticked.
        var rows = TempItemList
            .Where(r => r != source && r.IsBulkChangeItem && !r.IsNewBulkEntryRow && !r.IsNewlyAddedItem && r.ItemTemp?.isSelected == true)
            .ToList();
        rows.Insert(0, source);
        return rows;
    }

    /// <summary>
    /// With no other row selected the change is applied to the source row at once (true). With
    /// other rows selected it returns false (the source row shows its old value again) and asks:
    /// Yes applies the value to every selected row, No to the source row only, Cancel to none.
    /// </summary>
    private bool TryConfirmAndCascade(ItemsMasterVM source, BulkCascadeField field, string oldValue, string newValue, Action<ItemsMasterVM> apply)
    {
        var rows = CascadeTargets(source);
        // A count of 1 means no other row is ticked, so only the source changes.
        if (rows.Count == 1)
        {
            ApplyCascade(rows, apply);
            return true;
        }
        // The prompt is not awaited, so false returns before the user answers and any change
        // arrives later through ApplyCascade. For example, the source plus two ticked rows gives 3
        // rows, and the prompt says "on all 3 selected items".
        _ = ConfirmCascadeAsync(rows, field, oldValue, newValue, apply);
        return false;
    }

    private async Task ConfirmCascadeAsync(List<ItemsMasterVM> rows, BulkCascadeField field, string oldValue, string newValue, Action<ItemsMasterVM> apply)
    {
        var answer = await MessageBox2.GetService().ShowMD(
            $"Change {field} from \"{oldValue}\" to \"{newValue}\" on all {rows.Count} selected items?\nYes: all selected items, No: this item only.",
            "Bulk edit", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes applies to all rows and No only to the first row, which is the source. Any other
        // answer, such as Cancel, applies nothing.
        if (answer == MessageBoxResult.Yes)
            ApplyCascade(rows, apply);
        else if (answer == MessageBoxResult.No)
            ApplyCascade(rows.Take(1), apply);
    }

    /// <summary>Applies the value on each row with the row's own cascade held off.</summary>
    private static void ApplyCascade(IEnumerable<ItemsMasterVM> rows, Action<ItemsMasterVM> apply)
    {
        foreach (var row in rows)
        {
            // The try/finally makes EndBulkCascade run even if apply throws, keeping each row's
            // Begin and End paired. An exception still ends the loop, and later rows are left
            // unchanged.
            row.BeginBulkCascade();
            try { apply(row); }
            finally { row.EndBulkCascade(); }
        }
    }

    public ItemSettings ItemSet
    {
        // Returns the static settings, so a reload by LoadSettings is seen on the next read.
        get => _ItemSettings;
    }
    private bool _SideLeftMenuShow;

    /// <summary>
    /// Excluded from JSON serialization. SaveSettings sets it to false.
    /// </summary>
    [JsonIgnore]
    public bool SideLeftMenuShow
    {
        get => _SideLeftMenuShow;
        set
        {
            if (_SideLeftMenuShow == value) return;
            _SideLeftMenuShow = value;
            OnPropertyChanged(nameof(SideLeftMenuShow));
        }
    }
}
