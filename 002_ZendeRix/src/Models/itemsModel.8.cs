/*
 * Keeps item-category records and stock-transfer entries bindable to the UI, and saves or deletes
 * category rows in the MySQL tables maincat, subcat and items. A main-category save may first push
 * the name to the Galnorio online store, then serializes CategoryMoreDetails into the maincat
 * moredetails column, then offers to carry a rename over to the items rows. Sub-category saves
 * replace their subcat row and can rename items the same way. Both record types share an isSaving
 * flag that rejects overlapping save or delete calls. Both ask the parent _itemCategory to refresh
 * and reload its lists afterwards. StockTransList collects StockTransSingle entries from an
 * editing slot, and stockTransferMore holds price, tax, location and variant values with change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ZendeRix.cs;
using ZendeRix.Helper;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;


namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class CategorySingleModel : INotifyPropertyChanged, IDisposable
        {
            // === Properties ===
            private string _category = string.Empty;

            private string _main = string.Empty;


            /// <summary>
            /// Name of the main category as it was before editing. SaveMainCategory compares Main
            /// against it to decide whether subcat rows and items must follow a rename. An empty
            /// value still lets the subcat rename statement be built, but skips the items rename
            /// step.
            /// </summary>
            public string OldMainName { get; set; } = string.Empty;

            private string _printer = string.Empty;
            private string _printerId = string.Empty;


            /// <summary>
            /// Returns false when another save is running or Category or Main is blank, and true
            /// after the database work. The steps run in this order: validate, build an optional
            /// subcat rename, push to the store, serialize details, write maincat, offer an items
            /// rename, then reload. In maincat the Main name goes to the `category` column and the
            /// parent Category goes to the `main` column.
            /// </summary>
            public async Task<bool> SaveMainCategory(bool reloadList = true)
            {
                // A second call made while the first one is still awaiting returns false at once
                // and does nothing.
                if (isSaving) { return false; }
                isSaving = true;
                // Each validation failure clears isSaving before returning, so the next save
                // attempt is not blocked.
                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", Constants.MessageType.Notification);
                    isSaving = false; return false;
                }

                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", Constants.MessageType.Notification);
                    isSaving = false; return false;
                }

                string query = string.Empty;
                string _updateChildCatSql = string.Empty;
                // Example: with Category "Food", OldMainName "Drinks" and Main "Beverages", the
                // statement moves subcat rows under Food/Drinks to Beverages. It is prefixed to
                // the maincat statement so both run in the same MySQLWorkAsync call.
                if (Main != OldMainName)
                {

                    _updateChildCatSql = $"UPDATE `subcat` SET `main`='{PelbeVanDb.MEs(Main)}' WHERE `main`='{PelbeVanDb.MEs(OldMainName)}' AND `category`='{PelbeVanDb.MEs(Category)}'; ";
                }

                // The push runs before moredetails is serialized, so a GalnorioId returned by the
                // store is written into the saved JSON in this same save. Serializing first would
                // store the previous id.
                await PushMainCategoryToGalnorio();

                string moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);
                // An empty PrinterId is written as an unquoted SQL NULL. Any other value is
                // escaped and quoted.
                string _printerIdValue = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";
                // A record that has an Id is updated by that id, and its names are rewritten along
                // with the printer and the details.
                if (!string.IsNullOrEmpty(Id))
                    query = $"{_updateChildCatSql}UPDATE `maincat` SET `category`='{PelbeVanDb.MEs(Main)}', `main`='{PelbeVanDb.MEs(Category)}', `printer`='{PelbeVanDb.MEs(Printer)}', `printer_id`={_printerIdValue}, `moredetails`='{PelbeVanDb.MEs(moredetails)}' WHERE `id`='{PelbeVanDb.MEs(Id)}';";
                else
                {
                    // Without an Id, the code counts rows that have the same Main/Category pair. A
                    // count of 0 inserts a new row. Any other count updates printer and details on
                    // the existing rows instead, so saving twice without an Id adds no second row.
                    if (ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync($"select COUNT(*) from `maincat` where `category` = '{PelbeVanDb.MEs(Main)}' and `main` = '{PelbeVanDb.MEs(Category)}'; ", "", false)) == 0)
                    {
                        query = $"{_updateChildCatSql}INSERT INTO maincat (`category`, `main`, `printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');";
                    }
                    else
                    {
                        query = $"{_updateChildCatSql}UPDATE `maincat` SET `printer`='{PelbeVanDb.MEs(Printer)}', `printer_id`={_printerIdValue}, `moredetails`='{PelbeVanDb.MEs(moredetails)}' WHERE `category`='{PelbeVanDb.MEs(Main)}' AND `main`='{PelbeVanDb.MEs(Category)}';";
                    }
                }

                // The optional subcat rename and the maincat insert or update are sent together as
                // one batch.
                await PelbeVanDb.MySQLWorkAsync(query);

                // The items rename runs only when the name really changed from a known, non-empty
                // old name. In-memory category lists are updated before the items table is
                // checked.
                if (Main != OldMainName && !string.IsNullOrEmpty(OldMainName))
                {
                    ApplyMainCategoryRenameToLoadedCategories(Category, OldMainName, Main);
                    string rowCountValue = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(OldMainName)}'");
                    // The count comes back as a string. The text "0" means nothing to rename, and
                    // then no dialog is shown.
                    var result = rowCountValue != "0";
                    if (result)
                        result = await MessageBox2.GetService().ShowMD($"{rowCountValue} items found in items list with category name as {OldMainName}.\nDo you want to change this to {Main}?",
                        "Change main category", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes;

                    // Items are rewritten only after the user answers Yes. Their last_updated
                    // column gets the current time as an epoch value from TimeToEpoch.
                    if (result)
                    {
                        int time = cs.PelbeVanHelper1.TimeToEpoch(DateTime.Now);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE `items` SET `main` = '{PelbeVanDb.MEs(Main)}', `last_updated`='{time}' " +
                                                        $"WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(OldMainName)}'; ");

                        // Updates the items already loaded in memory so they match the rows just
                        // rewritten.
                        ApplyMainCategoryRenameToLoadedItems(Category, OldMainName, Main);
                    }

                    // The old name is set to the new one whether or not the items were renamed, so
                    // the next save does not offer the same rename again.
                    OldMainName = Main;
                }


                // When reloadList is false, refreshing the parent _itemCategory is left to the
                // caller. Otherwise its LastUpdatedTime and isListLoading are cleared first, then
                // LastUpdated is called without awaiting, and LoadCategories is awaited.
                if (reloadList)
                {
                    _itemCategory.LastUpdatedTime = null;
                    _itemCategory.isListLoading = false;
                    _itemCategory.LastUpdated();
                    await _itemCategory.LoadCategories();
                }

                // Reached only after every await above has completed; this is where the guard is
                // released on the success path.
                isSaving = false;
                return true;
            }

            /// <summary>
            /// Does nothing when the online store is disabled or either name is blank. Every
            /// exception is swallowed, so a failed push never stops the database save, and
            /// CatMoredetails.GalnorioId then keeps its old value.
            /// </summary>
            private async Task PushMainCategoryToGalnorio()
            {
                try
                {
                    if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable)
                        return;
                    if (string.IsNullOrWhiteSpace(Main) || string.IsNullOrWhiteSpace(Category))
                        return;

                    // Looks up the department entry whose Category matches this record and takes
                    // its GalnorioId as the parent id. The null-conditional chain yields null when
                    // the list, the entry or its details are missing.
                    string parentGalnorioId = _itemCategory?.DepartmentList?.FirstOrDefault(d => d.Category == Category)?.CatMoredetails?.GalnorioId;
                    // Blank ids, for this category or its parent, are sent as null rather than as
                    // empty strings. The request is marked with Level "MAIN".
                    var pushResult = await Helper.GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Main,
                        Level = "MAIN",
                        ParentGalnorioId = string.IsNullOrWhiteSpace(parentGalnorioId) ? null : parentGalnorioId
                    });

                    // The returned id is kept only when the call reports Ok, carries Data with a
                    // non-blank Id, and CatMoredetails exists. Otherwise the stored GalnorioId
                    // stays as it was.
                    if (pushResult.Ok && pushResult.Data != null)
                    {
                        if (CatMoredetails != null && !string.IsNullOrWhiteSpace(pushResult.Data.Id))
                        {
                            CatMoredetails.GalnorioId = pushResult.Data.Id;
                        }
                    }
                }
                catch (Exception e) { }
            }

            /// <summary>
            /// Needs both Id and Main, and asks for confirmation before deleting. Only the maincat
            /// row with that id is deleted. Subcat and items rows that carry the name are left as
            /// they are. Any exception is shown through Debug and clears isSaving.
            /// </summary>
            public async Task DeleteMainCategory(bool reloadList = true)
            {
                if (isSaving) { return; }
                isSaving = true;
                try
                {
                    if (string.IsNullOrEmpty(Id)) { isSaving = false; return; }

                    if (string.IsNullOrEmpty(Main)) { isSaving = false; return; }

                    bool isDelete = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion",
                        Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.Yes;


                    if (isDelete)
                    {
                        await PelbeVanDb.MySQLWorkAsync("Delete From `maincat` where `id` = '" + PelbeVanDb.MEs(Id) + "';", "Deleted");
                        MessageBox2.GetService().ShowS(Main + " is Deleted");
                        // LastUpdated is awaited here. LoadCategories is started without awaiting,
                        // and the null-conditional skips it when there is no parent.
                        await _itemCategory.LastUpdated();
                        if (reloadList) { _itemCategory?.LoadCategories(); }
                    }

                    isSaving = false;
                }
                catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message); isSaving = false; }
            }

            /// <summary>
            /// MemberwiseClone copies field values only, so every object a field refers to is
            /// shared between the copy and the original.
            /// </summary>
            public CategorySingleModel ShallowCopy() => (CategorySingleModel)MemberwiseClone();
            /// <summary>
            /// Clears the names and the id and disposes CatMoredetails. Printer and PrinterId keep
            /// their values.
            /// </summary>
            public void Dispose()
            {
                Category = string.Empty;
                OldMainName = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                CatMoredetails?.Dispose();
            }
        }

        /// <summary>
        /// A single subcat row (Category, Main, Sub, printer) that raises PropertyChanged from each
        /// setter. It has its own isSaving guard for save and delete.
        /// </summary>
        public class SubCategorySingleModel : INotifyPropertyChanged, IDisposable
        {

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // === Properties ===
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

            private string _sub = string.Empty;
            public string Sub
            {
                get => _sub;
                set
                {
                    if (_sub == value) return;
                    _sub = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Sub name before editing. SaveSubCategory compares it with Sub to offer renaming the
            /// matching items rows.
            /// </summary>
            public string OldSubcatName { get; set; } = string.Empty;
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
                    // PrinterIdNames is computed from PrinterId, so it is announced as changed
                    // together with it.
                    OnPropertyChanged(nameof(PrinterIdNames));
                }
            }

            /// <summary>
            /// Computed through ResolvePrinterConfigNames on every read and left out of JSON.
            /// </summary>
            [JsonIgnore]
            public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

            /// <summary>
            /// Lets callers refresh bindings to PrinterIdNames when the printer names change while
            /// PrinterId stays the same.
            /// </summary>
            public void RefreshPrinterIdNames()
            {
                OnPropertyChanged(nameof(PrinterIdNames));
            }

            /// <summary>
            /// Re-entry guard used by SaveSubCategory and DeleteSubCategory.
            /// </summary>
            private bool isSaving { get; set; } = false;

            /// <summary>
            /// Returns false when a save is already running or Category, Main or Sub is blank, and
            /// true otherwise. The row is replaced rather than updated, so a saved record ends up
            /// with a new Id.
            /// </summary>
            public async Task<bool> SaveSubCategory(bool reloadList = true)
            {
                if (isSaving) { return false; }

                isSaving = true;
                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", Constants.MessageType.Notification);
                    isSaving = false; return false;
                }

                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", Constants.MessageType.Notification);
                    isSaving = false; return false;
                }

                if (string.IsNullOrEmpty(Sub))
                {
                    MessageBox2.GetService().Alert("Please enter Sub category", "Sub Category was null", Constants.MessageType.Notification);
                    isSaving = false; return false;
                }

                string query = string.Empty;
                // With an existing Id, the old row is deleted in the same batch as the insert that
                // follows.
                if (!string.IsNullOrEmpty(Id))
                    query = $" DELETE FROM `subcat` WHERE id = '" + PelbeVanDb.MEs(Id) + "'; ";

                string _printerIdValue = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";
                query += $"INSERT INTO `subcat` (`category`, `main`, `sub`, `printer`, `printer_id`) VALUES ('{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Sub)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue});";

                await PelbeVanDb.MySQLWorkAsync(query);
                // The new id is read back with a parameterized query. Example: if ids 14 and 20
                // both match Food/Drinks/Tea, ORDER BY `id` DESC LIMIT 1 returns 20, the newest
                // row.
                Id = await PelbeVanDb.MySQLStringAsync("SELECT `id` FROM `subcat` WHERE `category`=@category AND `main`=@main AND `sub`=@sub ORDER BY `id` DESC LIMIT 1;",
                    new System.Collections.Generic.Dictionary<string, object?> { ["@category"] = Category, ["@main"] = Main, ["@sub"] = Sub });
                // Called without awaiting, unlike in DeleteSubCategory.
                _itemCategory.LastUpdated();

                // Offers the items rename only for a known, non-empty old name. OldSubcatName is
                // not updated here afterwards.
                if (OldSubcatName != Sub && !string.IsNullOrEmpty(OldSubcatName))
                {
                    string rowCountValue = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}' ");
                    // The text "0" from the count means no matching items, and then no dialog is
                    // shown.
                    var result = rowCountValue != "0";
                    if (result)
                        result = await MessageBox2.GetService().ShowMD($"{rowCountValue} items found in items list with category name as {OldSubcatName}.\nDo you want to change this to {Sub}?",
                        "Change sub category", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes;

                    if (result)
                    {
                        int time = cs.PelbeVanHelper1.TimeToEpoch(DateTime.Now);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `sub` = '{PelbeVanDb.MEs(Sub)}', `last_updated` = '{time}' WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' " +
                                                $"AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}'; ");

                        // Brings items already loaded in memory in line with the rows just
                        // rewritten.
                        ApplySubCategoryRenameToLoadedItems(Category, Main, OldSubcatName, Sub);
                    }
                }

                if (reloadList)
                {
                    // LoadCategories is started here without awaiting.
                    _itemCategory.LoadCategories();
                }

                isSaving = false;
                return true;
            }

            /// <summary>
            /// Needs Id, Category, Main and Sub all non-empty, plus a Yes from the user. Deletes
            /// the subcat row by id only. Exceptions are shown through Debug and clear isSaving.
            /// </summary>
            public async Task DeleteSubCategory(bool reloadList = true)
            {
                if (isSaving) { return; }
                isSaving = true;
                try
                {
                    if (string.IsNullOrEmpty(Id)) { isSaving = false; return; }

                    if (string.IsNullOrEmpty(Category)) { isSaving = false; return; }

                    if (string.IsNullOrEmpty(Main)) { isSaving = false; return; }

                    if (string.IsNullOrEmpty(Sub)) { isSaving = false; return; }

                    bool isDelete = await MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete sub cat",
                        Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.Yes;

                    if (isDelete)
                    {
                        await PelbeVanDb.MySQLWorkAsync(" DELETE FROM subcat WHERE id = '" + PelbeVanDb.MEs(Id) + "' ");

                        MessageBox2.GetService().ShowS(Sub + " is DELETED");

                        await _itemCategory.LastUpdated();
                        if (reloadList) { _itemCategory.LoadCategories(); }
                    }

                    isSaving = false;
                }
                catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message); isSaving = false; }
            }

            /// <summary>
            /// Field-by-field copy. Any objects referenced by fields are shared with the original.
            /// </summary>
            public SubCategorySingleModel ShallowCopy() => (SubCategorySingleModel)MemberwiseClone();
            /// <summary>
            /// Clears the names and the id. Printer, PrinterId and OldSubcatName keep their values.
            /// </summary>
            public void Dispose()
            {
                Category = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                Sub = string.Empty;
            }
        }

        /// <summary>
        /// Extra category settings. SaveMainCategory serializes them with
        /// ZendeRixHelper.JsonSettings into the maincat moredetails column. The [DefaultValue]
        /// attributes tell Newtonsoft.Json each property's default, and the serializer uses them
        /// under the default-value handling its settings choose.
        /// </summary>
        public class CategoryMoreDetails : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private ItemImg _image;
            public ItemImg ImageCategory
            {
                // Created on first read, so this getter never returns null.
                get => _image ?? (_image = new ItemImg());
                set
                {
                    if (_image == value) return;
                    _image = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize plus the property name. The image is omitted
            /// when it serializes to "{}", that is, when no member of it gets written under these
            /// settings.
            /// </summary>
            public bool ShouldSerializeImageCategory() => JsonConvert.SerializeObject(ImageCategory, ZendeRixHelper.JsonSettings) != "{}";

            private bool _isOnline;

            [DefaultValue(false)]
            public bool OnlineImage
            {
                get => _isOnline;
                set
                {
                    if (_isOnline == value) return;
                    _isOnline = value;
                    OnPropertyChanged();
                }
            }

            private bool _trending;

            [DefaultValue(false)]
            public bool Trending
            {
                get => _trending;
                set
                {
                    if (_trending == value) return;
                    _trending = value;
                    OnPropertyChanged();
                }
            }

            private bool _posOff;

            [DefaultValue(false)]
            public bool PosOff
            {
                get => _posOff;
                set
                {
                    if (_posOff == value) return;
                    _posOff = value;
                    OnPropertyChanged();
                }
            }

          
            /// <summary>
            /// A private auto-property serves as the backing store for onlineCatId.
            /// </summary>
            private string _onlineCatId { get; set; } = string.Empty;

            [DefaultValue("")]
            public string onlineCatId
            {
                get => _onlineCatId;
                set
                {
                    if (_onlineCatId == value) return;
                    _onlineCatId = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// A plain auto-property, so changes to it raise no PropertyChanged.
            /// </summary>
            [DefaultValue(0)]
            public int EvdavexId { get; set; } = 0;

            /// <summary>
            /// Written by PushMainCategoryToGalnorio when the store returns an id. As an
            /// auto-property it raises no change notification.
            /// </summary>
            [DefaultValue("")]
            public string GalnorioId { get; set; } = string.Empty;


            /// <summary>
            /// The image is copied one level deeper, so the copy and the original hold separate
            /// ItemImg instances. The other members are shared as MemberwiseClone leaves them.
            /// </summary>
            public CategoryMoreDetails ShallowCopy()
            {
                var newParent = (CategoryMoreDetails)MemberwiseClone();
                newParent.ImageCategory = ImageCategory.ShallowCopy();
                return newParent;
            }

            public void Dispose()
            {
                // After Dispose the object reads as a fresh one: flags are false, the ids are
                // empty and EvdavexId is 0.
                ImageCategory?.Dispose();

                Trending = false;
                PosOff = false;
                OnlineImage = false;
                onlineCatId = string.Empty;
                EvdavexId = 0;
                GalnorioId = string.Empty;
            }
        }

        /// <summary>
        /// Collects StockTransSingle entries from an editing slot, stocktr, into list. It also
        /// exposes the summed quantity and holds a TransferMore with extra transfer data.
        /// </summary>
        public class StockTransList : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public ObservableCollection<StockTransSingle> list { get; set; } = new ObservableCollection<StockTransSingle>();


            private bool _isEditing;
            public bool IsEditing
            {
                get => _isEditing;
                set
                {
                    if (_isEditing == value) return;
                    _isEditing = value;
                    OnPropertyChanged();
                }
            }


            private StockTransSingle _stockTr;

            /// <summary>
            /// An editing slot that is created on first read and kept out of JSON.
            /// </summary>
            [JsonIgnore]
            public StockTransSingle stocktr
            {
                get => _stockTr ?? (_stockTr = new StockTransSingle());
                set
                {
                    if (_stockTr == value) return;
                    _stockTr = value;
                    OnPropertyChanged();
                }
            }

            public void AddList()
            {
                // The copy must be taken before Dispose resets the slot. Reversing the order would
                // add an entry holding the cleared values.
                list.Add(stocktr.ShallowCopy());
                stocktr.Dispose();
                OnPropertyChanged(nameof(totalQty));
            }

            /// <summary>
            /// Same as AddList(), but for an entry the caller supplies. The caller's object is
            /// reset after its copy has been added.
            /// </summary>
            public void AddList(StockTransSingle temp)
            {
                list.Add(temp.ShallowCopy());
                temp.Dispose();
                OnPropertyChanged(nameof(totalQty));
            }

            public void ClearList()
            {
                list.Clear();
                OnPropertyChanged(nameof(totalQty));
            }

            /// <summary>
            /// Sum of quantity over list, and 0 for an empty list. Change notification for it is
            /// raised only by the two AddList overloads and ClearList, not when an entry is edited
            /// in place.
            /// </summary>
            public double totalQty { get { return list.Sum(x => x.quantity); } }

            private bool _autoadd;
            public bool autoadd
            {
                get => _autoadd;
                set
                {
                    if (_autoadd == value) return;
                    _autoadd = value;
                    OnPropertyChanged();
                }
            }

            private TransferMore _transMore;

            public TransferMore transMore
            {
                // Created on first read, so it never returns null.
                get => _transMore ?? (_transMore = new TransferMore());
                set
                {
                    if (_transMore == value) return;
                    _transMore = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Reading transMore creates a TransferMore if none exists yet, so the ?. never skips
            /// the Dispose call.
            /// </summary>
            public void Dispose()
            {
                list.Clear();
                transMore?.Dispose();
                IsEditing = false;
                autoadd = false;
            }
        }

        public partial class stockTransferMore : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Unit of measure for the transferred quantity. It stays null unless it is assigned.
            /// </summary>
            private Models.SalesModel.InvoiceDataQtyUnits _uom;
            [DefaultValue(null)]
            public Models.SalesModel.InvoiceDataQtyUnits UoM
            {
                get => _uom;
                set
                {
                    if (_uom == value) return;
                    _uom = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string CentralSyncId
            {
                get => _centralSyncId;
                set
                {
                    if (_centralSyncId == value) return;
                    _centralSyncId = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// <para>Buy Price </para>
            /// <para>Total Order Cost Price </para>
            /// <para>Total Cost Price </para>
            /// <para>Final Cost </para>
            /// <para>Overall Cost </para>
            /// </summary>
            private double _bp;
            [DefaultValue(0.0)]
            public double bp
            {
                get => _bp;
                set
                {
                    if (_bp == value) return;
                    _bp = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// <para>Sell Price </para>
            /// </summary>
            private double _sp;
            [DefaultValue(0.0)]
            public double sp
            {
                get => _sp;
                set
                {
                    if (_sp == value) return;
                    _sp = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// The getter rounds the stored value to
            /// PelbevanPref._runtime._CurrencyList.CurrencyDecimal places, using Math.Round's
            /// default round-half-to-even. The setter compares against and stores the unrounded
            /// value. Example: with 2 decimals, a stored 1.23456 reads back as 1.23.
            /// </summary>
            private double _tx;
            [DefaultValue(0.0)]
            public double tx { get => Math.Round(_tx, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); set { if (_tx != value) { _tx = value; OnPropertyChanged(); } } }

            private double _taxPer;
            [DefaultValue(0.0)]
            public double TaxPer
            {
                get => _taxPer;
                set
                {
                    if (_taxPer != value) { _taxPer = value; OnPropertyChanged(); }
                }
            }

            private double _spWTax;
            [DefaultValue(0.0)]
            public double SPWTax { get => _spWTax; set { if (_spWTax != value) { _spWTax = value; OnPropertyChanged(); } } }

            private double _spWTaxTotal;
            [DefaultValue(0.0)]
            public double SPWTaxTotal { get => _spWTaxTotal; set { if (_spWTaxTotal != value) { _spWTaxTotal = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string tm { get => _tm; set { if (_tm != value) { _tm = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string idx { get => _idx; set { if (_idx != value) { _idx = value; OnPropertyChanged(); } } }

            private bool _UpdatePrice;
            [DefaultValue(false)]
            public bool UpdatePrice
            {
                get => _UpdatePrice;
                set
                {
                    if (_UpdatePrice == value) return;
                    _UpdatePrice = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// DefaultValueHandling.Include makes Newtonsoft.Json write LocName even when it equals
            /// "Main Stock". The [DefaultValue] attribute does not set the field's starting value.
            /// </summary>
            [DefaultValue("Main Stock")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocName
            {
                get => _locName;
                set
                {
                    if (_locName == value) return;
                    _locName = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Always written to JSON, even when it equals the "" default.
            /// </summary>
            [DefaultValue("")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocId
            {
                get => _locId;
                set
                {
                    if (_locId == value) return;
                    _locId = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string VName
            {
                get => _vName;
                set
                {
                    if (_vName == value) return;
                    _vName = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue("")]
            public string VCode
            {
                get => _vCode;
                set
                {
                    if (_vCode == value) return;
                    _vCode = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue("")]
            public string VType
            {
                get => _vType;
                set
                {
                    if (_vType == value) return;
                    _vType = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Also announces StockVariantId, so bindings to it refresh when the variant index
            /// changes.
            /// </summary>
            private int _vIdx;
            [DefaultValue(0)]
            public int VIdx
            {
                get => _vIdx;
                set
                {
                    if (_vIdx == value) return;
                    _vIdx = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StockVariantId));
                }
            }

            [DefaultValue("")]
            public string VCentralSyncId
            {
                get => _vCentralSyncId;
                set
                {
                    if (_vCentralSyncId == value) return;
                    _vCentralSyncId = value;
                    OnPropertyChanged();
                }
            }


            private bool _vSingleCode;
            [DefaultValue(false)]
            public bool VSingleCode
            {
                get => _vSingleCode;
                set
                {
                    if (_vSingleCode == value) return;
                    _vSingleCode = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Also announces StockVariantId, so its bindings refresh when this flag changes.
            /// </summary>
            private bool _vMultiCode;
            [DefaultValue(false)]
            public bool VMultiCode
            {
                get => _vMultiCode;
                set
                {
                    if (_vMultiCode == value) return;
                    _vMultiCode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StockVariantId));
                }
            }

            /// <summary>
            /// Flag with change notification; false unless it is set.
            /// </summary>
            private bool _variantStock;
            [DefaultValue(false)]
            public bool VariantStock
            {
                get => _variantStock;
                set
                {
                    if (_variantStock == value) return;
                    _variantStock = value;
                    OnPropertyChanged();
                }
            }

        }
    }
}
