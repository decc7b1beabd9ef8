/*
 * Backs a purchase screen that keeps a list of purchase rows (Data) and one editing row (tempData)
 * whose change callback runs OnDataChanged. Committing the editing row goes through AddData(bool).
 * That method validates the name and may ask whether to create or update the item. It then
 * replaces the row being edited, merges into a matching row, or appends a copy of the editing row.
 * A static factory scans the settings folder for InventoryDraft*.json files and builds lightweight
 * previews filtered by purchase mode. It lets the user pick a draft and returns a new view model,
 * loaded from the chosen draft when one is picked. Construction loads suppliers and wires focus
 * callbacks. InitializeVM then loads preferences, settings, print templates and locations, resets
 * the editing row and fetches a temporary purchase number when no InvId is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.cs.ApiCallingHelper;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PaymentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        private bool _isEdit;
        public bool IsEdit
        {
            get => _isEdit;
            set
            {
                // The notification is raised only when the value actually changes, so reassigning
                // the same value does not refresh bindings; ProgressBar, ProgressPerc and
                // ProgressStep follow the same rule.
                if (_isEdit == value)
                    return;
                _isEdit = value;
                OnPropertyChanged(nameof(IsEdit));
            }
        }

        /// <summary>
        /// Read through the runtime currency list on every access and excluded from JSON, so drafts
        /// never carry currency settings.
        /// </summary>
        [JsonIgnore]
        public MultipleCurrencyMd _MultiCurrency => PelbevanPref._runtime._CurrencyList.MultiCurrency;

        // Closes this ViewModel's associated window
        [JsonIgnore]
        public Action ActiveWindowClose { get; set; }

        // Controls whether this page records drafts
        public bool AllowDrafting { get; set; } = false;
        /// <summary>
        /// Set by GetInventoryVMWithDraftSelectionAsync to the chosen draft file name just before
        /// LoadDraftedInventory runs.
        /// </summary>
        public string CurrentDraftFileName { get; set; }

        public bool ReprintBool { get; set; } = true;
        /// <summary>
        /// Serialized into draft JSON under the key "_purchaseMode", which LoadDraftPreviews reads
        /// back to filter drafts by mode.
        /// </summary>
        public PurchaseMode _purchaseMode { get; set; } = PurchaseMode.Purchase;
        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = [];

        /// <summary>
        /// The toolkit generates a public CardGridButtonContent property with change notification
        /// from this field.
        /// </summary>
        [ObservableProperty]
        string _cardGridButtonContent = "Grid View";

        #region aaProgressbar
        private bool _ProgressBar;
        public bool ProgressBar
        {
            get => _ProgressBar;
            set
            {
                if (_ProgressBar == value)
                    return;
                _ProgressBar = value;
                OnPropertyChanged(nameof(ProgressBar));
            }
        }

        private int _progressPer;
        public int ProgressPerc
        {
            get => _progressPer;
            set
            {
                if (_progressPer == value)
                    return;
                _progressPer = value;
                OnPropertyChanged(nameof(ProgressPerc));
            }
        }
        private int _progressStep;
        public int ProgressStep
        {
            get => _progressStep;
            set
            {
                if (_progressStep == value)
                    return;
                _progressStep = value;
                OnPropertyChanged(nameof(ProgressStep));
            }
        }
        #endregion

        private InventoryData _tempData;
        [JsonIgnore]
        public InventoryData tempData
        {
            // Created lazily on first read and wired so that changes reported by the row run
            // OnDataChanged; the getter therefore never returns null.
            get
            {
                if (_tempData == null)
                {
                    _tempData = new InventoryData();
                    _tempData.DataChangedCallback = OnDataChanged;
                }
                return _tempData;
            }
            set
            {
                if (_tempData == value)
                    return;
                _tempData = value;
                OnPropertyChanged(nameof(tempData));
            }
        }

        /// <summary>
        /// Fallback values for AddInventory's edit branch. Item1 holds the item UID, Item2 the
        /// code, Item4 PurchaseAmtUnit, Item5 PurchaseAmt, Item6 PurchaseTaxIncl and Item7
        /// SaleAmtPerUnit. Rest.Item2 holds PurchaseQty, Rest.Item3 the supplier id and Rest.Item4
        /// the supplier name. It is set to null after each edit is committed.
        /// </summary>
        [JsonIgnore]
        private ValueTuple<string, string, string, double, double, bool, double, (double, double, string, string)>? _editSnapshot;

        private ObservableCollection<InventoryData> _Data;
        public ObservableCollection<InventoryData> Data
        {
            // Created on first read, so callers of the getter always get a collection.
            get => _Data ?? (_Data = new ObservableCollection<InventoryData>());
            set
            {
                if (_Data == value)
                    return;
                _Data = value;
                OnPropertyChanged(nameof(Data));
            }
        }
        private AiInvoiceUploadVM? _aiInvoiceUpload;
        /// <summary>
        /// Lazily creates its own instance, separate from the AiVM instance created in the
        /// constructors.
        /// </summary>
        [JsonIgnore]
        public AiInvoiceUploadVM AiInvoiceUpload => _aiInvoiceUpload ??= new AiInvoiceUploadVM(this);

        // Shared Ai Vm object
        public AiInvoiceUploadVM AiVM { get; private set; }

        public ObservableCollection<LocationModel> locations { get; set; } = new ObservableCollection<LocationModel>();
        private bool _scrollToListItem;

        private bool _gridView;

        private int _returnPurchaseTab;

        private InventoryData _selectedPurchaseRow;

        private int _selectedPurchaseTab;
        private bool _uISaveCard;

        private ObservableCollection<PrintTemplate> _PrintTemp;
        private SupplierModel.Supplier_model _SupplierX;
        private bool _IsSupplierExpanded;
        private bool _supplierPopup;

        private bool _AllowSearchSupplier = true;

        private string _SearchSupplier = "";

        private InvetoryMore _invMore;

        private bool _IsSaving;

        /// <summary>
        /// The lambda reads PurchaseQtyFocus when it is invoked rather than when it is assigned, so
        /// a view handler attached after construction still receives the editing row's focus
        /// request.
        /// </summary>
        public InventoryVM()
        {
            SupplierModel._SupplierList.LoadSupplier();
            AiVM = new AiInvoiceUploadVM(this);
            tempData.PurchaseQtyFocus = () =>
            {
                PurchaseQtyFocus?.Invoke();
            };
        }

        /// <summary>
        /// With isLocalPurchase set, a fixed supplier that cannot be edited is preselected and the
        /// supplier panel is expanded, so the user does not pick a supplier.
        /// </summary>
        public InventoryVM(bool isLocalPurchase)
        {
            SupplierModel._SupplierList.LoadSupplier();
            AiVM = new AiInvoiceUploadVM(this);
            tempData.PurchaseQtyFocus = () =>
            {
                PurchaseQtyFocus?.Invoke();
            };
            if (isLocalPurchase)
            {
                SupplierX = new()
                {
                    SupplierId = "-5",
                    Supplier = "Local Purchase",
                    CanEdit = false
                };
                IsSupplierExpanded = true;
            }
        }

        /// <summary>
        /// The steps run in this order: load preferences, focus the barcode field, enable drafting,
        /// load settings and print templates, await the locations, and dispose the editing row.
        /// tempData.Dispose is the same call AddData(bool) makes after each add.
        /// </summary>
        public virtual async Task InitializeVM()
        {
            await PelbevanPref._itemsVariants.LoadFromPref();
            FocusBarcodeFocus?.Invoke();
            AllowDrafting = true;
            LoadSettings();
            LoadPrintTemplates();
            await LocationList();
            tempData.Dispose();
            // Only a purchase without an InvId gets a temporary number, so an existing purchase
            // keeps its own; the second element of the helper's result becomes InvNo.
            if (string.IsNullOrEmpty(invMore.InvId))
            {
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
            }
        }
        /// <summary>
        /// Will run when VM is loaded
        /// </summary>
        public void OnViewLoaded()
        {
            // InitializeVM is started without awaiting it, so RequestInitialFocus runs before the
            // asynchronous loading completes.
            InitializeVM();
            RequestInitialFocus?.Invoke();
        }

        private static async Task CheckForDrafts()
        {
            try
            {
                var vm = await GetInventoryVMWithDraftSelectionAsync();
                if (vm == null) return;
            }
            catch (Exception ex)
            {
                // Any exception from the draft selection is reported through the Debug message and
                // swallowed, so the caller continues normally.
                MessageBox2.GetService().Debug(ex.Message, "Inventory Temp file");
            }
        }

        /// <summary>
        /// Returns null when the user is not logged in, lacks the inventory menu permission, or
        /// dismisses the draft dialog. Otherwise it returns a fresh view model in targetMode. That
        /// model is loaded from the chosen draft, or left blank when "New" is chosen or no draft
        /// exists for the mode.
        /// </summary>
        public static async Task<InventoryVM?> GetInventoryVMWithDraftSelectionAsync(IEnumerable<string>? excludeDraftFileNames = null,
            PurchaseMode targetMode = PurchaseMode.Purchase)
        {
            if (PelbevanPref._runtime.IsLoggedIn == false) return null;

            if (!PelbevanPref._runtime.Menu.ShowNewInventory)
            {
                MessageBox2.GetService().Alert("You have no permission to access Inventory", "Access denied!", MessageType.Notification);
                return null;
            }

            var _vm = new InventoryVM();
            _vm.AllowDrafting = true;
            _vm._purchaseMode = targetMode;

            var settingsDir = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            // The folder is created first because Directory.GetFiles throws on a missing
            // directory.
            if (!Directory.Exists(settingsDir)) Directory.CreateDirectory(settingsDir);

            // Blank entries are dropped and the rest are trimmed; the set ignores case, so
            // "inventorydraft_a.json" excludes "InventoryDraft_a.json".
            var excludeSet = (excludeDraftFileNames?.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n.Trim())
                ?? Enumerable.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The explicit prefix and suffix checks keep only names that truly start with
            // InventoryDraft and end in .json. Sorting by name ignoring case puts timestamped
            // names of the form InventoryDraft_yyyyMMdd_HHmmss.json in chronological order.
            var draftFiles = Directory.GetFiles(settingsDir, "InventoryDraft*.json")
                .Where(f => Path.GetFileName(f).StartsWith("InventoryDraft", StringComparison.OrdinalIgnoreCase)
                         && Path.GetFileName(f).EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .Cast<string>()
                .Where(name => name is not null)
                .Where(name => !excludeSet.Contains(name))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (draftFiles.Count > 0)
            {
                // Previews from files that failed to parse carry Mode's default value, so they are
                // listed only when that value equals targetMode.
                var previews = LoadDraftPreviews(settingsDir, draftFiles)
                    .Where(p => p.Mode == targetMode)
                    .ToList();

                // Only show dialog if there are drafts for the target mode
                if (previews.Count > 0)
                {
                    // The dialog's result is a draft file name, the word "New", or an empty value
                    // when it is cancelled.
                    string selected = await PelbeVanInventoryHelper2.GetService().ShowDraftSelectionAsync(previews);

                    if (string.IsNullOrEmpty(selected)) return null;

                    // "New" is compared ignoring case and keeps the blank view model; any other
                    // value is taken as a file name to load.
                    if (!string.Equals(selected, "New", StringComparison.OrdinalIgnoreCase))
                    {
                        _vm.CurrentDraftFileName = selected;
                        _vm.LoadDraftedInventory();
                    }
                }
            }

            return _vm;
        }

        /// <summary>
        /// Loads lightweight preview metadata from draft JSON files
        /// </summary>
        private static List<InventoryDraftPreview> LoadDraftPreviews(string settingsDirectory, List<string> fileNames)
        {
            // Each file is read in full and parsed as a JObject. Only the supplier name under
            // SupplierX, the length of the Data array and the purchase mode are taken. Any
            // exception yields a fallback preview with just the name and write time, so a broken
            // file still appears in the list.
            var previews = new List<InventoryDraftPreview>();

            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(settingsDirectory, fileName);
                try
                {
                    // Skips a file removed between listing and reading.
                    if (!File.Exists(filePath)) continue;

                    var json = File.ReadAllText(filePath);
                    var root = JObject.Parse(json);

                    var supplierToken = root["SupplierX"]?["Supplier"];
                    var dataArray = root["Data"] as JArray;
                    var modeToken = root["_purchaseMode"];
                    var modeValue = PurchaseMode.Purchase;
                    // The mode may be stored as a number or as a name. Numbers are cast directly.
                    // Names are parsed ignoring case, and an unparseable name keeps Purchase, as
                    // does a missing key.
                    if (modeToken != null)
                    {
                        if (modeToken.Type == JTokenType.Integer)
                        {
                            modeValue = (PurchaseMode)((JToken)modeToken).Value<int>();
                        }
                        else
                        {
                            if (System.Enum.TryParse<PurchaseMode>(modeToken.ToString(), true, out var parsed))
                            {
                                modeValue = parsed;
                            }
                        }
                    }

                    previews.Add(new InventoryDraftPreview
                    {
                        FileName = fileName,
                        SupplierName = supplierToken?.ToString() ?? "",
                        ItemCount = dataArray?.Count ?? 0,
                        LastModified = ResolveDraftLastModified(filePath, fileName),
                        Mode = modeValue
                    });
                }
                catch
                {
                    // Fallback preview if JSON parse fails
                    previews.Add(new InventoryDraftPreview
                    {
                        FileName = fileName,
                        LastModified = File.Exists(filePath) ? File.GetLastWriteTime(filePath) : DateTime.MinValue
                    });
                }
            }

            return previews;
        }

        /// <summary>
        /// Prefers the file system's last write time. It falls back to the timestamp embedded in
        /// the name, then to DateTime.MinValue when neither is available.
        /// </summary>
        private static DateTime ResolveDraftLastModified(string path, string fileName)
        {
            if (File.Exists(path))
            {
                var fileSystem = File.GetLastWriteTime(path);
                if (fileSystem != DateTime.MinValue) return fileSystem;
            }

            if (TryParseDraftTimestampFromFileName(fileName, out var parsed))
            {
                return parsed;
            }

            return DateTime.MinValue;
        }

        private static bool TryParseDraftTimestampFromFileName(string fileName, out DateTime localTime)
        {
            localTime = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(fileName)) return false;

            if (!fileName.StartsWith("InventoryDraft_", StringComparison.OrdinalIgnoreCase)
                || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "InventoryDraft_" is 15 characters and ".json" is 5. A 35-character name therefore
            // leaves a 15-character core, exactly the length of the yyyyMMdd_HHmmss format.
            var core = fileName.Substring(
                "InventoryDraft_".Length,
                fileName.Length - "InventoryDraft_".Length - ".json".Length);

            // The core is parsed with the invariant culture and treated as local time. Any other
            // shape fails, and TryParseExact leaves localTime at MinValue.
            return DateTime.TryParseExact(
                core,
                "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out localTime);
        }

        //*****************************************Data Purchase Operations*******************************
        public bool ScrollToListItem
        {
            get
            {
                return _scrollToListItem;
            }
            set
            {
                // Unlike IsEdit, this setter and the other setters in this block raise the
                // notification on every assignment, even when the value is unchanged.
                _scrollToListItem = value;
                OnPropertyChanged(nameof(ScrollToListItem));
            }
        }
        public bool GridView
        {
            get
            {
                return _gridView;
            }
            set
            {
                _gridView = value;
                OnPropertyChanged(nameof(GridView));
            }
        }

        public int ReturnPurchaseTab
        {
            get
            {
                return _returnPurchaseTab;
            }
            set
            {
                _returnPurchaseTab = value;
                OnPropertyChanged(nameof(ReturnPurchaseTab));
            }
        }

        public InventoryData SelectedPurchaseRow
        {
            get
            {
                return _selectedPurchaseRow;
            }
            set
            {
                _selectedPurchaseRow = value;
                OnPropertyChanged(nameof(SelectedPurchaseRow));
            }
        }
        public int SelectedPurchaseTab
        {
            get
            {
                return _selectedPurchaseTab;
            }
            set
            {
                _selectedPurchaseTab = value;
                OnPropertyChanged(nameof(SelectedPurchaseTab));
            }
        }
        public bool uISaveCard
        {
            get
            {
                return _uISaveCard;
            }
            set
            {
                _uISaveCard = value;
                OnPropertyChanged(nameof(uISaveCard));
            }
        }

        /// <summary>
        /// Excluded from JSON, so print templates are not written into drafts.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<PrintTemplate> PrintTemp
        {
            get
            {
                return _PrintTemp;
            }
            set
            {
                _PrintTemp = value;
                OnPropertyChanged(nameof(PrintTemp));
            }
        }
        public bool SupplierPopup
        {
            get
            {
                return _supplierPopup;
            }
            set
            {
                _supplierPopup = value;
                OnPropertyChanged(nameof(SupplierPopup));
            }
        }
        public bool IsSaving
        {
            get
            {
                return _IsSaving;
            }
            set
            {
                _IsSaving = value;
                OnPropertyChanged(nameof(IsSaving));
            }
        }


        public void AddPreviousStockAvailable(StockAvailableModel data)
        {
            // Stores the copy returned by ShallowCopy, not the caller's object.
            PreviousStockAvailable.Add(data.ShallowCopy());
            OnPropertyChanged(nameof(data));
        }


        /// <summary>
        /// Main commit path for the editing row. When an item update is detected, the confirmation
        /// dialog takes over and calls back in with CheckForUpdate false. Otherwise an edit
        /// replaces its row, a matching row is offered a quantity merge, and anything else is
        /// appended. The editing row is disposed and totals are refreshed afterwards.
        /// </summary>
        public async Task AddData(bool CheckForUpdate = true)
        {
            if (string.IsNullOrWhiteSpace(tempData?.Item.Name))
            {
                MessageBox2.GetService().Alert("Item name cannot be empty!", "Blank name", MessageType.Notification);
                return;
            }

            // A row matches when uidx, name, purchase unit price, tax, sale price, batch number,
            // free quantity and the sums of variant quantities and prices are all equal. Because
            // sums are compared, variants with quantities 2 and 3 match variants with 1 and 4,
            // since both total 5.
            if (CheckForUpdate && await CheckAnyUpdation())
            {
                await ConfirmItemUpdate(tempData);
                return;
            }
            else if (tempData.IsPurchaseEdit)
                await AddInventory(this);
            else if (Data.Any(x => x.Item.uidx == tempData.Item.uidx && x.Item.Name == tempData.Item.Name && x.PurchaseAmtUnit == tempData.PurchaseAmtUnit && x.PurchaseTax == tempData.PurchaseTax && x.SaleAmtPerUnit == tempData.SaleAmtPerUnit && x.InvDataMore.Batch.BatchNo == tempData.InvDataMore.Batch.BatchNo &&
                                          x.itemVariant.Variants.Sum(i => i.Qty) == tempData.itemVariant.Variants.Sum(i => i.Qty) && x.itemVariant.Variants.Sum(i => i.Price) == tempData.itemVariant.Variants.Sum(i => i.Price) &&
                                          x.FreeQty == tempData.FreeQty
                                          ))
                await AddInventory(this);
            else
                await AddData(tempData);

            // The update-dialog path returns before this point, but its recursive AddData(false)
            // call reaches it, so the editing row is still disposed once.
            tempData?.Dispose();
            OnDataChanged();
        }

        /// <summary>
        /// Primary ("create new item") turns the row into a new item: it clears UID, central sync
        /// id and e-commerce details, and clears the code and UID search when the code equals uidx.
        /// Secondary ("update old item") marks the row as an update. Any other result adds nothing
        /// and leaves tempData as it was.
        /// </summary>
        private async Task ConfirmItemUpdate(InventoryData row)
        {
            var changesDialog = BuildChangesDialog(row);
            MessageBoxResult response = await MessageBox2.GetService().ShowMD(
            changesDialog, ZendeRixHelper.SwitchLanguage("ChangesInItem"), MessageBoxButton.OK, MessageBoxImage.None, false, ZendeRixHelper.SwitchLanguage("CreatenewItem"), ZendeRixHelper.SwitchLanguage("UpdateOldItem"), ZendeRixHelper.SwitchLanguage("Close"));

            if (response == MessageBoxResult.Primary)
            {
                tempData.IsNewItem = true;
                tempData.IsUpdateItem = false;
                if (tempData.Item.code == tempData.Item.uidx)
                {
                    tempData.UIDSearch = "";
                    tempData.Item.code = "";
                }
                tempData.Item.UID = null;
                tempData.Item.moredetails.CentralSyncId = "";
                ClearEcomFromItemMoreDetails(tempData);
                ApplyUpdateAllBranchesFromDialog(tempData, changesDialog);
                // Passing false skips CheckAnyUpdation, so the same dialog is not shown again for
                // this commit.
                await AddData(false);
            }
            else if (response == MessageBoxResult.Secondary)
            {
                tempData.IsUpdateItem = true;
                ApplyUpdateAllBranchesFromDialog(tempData, changesDialog);
                await AddData(false);
            }
        }

        /// <summary>
        /// In edit mode the row with the same UniqueID is replaced, and blank fields are refilled
        /// first from the old row and then from _editSnapshot. Outside edit mode the user is asked
        /// whether to merge the new quantity into a matching row or add a separate row.
        /// </summary>
        public async Task AddInventory(InventoryVM inventoryVM)
        {
            if (tempData.IsPurchaseEdit)
            {
                var item = inventoryVM.Data.FirstOrDefault(x => x.UniqueID == inventoryVM.tempData.UniqueID);
                if (item != null)
                {
                    if (!tempData.IsNewItem)
                    {
                        if (string.IsNullOrEmpty(tempData.Item?.UID) && !string.IsNullOrEmpty(item.Item?.UID))
                        {
                            tempData.Item.UID = item.Item.UID;
                        }
                        else if (string.IsNullOrEmpty(tempData.Item?.UID) && _editSnapshot != null && !string.IsNullOrEmpty(_editSnapshot.Value.Item1))
                        {
                            tempData.Item.UID = _editSnapshot.Value.Item1;
                        }

                        if (string.IsNullOrEmpty(tempData.Item?.code) && !string.IsNullOrEmpty(item.Item?.code))
                        {
                            tempData.Item.code = item.Item.code;
                        }
                        else if (string.IsNullOrEmpty(tempData.Item?.code) && _editSnapshot != null && !string.IsNullOrEmpty(_editSnapshot.Value.Item2))
                        {
                            tempData.Item.code = _editSnapshot.Value.Item2;
                        }
                    }
                    // For example, if the user left the unit purchase price at 0 and the old row
                    // had 12.5, the new row keeps 12.5. If the old row also had 0, the snapshot's
                    // value is used.
                    if (tempData.PurchaseAmtUnit == 0 && item.PurchaseAmtUnit != 0)
                    {
                        tempData.PurchaseAmtUnit = item.PurchaseAmtUnit;
                    }
                    else if (tempData.PurchaseAmtUnit == 0 && _editSnapshot != null && _editSnapshot.Value.Item4 != 0)
                    {
                        tempData.PurchaseAmtUnit = _editSnapshot.Value.Item4;
                    }

                    if (tempData.PurchaseAmt == 0 && item.PurchaseAmt != 0)
                    {
                        tempData.PurchaseAmt = item.PurchaseAmt;
                    }
                    else if (tempData.PurchaseAmt == 0 && _editSnapshot != null && _editSnapshot.Value.Item5 != 0)
                    {
                        tempData.PurchaseAmt = _editSnapshot.Value.Item5;
                    }

                    // PurchaseTaxIncl is always taken from the snapshot when one exists, whatever
                    // the editing row holds.
                    if (_editSnapshot != null)
                    {
                        tempData.PurchaseTaxIncl = _editSnapshot.Value.Item6;
                    }

                    // The quantity is restored only when the edited quantity is zero or negative
                    // and the snapshot's quantity is positive.
                    if (tempData.PurchaseQty <= 0 && _editSnapshot != null && _editSnapshot.Value.Rest.Item2 > 0)
                    {
                        tempData.PurchaseQty = _editSnapshot.Value.Rest.Item2;
                    }

                    if (_editSnapshot != null && string.IsNullOrEmpty(tempData.InventoryMore.suppId) && !string.IsNullOrEmpty(_editSnapshot.Value.Rest.Item3))
                    {
                        tempData.InventoryMore.suppId = _editSnapshot.Value.Rest.Item3;
                        tempData.InvDataMore.SupId = _editSnapshot.Value.Rest.Item3;
                        tempData.InvDataMore.Supplier = _editSnapshot.Value.Rest.Item4;
                    }

                    if (tempData.SaleAmtPerUnit == 0 && item.SaleAmtPerUnit != 0)
                    {
                        tempData.SaleAmtPerUnit = item.SaleAmtPerUnit;
                    }
                    else if (tempData.SaleAmtPerUnit == 0 && _editSnapshot != null && _editSnapshot.Value.Item7 != 0)
                    {
                        tempData.SaleAmtPerUnit = _editSnapshot.Value.Item7;
                    }
                    _editSnapshot = null;

                    // The old row is removed and a copy is appended, so an edited row ends up last
                    // regardless of CartOrderLastToTop.
                    Data.Remove(item);
                    tempData.AllowPredictPurchaseAmount = true;
                    tempData.AllowCalcs = true;
                    tempData.AllowPredictPurchaseAmount = false;
                    tempData.AllowCalcs = false;
                    Data.Add(tempData.ShallowCopy());
                }

                inventoryVM.OnDataChanged();
            }
            else
            {
                // This search uses the same fields as the check in AddData(bool) except the batch
                // number.
                var InventoryChecking = inventoryVM.Data.FirstOrDefault(x =>
                x.Item.uidx == inventoryVM.tempData.Item.uidx
                    && x.Item.Name == inventoryVM.tempData.Item.Name
                    && x.PurchaseAmtUnit == inventoryVM.tempData.PurchaseAmtUnit
                    && x.PurchaseTax == inventoryVM.tempData.PurchaseTax
                    && x.SaleAmtPerUnit == inventoryVM.tempData.SaleAmtPerUnit &&
                    x.itemVariant.Variants.Sum(i => i.Qty) == inventoryVM.tempData.itemVariant.Variants.Sum(i => i.Qty) && x.itemVariant.Variants.Sum(i => i.Price) == inventoryVM.tempData.itemVariant.Variants.Sum(i => i.Price)
                    && x.FreeQty == inventoryVM.tempData.FreeQty);

                // On Yes the new quantity is added to the matched row; for example, 4 already
                // listed plus 3 entered gives 7. The calculation flags are switched on only around
                // the increment and off again. On No the entry is added as a separate row.
                if (await MessageBox2.GetService().ShowMD("This item is already added.\nDo you want to proceed and change the quantity?", "Change Quantity", MessageBoxButton.YesNo, MessageBoxImage.None, false, "", "", "") == MessageBoxResult.Yes)
                {
                    if (InventoryChecking != null)
                    {
                        InventoryChecking.AllowPredictPurchaseAmount = true;
                        InventoryChecking.AllowCalcs = true;
                        InventoryChecking.PurchaseQty += tempData.PurchaseQty;
                        InventoryChecking.AllowPredictPurchaseAmount = false;
                        InventoryChecking.AllowCalcs = false;
                    }
                    inventoryVM.OnDataChanged();
                }
                else
                {
                    await AddData(inventoryVM.tempData);
                }
            }
        }

        /// <summary>
        /// A copy is inserted, so later changes to tempData do not alter the listed row.
        /// CartOrderLastToTop puts it first instead of last. FocusListBoxToLastItem is invoked in
        /// both cases.
        /// </summary>
        public async Task AddData(InventoryData data)
        {
            if (InvSet.CartOrderLastToTop)
            {
                Data?.Insert(0, data.ShallowCopy());
            }
            else
                Data?.Add(data.ShallowCopy());

            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
            OnDataChanged();
            FocusListBoxToLastItem?.Invoke();
        }

        public async Task SaveEditedData()
        {
            // The check blocks only when no item is selected and the name search is also empty. A
            // typed name without a selection passes through, and AddData then checks the item name
            // itself.
            if (!tempData.ItemSelected || tempData.Item == null || string.IsNullOrEmpty(tempData.Item.uidx))
            {
                if (string.IsNullOrEmpty(tempData.NameSearch))
                {
                    MessageBox2.GetService().Alert("Please select an item to add.", "Item not selected", MessageType.Notification);
                    return;
                }
            }

            await AddData(true);
            // Edit mode and the calculation flags are cleared after the commit, so the next entry
            // starts as a new row.
            tempData.IsPurchaseEdit = false;
            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
        }
        public void RemoveData(InventoryData data)
        {
            Data.Remove(data);
            OnDataChanged();
        }
        public void MoveDataItemToIndex(InventoryData draggedItem, int dropIndex)
        {
            if (Data == null)
                return;

            // An empty list returns here because IndexOf gives -1. This matters because Math.Clamp
            // with a minimum of 0 and a maximum of -1 would throw.
            int oldIndex = Data.IndexOf(draggedItem);
            if (oldIndex < 0)
                return;

            // With 5 rows, a drop index of 9 becomes 4 and -1 becomes 0.
            int boundedIndex = Math.Clamp(dropIndex, 0, Data.Count - 1);
            if (oldIndex == boundedIndex)
                return;

            Data.Move(oldIndex, boundedIndex);
            OnDataChanged();
        }
        public void MoveDataItem(InventoryData draggedItem, InventoryData targetItem)
        {
            if (Data == null)
                return;

            int oldIndex = Data.IndexOf(draggedItem);
            if (oldIndex < 0)
                return;

            // A null target, or a target not in the list, sends the row to the end. With 4 rows,
            // dragging index 1 onto the row at index 3 calls Move(1, 3), which places it at index
            // 3 and shifts the rows between them up by one.
            int newIndex = targetItem != null ? Data.IndexOf(targetItem) : Data.Count - 1;
            if (newIndex < 0) newIndex = Data.Count - 1;

            if (oldIndex == newIndex)
                return;

            Data.Move(oldIndex, newIndex);
            OnDataChanged();
        }
    }
}
