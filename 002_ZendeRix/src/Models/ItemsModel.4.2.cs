/*
 * Holds part of ItemsModel's nested classes. StockTransSingle is a resettable stock-transfer line
 * that can pick an item without going through its setter, map a stored in-house location between
 * id and name, and copy itself with its own nested objects. DepartmentModelSingle and
 * CategorySingleModel are bindable department and main-category records that write their rows to
 * MySQL through PelbeVanDb. Before writing, each pushes the record through GalnorioHelper and
 * serialises CatMoredetails after that push, so any returned id is stored with the row. Each
 * instance blocks overlapping save and delete calls with its own isSaving flag, and reloads the
 * shared ItemsModel._itemCategory lists after a write.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.cs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.POSModel;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        public partial class StockTransSingle : IDisposable, INotifyPropertyChanged
        {
            private string _id = string.Empty;
            private string _uid = string.Empty;
            private string _itemname = string.Empty;
            private string _size = string.Empty;
            private string _Brand = string.Empty;
            /// <summary>
            /// Quantity and carton count both start at 1, and Dispose puts them back to 1, so a
            /// reset line looks the same as a new one.
            /// </summary>
            private double _quantity = 1;
            private double _Ctn = 1;
            private string _location = string.Empty;
            private DateTime _transferdate = DateTime.Today;
            /// <summary>
            /// Starts as "Out". Dispose sets the same value, so a reused instance keeps this
            /// direction unless it is changed.
            /// </summary>
            private string _inout = "Out";
            private string _reff = string.Empty;
            private string _note = string.Empty;
            private string _locref = string.Empty;
            private string _fromd = string.Empty;
            private string _status = string.Empty;
            private string _transferid = string.Empty;
            private string _settlement = string.Empty;
            private string _ArticleNo = string.Empty;
            private string _color = string.Empty;

            private string _itemSearchKey = string.Empty;

            /// <summary>
            /// Left out of the JSON. ShallowCopy gives each copy a new collection of copied units,
            /// so edits to one copy's units never reach the other.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public ObservableCollection<InvoiceDataQtyUnits> qtyUnits { get; set; } = new ObservableCollection<InvoiceDataQtyUnits>();

            /// <summary>
            /// Puts every value back to its starting state so the instance can be reused; it does
            /// not free anything. moredetails is disposed in place and keeps its reference.
            /// SelectedItem is cleared last, through the property rather than the field.
            /// </summary>
            public void Dispose()
            {
                id = string.Empty;
                uid = string.Empty;
                itemname = string.Empty;
                size = string.Empty;
                Brand = string.Empty;
                Ctn = 1;
                quantity = 1;
                stock = 0;
                location = string.Empty;
                transferdate = DateTime.Today;
                priceqty = 0;
                inout = "Out";
                reff = string.Empty;
                note = string.Empty;
                ArticleNo = string.Empty;
                discount = 0;
                locref = string.Empty;
                fromd = string.Empty;
                color = string.Empty;
                status = string.Empty;
                transferid = string.Empty;
                settlement = string.Empty;
                BPrice = 0;
                moredetails?.Dispose();
                isEditing = false;
                SelectedItem = null;
            }

            /// <summary>
            /// Writes _selectedItem directly, so the SelectedItem setter is skipped, and the one
            /// change notification is raised at the end. Passing the item already held returns at
            /// once with no notification. Passing null clears only the selection; uid, name, size
            /// and brand keep their old values.
            /// </summary>
            public void SetSelectedItemSilent(ItemsMain? item)
            {
                if (ReferenceEquals(_selectedItem, item)) return;
                _selectedItem = item;

                if (item != null)
                {
                    uid = item.uidx;
                    itemname = item.Name;
                    ItemNaneSearchKey = item.Name;
                    size = item.size;
                    Brand = item.Brand;
                }
                OnPropertyChanged(nameof(SelectedItem));
            }

            /// <summary>
            /// The stored id wins over the stored name. Example: LocId " LC_7 " becomes "7", and if
            /// an in-house location has Id "7", LocName takes its name. If no location matches,
            /// LocName stays as stored. When LocId is empty, the name is matched case-insensitively
            /// and both fields take the found location's values. A name of "Main Stock" in any case
            /// is left unresolved, with an empty id.
            /// </summary>
            public void RestoreInhouseLocationDetails()
            {
                if (moredetails == null) return;

                moredetails.LocId = NormalizeStoredLocationId(moredetails.LocId);

                // Resolve name from stored ID first
                if (!string.IsNullOrEmpty(moredetails.LocId))
                {
                    var found = InhouseLocations.FirstOrDefault(x => x.Id == moredetails.LocId);
                    if (found != null)
                        moredetails.LocName = found.Location;
                }
                // Resolve ID from stored name — only for non-main-stock locations
                else if (!string.IsNullOrEmpty(moredetails.LocName)
                      && !moredetails.LocName.Equals("Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    var found = InhouseLocations.FirstOrDefault(x =>
                        x.Location.Equals(moredetails.LocName, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        moredetails.LocId = found.Id;
                        moredetails.LocName = found.Location;
                    }
                }
            }

            /// <summary>
            /// Null or whitespace gives an empty string. Otherwise the value is trimmed, and one
            /// leading "LC_" in any case is removed: " lc_12 " becomes "12", and "LC_LC_3" becomes
            /// "LC_3".
            /// </summary>
            private static string NormalizeStoredLocationId(string? locId)
            {
                if (string.IsNullOrWhiteSpace(locId))
                {
                    return string.Empty;
                }

                locId = locId.Trim();
                if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                {
                    locId = locId[3..];
                }

                return locId;
            }

            /// <summary>
            /// The nested objects (moredetails, its UoM, the selected item and each quantity unit)
            /// are copied before MemberwiseClone, so the clone holds its own instances instead of
            /// the source's references.
            /// </summary>
            public StockTransSingle ShallowCopy()
            {
                var o_moredetails = moredetails?.ShallowCopy();
                var o_qtyUnits = qtyUnits?.Select(x => x.ShallowCopy()).ToList();
                var o_uom = o_moredetails?.UoM?.ShallowCopy();
                var s_selectedItem = SelectedItem?.ShallowCopy(true);

                // stock, quantity, BPrice and priceqty are read here and written back at the end.
                // Whatever the moredetails and UoM assignments on the clone do, the copy ends with
                // the source's numbers.
                var o_stock = stock;
                var o_quantity = quantity;
                var o_bprice = BPrice;
                var o_priceqty = priceqty;

                var result = (StockTransSingle)this.MemberwiseClone();

                // Assign a fresh independent collection — do NOT share the parent's reference
                result.qtyUnits = new ObservableCollection<InvoiceDataQtyUnits>();
                if (o_qtyUnits != null)
                    foreach (var unit in o_qtyUnits)
                        result.qtyUnits.Add(unit);

                // Set through the field so the copied item goes in without any SelectedItem setter
                // logic running.
                result._selectedItem = s_selectedItem;
                // A source without moredetails gives the copy a new empty one, so the copy's
                // moredetails is never null.
                result.moredetails = o_moredetails ?? new stockTransferMore();
                // o_uom is a copy taken from the copied moredetails, not from the source's, so the
                // clone's UoM is not shared with the source.
                result.SyncUoMReference(o_uom);

                result.stock = o_stock;
                result.quantity = o_quantity;
                result.BPrice = o_bprice;
                result.priceqty = o_priceqty;

                return result;
            }
        }
        /// <summary>
        /// A single row of the `category` table, bound to the UI. SaveCategory writes it and
        /// DeleteFromCategory removes it, and both also change rows that use its name.
        /// </summary>
        public class DepartmentModelSingle : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Empty marks a new department. SaveCategory then gives it a new id; otherwise the
            /// existing id is reused for the row written back.
            /// </summary>
            public string id { get; set; } = string.Empty;

            /// <summary>
            /// The name the department had before editing. When Category differs from it,
            /// SaveCategory renames the matching maincat, subcat and, after asking, items rows.
            /// </summary>
            public string oldCategoryName { get; set; } = string.Empty;
            private string _category = string.Empty;
            public string Category
            {
                get => _category;
                set
                {
                    if (_category == value) return;
                    _category = value;
                    OnPropertyChanged();
                }
            }

            private double _discount = 0;
            /// <summary>
            /// Saved with the invariant culture, so 2.5 is stored as '2.5' whatever the machine's
            /// culture is.
            /// </summary>
            public double Discount
            {
                get => _discount;
                set
                {
                    if (_discount == value) return;
                    _discount = value;
                    OnPropertyChanged();
                }
            }

            private string _printer = string.Empty;
            public string Printer
            {
                get => _printer;
                set
                {
                    if (_printer == value) return;
                    _printer = value;
                    OnPropertyChanged();
                }
            }

            private string _printerId = string.Empty;
            /// <summary>
            /// Also raises PrinterIdNames, because that value is derived from this one.
            /// </summary>
            public string PrinterId
            {
                get => _printerId;
                set
                {
                    if (_printerId == value) return;
                    _printerId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PrinterIdNames));
                }
            }

            /// <summary>
            /// Worked out again on each read from ResolvePrinterConfigNames, and not serialised.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string PrinterIdNames => ItemsModel.ResolvePrinterConfigNames(PrinterId);

            /// <summary>
            /// Lets callers refresh the displayed printer names when the printer configuration
            /// changes but PrinterId does not.
            /// </summary>
            public void RefreshPrinterIdNames() => OnPropertyChanged(nameof(PrinterIdNames));

            private string _aliasCat = string.Empty;
            public string AliasCat
            {
                get => _aliasCat;
                set
                {
                    if (_aliasCat == value) return;
                    _aliasCat = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Set from the shop settings at construction, and recomputed the same way in Dispose.
            /// SettingsModel._PelbevanSet must already be loaded when an instance is created.
            /// </summary>
            private bool _OnlineIdGrid = SettingsModel._PelbevanSet!.ecom.woocom.Woo || SettingsModel._PelbevanSet.ecom.ecwid.Ecwid;
            public bool OnlineIdGrid
            {
                get => _OnlineIdGrid;
                set
                {
                    if (_OnlineIdGrid == value) return;
                    _OnlineIdGrid = value;
                    OnPropertyChanged();
                }
            }

            private ItemsModel.CategoryMoreDetails _catMoredetails;
            public ItemsModel.CategoryMoreDetails CatMoredetails
            {
                // Created on first read, so this getter never returns null, even after a null was
                // assigned.
                get => _catMoredetails ??= new ItemsModel.CategoryMoreDetails();
                set
                {
                    if (_catMoredetails == value) return;
                    _catMoredetails = value;
                    OnPropertyChanged();
                }
            }

            private bool _isEdit;
            public bool isEdit
            {
                get => _isEdit;
                set
                {
                    if (_isEdit == value) return;
                    _isEdit = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Newtonsoft calls this by naming convention. The details are left out when, under
            /// ZendeRixHelper.JsonSettings, they serialise to an empty object "{}".
            /// </summary>
            public bool ShouldSerializeCatMoredetails()
            {
                return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// Shared by SaveCategory and DeleteFromCategory on this instance. While one is
            /// running, another call returns at once (SaveCategory returns false).
            /// </summary>
            private bool isSaving = false;
            /// <summary>
            /// Returns false only when busy or when Category is empty; otherwise true. The order
            /// is: build the SQL, push to the remote service, serialise, pick the id, write the row
            /// in one batched call, reload the lists if asked, then offer to rename items.
            /// </summary>
            public async Task<bool> SaveCategory(bool reloadList = true)
            {

                if (isSaving) return false;
                isSaving = true;

                // The flag is already set here, so it is cleared before returning.
                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Department was null. Please enter department", "", MessageType.Notification);
                    isSaving = false;
                    return false;
                }

                var moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);
                string _deleteSql = string.Empty;
                string _updateChildCatSql = string.Empty;
                bool isNewDepartment = string.IsNullOrEmpty(id);

                // Delete old entry if editing
                if (!isNewDepartment)
                {
                    // An edit removes the old row and inserts it again under the same id, instead
                    // of updating it.
                    _deleteSql = " DELETE FROM `category` WHERE `id` = '" + PelbeVanDb.MEs(id) + "'; ";
                }

                // Runs whenever the name changed. Example: renaming "Drinks" to "Beverages"
                // rewrites `maincat`.`main` and `subcat`.`category` from 'Drinks' to 'Beverages'
                // in the same batch as the insert.
                if (Category != oldCategoryName)
                {
                    _updateChildCatSql = $"UPDATE `maincat` SET `main`='{PelbeVanDb.MEs(Category)}' WHERE `main`='{PelbeVanDb.MEs(oldCategoryName)}'; UPDATE `subcat` SET `category`='{PelbeVanDb.MEs(Category)}' WHERE `category`='{PelbeVanDb.MEs(oldCategoryName)}'; ";
                }

                // Runs before the row is written, so any GalnorioId the service returns goes into
                // the stored moredetails.
                await PushDepartmentToGalnorio();

                // Serialised again after the Galnorio push, because the push may have stored a new
                // GalnorioId in CatMoredetails; the JSON from the earlier call is not used.
                moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);

                // No printer id is written as an unquoted SQL NULL; otherwise the value is quoted.
                string _printerIdValue = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";

                // A new id is the highest existing id plus one: with ids 1 to 5 it is 6, and with
                // an empty table COALESCE gives 0 + 1 = 1.
                string _id = isNewDepartment
                    ? await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`id`), 0) + 1 FROM `category`;")
                    : id!;

                // Delete, child renames and insert are sent as one string in one call, in that
                // order, so the row is removed before its id is inserted again.
                await PelbeVanDb.MySQLWorkAsync($"{_deleteSql}{_updateChildCatSql}INSERT INTO `category` (`id`, `Discount`, `Category`, `Aliascat`, `Printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(_id)}', '{Discount.ToString(System.Globalization.CultureInfo.InvariantCulture)}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(AliasCat)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');");

                // Callers saving several departments can pass false and reload once at the end.
                if (reloadList)
                {
                    ItemsModel._itemCategory.LastUpdated();
                    ItemsModel._itemCategory.LoadCategories();
                }

                // Items are only offered for renaming when there was an old name, it differs, and
                // the count is not "0". Only a Yes answer rewrites them.
                if (Category != oldCategoryName && !string.IsNullOrEmpty(oldCategoryName))
                {
                    string ct = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '{PelbeVanDb.MEs(oldCategoryName)}'");
                    bool b = ct != "0";
                    if (b) b = await MessageBox2.GetService().ShowMD(ct + " items found in items list with category name as `" + oldCategoryName + "`.\nDo you want to change this to " + Category + "?", "Change category name", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
                    if (b)
                    {

                        // The same epoch value is stamped on every renamed item as `last_updated`.
                        var lastUpdate = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `Category` = '{PelbeVanDb.MEs(Category)}', `last_updated`='{lastUpdate}' WHERE (`Category` = '{PelbeVanDb.MEs(oldCategoryName)}'); ");
                    }
                }

                isSaving = false;
                return true;
            }

            /// <summary>
            /// Any failure here is swallowed, so the local save goes ahead without a Galnorio id.
            /// Nothing is sent when Galnorio is disabled or Category is blank.
            /// </summary>
            private async Task PushDepartmentToGalnorio()
            {
                try
                {
                    if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable || string.IsNullOrWhiteSpace(Category)) return;

                    // A blank stored remote id is sent as null. The image URL is the first one in
                    // ImageCategory, or null when there is none.
                    var result = await GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Category,
                        Level = "DEPARTMENT",
                        Alias = AliasCat,
                        ImageUrl = CatMoredetails?.ImageCategory?.url?.FirstOrDefault()
                    });

                    // A failed or empty response leaves CatMoredetails as it was.
                    if (!result.Ok || result.Data == null) return;
                    // The stored GalnorioId is replaced only when the response carries a non-blank
                    // id.
                    if (CatMoredetails != null && !string.IsNullOrWhiteSpace(result.Data.Id))
                    {
                        CatMoredetails.GalnorioId = result.Data.Id;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Needs both id and Category; otherwise it returns quietly. The delete matches rows by
            /// Category name, not by id, and items in that department get an empty Category.
            /// Answering No changes nothing. Any exception is shown through Debug and clears the
            /// flag.
            /// </summary>
            public async Task DeleteFromCategory(bool reloadList = true)
            {
                if (isSaving) return;
                isSaving = true;
                try
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        isSaving = false;
                        return;
                    }

                    if (string.IsNullOrEmpty(Category))
                    {
                        isSaving = false;
                        return;
                    }

                    if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Category is checked again after the awaited dialog, because it is read
                        // afresh once the user answers.
                        if (string.IsNullOrEmpty(Category))
                        {
                            isSaving = false;
                            return;
                        }

                        await PelbeVanDb.MySQLWorkAsync($"Delete From `category` where `Category`='{PelbeVanDb.MEs(Category)}';  UPDATE  `items` SET `Category` = '' WHERE (`Category` = '{PelbeVanDb.MEs(Category)}'); ", "Deleted");
                        MessageBox2.GetService().ShowS(Category + " is Deleted");

                        // Awaited whenever a delete happened; only the list reload depends on
                        // reloadList.
                        await ItemsModel._itemCategory.LastUpdated();
                        if (reloadList)
                        {
                            await ItemsModel._itemCategory.LoadCategories();
                        }

                    }
                    isSaving = false;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                    isSaving = false;
                }

            }

            /// <summary>
            /// Gives the copy its own CatMoredetails, so editing the copy's details leaves the
            /// source's alone; the other fields are copied as they are. MemberwiseClone also copies
            /// the event's delegate field, so the copy starts with the same PropertyChanged
            /// subscribers.
            /// </summary>
            public DepartmentModelSingle ShallowCopy()
            {
                var copy = (DepartmentModelSingle)this.MemberwiseClone();
                copy.CatMoredetails = this.CatMoredetails.ShallowCopy();
                return copy;
            }
            /// <summary>
            /// Resets to the state of a new instance for reuse. OnlineIdGrid is worked out again
            /// from the current shop settings, and CatMoredetails is disposed in place, not
            /// replaced.
            /// </summary>
            public void Dispose()
            {
                isEdit = false;
                id = string.Empty;
                oldCategoryName = string.Empty;
                this.Category = string.Empty;
                Discount = 0;
                Printer = string.Empty;
                PrinterId = null;
                AliasCat = string.Empty;
                OnlineIdGrid = SettingsModel._PelbevanSet.ecom.woocom.Woo || SettingsModel._PelbevanSet.ecom.ecwid.Ecwid;
                CatMoredetails?.Dispose();

            }
        }


        public partial class CategorySingleModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private string _category = string.Empty;
            public string Category
            {
                get => _category;
                set
                {
                    if (_category == value) return;
                    _category = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Starts as null rather than empty. The checks use IsNullOrEmpty, so both mean no row
            /// yet.
            /// </summary>
            private string _id;
            public string Id
            {
                get => _id;
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged();
                }
            }

            private string _main = string.Empty;
            public string Main
            {
                get => _main;
                set
                {
                    if (_main == value) return;
                    _main = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// The main-category name before editing. A difference from Main renames the `subcat`
            /// children and offers to rename items.
            /// </summary>
            public string OldMainName { get; set; } = string.Empty;


            private string _printer = string.Empty;
            public string Printer
            {
                get => _printer;
                set
                {
                    if (_printer == value) return;
                    _printer = value;
                    OnPropertyChanged();
                }
            }

            private string _printerId = string.Empty;
            public string PrinterId
            {
                get => _printerId;
                set
                {
                    if (_printerId == value) return;
                    _printerId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PrinterIdNames));
                }
            }

            [Newtonsoft.Json.JsonIgnore]
            public string PrinterIdNames => ItemsModel.ResolvePrinterConfigNames(PrinterId);

            public void RefreshPrinterIdNames() => OnPropertyChanged(nameof(PrinterIdNames));
            private ItemsModel.CategoryMoreDetails _catMoredetails;
            public ItemsModel.CategoryMoreDetails CatMoredetails
            {
                get => _catMoredetails ??= new ItemsModel.CategoryMoreDetails();
                set
                {
                    if (_catMoredetails == value) return;
                    _catMoredetails = value;
                    OnPropertyChanged();
                }
            }


            public bool ShouldSerializeCatMoredetails()
            {
                return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// Shared by SaveMainCategory and DeleteMainCategory, so overlapping calls on one
            /// instance return at once.
            /// </summary>
            private bool isSaving { get; set; } = false;
            /// <summary>
            /// Returns false when busy or when either name is empty. If a row with this department
            /// and main-category pair already exists, only its printer, printer_id and moredetails
            /// are updated, and the delete and rename SQL are not run. Otherwise the old row is
            /// deleted by Id, subcategories are renamed, and a new row is inserted.
            /// </summary>
            public async Task<bool> SaveMainCategory(bool reloadList = true)
            {

                if (isSaving) return false;
                isSaving = true;

                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", MessageType.Notification);
                    isSaving = false;
                    return false;
                }


                string _deleteSql = string.Empty;
                string _updateChildCatSql = string.Empty;
                
                if (!string.IsNullOrEmpty(Id))
                {
                    _deleteSql = " DELETE FROM maincat WHERE id = '" + PelbeVanDb.MEs(Id) + "'; ";
                }

                if (Main != OldMainName)
                {
                    _updateChildCatSql = $"UPDATE `subcat` SET `main`='{PelbeVanDb.MEs(Main)}' WHERE `main`='{PelbeVanDb.MEs(OldMainName)}'; ";
                }

                // Pushed before moredetails is serialised, so a returned GalnorioId is saved with
                // the row.
                await PushMainCategoryToGalnorio();

                string moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);

                // Counts rows with the same pair, after column mapping. For example, an edit that
                // changes only the printer finds 1 and goes to the UPDATE.
                var CopyDCheck = await PelbeVanDb.MySQLStringAsync($"select COUNT(*) from `maincat` where `category` = '{PelbeVanDb.MEs(Main)}' and `main` = '{PelbeVanDb.MEs(Category)}'; ");

                string _printerIdValue = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";

                if (ZendeRixHelper.ConvertToInt(CopyDCheck) == 0)
                {
                    // No id column is given, so the new row's id comes from the table, not from
                    // this object.
                    await PelbeVanDb.MySQLWorkAsync($"{_deleteSql}{_updateChildCatSql}INSERT INTO maincat (`category`, `main`, `printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');");
                }
                else
                {
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `maincat` SET `printer`='{PelbeVanDb.MEs(Printer)}', `printer_id`={_printerIdValue}, `moredetails`='{PelbeVanDb.MEs(moredetails)}' WHERE `category`='{PelbeVanDb.MEs(Main)}' AND `main`='{PelbeVanDb.MEs(Category)}';");
                }

                // Reloads subcategories, not departments, after the write.
                if (reloadList)
                {
                    ItemsModel._itemCategory.LastUpdated();
                    ItemsModel._itemCategory.LoadSubCategories();
                }

                // Only items in this department (`main` = Category) whose `Category` is the old
                // name are counted and, after a Yes, renamed to Main with a new `last_updated`.
                if (Main != OldMainName && !string.IsNullOrEmpty(OldMainName))
                {
                    string ct = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `main` = '{PelbeVanDb.MEs(Category)}' AND `Category` = '{PelbeVanDb.MEs(OldMainName)}'");
                    bool b = ct != "0";
                    if (b) b = await MessageBox2.GetService().ShowMD(ct + " items found in items list with category name as " + OldMainName + ".\nDo you want to change this to " + Main + "?", "Change main category", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
                    if (b)
                    {
                        var lastUpdate = PelbeVanHelper1.TimeToEpoch(DateTime.Now);

                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `Category` = '{PelbeVanDb.MEs(Main)}', `last_updated`='{lastUpdate}' WHERE `main` = '{PelbeVanDb.MEs(Category)}' AND `Category` = '{PelbeVanDb.MEs(OldMainName)}'; ");
                    }
                }

                isSaving = false;
                return true;
            }

            /// <summary>
            /// Like the department push, any failure is swallowed and the save goes on. The request
            /// has Level "CATEGORY", Name and parent slug taken from Category, and an empty alias.
            /// A non-blank id in the response replaces the stored GalnorioId.
            /// </summary>
            private async Task PushMainCategoryToGalnorio()
            {
                try
                {
                    if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable || string.IsNullOrWhiteSpace(Category)) return;

                    var parent = ItemsModel._itemCategory?.Departments?.FirstOrDefault(d => d.Category == this.Category);
                    var result = await GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Category,
                        Level = "CATEGORY",
                        ParentDepartmentSlug = SettingsModel._PelbevanSet.ecom.galnorio.Enable ? ItemsModel._itemCategory.GetGalnorioRouteFragmentForDepartmentCategoryName(Category) : null,
                        Alias = string.Empty,
                        ImageUrl = CatMoredetails?.ImageCategory?.url?.FirstOrDefault()
                    });

                    if (!result.Ok || result.Data == null) return;
                    if (CatMoredetails != null && !string.IsNullOrWhiteSpace(result.Data.Id))
                    {
                        CatMoredetails.GalnorioId = result.Data.Id;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Needs Id and Main, and deletes only the `maincat` row with that Id after a Yes;
            /// subcategories and items are left unchanged. The reload goes through LoadCategories.
            /// Exceptions are shown through Debug and clear the flag.
            /// </summary>
            public async Task DeleteMainCategory(bool reloadList = true)
            {
                if (isSaving) return;
                isSaving = true;
                try
                {

                    if (string.IsNullOrEmpty(Id))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Main))
                    {
                        isSaving = false;
                        return;
                    }

                    if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {

                        await PelbeVanDb.MySQLWorkAsync("Delete From `maincat` where `id` = '" + PelbeVanDb.MEs(Id) + "';", "Deleted");
                        MessageBox2.GetService().ShowS(Main + " is Deleted");


                        await ItemsModel._itemCategory.LastUpdated();
                        if (reloadList)
                        {
                            ItemsModel._itemCategory?.LoadCategories();
                        }
                    }
                    isSaving = false;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                    isSaving = false;
                }


            }

            /// <summary>
            /// A plain memberwise copy, so the copy shares its CatMoredetails object with the
            /// source, unlike DepartmentModelSingle.ShallowCopy.
            /// </summary>
            public CategorySingleModel ShallowCopy()
            {
                var copy = (CategorySingleModel)this.MemberwiseClone();
                return copy;
            }
            /// <summary>
            /// Clears the names and Id and disposes the details in place. Printer and PrinterId
            /// keep their values.
            /// </summary>
            public void Dispose()
            {
                this.Category = string.Empty;
                OldMainName = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                CatMoredetails?.Dispose();

            }

        }
    }
}
