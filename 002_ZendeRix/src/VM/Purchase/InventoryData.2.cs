using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace ZendeRix.VM.Purchase
{
    public class InventoryData : ObservableObject, IDisposable
    {
        /// <summary>
        /// True only between the OnDeserializing and OnDeserialized callbacks; while it is set, the
        /// price setters only raise notifications and the TempSelectedItem setter skips item
        /// selection, so values restored from JSON are not recomputed.
        /// </summary>
        private bool IsDeserializing;

        [OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
           IsDeserializing = true;
        }
        [OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // After a restore the line is left inert: no list selection, no recalculation and no
            // price prediction run until a setter such as PurchaseQty or PurchaseAmt turns
            // AllowCalcs back on.
            IsDeserializing = false;
            SelectFromList = false;
            AllowCalcs = false;
            AllowPredictPurchaseAmount = false;
        }
        private int _slNo;
        public int SlNo
        {
            get => _slNo;
            set
            {
                if(_slNo == value) return;
                _slNo = value;
                OnPropertyChanged(nameof(SlNo));
            }
        }

        /// <summary>
        /// Each read builds a new RelayCommand that flips BatchFlyoutOpen.
        /// </summary>
        [JsonIgnore]
        public ICommand btnOpenBatchClick
        {
            get
            {
                return new RelayCommand((x) =>
                {
                    BatchFlyoutOpen = !BatchFlyoutOpen;
                });
            }
        }
        [JsonIgnore]
        public ICommand ChangeBatch
        {
            get
            {
                // Each read builds a new command that passes the picked BatchDetails on to
                // SwitchBatch.
                return new RelayCommand<BatchDetails>(SwitchBatch);
            }
        }
        /// <summary>
        /// async void, so callers cannot await the batch switch, which
        /// PelbeVanInventoryHelper.ChangeBatch performs on this line.
        /// </summary>
        public async void SwitchBatch(BatchDetails batch)
        {
            await PelbeVanInventoryHelper.ChangeBatch(this, batch);
        }
        private bool _batchFlyoutOpen = false;
        public bool BatchFlyoutOpen
        {
            get => _batchFlyoutOpen;
            set
            {
                if (_batchFlyoutOpen == value) return;
                _batchFlyoutOpen = value;
                OnPropertyChanged(nameof(BatchFlyoutOpen));
            }
        }
        public bool ItemSelected
        {
            get
            {
               // The Item getter fills in an empty ItemsMain when none is set, so this test
               // compares against that lazily created object; IsItemSelected is the flag that the
               // selection code sets.
               return Item != null;
            }
        }
        public InventorySettings InvSet
        {
            get
            {
                // Reads the shared static inventory settings, so every line sees the same
                // instance.
                return InvetoryModel._inventorySetting;
            }
        }
        private bool _selectFromList;
        public bool SelectFromList
        {
            get
            {
                return _selectFromList;
            }
            set
            {
                if (_selectFromList == value) return;
                _selectFromList = value;
                OnPropertyChanged(nameof(SelectFromList));
            }
        }

        /// <summary>
        /// Set by OnTempSelectedItemSelected while an item is being copied in and cleared at the
        /// end; it raises no notification.
        /// </summary>
        [JsonIgnore]
        public bool IsItemLoading { get; set; }

        private ItemsMain _item;
        public ItemsMain Item
        {
            // Never returns null: the first read stores a fresh ItemsMain.
            get { return _item ??= new ItemsMain(); }
            // There is no equality check, so every assignment notifies and rebuilds the purchase
            // unit list from the new item.
            set
            {
                _item = value;
                 OnPropertyChanged(nameof(Item));
                RebuildPurchaseUnitComboItems();
            }

        }

        /// <summary>Units offered for the purchase quantity of this line.</summary>
        [JsonIgnore]
        private ObservableCollection<UoMValue> _purchaseUnitComboItems = new();

        /// <summary>
        /// Always the same collection instance; rebuilds clear it and refill it so that bindings
        /// keep their reference.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<UoMValue> PurchaseUnitComboItems => _purchaseUnitComboItems;

        /// <summary>
        /// Rebuilds the purchase unit list from the selected item's own units (when an item is selected)
        /// plus the item's available units.
        /// </summary>
        public void RebuildPurchaseUnitComboItems()
        {
            // Units come in two passes sharing one case-insensitive seen set, so the first unit
            // with a given code wins. Example: the item's UoMList has BOX (convert 12) and
            // AvailableUoMList has "box" and "NOS"; the list becomes BOX(12), NOS(1), and "box" is
            // skipped.
            _purchaseUnitComboItems.Clear();
            // Reads the field rather than Item so that a rebuild run from the constructor or a
            // setter does not store a new ItemsMain.
            var part = _item ?? new ItemsMain();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (IsItemSelected)
            {
                // The item's own conversion units are offered only once an item is selected;
                // ToList iterates a snapshot of them.
                foreach (var u in part.UoMList.ToList())
                {
                    var key = (u.ToUQC ?? "").Trim();
                    // Blank codes and codes already seen (compared after trimming, ignoring case)
                    // are dropped.
                    if (string.IsNullOrEmpty(key) || !seen.Add(key))
                        continue;
                    _purchaseUnitComboItems.Add(u);
                }
            }

            // Each available unit code becomes a 1:1 unit, so choosing it leaves the quantity
            // unconverted.
            foreach (var u in part.AvailableUoMList)
            {
                var code = (u.UQCCode ?? "").Trim();
                if (string.IsNullOrEmpty(code) || !seen.Add(code))
                    continue;
                _purchaseUnitComboItems.Add(new UoMValue
                {
                    FromUQC = code,
                    ToUQC = code,
                    Convert = 1,
                });
            }

            // The list was replaced under the bound selection, so MainUoMString is re-announced to
            // make the control pick its entry again.
            NudgePurchaseUnitComboSelection();
        }

        /// <summary>
        /// Raises a change for <see cref="MainUoMString"/> so a bound selection refreshes after the unit list changed;
        /// optionally sets the main unit first.
        /// </summary>
        public void NudgePurchaseUnitComboSelection(string? mainUom = null)
        {
            // Writes the backing field and skips OnMainUoMStringChanged, so InvDataMore.UnitOfMain
            // is not recomputed here; only the notification goes out.
            if (!string.IsNullOrWhiteSpace(mainUom))
                _MainUoMString = mainUom.Trim();
            OnPropertyChanged(nameof(MainUoMString));
        }

        /// <summary>
        /// Rebuilds the unit list and makes sure the given main unit is in it, then refreshes the selection.
        /// </summary>
        public void RefreshPurchaseUnitComboSelection(string? mainUom = null)
        {
            // The rebuild runs first because it clears the list; a main unit that is in neither
            // source is then inserted at the front as a 1:1 unit, so the combo can still show it.
            RebuildPurchaseUnitComboItems();
            if (!string.IsNullOrWhiteSpace(mainUom))
            {
                var key = mainUom.Trim();
                // The match is on the trimmed ToUQC, ignoring case, the same way
                // RebuildPurchaseUnitComboItems keys the item units.
                bool inCombo = _purchaseUnitComboItems.Any(x => string.Equals((x.ToUQC ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
                if (!inCombo)
                {
                    _purchaseUnitComboItems.Insert(0, new UoMValue
                    {
                        FromUQC = key,
                        ToUQC = key,
                        Convert = 1,
                    });
                }
            }
            NudgePurchaseUnitComboSelection(mainUom);
        }

        /// <summary>Copies each unit into a new ObservableCollection.</summary>
        private static ObservableCollection<UoMValue> CloneUoMCollection(IEnumerable<UoMValue> source)
        {
            // Used by ShallowCopy so that a copied line owns UoMValue objects separate from this
            // line's.
            var o = new ObservableCollection<UoMValue>();
            foreach (var u in source)
                o.Add(u.ShallowCopy());
            return o;
        }
        public List<ChangesInModel> ChangesInItems { get; set; } = new();
        private ItemsMain _TempSelectedItem;
        /// <summary>
        /// Assigning a different item runs OnTempSelectedItemSelected unless deserializing; its
        /// Task is not awaited, so the setter returns after that method's synchronous part.
        /// </summary>
        public ItemsMain TempSelectedItem
        {
            get { return _TempSelectedItem; }
            set
            {
                if (_TempSelectedItem == value) return;
                _TempSelectedItem = value;
                if (!IsDeserializing)
                    OnTempSelectedItemSelected();
            }

        }

        /// <summary>Set the selected item without running item-selection side effects (import / internal sync).</summary>
        public void AssignTempSelectedItemSilent(ItemsMain item)
        {
            // Writes the field directly, so no SelectFromList check, DisposeEntries, pricing or
            // DataChangedCallback runs; only the notification does.
            _TempSelectedItem = item;
            OnPropertyChanged(nameof(TempSelectedItem));
        }
        /// <summary>
        /// Runs the selection side effects. Both guards are checked before the first await, so a
        /// caller may switch SelectFromList off right after assigning TempSelectedItem without
        /// stopping a selection that is already under way.
        /// </summary>
        private async Task OnTempSelectedItemSelected()
        {
            OnPropertyChanged(nameof(TempSelectedItem));
            if (IsDeserializing) return;
            // Only searches set SelectFromList, so assigning TempSelectedItem any other way just
            // notifies.
            if (!SelectFromList) return;
            AllowCalcs = true;
            if (TempSelectedItem == null)
            {
                // A null selection turns the line back into a blank new item; Item is replaced, so
                // the purchase unit list is rebuilt.
                Item = new();
                IsNewItem = true;
                IsItemSelected = false;
                NameSearch = "";
                // Keep the typed UID when the reset comes from a lookup that found no item.
                if (!_preserveUIDSearch)
                    UIDSearch = "";
                OnPropertyChanged(nameof(AllBatches));
                return;
            }
            // DisposeEntries below resets PurchaseQty to 1, so the quantity (for example 3 from a
            // scanned "ABC*3") is saved here and put back after the item loads.
            double _qty = PurchaseQty;
            // Keep the current tax-inclusive modes instead of re-deriving them from defaults.
            var purchaseTaxIncl = PurchaseTaxIncl;
            var salesTaxInclPerUnit = SalesTaxInclPerUnit;
            var salesTaxInclPerBundle = SalesTaxInclPerBundle;
            var owTaxInclPerUnit = OWTaxInclPerUnit;
            // Clears the previous item's prices, tax and units before the new item is copied in.
            DisposeEntries();
            // Keeps the NameSearch assignment below from starting a name search for the name just
            // filled in.
            AllowSearch = false;
            IsNewItem = false;
            IsItemLoading = true;
            // Takes a copy of the catalog item so that edits on this line do not change the shared
            // list entry.
            Item = TempSelectedItem.ShallowCopy(true);
            NameSearch = Item.Name;
            PurchaseTaxIncl = purchaseTaxIncl;
            SalesTaxInclPerUnit = salesTaxInclPerUnit;
            SalesTaxInclPerBundle = salesTaxInclPerBundle;
            OWTaxInclPerUnit = owTaxInclPerUnit;
            if (AllowCalcs)
            {
                // Variants are reloaded and master prices applied only when this is not an edit of
                // an existing purchase.
                await OnItemSelected(!IsPurchaseEdit);
            }

            // Restoring the quantity through the setter also turns on price prediction and
            // recalculates quantities, purchase totals and cost for the new item.
            PurchaseQty = _qty;
            OnPurchaseChanged();
            OnSalesPerBundleChanged();
            OnSalesPerUnitChanged();
            OnPropertyChanged(nameof(AllBatches));
            AllowSearch = true;
            IsItemLoading = false;
            // Tells the host that the line content changed once the selection has settled.
            DataChangedCallback?.Invoke();
        }

        /// <summary>
        /// When false, edits to UIDSearch and NameSearch only store and notify; no search runs.
        /// </summary>
        [JsonIgnore]
        public bool AllowSearch { get; set; } = true;
        private string _UIDSearch = "";
        private string _NameSearch = "";
        private string _notes = "";
        public List<string> AllBatches
        {
            get
            {
                if (TempSelectedItem != null)
                {
                    // Lists the batch numbers of all batch-tracked search entries whose UID
                    // matches the selected item's uidx; a new list is built on every read.
                    return (from x in ItemsModel._itemList.ItemSearchList where x.IsBatch && x.UID == TempSelectedItem.uidx select x.Batch.BatchNo).ToList();
                }
                else
                {
                    // With no item selected the batch list is empty.
                    return new();
                }
            }

        }
        private bool _IsNewItem = true;
        [System.ComponentModel.DefaultValue(true)]
        public bool IsNewItem
        {
            get => _IsNewItem;
            set
            {
                if (_IsNewItem == value) return;
                _IsNewItem = value;
                  // The handler also refreshes BadgeText and BadgeBackground, which depend on this
                  // flag.
                  OnIsNewItemSet();
            }
        }
        private bool _IsUpdateItem;
        public bool IsUpdateItem
        {
            get
            {
                return _IsUpdateItem;
            }
            set
            {
                if (_IsUpdateItem == value) return;
                _IsUpdateItem = value;
                OnIsUpdateItemSet();
            }
        }
        /// <summary>
        /// The starting value comes from the access limits loaded at the time the line is created.
        /// </summary>
        private bool _showProfit = PelbevanPref._accessLimit.Inv.inventoryProf;
        public bool ShowProfit
        {
            get
            {
                return _showProfit;
            }
            set
            {
                if (_showProfit == value) return;
                _showProfit = value;
                OnPropertyChanged(nameof(ShowProfit));
            }

        }

        private void OnIsUpdateItemSet()
        {
            OnPropertyChanged(nameof(IsUpdateItem));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(BadgeBackground));
        }
        public string BadgeText
        {
            get
            {
                // NEW takes precedence over UPDATE when both flags are set.
                if (IsNewItem) return "NEW";
                if (IsUpdateItem) return "UPDATE";
                return "";
            }
        }
        public string BadgeBackground
        {
            get
            {
                if (IsNewItem) return "Orange";
                if (IsUpdateItem) return "DodgerBlue";
                return "White";
            }
        }
        public static ObservableCollection<UoMValue> LoadTempUQCValues()
        {
            var UQCValues = new ObservableCollection<UoMValue>();
            // Builds one 1:1 unit per unit code stored in the database, each added as its own
            // copy.
            foreach (var i in ItemsModel._qtyInList.UnitsInDB)
            {
                UoMValue _values = new();
                _values.ToUQC = i.UQCCode;
                _values.FromUQC = i.UQCCode;
                _values.Convert = 1;
                UQCValues.Add(_values.ShallowCopy());
            }

            return UQCValues;
        }
        private void OnIsNewItemSet()
        {
            OnPropertyChanged(nameof(IsNewItem));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(BadgeBackground));
        }


        /// <summary>Per-line details: discount, supplier, batch, units — not the full item header.</summary>
        private InvetoryModel.inventoryMoreModel _invDataMore;
        public InvetoryModel.inventoryMoreModel InvDataMore
        {
            get
            {
                // Created on first read, so callers never see null unless null is assigned through
                // the setter.
                return  _invDataMore ??= new InvetoryModel.inventoryMoreModel();
            }
            set
            {
                _invDataMore = value;
            }

        }
        private ItemsModel.more_details _inventoryMore;
        public ItemsModel.more_details InventoryMore
        {
            get { return _inventoryMore ??= new ItemsModel.more_details(); }
            set { _inventoryMore = value; }
        }
        private InvetoryModel.ItemVariant _itemvar;
        public InvetoryModel.ItemVariant itemVariant
        {
            get => _itemvar ??= new InvetoryModel.ItemVariant();
            set => _itemvar = value;
        }
        public InventoryData()
        {
            // With no item yet, only the units from an empty ItemsMain's AvailableUoMList can be
            // listed.
            RebuildPurchaseUnitComboItems();
        }

        public string TempLocationId
        {
            get => _tempLocationId;
            set
            {
                if (_tempLocationId == value) return;
                _tempLocationId = value;
                // The handler is a Task that is not awaited; it pushes the value into
                // InvDataMore.LocationId and then lets the helper react.
                OnTempLocationIdChanged();
            }
        }
        private async Task OnTempLocationIdChanged()
        {
            OnPropertyChanged(nameof(TempLocationId));
            InvDataMore.LocationId = TempLocationId;
            // The true argument marks a location change; the batch handler passes false for the
            // same helper.
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(this, true);
        }
        public string TempBatchNo
        {
            get => _tempBatchNo;
            set
            {
                if (_tempBatchNo == value) return;
                _tempBatchNo = value;
                OnTempBatchNoChanged();
            }
        }
        private async Task OnTempBatchNoChanged()
        {
            OnPropertyChanged(nameof(TempBatchNo));
            // The typed batch number goes into the current batch object before the helper is told
            // about the change.
            InvDataMore.Batch.BatchNo = TempBatchNo;
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(this, false);
        }

        /// <summary>
        /// Live typing of the UID: waits 150 ms and runs the search only if no newer keystroke arrived.
        /// </summary>
        private async Task SearchUIDDebounceAsync()
        {
            // Each keystroke cancels the previous wait. Example: typing "AB" then "C" within 150
            // ms cancels the wait for "AB", so only "ABC" is searched.
            _uidSearchCts?.Cancel();
            var cts = new CancellationTokenSource();
            _uidSearchCts = cts;
            var token = cts.Token;
            try
            {
                await Task.Delay(150, token);
                // Covers a cancellation that arrives just as the delay completes.
                token.ThrowIfCancellationRequested();
                SearchUID();
            }
            catch (OperationCanceledException) { }
        }

        public bool IsItemSelected
        {
            get => _IsItemSelected;
            set
            {
                if (_IsItemSelected == value) return;
                _IsItemSelected = value;
                OnPropertyChanged(nameof(IsItemSelected));
                // The item's own units are offered only while an item is selected, so this flag
                // has to rebuild the unit list.
                RebuildPurchaseUnitComboItems();
            }
        }

        /// <summary>One-shot: the next name search is treated as a catalog match.</summary>
        public bool SuppressItemNameSearchPopupOnce { get; set; }
        /// <summary>
        /// The token source of the newest debounced UID search; older ones are cancelled through
        /// it.
        /// </summary>
        private CancellationTokenSource? _uidSearchCts;
        /// <summary>
        /// True only while SearchUID clears a line for an unmatched code; Dispose and the
        /// null-selection path then leave UIDSearch alone.
        /// </summary>
        private bool _preserveUIDSearch;
        /// <summary>
        /// Incremented per name search; a result whose number is no longer current is discarded.
        /// </summary>
        private int _nameSearchSeq;
        private bool _ItemSearchPopup;
        private double _boxQty = 0;
        private double _FreeQty = 0;
        private bool _hasActQty;
        private bool _OpenRackLocation;
        private double _purchaseStock;
        private double _PurchaseAmt;
        private double _PurchaseAmtUnit;
        private double _cess;
        private double _DiscountPercent;
        private double _DiscountAmt;
        /// <summary>
        /// Unit means the line amount is derived from the unit price; Bundle means the unit price
        /// is derived from the line amount.
        /// </summary>
        private UpdatedTypePA LastUpdatedPurchaseType = UpdatedTypePA.Unit;
        /// <summary>
        /// Amount means the discount percent is derived from the amount; Percent means the other
        /// way round.
        /// </summary>
        private UpdatedTypePA LastUpdatedDisountType = UpdatedTypePA.Amount;
        private double _SaleAmtPerUnit;
        /// <summary>
        /// The tax-inclusive flags start from the inventory settings and the tax rates from the
        /// default tax percent.
        /// </summary>
        private bool _SalesTaxInclPerUnit = InvetoryModel._inventorySetting.SaleIncl;
        private double _SalesProfitPercentPerUnit;
        private double _SaleAmtPerBundle;
        private UpdatedTypePA LastUpdatedSalePerUnitType;
        private UpdatedTypePA LastUpdatedSalePerBundleType;
        private double _salesTax = PelbevanPref._govRules.DefaultTaxPercent;
        private bool _SalesTaxInclPerBundle = InvetoryModel._inventorySetting.SaleIncl;
        private double _SalesProfitPercentPerBundle;
        private double _SalesMRPPercent;
        private bool _InvVariantView;
        private bool _owtaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
        private double _WholeSaleAmtPerUnit;
        private double _OnlineAmtPerUnit;
        private double _MRP;
        private bool _BtnQty = false;
        private double _PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
        private bool _PurchaseTaxIncl = InvetoryModel._inventorySetting.PurchaseIncl;
        [JsonIgnore]
        public IEnumerable<ZendeRix.Models.ItemsSearchLibrary> ListNameSearch { get; set; }
        private string _tempLocationId = "";
        private string _tempBatchNo = "";
        /// <summary>When false, skip qty/cost/sales recalc — use when batch info changes before stock/qty are set (e.g. Receipt).</summary>
        private bool _allowcalc = true;
        /// <summary>
        /// A fresh 32-character hex GUID per line, replaced again on every Dispose.
        /// </summary>
        private string _UniqueID = System.Guid.NewGuid().ToString("N"), _measureMent = "";
        /// <summary>
        /// Main unit code; NOS is the fallback wherever no unit is known.
        /// </summary>
        private string _MainUoMString = "NOS";
        /// <summary>
        /// The conversion factor last multiplied into PurchaseAmtUnit, kept so it can be divided
        /// back out. Example: unit price 10 per NOS, switch to BOX of 12, price 120 and this is 12;
        /// back to NOS gives 120 / 12 = 10 and this returns to 1.
        /// </summary>
        private double PrevUoMConvert = 1;
        private string _FreeUoMString = "NOS";
        /// <summary>
        /// Free quantity units start as a single NOS entry until RebuildFreeQtyUnitItems derives
        /// them from the main unit.
        /// </summary>
        [JsonIgnore]
        private ObservableCollection<UoMValue> _freeQtyUnitItems = new()
        {
            new UoMValue { FromUQC = "NOS", ToUQC = "NOS", Convert = 1 }
        };
        /// <summary>
        /// Price per base unit used by PredictPurchaseAmount; OnPurchaseChanged sets it to
        /// PurchaseAmtUnit / UoMConvert.
        /// </summary>
        public double OldPurchasePrice { get; set; }
        /// <summary>
        /// One-shot permission for PredictPurchaseAmount; OnPurchaseChanged turns it off again
        /// after every run.
        /// </summary>
        public bool AllowPredictPurchaseAmount { get; set; }
        private double _PurchaseQty = 1;
        /// <summary>
        /// Text behind PurchaseQtyString, kept beside the number so partial input survives.
        /// </summary>
        private string _purchaseQtyString = "1";
        private double _actQty = 1;
        public bool CanChangeItemInFuture { get; set; } = false;
        public bool IsPurchaseEdit 
        { 
            get => _IsPurchaseEdit; 
            set 
            { 
                if(_IsPurchaseEdit == value) return;
                _IsPurchaseEdit = value;
                OnPropertyChanged(nameof(IsPurchaseEdit));
            }
        }
        /// <summary>
        /// When set, the next CalculateCost first backs this line's earlier quantity out of
        /// PrevCost and then clears the flag.
        /// </summary>
        public bool CalcPrevCost { get; set; }
        public bool AllowCalcs
        {
            get => _allowcalc;
            set
            {
                if (_allowcalc == value) return;
                _allowcalc = value;
                OnPropertyChanged(nameof(AllowCalcs));
            }
        }
        public string UniqueID
        {
            get => _UniqueID;
            set
            {
                if (_UniqueID == value) return;
                // The setter raises no change notification.
                _UniqueID = value;
            }
        }
        public string Quantityin
        {
            get => _measureMent;
            set
            {
                if (_measureMent == value) return;
                _measureMent = value;
                OnPropertyChanged(nameof(Quantityin));
            }
        }
        /// <summary>
        /// The three PrevOnEdit values describe the line as it stood before an edit; a
        /// PrevOnEditQty above zero switches CalculateCost to the weighted average.
        /// </summary>
        public double PrevOnEditPriceAfterDiscPerUnit { get; set; }
        public double PrevOnEditStock { get; set; }
        public double PrevOnEditQty { get; set; }
        private double _prevCost;
        public double PrevCost
        {
            get => _prevCost;
            set
            {
                if (_prevCost == value) return;
                _prevCost = value;
                OnPropertyChanged(nameof(PrevCost));
            }
        }
        /// <summary>
        /// Stock count that CalculateCost treats as including this line's earlier quantity.
        /// </summary>
        public double CurrentStock { get; set; }
        private double _CostAdjust;
        public double CostAdjust
        {
            get => _CostAdjust; set
            {
                if (_CostAdjust == value) return;
                _CostAdjust = value;
                // CalculateCost also raises the CostAdjust notification and adds the adjustment to
                // the averaged cost.
                CalculateCost();
            }
        }
        private double _cost;
        public double Cost
        {
            get => _cost;
            set
            {
                if (_cost == value) return;
                _cost = value;
                OnPropertyChanged(nameof(Cost));
            }
        }
        /// <summary>
        /// Unit price after discount plus the line's purchase tax spread over its base-unit
        /// quantity.
        /// </summary>
        public double CostWithTaxAmt => PriceAfterDiscPerUnit + PurchaseTaxAmt / LeastQty;
        public void CalculateCost()
        {
            OnPropertyChanged(nameof(CostAdjust));
            double newCost = 0;
            // A line with no earlier quantity takes the unit price after discount as its cost.
            if (PrevOnEditQty <= 0)
            {
                Cost = PriceAfterDiscPerUnit;
            }
            else
            {
                // Stock without this line's earlier quantity. Example: CurrentStock 50 and
                // PrevOnEditQty 10 give 40.
                double curQty = CurrentStock - PrevOnEditQty;
                if (CalcPrevCost)
                {
                    // Uses the values recorded when the edit began; because the flag is cleared,
                    // later recalculations use the weighted average branch.
                    PrevCost = (PrevCost * (PrevOnEditStock - PrevOnEditQty) - (PrevOnEditPriceAfterDiscPerUnit * PrevOnEditQty));
                    CalcPrevCost = false;
                    newCost = PrevCost;
                }
                else
                {
                    // Seed running cost from the item's cost when no previous cost is known
                    if (PrevCost == 0 && Item?.cost > 0)
                        PrevCost = Item.cost;
                    // No previous cost: take unit price after discount
                    if (PrevCost == 0)
                    {
                        newCost = PriceAfterDiscPerUnit;
                    }
                    else
                    {
                        // Weighted average over the stock before this line plus the line's units
                        double sumQty = curQty + LeastQty;
                        // Example: curQty 40 at PrevCost 8 and 20 new units at 10 give (40 × 8 +
                        // 10 × 20) / 60 ≈ 8.67; when the quantities sum to nearly zero, the unit
                        // price is used.
                        if (Math.Abs(sumQty) > 1e-6)
                            newCost = (curQty * PrevCost + PriceAfterDiscPerUnit * LeastQty) / sumQty;
                        else
                            newCost = PriceAfterDiscPerUnit;
                    }
                }

                // A zero or negative result falls back to the unit price after discount whenever
                // that price is positive.
                if (newCost <= 0 && PriceAfterDiscPerUnit > 0)
                    newCost = PriceAfterDiscPerUnit;
                Cost = newCost + CostAdjust;
            }
            OnPropertyChanged(nameof(Cost));OnPropertyChanged(nameof(CostWithTaxAmt));
        }
        public async Task OnItemSelected(bool reloadVariants, bool applyMasterPricing = false)
        {
            // Closes the search popup and marks the item selected, which also rebuilds the unit
            // list with the item's own units.
            ItemSearchPopup = false;
            IsItemSelected = true;
            InvDataMore.IsSale = Item.AllowSales;
            OnPropertyChanged(nameof(Item));
            OnPropertyChanged(nameof(IsNewItem));
            // LoadVariant runs only for an item that has a UID and when variants are to be
            // reloaded; the non-short-circuit & evaluates both sides.
            if (Item.UID != null&reloadVariants)
                await PelbeVanInventoryHelper.LoadVariant(this);
            if (itemVariant != null && Item != null)
                itemVariant.DefaultBarcode = Item.code ?? "";
            // The setting is applied first and then forced to inclusive for items sold
            // tax-inclusive; the setter converts SaleAmtPerUnit on each flip.
            SalesTaxInclPerUnit = InvetoryModel._inventorySetting.SaleIncl;
            if (Item.SPInclTax == true)
            {
                SalesTaxInclPerUnit = true;
            }
            InvDataMore.IncTax = Item.BPInclTax;
            // Master pricing applies when not editing a purchase or when the caller asks for it;
            // otherwise the edited line's own purchase values stay.
            bool applyPricing = !IsPurchaseEdit | applyMasterPricing;
            if (applyPricing)
            {
                PurchaseTaxIncl = InvetoryModel._inventorySetting.PurchaseIncl;
                if (Item.BPInclTax == true)
                {
                    PurchaseTaxIncl = true;
                }
                OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
                // Uses the item's separate purchase tax when PurchaseTaxDiff is set, otherwise its
                // VAT.
                PurchaseTax = Item.moredetails.PurchaseTaxDiff ? Item.moredetails.PurchaseTax : Item.VAT;
                SalesTax = Item.VAT;
                InvDataMore.Supplier = Item.Supplier;
                cess = Item.moredetails.moreDetials.Cess;
                // The tax-inclusive buying price is rounded to six decimals, and the same value
                // becomes OldPurchasePrice for later predictions.
                PurchaseAmtUnit = (PurchaseTaxIncl == true) ? Math.Round(Item.BuyingPriceWtax, 6) : Item.BuyingPrice;
                OldPurchasePrice = (PurchaseTaxIncl == true) ? Math.Round(Item.BuyingPriceWtax, 6) : Item.BuyingPrice;
            }
            else
            {
                OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
            }
            MRP = Item.MRP;
            if (applyPricing)
            {
                // The stored selling price is taken in the same tax mode as the per-unit sale
                // flag.
                SaleAmtPerUnit = SalesTaxInclPerUnit ? Item.SellingPriceWtax : Item.SellingPrice;
            }
            if (applyPricing)
            {
                string mainUom = string.IsNullOrWhiteSpace(Item.Quantityin) ? "NOS" : Item.Quantityin.Trim();
                // Setting MainUoMString to the same value must still run OnMainUoMStringChanged,
                // or the unit of main is never refreshed from this item's units.
                if (_MainUoMString == mainUom)
                    OnMainUoMStringChanged();
                else
                    MainUoMString = mainUom;
            }
            // Both flags end up false; the wholesale and online prices are then taken from the
            // tax-exclusive SellingPrice1/SellingPrice2, rounded to two places, overwriting any
            // conversion the flag flips did.
            SalesTaxInclPerBundle = false;

            OWTaxInclPerUnit = false;
            OnlineAmtPerUnit = System.Math.Round(OWTaxInclPerUnit ? Item.SellingPriceWtax1 : Item.SellingPrice1, 2);
            WholeSaleAmtPerUnit = System.Math.Round(OWTaxInclPerUnit ? Item.SellingPriceWtax2 : Item.SellingPrice2, 2);
            // Hooks the current batch so that later expiry edits move the reminder date, then
            // computes it once for the existing expiry.
            SubscribeBatchExpChanged();
            RecalcReminderDateFromExp(InvDataMore.Batch.Exp);
            OnQtyChanged();
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            // Seeds the running cost from the item master before the final cost calculation.
            PrevCost = Item.cost;
            CalculateCost();
        }

        /// <summary>
        /// The batch whose PropertyChanged this line is subscribed to, so the handler can be
        /// detached when the batch object changes.
        /// </summary>
        private BatchDetails? _subscribedBatch;
        /// <summary>
        /// Listens to the current batch once so the reminder date is recalculated whenever the expiry changes.
        /// </summary>
        private void SubscribeBatchExpChanged()
        {
            // Returns early if there is no batch or it is already hooked, so at most one handler
            // stays attached.
            var batch = InvDataMore?.Batch;
            if (batch == null || ReferenceEquals(batch, _subscribedBatch)) return;
            if (_subscribedBatch != null)
                _subscribedBatch.PropertyChanged -= OnBatchPropertyChanged;
            _subscribedBatch = batch;
            _subscribedBatch.PropertyChanged += OnBatchPropertyChanged;
        }

        private void OnBatchPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only expiry changes matter; other batch properties are ignored.
            if (e.PropertyName == nameof(BatchDetails.Exp))
                RecalcReminderDateFromExp(InvDataMore?.Batch?.Exp);
        }

        /// <summary>
        /// Expiry alert date = Exp minus (ReminderDays * unit). Unit from the item's reminder unit
        /// (WW=weeks, MM=thirty-day months, yy=365-day years; default days).
        /// </summary>
        private void RecalcReminderDateFromExp(DateTime? exp)
        {
            // Nothing happens without stock details or with a non-positive ReminderDays; an
            // existing ReminderDate is then left as it is.
            if (Item?.moredetails?.StockDetails == null) return;
            int days = Item.moredetails.StockDetails.ReminderDays;
            if (days <= 0) return;
            if (exp == null)
            {
                // No expiry yet — clear any previously computed alert date.
                InvDataMore.Batch.ReminderDate = null;
                return;
            }

            // Unit codes match case-sensitively. Example: ReminderDays 2 with "WW" is 14 days
            // before expiry, "MM" is 60, "yy" is 730, and any other code is 2.
            int offsetDays = Item.moredetails.StockDetails.ReminderUnit switch
            {
                "WW" => days * 7,
                "MM" => days * 30,
                "yy" => days * 365,
                _ => days,
            };

            InvDataMore.Batch.ReminderDate = exp.Value.AddDays(-offsetDays);
        }

        // Searches
        private bool _IsItemSelected;
        private bool _IsPurchaseEdit;
        public string UIDSearch
        {
            get => _UIDSearch;
            set
            {
                // Each real change is mirrored into the variant barcode and, while searching is
                // allowed, starts the debounced search, which is not awaited.
                if (_UIDSearch == value) return;
                _UIDSearch = value;
                OnPropertyChanged(nameof(UIDSearch));
                // Mirror live keystrokes into the variant's default barcode.
                if (itemVariant != null)
                    itemVariant.DefaultBarcode = value;
                if (AllowSearch)
                    SearchUIDDebounceAsync();
            }
        }

        public void SearchUID()
        {
            // An empty code resets the whole line through Dispose.
            if (string.IsNullOrEmpty(UIDSearch))
            {
                Dispose();
                return;
            }
            string SearKeyValue = PelbeVanDb.MEs(UIDSearch);
            string  Qty = "1";

            // A "*" separates a quantity: "ABC*3" searches ABC with quantity 3; "ABC*" leaves an
            // empty quantity, which becomes 1.
            if (SearKeyValue.Contains("*"))
            {
                string searchKey = SearKeyValue.Split('*')[0];
                if (SearKeyValue.Split('*').Length > 1)
                    Qty = SearKeyValue.Split('*')[1];
                SearKeyValue = searchKey;
            }

            var _qty = string.IsNullOrWhiteSpace(Qty) ? 1d : ZendeRixHelper.ToDouble(Qty);
            // The quantity is applied before the lookup; OnTempSelectedItemSelected saves and
            // restores it across the item load.
            PurchaseQty = _qty;

            if (SearKeyValue.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix))
            {
                // Replace removes every occurrence of the central prefix, not only the leading
                // one.
                SearKeyValue = SearKeyValue.Replace(PelbevanPref._orgRules.CentralBarcodePrefix, "");
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                // An 11-character "$" code keeps characters 1 to 5; a leading zero is dropped and
                // the rest is parsed as an integer. Example: "$0012300000" gives "00123", then
                // "0123", then "123".
                var Actualvalue = SearKeyValue.Substring(1, 5);
                if (Actualvalue.StartsWith("0"))
                    Actualvalue = ZendeRixHelper.ConvertToInt(Actualvalue.Substring(1)).ToString();
                SearKeyValue = Actualvalue;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                // The 10-character form works the same way on characters 1 to 4.
                var Actualvalue = SearKeyValue.Substring(1, 4);
                if (Actualvalue.StartsWith("0"))
                    Actualvalue = ZendeRixHelper.ConvertToInt(Actualvalue.Substring(1)).ToString();
                SearKeyValue = Actualvalue;
            }

            // Only active, non-child goods qualify: services, rentals, subscriptions and packages
            // are excluded.
            var searchResult =  ItemsModel._itemList.ItemList.Where
                 (x => !x.moredetails.isChild
            && !ItemsTypeHelper.IsServiceType(x.porc)
            && x.porc != ItemsType.Rental
            && x.porc != ItemsType.Subscription
            && !x.IsDisable
            && !(x.porc == ItemsType.package));

            if (searchResult == null) return; //systems start

            // An empty list (items not loaded yet) leaves the line untouched.
            if (searchResult.Count() == 0) return; // Items not loaded
            // Lets the TempSelectedItem assignment below run the full selection.
            SelectFromList = true;
            var find = searchResult.Where(x => x.uidx == SearKeyValue);
            // Matches are tried in order: exact uidx, then code ignoring case, then CentralSyncId
            // ignoring case; the first hit in each is taken.
            if (find.Any())
            {
                SuppressItemNameSearchPopupOnce = true;
                TempSelectedItem = find.First();
            }
            else if (searchResult.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).Any())
            {
                SuppressItemNameSearchPopupOnce = true;
                TempSelectedItem = searchResult.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).First();
            }
            else if (searchResult.Where(x => x.moredetails.CentralSyncId.ToUpper() == SearKeyValue.ToUpper()).Any())
            {
                SuppressItemNameSearchPopupOnce = true;
                TempSelectedItem = searchResult.Where(x => x.moredetails.CentralSyncId.ToUpper() == SearKeyValue.ToUpper()).First();
            }
            // No catalog item: clear the item fields but keep the typed UID.
            else
            {
                var uidForNoMatch = _UIDSearch;
                // Everything up to the reset of the flag clears item data without emptying the
                // typed code.
                _preserveUIDSearch = true;
                SelectFromList = false;
                DisposeEntries();
                TempSelectedItem  = null;
                IsNewItem = true;
                IsItemSelected = false;
                // Stops the NameSearch reset from starting a name search.
                AllowSearch = false;
                NameSearch = "";
                _preserveUIDSearch = false;
                // If anything emptied the code anyway, the typed text goes back into the field,
                // bypassing the setter so that no new search starts.
                if (string.IsNullOrEmpty(_UIDSearch) && !string.IsNullOrEmpty(uidForNoMatch))
                {
                    _UIDSearch = uidForNoMatch;
                    OnPropertyChanged(nameof(UIDSearch));
                }
                AllowSearch = true; // User can modify the item
                return;
            }
             // Switched off after a match so that later TempSelectedItem changes do not rerun
             // selection; the selection already started has passed its check.
             SelectFromList = false;
        }
        public async Task CheckNameSearch(InventoryVM VM)
        {
            // Only for a line with no selected item whose name matches no catalog item exactly.
            if (!IsItemSelected && (ItemsModel._itemList.ItemList.Where(x => x.Name == NameSearch)).Count() == 0)
            {
                // Gathers the UID, or else the typed code, of every line in VM.Data, so the helper
                // can see which codes are already in use.
                var Existing = VM.Data?.Select(x => x.Item?.UID ?? x.UIDSearch).Where(u => !string.IsNullOrEmpty(u));
                await PelbeVanInventoryHelper.AddNewItem(this, Existing);
            }
        }

        public string NameSearch
        {
            get
            {
                return _NameSearch;
            }
            set
            {
                if (_NameSearch == value) return;
                _NameSearch = value;
                OnNameSearchChanged();

            }
        }
        /// <summary>Same as the <see cref="NameSearch"/> setter's follow-up, for direct writes to the field.</summary>
        public void OnNameSearchChanged()
        {
            // Copies the typed name onto the line's item and, while searching is allowed, starts a
            // name search that is not awaited.
            OnPropertyChanged(nameof(NameSearch));
            (Item ??= new ItemsMain()).Name = NameSearch;
            if (AllowSearch)
                SearchNameAsync();

        }

        /// <summary>Custom live search supplied by a host instead of the default item search.</summary>
        [JsonIgnore]
        public Func<Task>? OverrideNameSearchAsync { get; set; }

        /// <summary>Replace the name search suggestions with a host-provided list.</summary>
        public void UpdateListNameSearch(IEnumerable<ItemsSearchLibrary> list)
        {
            // Replaces the suggestions as a whole and notifies; the popup state is left alone.
            ListNameSearch = list;
            OnPropertyChanged(nameof(ListNameSearch));
        }

        private async void SearchNameAsync()
        {
            // A host-supplied search replaces all the default logic, including the clearing on
            // empty text.
            if (OverrideNameSearchAsync != null)
            {
                await OverrideNameSearchAsync();
                return;
            }
            // Empty text resets the whole line, as an empty UID does.
            if(string.IsNullOrEmpty(NameSearch))
            {
                Dispose();
                return;
            }

            // Interlocked keeps the numbering correct; a search that finishes after a newer one
            // started is dropped at the check after the await.
            int seq = Interlocked.Increment(ref _nameSearchSeq);

            string SearKeyValue = PelbeVanDb.MEs(NameSearch);

            if (SearKeyValue.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix))
            {
                // Unlike SearchUID, only the leading prefix is cut off.
                SearKeyValue = SearKeyValue.Substring(PelbevanPref._orgRules.CentralBarcodePrefix.Length);
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                var Actualvalue = SearKeyValue.Substring(1, 5);
                if (Actualvalue.StartsWith("0"))
                    Actualvalue = ZendeRixHelper.ConvertToInt(Actualvalue.Substring(1)).ToString();
                SearKeyValue = Actualvalue;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                var Actualvalue = SearKeyValue.Substring(1, 4);
                if (Actualvalue.StartsWith("0"))
                    Actualvalue = ZendeRixHelper.ConvertToInt(Actualvalue.Substring(1)).ToString();
                SearKeyValue = Actualvalue;
            }

            var all = await PelbeVanItemHelper.SearchItemsMain(SearKeyValue, ItemsType.goods,
                true, true, true, true, true, true, false);

            // Example: searches 1 ("AP") and 2 ("APP") overlap; when search 1 returns last, 1 ≠ 2
            // and its results are thrown away.
            if (seq != _nameSearchSeq) return;

            // Ordering by a bool puts false first: items whose upper-cased name the key starts
            // with come after the rest, and each group is ordered by UID.
            ListNameSearch = all.OrderBy(x => SearKeyValue.StartsWith(x.Name.ToUpper())).ThenBy(x => x.UID).ToList();
            // Any result opens the popup and enables SelectFromList, so picking a suggestion runs
            // the full selection.
            ItemSearchPopup = SelectFromList = all.Any();
            OnPropertyChanged(nameof(ListNameSearch));

          // Refreshes the NEW/UPDATE badge after the suggestions change.
          OnIsNewItemSet();
        }

        public bool ItemSearchPopup
        {
            get
            {
                return _ItemSearchPopup;
            }
            set
            {
                if (_ItemSearchPopup == value) return;
                _ItemSearchPopup = value;
                OnPropertyChanged(nameof(ItemSearchPopup));
            }
        }

        [System.ComponentModel.DefaultValue("")]
        public string Notes { get => _notes; set {
                if(_notes == value) return;
                _notes = value;
                OnPropertyChanged(nameof(Notes));
            } }


        public string MainUoMString
        {
            get { return _MainUoMString; }
            set
            {
                // Only a different code runs the handler; OnItemSelected calls the handler itself
                // when the code is unchanged.
                if (_MainUoMString == value) return;
                _MainUoMString = value;
                OnMainUoMStringChanged();
            }
        }
        public void OnMainUoMStringChanged()
        {
            OnPropertyChanged(nameof(MainUoMString));

            // The unit is looked up in order: the combo list, the item's own units when selected,
            // the available units, and finally a 1:1 unit made from the code itself.
            var pick = (MainUoMString ?? "").Trim();
            UoMValue? MainUoM = null;
            if (!string.IsNullOrEmpty(pick))
            {
                MainUoM = PurchaseUnitComboItems.FirstOrDefault(x =>
                    string.Equals((x.ToUQC ?? "").Trim(), pick, StringComparison.OrdinalIgnoreCase));
            }
            if (MainUoM == null && IsItemSelected && Item.UoMList.Any())
            {
                MainUoM = Item.UoMList.FirstOrDefault(x => string.Equals((x.ToUQC ?? "").Trim(), pick, StringComparison.OrdinalIgnoreCase));
            }
            if (MainUoM == null && Item.AvailableUoMList.Any())
            {
                MainUoM = Item.AvailableUoMList.FirstOrDefault(x => string.Equals((x.UQCCode ?? "").Trim(), pick, StringComparison.OrdinalIgnoreCase))?.UoM;
            }
            // An empty or blank code leaves the main unit null, so UoMConvert falls back to 1.
            if (MainUoM == null && !string.IsNullOrWhiteSpace(pick))
            {
                MainUoM = new UoMValue
                {
                    FromUQC = pick,
                    ToUQC = pick,
                    Convert = 1,
                };
            }

            InvDataMore.UnitOfMain = MainUoM;
            // Everything that depends on the conversion factor is then updated.
            OnUnitOfMainChanged();
        }

        public UoMValue? UnitOfMain
        {
            get
            {
                // Without a stored unit, a 1:1 unit is built from the item's Quantityin on each
                // read; it is not stored.
                if (InvDataMore.UnitOfMain != null) return InvDataMore.UnitOfMain;
                string _MNN = (Item?.Quantityin ?? "").Trim();
                return string.IsNullOrEmpty(_MNN) ? null : new UoMValue { FromUQC = _MNN, ToUQC = _MNN, Convert = 1 };
            }
        }

        public double UoMConvert
        {
            get
            {
                // With no main unit the factor is 1, so base-unit and purchase-unit quantities
                // agree.
                if (InvDataMore.UnitOfMain == null) return 1;
                return InvDataMore.UnitOfMain!.Convert;
            }
        }

        private void OnUnitOfMainChanged()
        {
            OnPropertyChanged(nameof(UnitOfMain));
            OnPropertyChanged(nameof(IsBundle));
            OnPropertyChanged(nameof(LeastQty));
            OnPropertyChanged(nameof(FreeLeastQty));
            // The free-unit list depends on the main unit, so it is rebuilt before the free unit
            // is re-picked.
            RebuildFreeQtyUnitItems();
            OnPropertyChanged(nameof(FreeQtyUnitList));
            OnFreeUoMStringChanged();
            if (InvDataMore.UnitOfMain != null && Item != null && IsBundle && AllowCalcs)
            {
                // The unit price becomes a per-bundle price. Example: 10 per NOS with BOX of 12
                // becomes 120.
                PurchaseAmtUnit *= UoMConvert;
                PrevUoMConvert = UoMConvert;
                double _price = 0;
                // The bundle sale price comes from the unit's own price, then the item's carton
                // price, then selling price × factor. Example: SellingPrice 5 and factor 12 give
                // 60.
                if (InvDataMore.UnitOfMain.Price != 0)
                {
                    _price = InvDataMore.UnitOfMain.Price;
                }
                else if (Item.SellingPriceCtn != 0)
                {
                    _price = Item.SellingPriceCtn;
                }
                else
                {
                    _price = Item.SellingPrice * UoMConvert;
                }
                SaleAmtPerBundle = _price;
                OnPropertyChanged(nameof(SaleAmtPerBundle));
            }
            else
            {
                // A non-bundle unit divides the last factor back out and resets it to 1, so
                // repeating this has no further effect.
                PurchaseAmtUnit /= PrevUoMConvert;
                PrevUoMConvert = 1;
            }
            // On new lines the amount is predicted from OldPurchasePrice for the new unit; edits
            // keep their entered amount.
            if (!IsPurchaseEdit)
            {
                AllowPredictPurchaseAmount = true;
                PredictPurchaseAmount();
            }
            OnQtyChanged();
        }

        public UoMValue? UnitOfFree
        {
            get
            {
                // A stored free unit wins; otherwise the list entry matching FreeUoMString, or
                // failing that the first entry.
                if (InvDataMore.UnitOfFree != null) return InvDataMore.UnitOfFree;
                return FreeQtyUnitList.FirstOrDefault(x => x.ToUQC == FreeUoMString) ?? FreeQtyUnitList.FirstOrDefault();
            }
        }
        public string FreeUoMString
        {
            get
            {
                // A stored code that is not in the current list reads as the list's first code.
                if (FreeQtyUnitList.Any() && !FreeQtyUnitList.Any(x=>x.ToUQC == _FreeUoMString))
                    return FreeQtyUnitList.First().ToUQC;
                return _FreeUoMString;
            }
            set
            {
                if (_FreeUoMString == value) return;
                _FreeUoMString = value;
                OnFreeUoMStringChanged();
            }
        }
        private void OnFreeUoMStringChanged()
        {
            // The stored code is first snapped to the list, then the matching unit is stored, with
            // the first entry as the fallback.
            if (!FreeQtyUnitList.Any()) return;
            if (!FreeQtyUnitList.Where(x => x.ToUQC == _FreeUoMString).Any())
                    _FreeUoMString = FreeQtyUnitList.First().ToUQC;
            if (_FreeUoMString != null)
                InvDataMore.UnitOfFree = FreeQtyUnitList.Where(x => x.ToUQC == FreeUoMString).Any() ? FreeQtyUnitList.Where(x => x.ToUQC == FreeUoMString).First() : null;
            if (InvDataMore.UnitOfFree == null)
            {
                InvDataMore.UnitOfFree = FreeQtyUnitList.Any() ? FreeQtyUnitList.First() : null;
            }
            OnPropertyChanged(nameof(FreeUoMString));
            OnPropertyChanged(nameof(UnitOfFree));
            OnPropertyChanged(nameof(IsBundle));
            OnPropertyChanged(nameof(LeastQty));
            OnPropertyChanged(nameof(TotalQtyWithFree));
        }

        /// <summary>
        /// Always the same collection instance, changed in place by RebuildFreeQtyUnitItems.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<UoMValue> FreeQtyUnitList => _freeQtyUnitItems;

        /// <summary>Free qty units are built from the main unit only: its base unit and the main unit itself.</summary>
        public void RebuildFreeQtyUnitItems()
        {
            // Example: main BOX with FromUQC NOS gives NOS(1) and BOX; a new item or a main unit
            // that is its own base gives just the main unit; no main unit gives NOS.
            var main = UnitOfMain;
            List<UoMValue> next;
            if (main == null)
            {
                next = new List<UoMValue> { new UoMValue { FromUQC = "NOS", ToUQC = "NOS", Convert = 1 } };
            }
            else if (IsNewItem || main.ToUQC == main.FromUQC)
            {
                next = new List<UoMValue> { main };
            }
            else
            {
                next = new List<UoMValue>
                {
                    new UoMValue { FromUQC = main.FromUQC, ToUQC = main.FromUQC, Convert = 1 },
                    main,
                };
            }
            // An unchanged code sequence leaves the collection untouched, so a bound selection is
            // not reset.
            bool same = _freeQtyUnitItems.Count == next.Count;
            if (same)
            {
                for (int i = 0; i < next.Count; i++)
                {
                    if (_freeQtyUnitItems[i].ToUQC != next[i].ToUQC) { same = false; break; }
                }
            }
            if (same) return;

            _freeQtyUnitItems.Clear();
            foreach (var u in next) _freeQtyUnitItems.Add(u);
        }

        public bool IsBundle
        {
            // A main unit with a factor other than 1 makes the line a bundle.
            get { return InvDataMore.UnitOfMain != null && UoMConvert != 1; }
        }

        public double PurchaseQty
        {
            get { return _PurchaseQty; }
            set
            {
                // Negative quantities are stored as 0.
                double _set = value < 0 ? 0 : value;
                if (_PurchaseQty == _set) return;
                _PurchaseQty = _set;
                double _prev;
                // The text is rewritten only when it no longer parses to the new value. Example:
                // typing "2." parses as 2, so the text stays "2." while the number is 2.
                if (!double.TryParse(_purchaseQtyString, out _prev) || Math.Abs(_prev - _set) > 1e-9)
                {
                    _purchaseQtyString = _set.ToString();
                    OnPropertyChanged(nameof(PurchaseQtyString));
                }
                OnQtyChanged();
                // A quantity change always enables calculation and a one-off price prediction.
                AllowPredictPurchaseAmount = true;
                AllowCalcs = true;
                PredictPurchaseAmount();
            }
        }

        /// <summary>
        /// Qty string so a trailing "." while typing (e.g. "2.") is preserved instead of
        /// being normalized by a double round-trip.
        /// </summary>
        [JsonIgnore]
        public string PurchaseQtyString
        {
            get => _purchaseQtyString;
            set
            {
                if (_purchaseQtyString == value) return;
                _purchaseQtyString = value;
                OnPropertyChanged(nameof(PurchaseQtyString));
                // Text that does not parse leaves PurchaseQty as it was; parsing uses the current
                // culture.
                if (double.TryParse(value, out double q))
                    PurchaseQty = q; // also parses partial "2." as 2
            }
        }

        public double ActualQty
        {
            get { return _actQty; }
            set
            {
                if (_actQty == value) return;
                _actQty = value;
                // CalcActQty derives PurchaseQty from this target.
                CalcActQty();
            }
        }
        public double LeastQty
        {
            get
            {
                // Quantity in base units. Example: 3 BOX of 12 gives 36.
                if (InvDataMore.UnitOfMain != null)
                    return PurchaseQty * UoMConvert;

                return PurchaseQty;
            }
        }

        public double BoxQty
        {
            get
            {
                return _boxQty;
            }

            set
            {
                if (_boxQty == value) return;
                _boxQty = value;
                // A non-zero BoxQty multiplies PurchaseStock into PurchaseQty. Example: 2 × 6
                // gives 12.
                CalcBoxQty();

            }
        }

        public double FreeQty
        {
            get { return _FreeQty; }
            set
            {
                if (_FreeQty == value) return;
                _FreeQty = value;
                OnQtyChanged();
            }
        }
        public bool HasFree => FreeQty > 0;
        public double FreeLeastQty
        {
            get
            {
                // Free quantity in base units using the free unit's factor. Example: 1 BOX of 12
                // gives 12.
                if (InvDataMore.UnitOfFree != null)
                    return ((InvDataMore.UnitOfFree!.Convert) * FreeQty);
                return FreeQty;
            }
        }

        public double TotalQtyWithFree { get { return (FreeLeastQty + LeastQty); } }

        public bool HasActQty
        {
            get { return _hasActQty; }
            set
            {
                if (_hasActQty == value) return;
                _hasActQty = value;
                OnPropertyChanged(nameof(HasActQty));
            }
        }
        public double PrevPurchaseQty { get; set; }
        public double PrevPurchaseCost { get; set; }
        /// <summary>
        /// Notifies every quantity-dependent value, then recalculates cost and, when HasActQty is
        /// set, ActualQty.
        /// </summary>
        public void OnQtyChanged()
        {
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(LeastQty));
            OnPropertyChanged(nameof(TotalQtyWithFree));
            OnPropertyChanged(nameof(FreeQty));
            OnPropertyChanged(nameof(PurchaseStock));
            OnPropertyChanged(nameof(HasFree));
            OnPropertyChanged(nameof(itemVariant)); OnPropertyChanged(nameof(CostPerUnit));
            OnPropertyChanged(nameof(CostWithTaxAmt));
            OnPropertyChanged(nameof(PurchaseTaxAmt));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(Quantityin));
            OnPropertyChanged(nameof(ActualQty));
            OnPropertyChanged(nameof(HasActQty));
            CalculateCost();
            CalculateStock();
        }
        private void CalcBoxQty()
        {
            OnPropertyChanged(nameof(HasActQty));
            OnPropertyChanged(nameof(BoxQty));
            OnPropertyChanged(nameof(PurchaseQty));
            if (_boxQty != 0)
            {
                PurchaseQty = _boxQty * PurchaseStock;
            }
            OnPropertyChanged(nameof(BoxQty));
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(ActualQty));
            OnPropertyChanged(nameof(PurchaseStock));
        }

        private void CalcActQty()
        {
            OnPropertyChanged(nameof(HasActQty));
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(ActualQty));

            // Written to the fields, so the setter's zero floor and price prediction are skipped.
            // Example: ActualQty 15 and PurchaseStock 12 give 3; ActualQty 10 gives −2.
            _PurchaseQty = _actQty - PurchaseStock;
            _purchaseQtyString = _PurchaseQty.ToString();
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(PurchaseQtyString));
            OnPropertyChanged(nameof(ActualQty));
            OnPropertyChanged(nameof(BoxQty));
            OnPropertyChanged(nameof(PurchaseStock));

            OnQtyChanged();
        }
        private void CalculateStock()
        {
            OnPropertyChanged(nameof(HasActQty));
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(ActualQty));
            if (HasActQty)
            {
                // Subtracting a negated quantity adds it: PurchaseStock 12 and quantity 3 give
                // ActualQty 15, written to the field only.
                _actQty = PurchaseStock - _PurchaseQty * -1;
            }
            OnPropertyChanged(nameof(PurchaseQty));
            OnPropertyChanged(nameof(ActualQty));
            OnPropertyChanged(nameof(BoxQty));
            OnPropertyChanged(nameof(PurchaseStock));

        }

        /// <summary>
        /// Apply the variant quantity from <see cref="InvetoryModel.ItemVariant.VariantsQty"/> to the purchase qty.
        /// </summary>
        public void CalcVariantQty()
        {
            // Only a positive variant quantity replaces the purchase quantity.
            if (itemVariant.VariantsQty > 0)
                PurchaseQty = itemVariant.VariantsQty;
            OnPropertyChanged(nameof(itemVariant));
        }

        public bool OpenRackLocation
        {
            get { return _OpenRackLocation; }
            set
            {
                if (_OpenRackLocation == value) return;
                _OpenRackLocation = value;
                OnPropertyChanged(nameof(OpenRackLocation));
            }
        }
        public double PurchaseStock
        {
            get { return _purchaseStock; }
            set
            {
                if (_purchaseStock == value) return;
                _purchaseStock = value;
                OnPropertyChanged(nameof(PurchaseStock));
                // With an actual-quantity target, a new stock value recomputes the purchase
                // quantity.
                if (HasActQty)
                    CalcActQty();
            }
        }
        internal void PredictPurchaseAmount()
        {
            // Both one-off permission and calculation must be on.
            if (AllowPredictPurchaseAmount && AllowCalcs)
            {
                // Example: OldPurchasePrice 10, 3 BOX of 12 gives 360; the PurchaseAmt setter then
                // marks the amount as entered, so the unit price becomes 360 / 3 = 120.
                PurchaseAmt = IsBundle ? OldPurchasePrice * UoMConvert * PurchaseQty : OldPurchasePrice * LeastQty;
                OnPurchaseChanged();
            }
        }
        public double PurchaseTax
        {
            get { return _PurchaseTax; }
            set
            {
                if (_PurchaseTax == value) return;
                _PurchaseTax = value;
                OnPurchaseTaxChanged();
            }
        }
        private void OnPurchaseTaxChanged()
        {
            // The rate is also stored on the line's item copy.
            if (Item != null)
                Item.moredetails.PurchaseTax = _PurchaseTax;
            OnPurchaseChanged();
        }
        public bool PurchaseTaxIncl
        {
            get
            {
                return _PurchaseTaxIncl;
            }
            set
            {
                if (_PurchaseTaxIncl == value) return;
                _PurchaseTaxIncl = value;
                // Switching the mode converts the entered unit price with TaxCalc or ReverseCalc
                // at PurchaseTax; the setter then marks it as entered.
                PurchaseAmtUnit = _PurchaseTaxIncl == true ? ZendeRixHelper.TaxCalc(PurchaseAmtUnit, PurchaseTax) : ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax);
                OnPurchaseChanged();
            }
        }
        public double PurchaseAmt
        {
            get
            {
                return _PurchaseAmt;
            }
            set
            {
                if (_PurchaseAmt == value) return;
                _PurchaseAmt = value;
                // During a restore only the notification goes out, so stored amounts are not
                // recomputed.
                if (IsDeserializing)
                {
                    OnPropertyChanged(nameof(PurchaseAmt));
                    return;
                }
                AllowCalcs = true;
                // The unit price will be derived from this line amount.
                LastUpdatedPurchaseType = UpdatedTypePA.Bundle;
                OnPurchaseChanged();
            }
        }
        public double PurchaseAmtUnit
        {
            get
            {
                return _PurchaseAmtUnit;
            }
            set
            {
                if (_PurchaseAmtUnit == value) return;
                _PurchaseAmtUnit = value;
                if (IsDeserializing)
                {
                    OnPropertyChanged(nameof(PurchaseAmtUnit));
                    return;
                }
                AllowCalcs = true;
                // The line amount will be derived from this unit price.
                LastUpdatedPurchaseType = UpdatedTypePA.Unit;
                OnPurchaseChanged();
            }
        }
        public double PurchaseWithoutTax
        {
            get
            {
                if (PurchaseTaxIncl == false)
                    return PurchaseAmt;
                // Example: 118 entered inclusive at 18% gives 100.
                return PurchaseAmt / (1 + (PurchaseTax / 100));
            }
        }
        public double PurchaseWithTax
        {
            get
            {
                if (PurchaseTaxIncl == false)
                    return ZendeRixHelper.TaxCalc(PurchaseAmt, PurchaseTax);
                return PurchaseAmt;
            }
        }
        public double TotalPurchaseWithTax => Math.Round(PurchaseWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        public double PurchaseTaxAmt
        {
            get
            {
                // Tax on the amount after discount. Example: 100 after discount at 18% gives 18.
                if (PurchaseTaxIncl == false)
                    return ((PriceAfterDiscWitoutTax) * PurchaseTax / 100);
                return ZendeRixHelper.TaxCalc(PriceAfterDiscWitoutTax, PurchaseTax) - PriceAfterDiscWitoutTax;
            }
        }
        /// <summary>
        /// Per-bundle values divide by PurchaseQty and per-unit values divide again by UoMConvert.
        /// Example: 360 over 3 BOX of 12 gives 120 per BOX and 10 per NOS.
        /// </summary>
        public double PurchaseWithoutTaxPerBundle => PurchaseWithoutTax / PurchaseQty;
        public double PurchaseWithTaxPerBundle => PurchaseWithTax / PurchaseQty;
        public double PurchaseTaxAmtPerBundle => PurchaseTaxAmt / PurchaseQty;
        public double PurchaseTaxAmtxPerUnit => PurchaseTaxAmtPerBundle / UoMConvert;
        public double PurchaseWithoutTaxPerUnit => PurchaseWithoutTaxPerBundle / UoMConvert;
        public double PurchaseWithTaxPerUnit => PurchaseTaxAmtxPerUnit + PurchaseWithoutTaxPerUnit;
        public double cess
        {
            get { return _cess; }
            set
            {
                if (_cess == value) return;
                _cess = value;
                // The rate is also written onto the item copy; cess adds to the sales tax rate
                // through SalesTaxCessInc.
                Item.moredetails.moreDetials.Cess = _cess;
                OnPurchaseChanged();
            }
        }
        /// <summary>
        /// Cess on the line amount after discount, excluding tax.
        /// </summary>
        public double cessAmt => ((PriceAfterDiscWitoutTax) * cess / 100);

        public void OnPurchaseChanged()
        {
            OnPropertyChanged(nameof(PurchaseTax));
            OnPropertyChanged(nameof(PurchaseTaxIncl));
            // Example: unit 10 × quantity 3 sets the amount to 30; in Bundle mode 30 / 3 sets the
            // unit to 10. Fields are written directly so the setters do not loop, and a zero
            // quantity keeps the old unit price.
            if (LastUpdatedPurchaseType == UpdatedTypePA.Unit && AllowCalcs)
                _PurchaseAmt = PurchaseAmtUnit * PurchaseQty;
            else if (LastUpdatedPurchaseType == UpdatedTypePA.Bundle && AllowCalcs)
            {
                if (PurchaseQty != 0)
                    _PurchaseAmtUnit = PurchaseAmt / PurchaseQty;
            }
            itemVariant.VariantTax = PurchaseTax;
            // Sales tax follows purchase tax unless the item has a separate purchase tax or the
            // line already carries a saved or positive sales tax.
            if (Item.moredetails.PurchaseTaxDiff == false && (InvDataMore?.SalesTaxSaved != true && !(InvDataMore?.SalesTax > 0)))
                SalesTax = PurchaseTax;
            OnPropertyChanged(nameof(PurchaseTax));
            OnPropertyChanged(nameof(PurchaseStock));
            OnPropertyChanged(nameof(itemVariant));
            OnPropertyChanged(nameof(PurchaseAmt));
            OnPropertyChanged(nameof(PurchaseAmtUnit));
            OnPropertyChanged(nameof(PurchaseTaxAmt));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(PurchaseWithoutTax));
            OnPropertyChanged(nameof(PurchaseWithTax));
            OnPropertyChanged(nameof(TotalPurchaseWithTax));
            OnPropertyChanged(nameof(PurchaseTaxAmtxPerUnit));
            OnPropertyChanged(nameof(Quantityin));

            OnPropertyChanged(nameof(PurchaseWithTaxPerBundle));
            OnPropertyChanged(nameof(PurchaseTaxAmtPerBundle));
            OnPropertyChanged(nameof(PurchaseWithoutTaxPerBundle));
            OnPropertyChanged(nameof(PurchaseWithoutTaxPerUnit));
            OnPropertyChanged(nameof(PurchaseWithTaxPerUnit));
            OnPropertyChanged(nameof(SalesTax));
            OnPropertyChanged(nameof(SalesTaxCessInc));
            InvDataMore.Taxable = PurchaseWithoutTax;
            // Extra discounts force percent mode with their combined percent.
            if (InvDataMore.ExtraDisc.Any())
            {
                InvDataMore.RefreshExtraDisc();
                LastUpdatedDisountType = UpdatedTypePA.Percent;
                DiscountPercent = InvDataMore.TotalDiscPer;
            }
            // The discount is reapplied in the mode last edited, now against the new line amount.
            if (LastUpdatedDisountType == UpdatedTypePA.Amount)
                UpdateDiscountAmt();
            else
                UpdateDiscountPercent();
            OnSalesPerUnitChanged();
            OnSalesPerBundleChanged();
            AllowPredictPurchaseAmount = false;
            // Example: 120 per BOX of 12 stores 10 per base unit.
            OldPurchasePrice = PurchaseAmtUnit / UoMConvert;

            // The finiteness check skips the update when a zero quantity makes the per-unit value
            // NaN or infinite.
            if (InvDataMore.IncTax && double.IsFinite(PurchaseWithTaxPerUnit))
            {
                InvDataMore.IncPrice = Math.Round(PurchaseWithTaxPerUnit, 6);
            }
            OnPropertyChanged(nameof(SalesTaxAmtPerUnit));
            OnPropertyChanged(nameof(SaleAmtPerUnit));
            OnPropertyChanged(nameof(CostPerUnit));
            OnPropertyChanged(nameof(TotalCostPerUnit));
            OnPropertyChanged(nameof(PurchaseNetPerPurchaseUnit));
            OnPropertyChanged(nameof(PriceAfterDiscWitoutTax));
            OnPropertyChanged(nameof(cess));
            OnPropertyChanged(nameof(cessAmt));
            CalculateCost();
        }

        public double DiscountPercent
        {
            get
            {
                return _DiscountPercent;
            }
            set
            {
                if (_DiscountPercent == value) return;
                _DiscountPercent = value;
                // The amount is derived from the percent.
                UpdateDiscountPercent();
            }
        }
        public double DiscountAmt
        {
            get { return _DiscountAmt; }
            set
            {
                if (_DiscountAmt == value) return;
                _DiscountAmt = value;
                // The percent is derived from the amount.
                UpdateDiscountAmt();
            }
        }
        public double DiscountAmtPerUnitWithoutTax
        {
            get
            {
                // The line discount spread over base units. Example: 36 over 36 units is 1 per
                // unit.
                return DiscountAmt / LeastQty;
            }
        }
        public double DiscountAmtPerBundleWithoutTax => DiscountAmtPerUnitWithoutTax * UoMConvert;
        /// <summary>
        /// Example: 10 per unit excluding tax minus a discount of 1 gives 9.
        /// </summary>
        public double PriceAfterDiscPerUnit => PurchaseWithoutTaxPerUnit - DiscountAmtPerUnitWithoutTax;
        public double PriceAfterDiscPerBundle => PriceAfterDiscPerUnit * UoMConvert;
        public double PriceAfterDiscWitoutTax => PurchaseWithoutTax - (DiscountAmt);
        public double PriceAfterDisc => ZendeRixHelper.TaxCalc(PriceAfterDiscWitoutTax, PurchaseTax);
        public double CostPerUnit => PriceAfterDiscPerUnit + PurchaseTaxAmtxPerUnit;
        /// <summary>
        /// Cost per base unit times the quantity, plus cess on the whole line.
        /// </summary>
        public double TotalCostPerUnit => (CostPerUnit * LeastQty) + cessAmt;
        public double PurchaseNetPerPurchaseUnit
        {
            get
            {
                // A zero or negative quantity reads as 0 instead of dividing.
                if (LeastQty <= 0) return 0;
                return TotalCostPerUnit / LeastQty;
            }
        }
        private void UpdateDiscountAmt()
        {
            OnPropertyChanged(nameof(DiscountAmt));
            LastUpdatedDisountType = UpdatedTypePA.Amount;
            if (_DiscountAmt != 0)
            {
                // Example: a discount of 36 on 360 excluding tax gives 10%, rounded to two places.
                _DiscountPercent = System.Math.Round((_DiscountAmt / PurchaseWithoutTax) * 100, 2);
                OnPropertyChanged(nameof(DiscountPercent));
            }
            else
            {
                _DiscountPercent = 0;
                OnPropertyChanged(nameof(DiscountPercent));
            }
            OnPropertyChanged(nameof(DiscountAmtPerUnitWithoutTax));
            OnPropertyChanged(nameof(DiscountAmtPerBundleWithoutTax));
            OnPropertyChanged(nameof(PriceAfterDiscPerUnit));
            OnPropertyChanged(nameof(PriceAfterDiscPerBundle));OnPropertyChanged(nameof(CostWithTaxAmt));
            OnPropertyChanged(nameof(PriceAfterDisc));
            OnPropertyChanged(nameof(CostPerUnit));
            OnPropertyChanged(nameof(PriceAfterDiscWitoutTax));
            OnPropertyChanged(nameof(TotalCostPerUnit));
            OnPropertyChanged(nameof(PurchaseNetPerPurchaseUnit));
            OnPropertyChanged(nameof(PurchaseTaxAmt));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(cess));
            OnPropertyChanged(nameof(cessAmt));
            CalculateCost();
        }
        private void UpdateDiscountPercent()
        {
            OnPropertyChanged(nameof(DiscountPercent));
            LastUpdatedDisountType = UpdatedTypePA.Percent;
            // Example: 10% of 360 gives 36; the amount is not rounded.
            _DiscountAmt = (PurchaseWithoutTax) * (_DiscountPercent / 100);
            OnPropertyChanged(nameof(DiscountAmt));
            OnPropertyChanged(nameof(DiscountAmtPerUnitWithoutTax));
            OnPropertyChanged(nameof(DiscountAmtPerBundleWithoutTax));

            OnPropertyChanged(nameof(PriceAfterDiscPerUnit));OnPropertyChanged(nameof(CostWithTaxAmt));
            OnPropertyChanged(nameof(PriceAfterDiscPerBundle));
            OnPropertyChanged(nameof(PriceAfterDisc));
            OnPropertyChanged(nameof(CostPerUnit));
            OnPropertyChanged(nameof(PriceAfterDiscWitoutTax));
            OnPropertyChanged(nameof(TotalCostPerUnit));
            OnPropertyChanged(nameof(PurchaseNetPerPurchaseUnit));
            OnPropertyChanged(nameof(PurchaseTaxAmt));
            OnPropertyChanged(nameof(cess));
            OnPropertyChanged(nameof(cessAmt));
            CalculateCost();
        }

        /// <summary>
        /// Reruns the purchase, both sales chains and the MRP percent in one go.
        /// </summary>
        public void InputChange()
        {
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            OnSalesPerBundleChanged();
            OnMRPPercChanged();
        }
        public double SaleAmtPerUnit
        {
            get
            {
                return _SaleAmtPerUnit;
            }
            set
            {
                if (_SaleAmtPerUnit == value) return;
                _SaleAmtPerUnit = value;
                if (IsDeserializing)
                {
                    OnPropertyChanged(nameof(SaleAmtPerUnit));
                    return;
                }
                // An entered sale price switches the per-unit side to amount mode, so the profit
                // percent is derived from it.
                OnSaleAmtChangedPerUnit();
            }
        }
        public bool SalesTaxInclPerUnit
        {
            get
            {
                return _SalesTaxInclPerUnit;
            }
            set
            {
                if (_SalesTaxInclPerUnit == value) return;
                _SalesTaxInclPerUnit = value;
                // Switching the mode converts the sale price at the tax plus cess rate.
                SaleAmtPerUnit = _SalesTaxInclPerUnit == true ? ZendeRixHelper.TaxCalc(SaleAmtPerUnit, SalesTaxCessInc) : ZendeRixHelper.ReverseCalc(SaleAmtPerUnit, SalesTaxCessInc);
                OnSalesPerUnitChanged();
            }
        }
        public double SalesProfitPercentPerUnit
        {
            get
            {
                return _SalesProfitPercentPerUnit;
            }
            set
            {
                if (_SalesProfitPercentPerUnit == value) return;
                _SalesProfitPercentPerUnit = value;
                OnProfitPercentPerUnitChanged();
            }
        }
        public double SalesWithoutTaxPerUnit
        {
            get
            {
                if (SalesTaxInclPerUnit == false)
                    return SaleAmtPerUnit;
                // Uses sales tax plus cess. Example: 119 inclusive at 18% + 1% gives 100.
                return SaleAmtPerUnit / (1 + (SalesTaxCessInc / 100));
            }
        }
        public double SalesTaxAmtPerUnit
        {
            get
            {
                if (SalesTaxInclPerUnit == false)
                    return ((SaleAmtPerUnit) * SalesTaxCessInc / 100);
                return SaleAmtPerUnit - SalesWithoutTaxPerUnit;
            }
        }
        public double SalesWithTaxPerUnit => SalesWithoutTaxPerUnit + SalesTaxAmtPerUnit;
        public double TotalSalesWithTax => Math.Round(SalesWithTaxPerUnit * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        public double SalesTax
        {
            get { return _salesTax; }
            set
            {
                if (_salesTax == value) return;
                _salesTax = value; OnSalesPerUnitChanged();
            }
        }
        /// <summary>
        /// Example: 18% tax and 1% cess give 19.
        /// </summary>
        public double SalesTaxCessInc => SalesTax + cess;

        public double SalesPriceAfterDiscWitoutTax => SalesWithoutTaxPerUnit - (DiscountAmt);
        public double SalesTaxAmount
        {
            get
            {
                if (SalesTaxInclPerUnit == false)
                    return (SalesPriceAfterDiscWitoutTax) * SalesTaxCessInc / 100;
                return ZendeRixHelper.TaxCalc(SalesPriceAfterDiscWitoutTax, SalesTaxCessInc) - SalesPriceAfterDiscWitoutTax;
            }
        }

        private void OnSalesPerUnitChanged()
        {
            OnPropertyChanged(nameof(SalesTax));
            OnPropertyChanged(nameof(SalesTaxCessInc));
            OnPropertyChanged(nameof(SalesTaxAmount));
            // The per-unit side is rederived in the mode last edited, amount or percent.
            if (LastUpdatedSalePerUnitType == UpdatedTypePA.Amount)
                OnSaleAmtChangedPerUnit();
            else
                OnProfitPercentPerUnitChanged();

            // The bundle price is the per-unit price excluding tax times the factor, taxed when
            // the bundle is inclusive. Example: 12 per unit, BOX of 12, gives 144; the setter
            // switches the bundle side to amount mode.
            var _price = IsBundle ? (SalesWithoutTaxPerUnit) * UoMConvert : SalesWithoutTaxPerUnit;
            SaleAmtPerBundle = SalesTaxInclPerBundle == true ? ZendeRixHelper.TaxCalc(_price, SalesTaxCessInc) : _price;
            OnPropertyChanged(nameof(SalesTaxInclPerUnit));

            OnPropertyChanged(nameof(SalesTaxAmount));
        }

        private void OnProfitPercentPerUnitChanged()
        {
            OnPropertyChanged(nameof(SalesTax));
            OnPropertyChanged(nameof(SalesTaxCessInc));
            OnPropertyChanged(nameof(SalesProfitPercentPerUnit));
            LastUpdatedSalePerUnitType = UpdatedTypePA.Percent;
            // Cost falls back to the unit price without tax when no discounted cost exists yet.
            double _cost = PriceAfterDiscPerUnit;
            if (_cost == 0 && PurchaseAmtUnit != 0)
            {
                _cost = PurchaseTaxIncl == true ? ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax) : PurchaseAmtUnit;
            }
            // Example: cost 10 at 20% profit gives 12, then tax is added when inclusive; zero cost
            // gives a price of 0.
            _SaleAmtPerUnit = _cost != 0 ? (_cost * (100 + _SalesProfitPercentPerUnit) / 100) : 0;
            _SaleAmtPerUnit = _SaleAmtPerUnit = SalesTaxInclPerUnit == true ? ZendeRixHelper.TaxCalc(_SaleAmtPerUnit, SalesTaxCessInc) : _SaleAmtPerUnit;
            OnPropertyChanged(nameof(itemVariant));OnPropertyChanged(nameof(SaleAmtPerUnit));
            OnPropertyChanged(nameof(SalesTaxInclPerUnit));
            OnPropertyChanged(nameof(SalesProfitPercentPerUnit));
            OnPropertyChanged(nameof(SalesWithoutTaxPerUnit));
            OnPropertyChanged(nameof(SalesTaxAmtPerUnit));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(CostWithTaxAmt));OnPropertyChanged(nameof(SalesWithTaxPerUnit));
            OnPropertyChanged(nameof(TotalSalesWithTax));
            // The per-unit profit percent is carried over to the bundle side, which is then
            // recomputed.
            _SalesProfitPercentPerBundle = _SalesProfitPercentPerUnit;
            OnProfitPercentPerBundleChanged();
        }
        private void OnSaleAmtChangedPerUnit()
        {
            OnPropertyChanged(nameof(SalesTax));
            OnPropertyChanged(nameof(SalesTaxCessInc));
            OnPropertyChanged(nameof(SalesMRPPercent));
            OnPropertyChanged(nameof(SaleAmtPerUnit));
            LastUpdatedSalePerUnitType = UpdatedTypePA.Amount;

            double _cost = PriceAfterDiscPerUnit;
            if (_cost == 0 && PurchaseAmtUnit != 0)
            {
                _cost = PurchaseTaxIncl == true ? ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax) : PurchaseAmtUnit;
            }
            if (SaleAmtPerUnit != 0 && _cost != 0)
            {
                // Example: 12 excluding tax over cost 10 gives 20%.
                _SalesProfitPercentPerUnit = ((SalesWithoutTaxPerUnit / _cost) - 1) * 100;
                // With no MRP the sale price becomes the MRP; the percent setter then recalculates
                // MRP from it.
                MRP = MRP > 0 ? MRP : SaleAmtPerUnit;
                SalesMRPPercent = MRP > 0 ? (((MRP - SaleAmtPerUnit) / (SaleAmtPerUnit)) * 100) : 0;
                OnPropertyChanged(nameof(SalesProfitPercentPerUnit));
            }
            OnPropertyChanged(nameof(SaleAmtPerUnit));
            OnPropertyChanged(nameof(SalesTaxInclPerUnit));
            OnPropertyChanged(nameof(SalesWithoutTaxPerUnit));
            OnPropertyChanged(nameof(SalesPriceAfterDiscWitoutTax));
            OnPropertyChanged(nameof(SalesTaxAmtPerUnit));OnPropertyChanged(nameof(itemVariant));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(CostWithTaxAmt));OnPropertyChanged(nameof(SalesWithTaxPerUnit));
            OnPropertyChanged(nameof(TotalSalesWithTax));
            OnPropertyChanged(nameof(SalesMRPPercent));
            _SalesProfitPercentPerBundle = _SalesProfitPercentPerUnit;
            OnProfitPercentPerBundleChanged();
        }
        public double SaleAmtPerBundle
        {
            get
            {
                return _SaleAmtPerBundle;
            }
            set
            {
                if (_SaleAmtPerBundle == value) return;
                _SaleAmtPerBundle = value;
                // An entered bundle price switches that side to amount mode.
                OnSaleAmtChangedPerBundle();
            }
        }
        public bool SalesTaxInclPerBundle
        {
            get
            {
                return _SalesTaxInclPerBundle;
            }
            set
            {
                if (_SalesTaxInclPerBundle == value) return;
                _SalesTaxInclPerBundle = value;
                // Switching the mode converts the bundle price at the tax plus cess rate.
                SaleAmtPerBundle = _SalesTaxInclPerBundle == true ? ZendeRixHelper.TaxCalc(SaleAmtPerBundle, SalesTaxCessInc) : ZendeRixHelper.ReverseCalc(SaleAmtPerBundle, SalesTaxCessInc);

                OnSalesPerBundleChanged();
            }
        }

        /// <summary>
        /// Gross profit is measured against the sale price excluding tax, net profit against the
        /// bundle cost after discount.
        /// </summary>
        public double GrossProfitPerc => (unitProfitAmt / SalesWithoutTaxPerUnit) * 100;
        public double NetProfitPerc => (unitProfitAmt / (PriceAfterDiscPerUnit * UoMConvert)) * 100;
        public double SalesProfitPercentPerBundle
        {
            get
            {
                return _SalesProfitPercentPerBundle;
            }
            set
            {
                if (_SalesProfitPercentPerBundle == value) return;
                _SalesProfitPercentPerBundle = value;
                OnProfitPercentPerBundleChanged();
            }
        }

        /// <summary>
        /// Example: sale 12 minus cost 10 gives 2, rounded to the currency's decimals.
        /// </summary>
        public double unitProfitAmt => Math.Round(SalesWithoutTaxPerUnit - (PriceAfterDiscPerUnit), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        /// <summary>
        /// Profit per unit times the purchase quantity, rounded to four places.
        /// </summary>
        public double TotalSalesProfitBundle => Math.Round(unitProfitAmt * PurchaseQty, 4);
        public double SalesMRPPercent
        {
            get { return _SalesMRPPercent; }
            set { if (_SalesMRPPercent == value) return; _SalesMRPPercent = value; OnMRPChanged(); }
        }
        public double SalesWithoutTaxPerBundle
        {
            get
            {
                if (SalesTaxInclPerBundle == false)
                    return SaleAmtPerBundle;
                return SaleAmtPerBundle / (1 + (SalesTaxCessInc / 100));
            }
        }

        public bool InvVariantView
        {
            get
            {
                return _InvVariantView;
            }
            set
            {
                if (_InvVariantView == value) return;
                _InvVariantView = value;
                OnPropertyChanged(nameof(InvVariantView));

            }
        }

        public double SalesTaxAmtPerBundle
        {
            get
            {
                if (SalesTaxInclPerBundle == false)
                    return ((SaleAmtPerBundle) * SalesTax / 100);
                return SaleAmtPerBundle - SalesWithoutTaxPerBundle;
            }
        }
        public double SalesWithTaxPerBundle => SalesWithoutTaxPerBundle + SalesTaxAmtPerBundle;
        public double TotalSalesWithTaxPerBundle => Math.Round(SalesWithTaxPerBundle * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        public bool OWTaxInclPerUnit
        {
            get
            {
                return _owtaxInclPerUnit;
            }
            set
            {
                if (_owtaxInclPerUnit == value) return;
                _owtaxInclPerUnit = value;
                // Switching the mode converts both the wholesale and the online price and rounds
                // each to two places.
                WholeSaleAmtPerUnit = _owtaxInclPerUnit == true ? System.Math.Round(ZendeRixHelper.TaxCalc(WholeSaleAmtPerUnit, SalesTaxCessInc), 2) : System.Math.Round(ZendeRixHelper.ReverseCalc(WholeSaleAmtPerUnit, PurchaseTax), 2);
                OnlineAmtPerUnit = _owtaxInclPerUnit == true ? System.Math.Round(ZendeRixHelper.TaxCalc(OnlineAmtPerUnit, SalesTaxCessInc), 2) : System.Math.Round(ZendeRixHelper.ReverseCalc(OnlineAmtPerUnit, PurchaseTax), 2);
                OnOWAmtChangedPerUnit();
            }
        }
        public double WholeSaleAmtPerUnit
        {
            get
            {
                return _WholeSaleAmtPerUnit;
            }
            set
            {
                if (_WholeSaleAmtPerUnit == value) return;
                _WholeSaleAmtPerUnit = value;
                OnOWAmtChangedPerUnit();
            }
        }

        public double OnlineAmtPerUnit
        {
            get
            {
                return _OnlineAmtPerUnit;
            }
            set
            {
                if (_OnlineAmtPerUnit == value) return;
                _OnlineAmtPerUnit = value;
                OnOWAmtChangedPerUnit();
            }
        }
        public double WPWithoutPerUnit
        {
            get
            {
                if (OWTaxInclPerUnit == false)
                    return WholeSaleAmtPerUnit;
                // Removes the tax plus cess rate from an inclusive wholesale price, as the online
                // getter below does for its price.
                return WholeSaleAmtPerUnit / (1 + (SalesTaxCessInc / 100));
            }
        }
        public double OPWithoutPerUnit
        {
            get
            {
                if (OWTaxInclPerUnit == false)
                    return OnlineAmtPerUnit;
                return OnlineAmtPerUnit / (1 + (SalesTaxCessInc / 100));
            }
        }
        public double WPPerUnitTaxAmt => WPWithoutPerUnit * (SalesTaxCessInc / 100);
        public double OPPerUnitTaxAmt => OPWithoutPerUnit * (SalesTaxCessInc / 100);
        public double WPWithPerUnit => WPWithoutPerUnit + WPPerUnitTaxAmt;
        public double OPWithPerUnit => OPWithoutPerUnit + OPPerUnitTaxAmt;
        public double WPWithPerUnitTotal => Math.Round((WPWithPerUnit * LeastQty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        public double OPWithPerUnitTotal => Math.Round(OPWithPerUnit * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        private void OnSalesPerBundleChanged()
        {
            // The bundle side is rederived in the mode last edited on it.
            if (LastUpdatedSalePerBundleType == UpdatedTypePA.Amount)
                OnSaleAmtChangedPerBundle();
            else
                OnProfitPercentPerBundleChanged();
        }

        private void OnOWAmtChangedPerUnit()
        {
            OnPropertyChanged(nameof(OWTaxInclPerUnit));
            OnPropertyChanged(nameof(WholeSaleAmtPerUnit));
            OnPropertyChanged(nameof(OnlineAmtPerUnit));
            OnPropertyChanged(nameof(WPWithoutPerUnit));
            OnPropertyChanged(nameof(OPWithoutPerUnit));
            OnPropertyChanged(nameof(WPPerUnitTaxAmt));
            OnPropertyChanged(nameof(OPPerUnitTaxAmt));
            OnPropertyChanged(nameof(WPWithPerUnit));
            OnPropertyChanged(nameof(OPWithPerUnit));
            OnPropertyChanged(nameof(WPWithPerUnitTotal));
            OnPropertyChanged(nameof(OPWithPerUnitTotal));
        }
        private void OnMRPChanged()
        {
            OnPropertyChanged(nameof(MRP));
            // A positive percent rebuilds MRP from the sale price. Example: 12 at 25% gives 15;
            // the field is written directly, so the percent is not recomputed.
            _MRP = SalesMRPPercent > 0 ? (((SalesMRPPercent * SaleAmtPerUnit) / 100) + (SaleAmtPerUnit)) : MRP;
            OnPropertyChanged(nameof(MRP));
        }
        private void OnMRPPercChanged()
        {
            OnPropertyChanged(nameof(SalesMRPPercent));
            // Example: MRP 15 over sale price 12 gives 25%; with no MRP the percent is 0.
            _SalesMRPPercent = MRP > 0 ? (((MRP - SaleAmtPerUnit) / (SaleAmtPerUnit)) * 100) : 0;
            OnPropertyChanged(nameof(SalesMRPPercent));
            OnPropertyChanged(nameof(MRP));
        }
        private void OnProfitPercentPerBundleChanged()
        {
            OnPropertyChanged(nameof(SaleAmtPerUnit));
            OnPropertyChanged(nameof(MRP));
            OnPropertyChanged(nameof(SalesProfitPercentPerBundle));
            OnPropertyChanged(nameof(unitProfitAmt));
            OnPropertyChanged(nameof(SalesMRPPercent));
            LastUpdatedSalePerBundleType = UpdatedTypePA.Percent;
            // Example: cost 10 × 12 per BOX at 20% gives 144, then tax is added when the bundle is
            // inclusive.
            _SaleAmtPerBundle = (PriceAfterDiscPerUnit * UoMConvert) * (100 + _SalesProfitPercentPerBundle) / 100;
            _SaleAmtPerBundle = SalesTaxInclPerBundle == true ? ZendeRixHelper.TaxCalc(_SaleAmtPerBundle, SalesTaxCessInc) : _SaleAmtPerBundle;
            OnPropertyChanged(nameof(SaleAmtPerUnit));
            OnPropertyChanged(nameof(MRP));
            OnPropertyChanged(nameof(SaleAmtPerBundle));
            OnPropertyChanged(nameof(SalesTaxInclPerUnit));
            OnPropertyChanged(nameof(SalesTaxInclPerBundle));
            OnPropertyChanged(nameof(SalesProfitPercentPerBundle));
            OnPropertyChanged(nameof(unitProfitAmt));
            OnPropertyChanged(nameof(TotalSalesProfitBundle));
            OnPropertyChanged(nameof(SalesWithoutTaxPerBundle));
            OnPropertyChanged(nameof(SalesTaxAmtPerBundle));
            OnPropertyChanged(nameof(SalesWithTaxPerBundle));
            OnPropertyChanged(nameof(TotalSalesWithTaxPerBundle));
            OnPropertyChanged(nameof(SalesMRPPercent));
            OnPropertyChanged(nameof(GrossProfitPerc));
            OnPropertyChanged(nameof(SalesTaxAmount));
            OnPropertyChanged(nameof(NetProfitPerc));
        }

        private void OnSaleAmtChangedPerBundle()
        {
            OnPropertyChanged(nameof(SaleAmtPerBundle));
            LastUpdatedSalePerBundleType = UpdatedTypePA.Amount;
            if (SaleAmtPerBundle != 0 && PriceAfterDiscPerUnit != 0 && UoMConvert != 0)
            {
                // Example: 144 over a bundle cost of 120 gives 20%; the call at the end recomputes
                // the bundle price from that percent and puts the mode back to Percent.
                _SalesProfitPercentPerBundle = ((_SaleAmtPerBundle / (PriceAfterDiscPerUnit * UoMConvert)) - 1) * 100;
                OnPropertyChanged(nameof(SalesProfitPercentPerBundle));
                OnPropertyChanged(nameof(unitProfitAmt));
            }
            OnPropertyChanged(nameof(SaleAmtPerBundle));
            OnPropertyChanged(nameof(SalesTaxInclPerBundle));
            OnPropertyChanged(nameof(SalesWithoutTaxPerBundle));
            OnPropertyChanged(nameof(unitProfitAmt));
            OnPropertyChanged(nameof(TotalSalesProfitBundle));
            OnPropertyChanged(nameof(SalesTaxAmtPerBundle));
            OnPropertyChanged(nameof(SalesWithTaxPerBundle));
            OnPropertyChanged(nameof(TotalSalesWithTaxPerBundle));
            OnProfitPercentPerBundleChanged();
        }
        public double MRP
        {
            // Read rounded to the currency's decimals; setting it derives SalesMRPPercent.
            get { return Math.Round(_MRP, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); }
            set
            {
                if (_MRP == value) return;
                _MRP = value;
                OnMRPPercChanged();
            }
        }
        public bool BtnQty
        {
            get
            {
                return _BtnQty;
            }
            set
            {
                if (_BtnQty == value) return;
                _BtnQty = value;
                OnPropertyChanged(nameof(BtnQty));
            }
        }
        public InventoryData ShallowCopy()
        {
            // The memberwise copy shares every reference, so the nested objects are replaced with
            // copies below.
            InventoryData i = (InventoryData)this.MemberwiseClone();
            i.Item = Item.ShallowCopy(true);
            i.InvDataMore = this.InvDataMore.ShallowCopy();
            i.InventoryMore = this.InventoryMore.DeepCopy(true);
            i.itemVariant = this.itemVariant == null ? new InvetoryModel.ItemVariant() : this.itemVariant.ShallowCopy();
            // The main and free units are copied after InvDataMore so the copy does not share them
            // with this line.
            i.InvDataMore.UnitOfMain = this.InvDataMore.UnitOfMain == null ? null : this.InvDataMore.UnitOfMain.ShallowCopy();
            i.InvDataMore.UnitOfFree = this.InvDataMore.UnitOfFree == null ? null : this.InvDataMore.UnitOfFree.ShallowCopy();
            // The copy gets its own unit lists built from this line's entries.
            i._purchaseUnitComboItems = CloneUoMCollection(_purchaseUnitComboItems);
            i._freeQtyUnitItems = CloneUoMCollection(_freeQtyUnitItems);
            // The copy gets its own change list.
            if (this.ChangesInItems != null)
                i.ChangesInItems = this.ChangesInItems.ToList();
            else
                i.ChangesInItems = new();
            return i;
        }
        public void Dispose()
        {
            // Resets the line for reuse rather than releasing anything; the new UniqueID makes it
            // a distinct line.
            UniqueID = System.Guid.NewGuid().ToString("N");
            IsPurchaseEdit = false;
            // An unmatched scan keeps its typed code here as well.
            if (!_preserveUIDSearch)
                UIDSearch = "";
            NameSearch = "";
            // Setting NOS re-resolves the main unit and undoes any bundle factor in the unit
            // price.
            MainUoMString = "NOS";
            ItemSearchPopup = false;
            TempSelectedItem = null;
            IsNewItem = true;
            IsUpdateItem = false;
            IsItemSelected = false;
            AllowSearch = true;
            AllowCalcs = true;
            DisposeEntries();
        }
        public void DisposeWithClearUID()
        {
            UIDSearch = "";
            this.Dispose();
        }
        public void DisposeEntries()
        {
            Item.Dispose();
            InvDataMore.Dispose();
            itemVariant.Dispose();
            InventoryMore.Dispose();
            TempBatchNo = "";
            TempLocationId = "";
            CurrentStock = 0;
            Notes = "";
            // CostAdjust's setter triggers a cost recalculation.
            CostAdjust = 0;

            OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
            Cost = 0;
            PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
            OldPurchasePrice = 0;
            AllowPredictPurchaseAmount = false;
            PrevOnEditPriceAfterDiscPerUnit = 0;
            HasActQty = false;
            PrevOnEditStock = 0;
            PrevOnEditQty = 0;
            PrevCost = 0;
            // The quantity setter enables calculation and prediction again.
            PurchaseQty = 1;
            ActualQty = 1;
            FreeQty = 0;
            PurchaseStock = 0;
            SalesTax = PelbevanPref._govRules.DefaultTaxPercent;
            PurchaseAmt = 0;
            // When the unit price was non-zero, this last setter leaves the purchase mode at Unit,
            // so the amount is derived from it next.
            PurchaseAmtUnit = 0;
            DiscountPercent = 0;
            DiscountAmt = 0;
            SaleAmtPerUnit = 0;
            SalesTaxInclPerUnit = InvetoryModel._inventorySetting.SaleIncl;
            SalesProfitPercentPerUnit = 0;
            SaleAmtPerBundle = 0;
            SalesTaxInclPerBundle = InvetoryModel._inventorySetting.SaleIncl;
            SalesProfitPercentPerBundle = 0;
            SalesMRPPercent = 0;
            cess = 0;
            MRP = 0;
            OnlineAmtPerUnit = 0;
            WholeSaleAmtPerUnit = 0;
            // After the fields are reset, the quantity, purchase and both sales chains run once to
            // refresh every derived value.
            OnQtyChanged();
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            OnSalesPerBundleChanged();
            CalcPrevCost = false;
            PrevPurchaseQty = 0;
            PrevPurchaseCost = 0;
            CanChangeItemInFuture = false;
            ChangesInItems.Clear();
            // Rebuilds the unit list for the cleared item.
            RebuildPurchaseUnitComboItems();
        }
        [JsonIgnore]
        public Action? PurchaseQtyFocus { get; set; }
        /// <summary>
        /// Invoked when an item selection finishes.
        /// </summary>
        [JsonIgnore]
        public Action? DataChangedCallback { get; set; }
        /// <summary>
        /// Percent and Amount mark which discount or sales field was last entered; Unit and Bundle
        /// mark whether the purchase unit price or the line amount was.
        /// </summary>
        private enum UpdatedTypePA
        {
            Percent,
            Amount,
            Unit,
            Bundle,
        }
    }
}
