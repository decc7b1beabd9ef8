using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class CategorySingleModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Pushes this category to Galnorio as a MAIN-level entry, parented under the department
            /// whose Category matches. It does nothing when Galnorio is disabled or when Main or
            /// Category is blank. Exceptions are caught here and not rethrown, so a failed push
            /// leaves GalnorioId as it was.
            /// </summary>
            private async Task GalnorioSyncCategoryAsync()
            {
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;
                if (string.IsNullOrWhiteSpace(Main) || string.IsNullOrWhiteSpace(Category)) return;
                try
                {
                    // This is null when any step of the lookup finds nothing; the parent is then
                    // sent as null.
                    var parentId = _itemCategory?.DepartmentList?.FirstOrDefault(d => d.Category == Category)?.CatMoredetails?.GalnorioId;
                    var result = await ZendeRix.Helper.GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Main,
                        Level = "MAIN",
                        ParentGalnorioId = string.IsNullOrWhiteSpace(parentId) ? null : parentId
                    });
                    // Only a successful reply with a non-blank id overwrites the stored GalnorioId,
                    // so an existing id survives a reply without one. With no CatMoredetails, the
                    // returned id is not kept.
                    if (result.Ok && result.Data != null)
                    {
                        if (CatMoredetails != null && !string.IsNullOrWhiteSpace(result.Data.Id))
                            CatMoredetails.GalnorioId = result.Data.Id;
                    }
                }
                catch (Exception) { }
            }
        }

        public class SubCategorySingleModel : INotifyPropertyChanged, IDisposable
        {
            private string _category = string.Empty;
            /// <summary>
            /// After a save, this is compared with Sub to offer renaming items that use the old
            /// name. Leave it empty to skip that step.
            /// </summary>
            public string OldSubcatName { get; set; } = string.Empty;
            private string _main = string.Empty;
            private string _sub = string.Empty;
            private string _id;
            private string _printer = string.Empty;
            private string _printerId = string.Empty;
            private bool isSaving = false;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public string Category
            {
                get { return _category; }
                set
                {
                    if (_category == value) return;
                    _category = value;
                    OnPropertyChanged(nameof(Category));
                }
            }

            public string Id
            {
                get { return _id; }
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }

            public string Main
            {
                get { return _main; }
                set
                {
                    if (_main == value) return;
                    _main = value;
                    OnPropertyChanged(nameof(Main));
                }
            }
            public string Sub
            {
                get { return _sub; }
                set
                {
                    if (_sub == value) return;
                    _sub = value;
                    OnPropertyChanged(nameof(Sub));
                }
            }

            public string Printer
            {
                get { return _printer; }
                set
                {
                    if (_printer == value) return;
                    _printer = value;
                    OnPropertyChanged(nameof(Printer));
                }
            }

            public string PrinterId
            {
                get { return _printerId; }
                set
                {
                    if (_printerId == value) return;
                    _printerId = value;
                    // PrinterIdNames is derived from PrinterId, so both changes are raised;
                    // otherwise a bound display of the names would go stale.
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PrinterIdNames));
                }
            }

            [JsonIgnore]
            public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

            /// <summary>
            /// Raises the change without PrinterId changing, for when the names it resolves to may
            /// differ.
            /// </summary>
            public void RefreshPrinterIdNames()
            {
                OnPropertyChanged(nameof(PrinterIdNames));
            }
            public async Task<bool> SaveSubCategory(bool reloadList = true)
            {
                // isSaving is shared with DeleteSubCategory, so a save and a delete on the same
                // instance cannot run at once. Every validation exit below clears it before
                // returning.
                if (isSaving) return false;
                isSaving = true;
                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Sub))
                {
                    MessageBox2.GetService().Alert("Please enter Sub category", "Sub Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                // An edit does not update the row in place. It sends a delete by Id and a fresh
                // insert in one command string. With no Id, only the insert runs.
                string deleteItem = string.Empty;
                if (!string.IsNullOrEmpty(Id))
                {
                    deleteItem = " DELETE FROM `subcat` WHERE id = '" + PelbeVanDb.MEs(Id) + "'; ";
                }
                // An empty PrinterId is stored as SQL NULL. Printer is always quoted, so an empty
                // printer name is stored as ''.
                string printerIdSql = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";
                await PelbeVanDb.MySQLWorkAsync($"{deleteItem}" +
                      $"INSERT INTO `subcat` (`category`, `main`, `sub`, `printer`, `printer_id`) " +
                      $"VALUES ('{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Sub)}', '{PelbeVanDb.MEs(Printer)}', {printerIdSql});");
                _itemCategory.LastUpdated();

                // The rename offer runs only when a previous name is known and differs from Sub.
                // Items are matched on Category, Main and the old sub name together.
                if (OldSubcatName != Sub && !string.IsNullOrEmpty(OldSubcatName))
                {
                    var count = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}' ");
                    // The prompt appears only when the count is not the string "0". Declining
                    // leaves items under the old sub name while the subcat row already carries the
                    // new one.
                    bool changeItemSub = count != "0"
                        ? (await MessageBox2.GetService().ShowMD($"{count} items found in items list with category name as {OldSubcatName}.\nDo you want to change this to {Sub}?", "Change sub category", Constants.MessageBoxButton.YesNo)) == Constants.MessageBoxResult.Yes
                        : false;
                    if (changeItemSub)
                    {
                        // Every renamed item gets the same last_updated epoch, taken from local
                        // DateTime.Now.
                        int epoch = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `sub` = '{PelbeVanDb.MEs(Sub)}', `last_updated` = '{epoch}' WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}'; ");
                    }
                }
                // Pass false when saving several rows, and reload once afterwards.
                if (reloadList)
                {
                    _itemCategory.LoadCategories();
                }
                isSaving = false;
                return true;
            }
            /// <summary>
            /// Returns silently when a save or delete is running, or when Id, Category, Main or Sub
            /// is empty. Exceptions are shown through Debug and clear isSaving, so the instance can
            /// be used again.
            /// </summary>
            public async Task DeleteSubCategory(bool reloadList = true)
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
                    if (string.IsNullOrEmpty(Category))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Main))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Sub))
                    {
                        isSaving = false;
                        return;
                    }
                    // Declining leaves the database and the list untouched.
                    if ((await MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete sub cat", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question)) == Constants.MessageBoxResult.Yes)
                    {
                        // This deletes by Id only; items that still use this sub name are not
                        // changed.
                        await PelbeVanDb.MySQLWorkAsync(" DELETE FROM subcat WHERE id = '" + PelbeVanDb.MEs(Id) + "' ");
                        MessageBox2.GetService().ShowS(Sub + " is DELETED");

                        await _itemCategory.LastUpdated();
                        if (reloadList)
                        {
                            _itemCategory.LoadCategories();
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
            /// MemberwiseClone also copies isSaving and the PropertyChanged delegate field. The
            /// copy therefore notifies the same subscribers as the original, with the copy as
            /// sender.
            /// </summary>
            public SubCategorySingleModel ShallowCopy()
            {
                return (SubCategorySingleModel)this.MemberwiseClone();
            }
            /// <summary>
            /// Only these four are cleared; Printer, PrinterId and OldSubcatName keep their values.
            /// Each assignment raises PropertyChanged when the value actually changes.
            /// </summary>
            public void Dispose()
            {
                Category = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                Sub = string.Empty;
            }
        }
        public class CategoryMoreDetails : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private ItemImg _image;
            public ItemImg ImageCategory
            {
                // The getter never returns null: reading it, including from
                // ShouldSerializeImageCategory, creates an empty ItemImg when none is set.
                get { return _image ?? (_image = new ItemImg()); }
                set
                {
                    if (_image == value) return;
                    _image = value;
                    OnPropertyChanged(nameof(ImageCategory));
                }
            }
            /// <summary>
            /// Newtonsoft calls ShouldSerialize&lt;Name&gt; by convention. The image is left out
            /// when it serializes to "{}" under the shared settings.
            /// </summary>
            public bool ShouldSerializeImageCategory()
            {
                return JsonConvert.SerializeObject(ImageCategory, ZendeRixHelper.JsonSettings) != "{}";
            }
            private bool _isOnline;
            [DefaultValue(false)]
            public bool OnlineImage
            {
                get { return _isOnline; }
                set
                {
                    if (_isOnline == value) return;
                    _isOnline = value;
                    OnPropertyChanged(nameof(OnlineImage));
                }
            }
            private bool _trending;
            [DefaultValue(false)]
            public bool Trending
            {
                get { return _trending; }
                set { if (_trending == value) return; _trending = value; OnPropertyChanged(nameof(Trending)); }
            }

            /// <summary>
            /// An auto-property serves as the backing store; it behaves the same as a field here.
            /// </summary>
            private string _onlineCatId { get; set; } = string.Empty;
            [DefaultValue("")]
            public string onlineCatId
            {
                get { return _onlineCatId; }
                set
                {
                    if (_onlineCatId == value) return;
                    _onlineCatId = value;
                    OnPropertyChanged(nameof(onlineCatId));
                }
            }
            [DefaultValue("")]
            public string GalnorioId { get; set; } = string.Empty;
            [DefaultValue(0)]
            public int EvdavexId { get; set; }
            /// <summary>
            /// A plain MemberwiseClone would share the ImageCategory instance. It is swapped for
            /// the image's own ShallowCopy. Assigning it goes through the setter, which raises
            /// PropertyChanged to the handlers copied from the original.
            /// </summary>
            public CategoryMoreDetails ShallowCopy()
            {
                CategoryMoreDetails tempShallowCopy = (CategoryMoreDetails)this.MemberwiseClone();
                tempShallowCopy.ImageCategory = ImageCategory.ShallowCopy();
                return tempShallowCopy;
            }
            /// <summary>
            /// Each value goes back to the one named in its DefaultValue attribute. The image is
            /// disposed, but the same instance stays attached.
            /// </summary>
            public void Dispose()
            {
                ImageCategory?.Dispose();
                Trending = false;
                OnlineImage = false;
                onlineCatId = string.Empty;
                EvdavexId = 0;
                GalnorioId = string.Empty;
            }
        }
        public class StockTransList : IDisposable, INotifyPropertyChanged
        {
            private bool _isEditing;
            private StockTransSingle _stockTr;
            private bool _autoadd;
            private TransferMore _transMore;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public bool IsEditing
            {
                get { return _isEditing; }
                set
                {
                    if (_isEditing == value) return;
                    _isEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
            /// <summary>
            /// The entry being edited is not serialized; only committed entries in list are.
            /// </summary>
            [JsonIgnore]
            public StockTransSingle stocktr
            {
                get { return _stockTr ?? (_stockTr = new StockTransSingle()); }
                set
                {
                    if (_stockTr == value) return;
                    _stockTr = value;
                    OnPropertyChanged(nameof(stocktr));
                }
            }
            /// <summary>
            /// The copy must be taken before Dispose, because Dispose resets the same stocktr
            /// instance that is reused for the next entry. totalQty has no notification of its own,
            /// so it is raised by hand after each change made here.
            /// </summary>
            public void AddList()
            {
                list.Add(stocktr.ShallowCopy());
                stocktr.Dispose();
                OnPropertyChanged(nameof(totalQty));
            }
            /// <summary>
            /// The caller's entry is disposed after being copied, so the caller must not rely on
            /// its values afterwards.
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
            /// This is recomputed on every read and is 0 for an empty list. Items added straight to
            /// list, or a whole new list assigned, do not raise a totalQty change.
            /// </summary>
            public double totalQty => list.Sum(x => x.quantity);

            public bool autoadd
            {
                get { return _autoadd; }
                set
                {
                    if (_autoadd == value) return;
                    _autoadd = value;
                    OnPropertyChanged(nameof(autoadd));
                }
            }
            public TransferMore transMore
            {
                get { return _transMore ?? (_transMore = new TransferMore()); }
                set
                {
                    if (_transMore == value) return;
                    _transMore = value;
                    OnPropertyChanged(nameof(transMore));
                }
            }
            public void Dispose()
            {
                list.Clear();
                transMore?.Dispose();
                IsEditing = false;
                autoadd = false;
            }
            public ObservableCollection<StockTransSingle> list { get; set; } = new ObservableCollection<StockTransSingle>();
        }
        public class stockTransferMore : IDisposable, INotifyPropertyChanged
        {
            private SalesModel.InvoiceDataQtyUnits _uom;
            private string _centralSyncId = string.Empty;
            private double _bp;
            private double _sp;
            private double _tx;
            private string _tm = string.Empty;
            private string _idx = string.Empty;
            private bool _UpdatePrice;
            private string _locName = "Main Stock";
            private string _locId = "";
            private string _vName = string.Empty;
            private string _vCode = string.Empty;
            private int _vIdx;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue(null)]
            public SalesModel.InvoiceDataQtyUnits UoM
            {
                get { return _uom; }
                set
                {
                    if (_uom != value)
                    {
                        _uom = value;
                        OnPropertyChanged(nameof(UoM));
                    }
                }
            }
            [DefaultValue("")]
            public string CentralSyncId
            {
                get { return _centralSyncId; }
                set
                {
                    if (_centralSyncId == value) return;
                    _centralSyncId = value;
                    OnPropertyChanged(nameof(CentralSyncId));
                }
            }
            [DefaultValue(0d)]
            public double bp
            {
                get { return _bp; }
                set
                {
                    if (_bp != value)
                    {
                        _bp = value;
                        OnPropertyChanged(nameof(bp));
                    }
                }
            }
            [DefaultValue(0d)]
            public double sp
            {
                get { return _sp; }
                set
                {
                    if (_sp != value)
                    {
                        _sp = value;
                        OnPropertyChanged(nameof(sp));
                    }
                }
            }
            [DefaultValue(0d)]
            public double tx
            {
                // The getter rounds to CurrencyDecimal places, but the field keeps full precision,
                // and the setter compares the unrounded value. With 2 decimals, 12.3456 reads back
                // as 12.35. Math.Round defaults to round-half-to-even, so 0.125 reads as 0.12, not
                // 0.13.
                get { return Math.Round(_tx, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); }
                set
                {
                    if (_tx != value)
                    {
                        _tx = value;
                        OnPropertyChanged(nameof(tx));
                    }
                }
            }
            [DefaultValue("")]
            public string tm
            {
                get { return _tm; }
                set
                {
                    if (_tm != value)
                    {
                        _tm = value;
                        OnPropertyChanged(nameof(tm));
                    }
                }
            }
            [DefaultValue("")]
            public string idx
            {
                get { return _idx; }
                set
                {
                    if (_idx != value)
                    {
                        _idx = value;
                        OnPropertyChanged(nameof(idx));
                    }
                }
            }
            [DefaultValue(false)]
            public bool UpdatePrice
            {
                get { return _UpdatePrice; }
                set
                {
                    if (_UpdatePrice == value) return;
                    _UpdatePrice = value;
                    OnPropertyChanged(nameof(UpdatePrice));
                }
            }
            /// <summary>
            /// DefaultValueHandling.Include makes Newtonsoft write LocName and LocId even when they
            /// equal their defaults. "Main Stock" and "" therefore still appear in the JSON.
            /// </summary>
            [DefaultValue("Main Stock")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocName
            {
                get { return _locName; }
                set
                {
                    if (_locName != value)
                    {
                        _locName = value;
                        OnPropertyChanged(nameof(LocName));
                    }
                }
            }
            [DefaultValue("")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocId
            {
                get { return _locId; }
                set
                {
                    if (_locId != value)
                    {
                        _locId = value;
                        OnPropertyChanged(nameof(LocId));
                    }
                }
            }
            [DefaultValue("")]
            public string VName
            {
                get { return _vName; }
                set
                {
                    if (_vName != value)
                    {
                        _vName = value;
                        OnPropertyChanged(nameof(VName));
                    }
                }
            }
            [DefaultValue("")]
            public string VCode
            {
                get { return _vCode; }
                set
                {
                    if (_vCode != value)
                    {
                        _vCode = value;
                        OnPropertyChanged(nameof(VCode));
                    }
                }
            }
            [DefaultValue(0)]
            public int VIdx
            {
                get { return _vIdx; }
                set
                {
                    if (_vIdx != value)
                    {
                        _vIdx = value;
                        OnPropertyChanged(nameof(VIdx));
                    }
                }
            }
            /// <summary>
            /// LocName returns to "Main Stock", not to an empty string, matching its DefaultValue.
            /// </summary>
            public void Dispose()
            {
                UoM = null;
                CentralSyncId = string.Empty;
                bp = 0;
                sp = 0;
                tx = 0;
                tm = string.Empty;
                idx = string.Empty;
                UpdatePrice = false;
                LocId = string.Empty;
                LocName = "Main Stock";
                VName = string.Empty;
                VCode = string.Empty;
                VIdx = 0;
            }
            /// <summary>
            /// UoM is replaced with its own ShallowCopy so the clone does not share it; a null UoM
            /// stays null. As with any MemberwiseClone here, the clone keeps the original's event
            /// subscribers.
            /// </summary>
            public stockTransferMore ShallowCopy()
            {
                stockTransferMore temp = (stockTransferMore)this.MemberwiseClone();
                temp.UoM = UoM?.ShallowCopy();
                return temp;
            }
        }

        /// <summary>
        /// c holds the values of b not in a, and d holds the values of a not in b. Both are null
        /// when either array is null. Except returns distinct values, so a = {1,2,2,3}, b = {2,4,4}
        /// gives c = {4} and d = {1,3}. Both are rebuilt on every read.
        /// </summary>
        public class ItemsUidComp : IDisposable
        {
            public int[] a { get; set; } = new int[0];
            public int[] b { get; set; } = new int[0];
            public int[] c
            {
                get
                {
                    if (a != null && b != null)
                    {
                        return b.Except(a).ToArray();
                    }
                    return null;
                }
            }
            public int[] d
            {
                get
                {
                    if (a != null && b != null)
                    {
                        return a.Except(b).ToArray();
                    }
                    return null;
                }
            }
            public void Dispose() { }
        }
        /// <summary>
        /// Only some properties raise PropertyChanged. StockNo, MiniStock, MaxStock, RacLocation,
        /// ArticleNo, FoodType, the duration and reminder fields, and AC are plain auto-properties.
        /// </summary>
        public class StockdetailsMd : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            [DefaultValue("")]
            public string StockNo { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MiniStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MaxStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string RacLocation { get; set; } = string.Empty;
            String _Pattern = string.Empty;
            [DefaultValue("")]
            public string Pattern
            {
                get { return _Pattern; }
                set
                {
                    if (_Pattern == value) return;
                    _Pattern = value;
                    OnPropertyChanged(nameof(Pattern));
                }
            }
            string _Part = string.Empty;
            [DefaultValue("")]
            public string Part
            {
                get { return _Part; }
                set
                {
                    if (_Part == value) return;
                    _Part = value;
                    OnPropertyChanged(nameof(Part));
                }
            }
            string _Colour = string.Empty;
            [DefaultValue("")]
            public string Colour
            {
                get { return _Colour; }
                set
                {
                    if (_Colour == value) return;
                    _Colour = value;
                    OnPropertyChanged(nameof(Colour));
                }
            }

            [DefaultValue("")]
            public string ArticleNo { get; set; } = string.Empty;
            [DefaultValue("None")]
            public string FoodType { get; set; } = "None";
            [DefaultValue("mm")]
            public string DurationUnit { get; set; } = "mm";
            [DefaultValue(0)]
            public int TimeSpan { get; set; }
            [DefaultValue("dd")]
            public string ReminderUnit { get; set; } = "dd";
            [DefaultValue(0)]
            public int ReminderDays { get; set; }
            private string _nick = string.Empty;
            [DefaultValue("")]
            public string nick
            {
                get { return _nick; }
                set
                {
                    if (_nick == value) return;
                    _nick = value;
                    OnPropertyChanged(nameof(nick));
                }
            }
            private bool _fav;
            [DefaultValue(false)]
            public bool fav
            {
                get { return _fav; }
                set
                {
                    if (_fav == value) return;
                    _fav = value;
                    OnPropertyChanged(nameof(fav));
                }
            }
            private bool _hot;
            [DefaultValue(false)]
            public bool hot
            {
                get { return _hot; }
                set
                {
                    if (_hot == value) return;
                    _hot = value;
                    OnPropertyChanged(nameof(hot));
                }
            }
            private bool _sp;
            [DefaultValue(false)]
            public bool sp
            {
                get { return _sp; }
                set
                {
                    if (_sp == value) return;
                    _sp = value;
                    OnPropertyChanged(nameof(sp));
                }
            }
            [DefaultValue(0d)]
            public double AC { get; set; }
            private string _DimenUnit = "mm";
            [DefaultValue("mm")]
            public string DimenUnit
            {
                get { return _DimenUnit; }
                set
                {
                    if (_DimenUnit == value) return;
                    _DimenUnit = value;
                    OnPropertyChanged(nameof(DimenUnit));
                }
            }
            private double _Length;
            [DefaultValue(0d)]
            public double Length
            {
                get { return _Length; }
                set
                {
                    if (_Length == value) return;
                    _Length = value;
                    OnPropertyChanged(nameof(Length));
                }
            }
            private double _Width;
            [DefaultValue(0d)]
            public double Width
            {
                get { return _Width; }
                set
                {
                    if (_Width == value) return;
                    _Width = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
            private double _Height;
            [DefaultValue(0d)]
            public double Height
            {
                get { return _Height; }
                set
                {
                    if (_Height == value) return;
                    _Height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
            private string _WeightUnit = "g";
            [DefaultValue("g")]
            public string WeightUnit
            {
                get { return _WeightUnit; }
                set
                {
                    if (_WeightUnit == value) return;
                    _WeightUnit = value;
                    OnPropertyChanged(nameof(WeightUnit));
                }
            }
            private double _NetWeight;
            [DefaultValue(0d)]
            public double NetWeight
            {
                get { return _NetWeight; }
                set
                {
                    if (_NetWeight == value) return;
                    _NetWeight = value;
                    OnPropertyChanged(nameof(NetWeight));
                }
            }
            private double _GrossWeight;
            [DefaultValue(0d)]
            public double GrossWeight
            {
                get { return _GrossWeight; }
                set
                {
                    if (_GrossWeight == value) return;
                    _GrossWeight = value;
                    OnPropertyChanged(nameof(GrossWeight));
                }
            }
            /// <summary>
            /// Strings and numbers here are immutable or copied by value. The clone still shares
            /// the original's PropertyChanged subscribers.
            /// </summary>
            public StockdetailsMd ShallowCopy()
            {
                return (StockdetailsMd)this.MemberwiseClone();
            }
            /// <summary>
            /// Each property returns to the value in its DefaultValue attribute.
            /// </summary>
            public void Dispose()
            {
                StockNo = string.Empty;
                MiniStock = string.Empty;
                MaxStock = string.Empty;
                RacLocation = string.Empty;
                Pattern = string.Empty;
                Part = string.Empty;
                Colour = string.Empty;
                ArticleNo = string.Empty;
                FoodType = "None";
                DurationUnit = "mm";
                TimeSpan = 0;
                ReminderDays = 0;
                ReminderUnit = "dd";
                nick = string.Empty;
                fav = false;
                hot = false;
                sp = false;
                AC = 0;
                DimenUnit = "mm";
                Length = 0;
                Width = 0;
                Height = 0;
                WeightUnit = "g";
                NetWeight = 0;
                GrossWeight = 0;
            }
        }
        public partial class EcomDetails : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private EcomItem _wa;
            /// <summary>
            /// Like each channel here, the getter creates an empty EcomItem when unset, so it never
            /// returns null. Its ShouldSerialize method leaves the channel out of JSON when it
            /// serializes to "{}".
            /// </summary>
            public EcomItem WA
            {
                get { return _wa ?? (_wa = new EcomItem()); }
                set
                {
                    if (_wa == value) return;
                    _wa = value;
                    OnPropertyChanged(nameof(WA));
                }
            }
            public bool ShouldSerializeWA()
            {
                return JsonConvert.SerializeObject(WA, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _ecwid;
            public EcomItem Ecwid
            {
                get { return _ecwid ?? (_ecwid = new EcomItem()); }
                set
                {
                    if (_ecwid == value) return;
                    _ecwid = value;
                    OnPropertyChanged(nameof(Ecwid));
                }
            }
            public bool ShouldSerializeEcwid()
            {
                return JsonConvert.SerializeObject(Ecwid, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _valtero;
            public EcomItem Valtero
            {
                get { return _valtero ?? (_valtero = new EcomItem()); }
                set
                {
                    if (_valtero == value) return;
                    _valtero = value;
                    OnPropertyChanged(nameof(Valtero));
                }
            }
            public bool ShouldSerializeValtero()
            {
                return JsonConvert.SerializeObject(Valtero, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _woo;
            private EcomItem _zomato;
            private EcomItem _Swiggy;
            private EcomItem _Nordatia;
            private EcomItem _evdavex;
            private EcomItem _shopify;
            private EcomItem _galnorio;
        }
    }
}
