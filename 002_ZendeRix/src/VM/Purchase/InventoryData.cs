/*
 * Holds one editable row of a purchase entry as an observable view model: the chosen item,
 * purchase and free quantities in a chosen unit, purchase price with tax and discount, derived
 * cost, sale, wholesale and online prices, MRP, batch splits and foreign-currency pricing. Most
 * setters store the value and then call an On...Changed method, which recomputes dependent values
 * and raises property-change notifications so bound cells refresh. An item reaches the row from
 * UIDSearch or NameSearch, through TempSelectedItem, into OnItemSelected. OnItemSelected seeds
 * prices from the item master and then runs the quantity, purchase and sales chains. The
 * IsDeserializing, AllowCalcs, AllowPredictPurchaseAmount and LastUpdated* fields decide which way
 * each chain recalculates, so the order in which properties are assigned matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using System.Windows.Input;
using System.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// ObservableObject supplies OnPropertyChanged. The IDisposable Dispose here resets the row to
    /// a blank entry rather than releasing anything. The instance stays in use afterwards, because
    /// SearchUID and SearchNameAsync call Dispose on the live row and then keep working with it.
    /// </summary>
    public class InventoryData : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
    {
        #region "De-serializing events"
        /// <summary>
        /// True only between the OnDeserializing and OnDeserialized callbacks. The
        /// TempSelectedItem, PurchaseAmt, PurchaseAmtUnit and SaleAmtPerUnit setters check it.
        /// While it is set, restoring stored values only raises notifications instead of starting
        /// item loads and price chains. SyncFxFromHome also returns early while it is set.
        /// </summary>
        bool IsDeserializing;

        /// <summary>
        /// Newtonsoft.Json and other serializers that honour the System.Runtime.Serialization
        /// callback attributes call this before they populate members. Every setter that runs
        /// during population therefore sees IsDeserializing as true.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            IsDeserializing = true;
        }

        /// <summary>
        /// Runs after every member has been populated.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // ... initialize without triggering full logic
            IsDeserializing = false;
            // After a restore, the row is left with SelectFromList, AllowCalcs and
            // AllowPredictPurchaseAmount all false. Later assignments then do not load an item,
            // predict an amount or re-derive the unit price from the line amount. This holds until
            // something turns AllowCalcs back on: the PurchaseAmt or PurchaseAmtUnit setters,
            // OnQtyChanged, PurchaseQty, OnTempSelectedItemSelected or Dispose.
            SelectFromList = false;
            AllowCalcs = false;
            AllowPredictPurchaseAmount = false;
        }
        #endregion


        #region "Row Selected Event"
        //------------------------------Section - 1
        private int _slNo;

        public int SlNo
        {
            get { return _slNo; }
            set
            {
                if (_slNo == value)
                    return;

                _slNo = value;
                OnPropertyChanged("SlNo");
            }
        }
        private bool _batchFlyoutOpen;

        /// <summary>
        /// Backing store for PurchaseUnitComboItems. RebuildPurchaseUnitComboItems clears and
        /// refills this same instance in place, so an ItemsSource bound to it keeps its reference.
        /// Inside this class, only ShallowCopy gives a row a different collection.
        /// </summary>
        [JsonIgnore]
        private ObservableCollection<UoMValue> _purchaseUnitComboItems = new ObservableCollection<UoMValue>();

        /// <summary>
        /// Inside this class the list is only cleared, in DisposeEntries, and copied into a new
        /// List, in ShallowCopy, so rows do not share one list instance.
        /// </summary>
        public List<ChangesInModel> ChangesInItems { get; set; } = new List<ChangesInModel>();

        /// <summary>
        /// Starts true, so a freshly built row reports IsNewItem and shows the NEW badge before any
        /// item is picked.
        /// </summary>
        private bool _IsNewItem = true;

        /// <summary>
        /// When false, the UIDSearch and NameSearch setters store the text and notify but start no
        /// lookup. OnTempSelectedItemSelected and the not-found path of SearchUID turn it off while
        /// they write those texts themselves. Their own assignments therefore do not start a second
        /// search.
        /// </summary>
        public bool AllowSearch { get; set; } = true;
        /// <summary>
        /// Initial value comes from the inventory profit access limit in PelbevanPref. The
        /// ShowProfit setter can change it per row afterwards.
        /// </summary>
        private bool _showProfit = PelbevanPref._accessLimit.Inv.inventoryProf;
        private string _tempLocationId = "";
        private string _tempBatchNo = "";
        private bool _allowcalc = true;

        /// <summary>
        /// A 32-hex-digit GUID with the "N" format, so there are no hyphens. Dispose replaces it,
        /// and a cleared row gets a new identity.
        /// </summary>
        private string _UniqueID = Guid.NewGuid().ToString("N");

        private string _measureMent = "";

        /// <summary>
        /// Builds the unit combo once at construction. With no item yet, IsItemSelected is false,
        /// so only the AvailableUoMList of a new ItemsMain contributes entries.
        /// </summary>
        public InventoryData()
        {
            RebuildPurchaseUnitComboItems();
        }
        [JsonIgnore]
        public ICommand btnOpenBatchClick
        {
            get
            {
                // A new RelayCommand is created on every read of the property. Executing it only
                // flips BatchFlyoutOpen, and that setter raises the notification.
                return new RelayCommand(x =>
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
                // Routes the batch picked in the flyout to SwitchBatch, which hands the row and
                // the batch to PelbeVanInventoryHelper.ChangeBatch.
                return new RelayCommand<BatchDetails>(SwitchBatch);
            }
        }
        /// <summary>
        /// Declared async void so it can be the command's target. The caller cannot await it, so
        /// the batch change may still be running after the command returns.
        /// </summary>
        public async void SwitchBatch(BatchDetails batch)
        {
            await PelbeVanInventoryHelper.ChangeBatch(this, batch);
        }
        public bool BatchFlyoutOpen
        {
            get { return _batchFlyoutOpen; }
            set
            {
                if (_batchFlyoutOpen == value)
                    return;
                _batchFlyoutOpen = value;
                OnPropertyChanged("BatchFlyoutOpen");
            }
        }
        /// <summary>
        /// The Item getter creates an ItemsMain whenever none is set, so this reads true in every
        /// case. IsItemSelected is the flag the selection logic actually sets and clears.
        /// </summary>
        public bool ItemSelected
        {
            get
            {
                return Item != null;
            }
        }
        /// <summary>
        /// Returns the shared static inventory settings, so every row reads the same instance.
        /// </summary>
        public InventorySettings InvSet
        {
            get
            {
                return InvetoryModel._inventorySetting;
            }
        }
        private bool _selectFromList = false;
        /// <summary>
        /// Opens the window in which assigning TempSelectedItem actually loads the item. SearchUID
        /// sets it around its own assignments and resets it before returning. SearchNameAsync sets
        /// it when results exist. OnTempSelectedItemSelected returns early while it is false.
        /// </summary>
        public bool SelectFromList
        {
            get { return _selectFromList; }
            set
            {
                if (_selectFromList == value)
                    return;
                _selectFromList = value;
                OnPropertyChanged("SelectFromList");
            }
        }
        /// <summary>
        /// Raised to true while OnTempSelectedItemSelected applies an item, and lowered when that
        /// finishes. It sends no change notification.
        /// </summary>
        [JsonIgnore]
        public bool IsItemLoading { get; set; } = false;

        private ItemsMain _item;
        /// <summary>
        /// The getter never returns null. The setter has no equality check, so assigning the same
        /// instance still notifies and rebuilds the unit combo, which depends on the item's UoMList
        /// and AvailableUoMList.
        /// </summary>
        public ItemsMain Item
        {
            get { return _item ?? (_item = new()); }
            set
            {
                _item = value;
                OnPropertyChanged("Item");
                RebuildPurchaseUnitComboItems();
            }
        }
        [JsonIgnore]
        public ObservableCollection<UoMValue> PurchaseUnitComboItems { get { return _purchaseUnitComboItems; } }

        /// <summary>Recompute PurchaseUnitComboItems from (Item.UoMList + Item.AvailableUoMList).
        /// Called from Item setter and whenever those source lists change. Does NOT touch MainUoMString.</summary>
        public void RebuildPurchaseUnitComboItems()
        {
            // The combo is rebuilt from scratch. The item's conversion entries come first, keyed
            // by ToUQC, and only while IsItemSelected is true. The AvailableUoMList codes follow
            // as 1:1 entries. Blank codes and codes already seen are skipped, ignoring case. For
            // example, a UoMList entry with ToUQC BOX and Convert 12, plus available units NOS and
            // box, gives BOX(12) then NOS(1); "box" is dropped as a repeat of BOX.
            _purchaseUnitComboItems.Clear();
            var itm = _item ?? new ItemsMain();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (IsItemSelected)
            {
                // Iterates a ToList snapshot, so the enumeration does not run over the live
                // UoMList while entries are added to the combo.
                foreach (var u in itm.UoMList.ToList())
                {
                    var code = (u.ToUQC ?? "").Trim();
                    if (string.IsNullOrEmpty(code) || !seen.Add(code)) continue;
                    _purchaseUnitComboItems.Add(u);
                }
            }
            // Available units become identity entries with the same From and To code and Convert
            // 1, so choosing one never scales quantities.
            foreach (var u in itm.AvailableUoMList)
            {
                var code = (u.UQCCode ?? "").Trim();
                if (string.IsNullOrEmpty(code) || !seen.Add(code)) continue;
                _purchaseUnitComboItems.Add(new UoMValue { FromUQC = code, ToUQC = code, Convert = 1 });
            }
            // Re-announces MainUoMString so the ComboBox matches its SelectedItem against the
            // refilled list. The unit itself is not recomputed here.
            NudgePurchaseUnitComboSelection();
        }

        /// <summary>Re-applies MainUoMString change notifications so the XAML ComboBox re-resolves its
        /// SelectedItem binding against the rebuilt ItemsSource. Safe to call after bulk Item swaps.</summary>
        public void NudgePurchaseUnitComboSelection(string mainUom = null)
        {
            // Only the backing field is written, so OnMainUoMStringChanged does not run.
            // UnitOfMain, the amounts and the quantities keep their current values; only the
            // binding is re-announced.
            if (!string.IsNullOrWhiteSpace(mainUom))
                _MainUoMString = mainUom.Trim();
            OnPropertyChanged("MainUoMString");
        }
        /// <summary>
        /// Rebuilds the combo, then guarantees that the requested unit is selectable. If no entry's
        /// ToUQC matches it, ignoring case, a 1:1 entry is inserted at the top. For example,
        /// mainUom "KG" with a combo of [NOS, BOX] becomes [KG, NOS, BOX]. The nudge afterwards
        /// stores the trimmed code.
        /// </summary>
        public void RefreshPurchaseUnitComboSelection(string mainUom = null)
        {
            RebuildPurchaseUnitComboItems();
            if (!string.IsNullOrWhiteSpace(mainUom))
            {
                var key = mainUom.Trim();
                if (!_purchaseUnitComboItems.Any(x => string.Equals((x.ToUQC ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase)))
                    _purchaseUnitComboItems.Insert(0, new UoMValue { FromUQC = key, ToUQC = key, Convert = 1 });
            }
            NudgePurchaseUnitComboSelection(mainUom);
        }

        /// <summary>
        /// Fills a fresh collection with the ShallowCopy of each element, so the copy has its own
        /// container. ShallowCopy uses it for both unit lists.
        /// </summary>
        private static ObservableCollection<UoMValue> CloneUoMCollection(IEnumerable<UoMValue> source)
        {
            var copy = new ObservableCollection<UoMValue>();
            foreach (var u in source) copy.Add(u.ShallowCopy());
            return copy;
        }

        private ItemsMain _TempSelectedItem;
        /// <summary>
        /// Assigning this is how a picked search result reaches the row, but the load only runs
        /// inside the SelectFromList window. The comparison is by reference.
        /// </summary>
        public ItemsMain TempSelectedItem
        {
            get { return _TempSelectedItem; }
            set
            {
                if (_TempSelectedItem == value) { return; }
                _TempSelectedItem = value;

                // Filter drawer wiped the ListView selection. Keep the current item
                // rendered.
                if (value == null && IsItemSelected && SelectFromList)
                {
                    OnPropertyChanged("TempSelectedItem");
                    return;
                }

                // While deserializing, the value is only stored. The load chain is not run, so
                // restoring a row does not overwrite its saved prices with master data.
                if (!IsDeserializing)
                {
                    // The returned Task is not awaited. The method runs synchronously up to its
                    // first await inside OnItemSelected, and the setter then returns while the
                    // rest of the load continues.
                    OnTempSelectedItemSelected();
                }

            }
        }
        /// <summary>
        /// Sets TempSelectedItem without firing OnTempSelectedItemSelected.
        /// Used by parents when they've already loaded the
        /// selected item's data themselves and just need the drawer to
        /// reflect the current selection.
        /// </summary>
        public void AssignTempSelectedItemSilent(ItemsMain item)
        {
            // Writes the backing field directly and notifies. No load chain runs, so Item, the
            // prices and the quantities stay as they are.
            _TempSelectedItem = item;
            OnPropertyChanged("TempSelectedItem");
        }
        /// <summary>
        /// Applies TempSelectedItem to the row. A null value clears the item and the search texts.
        /// A non-null value resets the row's entries, installs the item, seeds prices through
        /// OnItemSelected and reruns the purchase and sales chains. The quantity and the four
        /// tax-inclusion flags the user had are carried across the reset.
        /// </summary>
        private async Task OnTempSelectedItemSelected()
        {

            OnPropertyChanged("TempSelectedItem");
            // The setter does not check SelectFromList, so the gate is here. Outside a search,
            // assigning TempSelectedItem only raises its notification.
            if (IsDeserializing || SelectFromList == false) { return; }
            // Switches calculations on for the whole load, so OnItemSelected runs and
            // OnPurchaseChanged derives amounts from the unit price.
            AllowCalcs = true;
            if (TempSelectedItem == null)
            {
                Item = new();
                IsNewItem = true;
                IsItemSelected = false;
                NameSearch = "";
                // SearchUID sets _preserveUIDSearch while it clears a row whose barcode was not
                // found. Skipping this assignment then keeps the typed barcode visible.
                if (!_preserveUIDSearch)
                    UIDSearch = "";
                OnPropertyChanged("AllBatches");
            }
            else
            {
                // Save nuanced taxes and quantity (they will be overwritten!)
                double _qty = this.PurchaseQty;
                // DisposeEntries resets these flags to the settings defaults and the quantity to
                // 1. Capturing them first lets the user's choices survive the item switch.
                bool _tax_incl = this.PurchaseTaxIncl;
                bool sales_ind = this.SalesTaxInclPerUnit;
                bool cos_sales_ind = this.SalesTaxInclPerBundle;
                bool owsal_ind = this.OWTaxInclPerUnit;
                // Clears the previous item's batch, variant, price, tax and discount state before
                // the new item is installed. Values the new item does not supply cannot linger
                // from the old one.
                DisposeEntries();
                // Search stays off until the load ends. Without this, setting NameSearch to the
                // item's name below would start a name search and reopen the drawer.
                AllowSearch = false;
                IsNewItem = false;
                IsItemLoading = true;

                // ShallowCopy(true) of the selection is what is stored. The Item setter then
                // rebuilds the unit combo for the new item.
                Item = TempSelectedItem.ShallowCopy(true);
                NameSearch = Item.Name;

                // Recover taxes and quantity
                PurchaseTaxIncl = _tax_incl;
                // The PurchaseTaxIncl and sale-inclusion setters convert the current amounts when
                // a flag actually flips. Restoring the flags therefore also re-expresses any price
                // already on the row.
                SalesTaxInclPerUnit = sales_ind;
                SalesTaxInclPerBundle = cos_sales_ind;
                OWTaxInclPerUnit = owsal_ind;

                // Finally, execute complex binding after Item is selected
                if (this.AllowCalcs)
                    await OnItemSelected(!IsPurchaseEdit);

                // Restored after OnItemSelected, because its quantity chain runs with the reset
                // value of 1. The setter clamps negatives to 0 and reruns the quantity chain and
                // the prediction with the user's number.
                PurchaseQty = _qty;

                // Reruns the purchase and both sales chains once more with the final quantity and
                // flags, so every derived cell matches the loaded item.
                OnPurchaseChanged();
                OnSalesPerBundleChanged();
                OnSalesPerUnitChanged();

                OnPropertyChanged("AllBatches");

                AllowSearch = true;
                IsItemLoading = false;
                // Lets the parent refresh its totals and panels once the load has fully finished.
                DataChangedCallback?.Invoke();
            }
        }
        /// <summary>
        /// Rebuilt on every read: the batch numbers of all batch entries in the global search list
        /// whose UID equals the selected item's uidx. It is empty when no TempSelectedItem is set.
        /// </summary>
        public List<string> AllBatches
        {
            get
            {
                if (TempSelectedItem != null)
                {
                    return ItemsModel._itemList.ItemSearchList.Where(x => x.IsBatch && x.UID == TempSelectedItem.uidx).Select(x => x.Batch.BatchNo).ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }
        private bool _IsUpdateItem;

        /// <summary>
        /// When the setter changes the value, OnIsNewItemSet raises IsNewItem, BadgeText and
        /// BadgeBackground together, so the badge follows the flag.
        /// </summary>
        [DefaultValue(true)]
        public bool IsNewItem { get { return _IsNewItem; } set { if (_IsNewItem == value) { return; } _IsNewItem = value; OnIsNewItemSet(); } }
        /// <summary>
        /// Changing it also refreshes the badge text and colour, because both read IsUpdateItem.
        /// </summary>
        public bool IsUpdateItem { get { return _IsUpdateItem; } set { if (_IsUpdateItem == value) { return; } _IsUpdateItem = value; OnIsUpdateItemSet(); } }
        public bool ShowProfit { get { return _showProfit; } set { if (_showProfit == value) { return; } _showProfit = value; OnPropertyChanged("ShowProfit"); } }
        private void OnIsUpdateItemSet()
        {
            OnPropertyChanged("IsUpdateItem"); OnPropertyChanged("BadgeText");
            OnPropertyChanged("BadgeBackground");
        }
        /// <summary>
        /// IsNewItem is tested first, so a row flagged both new and update shows "NEW"; with
        /// neither flag the badge text is empty. BadgeBackground uses the same order for its
        /// colour.
        /// </summary>
        public string BadgeText
        {
            get
            {
                if (IsNewItem)
                    return "NEW";
                if (IsUpdateItem)
                    return "UPDATE";
                return "";
            }
        }
        public string BadgeBackground
        {
            get
            {
                if (IsNewItem)
                    return "Orange";
                if (IsUpdateItem)
                    return "DodgerBlue";
                return "White";
            }
        }
        /// <summary>
        /// Returns a new collection on every call. It holds a 1:1 entry for each unit in
        /// ItemsModel._qtyInList.UnitsInDB, each added as a ShallowCopy of a freshly built
        /// UoMValue.
        /// </summary>
        public static ObservableCollection<UoMValue> LoadTempUQCValues()
        {
            var uoms = new ObservableCollection<UoMValue>();
            foreach (var uoM in ItemsModel._qtyInList.UnitsInDB)
            {
                UoMValue UoM = new UoMValue();
                UoM.ToUQC = uoM.UQCCode;
                UoM.FromUQC = uoM.UQCCode;
                UoM.Convert = 1;
                uoms.Add(UoM.ShallowCopy());
            }
            return uoms;
        }
        private void OnIsNewItemSet()
        {
            OnPropertyChanged("IsNewItem");
            OnPropertyChanged("BadgeText");
            OnPropertyChanged("BadgeBackground");
        }
        #endregion


        #region "Save Row Properties"

        //---------------------------------Section - 2

        #region "More"
        private inventoryMoreModel _invDataMore;

        /// <summary>
        /// Created lazily on first read. Many computations write into it, including location,
        /// batch, UnitOfMain and UnitOfFree, the taxable amount, IncPrice and the FX fields, so
        /// code that replaces it discards all of those at once.
        /// </summary>
        public inventoryMoreModel InvDataMore { get { return _invDataMore ?? (_invDataMore = new()); } set { _invDataMore = value; } }

        private more_details _inventoryMore;
        public more_details InventoryMore { get { return _inventoryMore ?? (_inventoryMore = new()); } set { _inventoryMore = value; } }

        private ItemVariant _itemvar;
        public ItemVariant itemVariant { get { return _itemvar ?? (_itemvar = new()); } set { _itemvar = value; } }

        /// <summary>
        /// Editing this pushes the value into InvDataMore.LocationId and asks the inventory helper
        /// to refresh batch and location data.
        /// </summary>
        public string TempLocationId
        {
            get
            {
                return _tempLocationId;
            }
            set
            {
                // Reject the "INHOUSE" value so it doesn't flow into InvDataMore.LocationId.
                if (string.Equals(value?.Trim(), "INHOUSE", StringComparison.OrdinalIgnoreCase))
                    return;
                // "INHOUSE" is rejected after trimming and ignoring case, but every other value is
                // compared and stored exactly as given, surrounding spaces included.
                if (_tempLocationId == value)
                {
                    return;
                }
                _tempLocationId = value;
                // Not awaited. The notification and the LocationId write happen before the setter
                // returns; the helper's work may finish later.
                OnTempLocationIdChanged();
            }
        }
        /// <summary>
        /// LocationId is written before the helper runs, so the helper sees the new location. This
        /// path passes true, while the batch path passes false.
        /// </summary>
        private async Task OnTempLocationIdChanged()
        {
            OnPropertyChanged("TempLocationId");
            InvDataMore.LocationId = TempLocationId;
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(this, true);
        }
        public string TempBatchNo
        {
            get
            {
                return _tempBatchNo;
            }
            set
            {
                if (_tempBatchNo == value)
                {
                    return;
                }
                _tempBatchNo = value;
                // As with the location, the returned Task is not awaited, so the helper's batch
                // lookup continues after the setter returns.
                OnTempBatchNoChanged();
            }
        }
        /// <summary>
        /// Mirrors the typed batch number into the header batch held by InvDataMore, then calls the
        /// shared helper with false.
        /// </summary>
        private async Task OnTempBatchNoChanged()
        {
            OnPropertyChanged("TempBatchNo");
            InvDataMore.Batch.BatchNo = TempBatchNo;
            await PelbeVanInventoryHelper.OnItemBatchLocChanged(this, false);
        }

        #endregion
        #region "Purchase"

        private bool _IsPurchaseEdit;
        /// <summary>
        /// When true, OnTempSelectedItemSelected skips the variant reload, OnItemSelected keeps the
        /// row's existing prices unless applyMasterPricing is passed, and OnUnitOfMainChanged skips
        /// predicting the purchase amount.
        /// </summary>
        public bool IsPurchaseEdit { get { return _IsPurchaseEdit; } set { if (_IsPurchaseEdit == value) { return; } { _IsPurchaseEdit = value; OnPropertyChanged("IsPurchaseEdit"); }; } }
        /// <summary>
        /// A one-shot request consumed by CalculateCost. The next cost calculation with
        /// PrevOnEditQty above zero rewrites PrevCost from the PrevOnEdit* values and then clears
        /// this flag.
        /// </summary>
        public bool CalcPrevCost { get; set; } = false;

        /// <summary>
        /// The master switch for directional recalculation. While it is false, OnPurchaseChanged
        /// does not derive the line amount from the unit price (or the reverse),
        /// OnUnitOfMainChanged does not rescale for a bundle, and PredictPurchaseAmount does
        /// nothing.
        /// </summary>
        public bool AllowCalcs
        {
            get
            {
                return _allowcalc;
            }
            set
            {
                if (_allowcalc == value) { return; }
                _allowcalc = value;
                OnPropertyChanged("AllowCalcs");
            }
        }

        /// <summary>
        /// Raises no notification. It is only compared and stored, so bindings are not told when
        /// Dispose replaces it.
        /// </summary>
        public string UniqueID
        {
            get { return _UniqueID; }
            set
            {
                if (_UniqueID == value)
                {
                    return;
                }
                _UniqueID = value;
            }
        }

        /// <summary>
        /// Stored in _measureMent. OnQtyChanged and OnPurchaseChanged re-announce it with the other
        /// quantity and amount cells.
        /// </summary>
        public string Quantityin
        {
            get { return _measureMent; }
            set
            {
                if (_measureMent == value)
                {
                    return;
                }
                _measureMent = value;
                OnPropertyChanged("Quantityin");
            }
        }
        /// <summary>
        /// Variables For AutoCost
        /// </summary>
        public double PrevOnEditPriceAfterDiscPerUnit { get; set; }
        /// <summary>
        /// PrevOnEditStock, PrevOnEditQty and PrevOnEditPriceAfterDiscPerUnit feed the weighted
        /// cost in CalculateCost. A PrevOnEditQty of 0, the value after DisposeEntries, selects the
        /// plain cost path.
        /// </summary>
        public double PrevOnEditStock { get; set; } = 0;
        public double PrevOnEditQty { get; set; } = 0;
        private double _prevCost;
        public double PrevCost
        {
            get { return _prevCost; }
            set
            {
                if (_prevCost == value)
                    return;
                _prevCost = value;
                OnPropertyChanged("PrevCost");
            }
        }
        public double CurrentStock { get; set; }
        private double _CostAdjust;
        /// <summary>
        /// The adjustment is added to the computed cost. Setting it runs CalculateCost, which
        /// begins by notifying CostAdjust.
        /// </summary>
        public double CostAdjust
        {
            get { return _CostAdjust; }
            set
            {
                if (_CostAdjust == value)
                    return;
                _CostAdjust = value;
                CalculateCost();
            }
        }
        private double _cost;

        public double Cost
        {
            get { return _cost; }
            set
            {
                if (_cost == value)
                    return;
                _cost = value;
                OnPropertyChanged("Cost");
            }
        }

        /// <summary>
        /// Per-unit price after discount plus the line's purchase tax spread over LeastQty. For
        /// example, a price of 10, a tax amount of 18 and a LeastQty of 10 give 11.8. With LeastQty
        /// 0 the double division yields Infinity or NaN.
        /// </summary>
        public double CostWithTaxAmt
        {
            get
            {
                return PriceAfterDiscPerUnit + PurchaseTaxAmt / LeastQty;
            }
        }

        /// <summary>
        /// Derives Cost. With no earlier quantity on this line (PrevOnEditQty &lt;= 0) it is
        /// PriceAfterDiscPerUnit plus CostAdjust. Otherwise it is a stock-weighted average of the
        /// previous cost and this line's price. Zero or negative results fall back to this
        /// purchase's own price, and Cost is clamped at 0.
        /// </summary>
        public void CalculateCost()
        {
            OnPropertyChanged("CostAdjust");
            // This local shadows the _cost field. The final value is written through the Cost
            // property, which compares it, stores it and notifies.
            double _cost = 0;
            if (PrevOnEditQty <= 0)
            {
                Cost = (PriceAfterDiscPerUnit) + CostAdjust;
            }
            else
            {
                // Removes this line's earlier quantity from stock, so re-editing a line does not
                // count its own units twice.
                var temp_stock = CurrentStock - PrevOnEditQty;
                if (CalcPrevCost)
                {
                    // Takes the previous stock without this line's earlier quantity, values it at
                    // PrevCost, and subtracts the earlier line's price times its quantity. The
                    // result overwrites PrevCost, is used as the cost, and the flag is cleared so
                    // this runs only once.
                    PrevCost = PrevCost * (PrevOnEditStock - PrevOnEditQty) - PrevOnEditPriceAfterDiscPerUnit * PrevOnEditQty;
                    CalcPrevCost = false;
                    _cost = PrevCost;
                }
                else
                {
                    // A PrevCost of 0 first takes the item master's positive cost. If it is still
                    // 0, this purchase's price becomes the cost with no averaging.
                    if (PrevCost == 0 && Item?.cost > 0) PrevCost = Item.cost;
                    if (PrevCost == 0) _cost = PriceAfterDiscPerUnit;
                    else
                    {
                        // For example, CurrentStock 50 and PrevOnEditQty 10 give temp_stock 40.
                        // With PrevCost 8, a price of 10 and LeastQty 20, the cost is (40×8 +
                        // 10×20) / 60 = 8.667 before CostAdjust.
                        var temp_denom_stock = temp_stock + LeastQty;
                        // Guard against zero/near-zero denominator. When the
                        // effective stock post-edit is ~0, dividing by it explodes the
                        // weighted-average — fall back to this purchase's own unit cost.
                        if (Math.Abs(temp_denom_stock) > 1e-6)
                            _cost = ((temp_stock * PrevCost) + (PriceAfterDiscPerUnit * LeastQty)) / temp_denom_stock;
                        else
                            _cost = PriceAfterDiscPerUnit;
                    }
                }

                // A non-positive average is replaced by this purchase's price when that price is
                // positive.
                if (_cost <= 0 && PriceAfterDiscPerUnit > 0) _cost = PriceAfterDiscPerUnit;
                Cost = _cost + CostAdjust;
            }

            // Cost never goes below zero, whatever CostAdjust is.
            if (Cost < 0) Cost = 0;
            OnPropertyChanged("Cost");
            OnPropertyChanged("CostWithTaxAmt");
        }

        /// <summary>
        /// Called once an item is installed in Item. It closes the search popup, marks the row
        /// selected, optionally reloads variants, decides the tax-inclusion flags, and seeds the
        /// tax, prices, MRP and main unit from the master. The seeding happens only when
        /// defaultPriceSetup holds. It finishes by running the quantity, purchase, sales and cost
        /// chains with PrevCost taken from the item.
        /// </summary>
        public async Task OnItemSelected(bool reloadVariants, bool applyMasterPricing = false)
        {
            ItemSearchPopup = false;
            IsItemSelected = true;
            InvDataMore.IsSale = Item.AllowSales;
            OnPropertyChanged("Item");
            OnPropertyChanged("IsNewItem");
            if (Item.UID != null & reloadVariants)
                await PelbeVanInventoryHelper.LoadVariant(this);

            // Default barcode to the picked item's productCode so the per-row Variants
            // dialog opens with a pre-populated row.
            if (itemVariant != null && Item != null)
                itemVariant.DefaultBarcode = Item.code ?? "";

            // Sales tax inclusion starts from the settings but is forced on when the item's sale
            // price includes tax.
            SalesTaxInclPerUnit = InvetoryModel._inventorySetting.SaleIncl;
            if (Item.SPInclTax)
                SalesTaxInclPerUnit = true;

            InvDataMore.IncTax = Item.BPInclTax;

            // Default price boxes from master only when appropriate.
            var defaultPriceSetup = !IsPurchaseEdit || applyMasterPricing;
            // Master prices are applied for a new purchase, or for an edit only when
            // applyMasterPricing is passed. For example, IsPurchaseEdit true with
            // applyMasterPricing false keeps the row's own prices and taxes.
            if (defaultPriceSetup)
            {
                PurchaseTaxIncl = InvetoryModel._inventorySetting.PurchaseIncl;
                if (Item.BPInclTax)
                    PurchaseTaxIncl = true;

                OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
                // An item with its own purchase tax (PurchaseTaxDiff) uses that rate; otherwise
                // purchase tax equals the item's VAT.
                PurchaseTax = Item.moredetails.PurchaseTaxDiff ? Item.moredetails.PurchaseTax : Item.VAT;
                SalesTax = Item.VAT;
                InvDataMore.Supplier = Item.Supplier;
                cess = Item.moredetails.moreDetials.Cess;

                // In inclusive mode the unit price is the with-tax buying price, rounded to 6
                // decimals. OldPurchasePrice receives the same figure as a starting point for
                // PredictPurchaseAmount, and OnPurchaseChanged later rewrites it per base unit.
                PurchaseAmtUnit = PurchaseTaxIncl ? System.Math.Round(Item.BuyingPriceWtax, 6) : Item.BuyingPrice;
                OldPurchasePrice = PurchaseTaxIncl ? System.Math.Round(Item.BuyingPriceWtax, 6) : Item.BuyingPrice;
            }
            else
            {
                // Edit purchase with default-price not applied: keep existing row pricing.
                OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
            }
            MRP = Item.MRP;
            if (defaultPriceSetup)
            {
                SaleAmtPerUnit = SalesTaxInclPerUnit ? Item.SellingPriceWtax : Item.SellingPrice;
            }


            if (defaultPriceSetup)
            {
                // An item without a unit defaults to "NOS". If the code already equals the current
                // one, the setter would ignore the assignment, so the handler is called directly
                // to re-resolve UnitOfMain for the new item.
                var sm = string.IsNullOrWhiteSpace(Item.Quantityin) ? "NOS" : Item.Quantityin.Trim();
                if (_MainUoMString == sm)
                    OnMainUoMStringChanged();
                else
                    MainUoMString = sm;
            }

            // Whatever was chosen above, OWTaxInclPerUnit ends false here. The next two lines
            // therefore always read the exclusive SellingPrice1 and SellingPrice2, rounded to 2
            // decimals.
            SalesTaxInclPerBundle = false;
            OWTaxInclPerUnit = false;

            OnlineAmtPerUnit = Math.Round(OWTaxInclPerUnit ? Item.SellingPriceWtax1 : Item.SellingPrice1, 2);
            WholeSaleAmtPerUnit = Math.Round(OWTaxInclPerUnit ? Item.SellingPriceWtax2 : Item.SellingPrice2, 2);

            // Hooks the current batch's PropertyChanged, so later edits to Exp keep ReminderDate
            // in step, and then computes the reminder once now.
            SubscribeBatchExpChanged();
            RecalcReminderDateFromExp(InvDataMore.Batch.Exp);

            // Calculate Price
            OnQtyChanged();
            // The order matters: the quantity chain, the purchase amounts and discount, then the
            // sales prices built on PriceAfterDiscPerUnit, and only then the cost, once PrevCost
            // holds the item's master cost.
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            PrevCost = Item.cost;
            CalculateCost();

        }

        /// <summary>
        /// The single BatchDetails currently hooked for Exp changes. Keeping it allows the old
        /// batch to be unhooked when InvDataMore.Batch is replaced.
        /// </summary>
        private BatchDetails _subscribedBatch;

        private void SubscribeBatchExpChanged()
        {
            var batch = InvDataMore?.Batch;
            // Returns when there is no batch or the same instance is already hooked, so the
            // handler is never attached twice to one batch.
            if (batch == null || ReferenceEquals(batch, _subscribedBatch)) return;
            if (_subscribedBatch != null)
                _subscribedBatch.PropertyChanged -= OnBatchPropertyChanged;
            _subscribedBatch = batch;
            _subscribedBatch.PropertyChanged += OnBatchPropertyChanged;
        }

        /// <summary>
        /// Only changes to Exp matter. Other batch edits, such as BatchNo or Rack, leave
        /// ReminderDate alone.
        /// </summary>
        private void OnBatchPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BatchDetails.Exp))
                RecalcReminderDateFromExp(InvDataMore?.Batch?.Exp);
        }

        /// <summary>
        /// ReminderDate is Exp minus the item's reminder period. ReminderDays is scaled by the
        /// unit: DD = 1, WW = 7, MM = 30, yy = 365 days. For example, 2 WW sets it 14 days before
        /// Exp.
        /// </summary>
        private void RecalcReminderDateFromExp(DateTime? exp)
        {
            if (Item?.moredetails?.StockDetails == null) return;
            var days = Item.moredetails.StockDetails.ReminderDays;
            // Zero or negative reminder days leave any existing ReminderDate untouched, while a
            // missing Exp clears it.
            if (days <= 0) return;
            if (!exp.HasValue)
            {
                InvDataMore.Batch.ReminderDate = null;
                return;
            }
            var unit = Item.moredetails.StockDetails.ReminderUnit;
            // The unit codes are matched exactly, case included. "YY" or any unknown code falls
            // back to a factor of 1, counting plain days.
            int unitFactor = unit switch
            {
                "DD" => 1,
                "WW" => 7,
                "MM" => 30,
                "yy" => 365,
                _ => 1,
            };
            int totalDays = days * unitFactor;
            InvDataMore.Batch.ReminderDate = exp.Value.AddDays(-totalDays);
        }

        private bool _IsItemSelected = false;

        /// <summary>
        /// The combo is rebuilt whenever the flag flips, because the item's own UoMList conversions
        /// are only offered while an item is selected.
        /// </summary>
        public bool IsItemSelected { get { return _IsItemSelected; } set { if (_IsItemSelected == value) { return; } _IsItemSelected = value; OnPropertyChanged("IsItemSelected"); RebuildPurchaseUnitComboItems(); } }

        /// <summary>
        /// SearchUID sets this to true when a scanned code resolves directly to an item, whether a
        /// central barcode, an exact uidx or a product code.
        /// </summary>
        public bool SuppressItemNameSearchPopupOnce { get; set; }

        private string _UIDSearch = "";
        /// <summary>
        /// Each change also becomes the variant dialog's default barcode. It starts a debounced
        /// lookup only while AllowSearch is true, and that Task is not awaited.
        /// </summary>
        public string UIDSearch { get { return _UIDSearch; } set { if (_UIDSearch == value) { return; } _UIDSearch = value; OnPropertyChanged("UIDSearch"); if (itemVariant != null) { itemVariant.DefaultBarcode = value; } if (AllowSearch) SearchUIDDebounceAsync(); } }

        /// <summary>
        /// Set while SearchUID clears a row whose barcode was not found, so the
        /// typed barcode is not wiped along with the row.
        /// </summary>
        private bool _preserveUIDSearch = false;

        // Per-keystroke debounce: each UIDSearch setter cancels the previous delay
        // and starts a new 150 ms one; intermediate keystrokes never reach SearchUID.
        private System.Threading.CancellationTokenSource? _uidSearchCts;
        /// <summary>
        /// Incremented by every SearchNameAsync call. A result is applied only if the number it
        /// captured is still the latest.
        /// </summary>
        private int _nameSearchSeq;

        /// <summary>
        /// The first step cancels the previous delay, so only the last text typed within 150 ms
        /// reaches SearchUID. For example, "A", "AB" and "ABC" typed quickly run one search, for
        /// "ABC".
        /// </summary>
        private async System.Threading.Tasks.Task SearchUIDDebounceAsync()
        {
            _uidSearchCts?.Cancel();
            var cts = _uidSearchCts = new System.Threading.CancellationTokenSource();
            var token = cts.Token;
            try
            {
                await System.Threading.Tasks.Task.Delay(150, token);
                // Catches a cancel that arrives after the delay has already finished but before
                // SearchUID would run.
                token.ThrowIfCancellationRequested();
                SearchUID();
            }
            catch (System.OperationCanceledException) { /* superseded */ }
        }

        /// <summary>
        /// True if one value is the prefix (or extension) of the other. Covers the case
        /// where the user extends the existing barcode (SKU-1 → SKU-1234567) without meaning a new item.
        /// </summary>
        private static bool IsUidPrefixMatch(string? left, string? right)
        {
            // True when either code starts with the other, ignoring case; a null or empty code
            // gives false. For example, "SKU-1" and "SKU-1234" match, while "SKU-2" and "SKU-1234"
            // do not.
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            return left.StartsWith(right, StringComparison.OrdinalIgnoreCase)
                || right.StartsWith(left, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used only on the not-found path of SearchUID. When the typed code extends or shortens
        /// the selected item's uidx or product code, the row is kept instead of being cleared.
        /// </summary>
        private bool IsUidSearchEditingCurrentItem(string searKeyValue)
        {
            if (!IsItemSelected || Item == null || string.IsNullOrEmpty(searKeyValue)) return false;
            if (IsUidPrefixMatch(Item.uidx ?? "", searKeyValue)) return true;
            if (IsUidPrefixMatch(Item.code ?? "", searKeyValue)) return true;
            return false;
        }
        /// <summary>
        /// Resolves the barcode box to an item. It handles an optional "*quantity" suffix, a
        /// central-barcode prefix and "$"-prefixed codes. It then matches among purchasable items
        /// by central sync id, exact uidx or product code. A miss clears the row but keeps the
        /// typed texts.
        /// </summary>
        public void SearchUID()
        {

            // With an item whose uidx is set, an emptied box is read as the user starting to
            // retype, and the row is kept. Only a row with no such item is reset.
            if (string.IsNullOrEmpty(UIDSearch))
            {
                // User cleared the SKU box to type a new barcode. Preserve the row's item if one is
                // currently selected with a populated uidx — half-typed barcode intermediates shouldn't
                // blank it. OTOH an empty uidx (unselected/new editing row) really is a cleanup case.
                if (IsItemSelected && Item != null && !string.IsNullOrEmpty(Item.uidx))
                    return;
                Dispose();
                return;
            }

            // All matching below uses the result of PelbeVanDb.MEs, not the raw box text.
            string SearKeyValue = PelbeVanDb.MEs(UIDSearch);
            var central = false;
            string qtyMultiplier = "1";
            // The text after the first "*" is a quantity. "ABC*3" searches "ABC" with quantity 3;
            // "ABC*" and "ABC" use 1. Any part after a second "*" is ignored.
            if (SearKeyValue.Contains("*"))
            {
                var parts = SearKeyValue.Split('*');
                var barcode = parts[0];
                if (SearKeyValue.Split('*').Length > 1)
                    qtyMultiplier = SearKeyValue.Split('*')[1];
                SearKeyValue = barcode;
            }

            var qty = string.IsNullOrWhiteSpace(qtyMultiplier) ? 1.0 : ZendeRixHelper.ToDouble(qtyMultiplier);
            // The quantity is set before the lookup. OnTempSelectedItemSelected saves and restores
            // it around the item load, so the scanned multiplier survives the load.
            PurchaseQty = qty;
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            // A code carrying the configured central prefix is matched later only against
            // CentralSyncId, and the prefix is removed first.
            if (!string.IsNullOrEmpty(centralPrefix) && SearKeyValue.StartsWith(centralPrefix))
            {
                central = true;
                SearKeyValue = SearKeyValue.Substring(centralPrefix.Length);
            }

            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                // An 11-character "$" code keeps the five characters after "$". When they start
                // with "0", the rest goes through ZendeRixHelper.ConvertToInt and back to a
                // string. For example, "01234" becomes the string form of ConvertToInt("1234").
                string digits = SearKeyValue.Substring(1, 5);
                if (digits.StartsWith("0"))
                    digits = ZendeRixHelper.ConvertToInt(digits.Substring(1)).ToString();
                SearKeyValue = digits;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                // The 10-character form does the same with four characters after "$".
                string digits = SearKeyValue.Substring(1, 4);
                if (digits.StartsWith("0"))
                    digits = ZendeRixHelper.ConvertToInt(digits.Substring(1)).ToString();
                SearKeyValue = digits;
            }

            // Candidates exclude child items, service, rental, subscription and package types, and
            // disabled items, so only stockable goods can be matched.
            var itemsInList = ItemsModel._itemList.ItemList
                .Where(x => !x.moredetails.isChild && !ZendeRix.Constants.ItemsTypeHelper.IsServiceType(x.porc) && x.porc != ZendeRix.Constants.ItemsType.Rental && x.porc != ZendeRix.Constants.ItemsType.Subscription && !x.IsDisable && x.porc != ZendeRix.Constants.ItemsType.package);
            if (itemsInList == null)
                return;
            // Count() enumerates the whole filter. With no candidates the method returns before
            // touching SelectFromList or the row.
            if (itemsInList.Count() == 0)
                return;

            // Opens the load window, so the TempSelectedItem assignments below run
            // OnTempSelectedItemSelected.
            SelectFromList = true;
            if (central)
            {
                // User just pasted/typed a central barcode — mirror the
                // business-barcode path and suppress the drawer.
                SuppressItemNameSearchPopupOnce = true;
                if (!string.IsNullOrEmpty(SearKeyValue))
                {
                    var centralKey = SearKeyValue.ToUpper();
                    // Matches CentralSyncId after removing the same prefix from it, comparing
                    // upper-cased text. Items with an empty sync id never match.
                    TempSelectedItem = itemsInList.FirstOrDefault(x =>
                    {
                        var syncId = x.moredetails.CentralSyncId ?? "";
                        if (syncId.StartsWith(centralPrefix, StringComparison.OrdinalIgnoreCase))
                            syncId = syncId.Substring(centralPrefix.Length);
                        return syncId.Length > 0 && syncId.ToUpper() == centralKey;
                    });
                    // On a central hit, the load has already started, so the window is closed and
                    // the method returns. On a miss, both direct branches below are skipped
                    // because central is true, which leads to the not-found path.
                    if (TempSelectedItem != null) { SelectFromList = false; return; }
                }
            }
            // The exact uidx match, case-sensitive, takes priority over the product-code match,
            // which ignores case through ToUpper.
            if (!central && itemsInList.Where(x => x.uidx == SearKeyValue).Any())
            {
                // Scanner typed a business barcode that resolves to an
                // item. Load directly without surfacing the drawer.
                SuppressItemNameSearchPopupOnce = true;
                TempSelectedItem = itemsInList.Where(x => x.uidx == SearKeyValue).First();
            }
            else if (!central && itemsInList.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).Any())
            {
                SuppressItemNameSearchPopupOnce = true;
                TempSelectedItem = itemsInList.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).First();
            }
            else
            {
                // No direct match. When the code is only an edit of the current item's uidx or
                // code, the row is left as it is.
                if (IsUidSearchEditingCurrentItem(SearKeyValue))
                    return;

                // The current texts are kept because clearing the entries can blank them. Only
                // texts that came back empty are written straight to the backing fields
                // afterwards, which starts no new search.
                var preservedUid = _UIDSearch;
                var preservedName = _NameSearch;
                _preserveUIDSearch = true;
                SelectFromList = false;
                DisposeEntries();
                TempSelectedItem = null;
                IsNewItem = true;
                IsItemSelected = false;
                // Search stays off while the row is reset, so field changes during the reset do
                // not start lookups; it is turned back on at the end.
                AllowSearch = false;
                _preserveUIDSearch = false;
                if (string.IsNullOrEmpty(_UIDSearch) && !string.IsNullOrEmpty(preservedUid))
                {
                    _UIDSearch = preservedUid;
                    OnPropertyChanged("UIDSearch");
                }
                if (string.IsNullOrEmpty(_NameSearch) && !string.IsNullOrEmpty(preservedName))
                {
                    _NameSearch = preservedName;
                    OnPropertyChanged("NameSearch");
                }
                AllowSearch = true;

            }

            // Closes the load window on every path that reaches here, so later TempSelectedItem
            // assignments from elsewhere only store and notify.
            SelectFromList = false;
        }
        /// <summary>
        /// When no item is selected and no catalogue item's Name exactly equals the typed text
        /// (case-sensitive), the helper is asked to add a new item. It receives each row's item
        /// UID, or else its typed barcode, with blanks removed.
        /// </summary>
        public async Task CheckNameSearch(InventoryVM VM)
        {
            if (IsItemSelected == false && ItemsModel._itemList.ItemList.Where(x => x.Name == NameSearch).Count() == 0)
            {
                await PelbeVanInventoryHelper.AddNewItem(this, VM.Data?.Select(x => x.Item?.UID ?? x.UIDSearch).Where(u => !string.IsNullOrEmpty(u)));
            }
        }
        private string _NameSearch = "";
        public string NameSearch
        {
            get { return _NameSearch; }
            set
            {
                if (_NameSearch == value)
                {
                    return;
                }
                _NameSearch = value;
                // Every change goes through OnNameSearchChanged, which copies the text into
                // Item.Name and, while AllowSearch is true, starts a name search.
                OnNameSearchChanged();
            }
        }
        /// <summary>
        /// The Item getter never yields null, so the typed text always lands in the current item's
        /// Name before any search starts.
        /// </summary>
        public void OnNameSearchChanged()
        {
            OnPropertyChanged("NameSearch");
            (Item ?? (Item = new ItemsMain())).Name = NameSearch;
            if (AllowSearch)
                SearchNameAsync();
        }

        /// <summary>
        /// Optional override for the name-search lookup. When non-null, replaces the built-in
        /// <c>PelbeVanItemHelper.SearchItemsMain</c> call and its drawer-list hand-off — useful when a
        /// view supplies its own drawer source and shouldn't have it overwritten silently. Store
        /// results via <see cref="UpdateListNameSearch"/> so the shared setter machinery fires.
        /// </summary>
        [JsonIgnore]
        public Func<Task>? OverrideNameSearchAsync { get; set; }

        /// <summary>
        /// Set the drawer results without triggering the <c>SearchNameAsync</c> pipeline. Used by the
        /// optional <see cref="OverrideNameSearchAsync"/> so the cascade never fires on external writes.
        /// </summary>
        public void UpdateListNameSearch(IEnumerable<ItemsSearchLibrary> list)
        {
            ListNameSearch = list;
            OnPropertyChanged(nameof(ListNameSearch));
        }

        /// <summary>
        /// The sequence number is taken before any await, so a slower earlier call can tell that it
        /// has been superseded.
        /// </summary>
        private async void SearchNameAsync()
        {
            var seq = ++_nameSearchSeq;
            // A supplied override replaces the whole lookup, including the empty-text reset and
            // the sequence check.
            if (OverrideNameSearchAsync != null)
            {
                await OverrideNameSearchAsync();
                return;
            }

            // Clearing the name resets the row only when no item is selected. A selected item is
            // kept while the user retypes.
            if (string.IsNullOrEmpty(NameSearch))
            {
                if (!IsItemSelected) Dispose();
                return;
            }
            var SearKeyValue = PelbeVanDb.MEs(NameSearch);
            // Applies the same central-prefix and "$" handling as SearchUID, but there is no "*"
            // quantity syntax here.
            if (SearKeyValue.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix))
                SearKeyValue = SearKeyValue.Substring(PelbevanPref._orgRules.CentralBarcodePrefix.Length);
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                var digits = SearKeyValue.Substring(1, 5);
                if (digits.StartsWith("0"))
                    digits = ZendeRixHelper.ConvertToInt(digits.Substring(1)).ToString();
                SearKeyValue = digits;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                var digits = SearKeyValue.Substring(1, 4);
                if (digits.StartsWith("0"))
                    digits = ZendeRixHelper.ConvertToInt(digits.Substring(1)).ToString();
                SearKeyValue = digits;
            }

            IEnumerable<ItemsSearchLibrary> all = await PelbeVanItemHelper.SearchItemsMain(SearKeyValue,
                ZendeRix.Constants.ItemsType.goods,
                true, true, true, true, true, true, false, false);

            // For example, "ab" gets sequence 1 and "abc" sequence 2. If the result for "ab"
            // arrives later, it is dropped and the drawer keeps showing "abc" results.
            if (seq != _nameSearchSeq) return; // newer keystroke in flight — drop this result

            // OrderBy on a bool puts false first, so entries whose upper-cased Name is a prefix of
            // the search key come after the others. Within each group, entries are ordered by UID.
            ListNameSearch = all.OrderBy(x => SearKeyValue.StartsWith(x.Name.ToUpper())).ThenBy(x => x.UID).ToList();
            // Both the popup and the load window follow whether anything was found, so picking an
            // entry from the drawer runs the load chain.
            ItemSearchPopup = SelectFromList = all.Any();
            OnPropertyChanged("ListNameSearch");
            OnIsNewItemSet();
        }

        [JsonIgnore]
        public IEnumerable<ItemsSearchLibrary> ListNameSearch { get; set; }

        private bool _ItemSearchPopup;
        public bool ItemSearchPopup { get { return _ItemSearchPopup; } set { if (_ItemSearchPopup == value) { return; } _ItemSearchPopup = value; OnPropertyChanged("ItemSearchPopup"); } }

        private string _notes = "";

        [DefaultValue("")]
        public string Notes
        {

            get
            { return _notes; }
            set
            {

                if (_notes == value) { return; }

                _notes = value;

                OnPropertyChanged("Notes");

            }

        }

        // ===================== UoM / quantity =====================

        private string _MainUoMString = "NOS";
        /// <summary>
        /// Remembers the conversion last multiplied into PurchaseAmtUnit, so switching back to a
        /// 1:1 unit divides it out. For example, a price of 10 becomes 120 on BOX (12) and returns
        /// to 120 / 12 = 10 on NOS.
        /// </summary>
        private double PrevUoMConvert = 1; // Used for preservation of purchase amount (Cost Amount)

        /// <summary>
        /// Changing the code re-resolves UnitOfMain and reruns the unit, free-unit, amount and
        /// quantity chains through OnMainUoMStringChanged.
        /// </summary>
        public string MainUoMString { get { return _MainUoMString; } set { if (_MainUoMString == value) { return; } _MainUoMString = value; OnMainUoMStringChanged(); } }
        /// <summary>
        /// Looks for the unit by code, ignoring case, in this order: the combo, the item's UoMList
        /// when selected, then the item's AvailableUoMList. If none has it, a 1:1 entry is made. A
        /// blank code leaves UnitOfMain null, so UoMConvert is 1 and IsBundle is false.
        /// </summary>
        public void OnMainUoMStringChanged()
        {
            OnPropertyChanged("MainUoMString");

            var target = (MainUoMString ?? "").Trim();
            UoMValue? matched = null;
            if (!string.IsNullOrEmpty(target))
                matched = _purchaseUnitComboItems.FirstOrDefault(x =>
                    string.Equals((x.ToUQC ?? "").Trim(), target, StringComparison.OrdinalIgnoreCase));
            // The item's own conversions are consulted only for a selected item, in the same way
            // as the combo rebuild.
            if (matched == null && IsItemSelected && Item.UoMList.Any())
                matched = Item.UoMList.FirstOrDefault(x =>
                    string.Equals((x.ToUQC ?? "").Trim(), target, StringComparison.OrdinalIgnoreCase));
            if (matched == null && Item.AvailableUoMList.Any())
                matched = Item.AvailableUoMList.FirstOrDefault(x =>
                    string.Equals((x.UQCCode ?? "").Trim(), target, StringComparison.OrdinalIgnoreCase))?.UoM;
            if (matched == null && !string.IsNullOrWhiteSpace(target))
                matched = new UoMValue { FromUQC = target, ToUQC = target, Convert = 1 };
            // Stored on InvDataMore, so the choice travels with the row's saved details, and
            // LeastQty, UoMConvert and IsBundle read it from there.
            InvDataMore.UnitOfMain = matched;
            OnUnitOfMainChanged();
        }
        /// <summary>
        /// When nothing is stored, a 1:1 entry built from the item's Quantityin is returned on each
        /// read without being saved. With no such unit the result is null.
        /// </summary>
        public UoMValue UnitOfMain
        {
            get
            {
                if (InvDataMore.UnitOfMain != null) return InvDataMore.UnitOfMain;
                var fromItem = (Item?.Quantityin ?? "").Trim();
                return !string.IsNullOrEmpty(fromItem)
                    ? new UoMValue { FromUQC = fromItem, ToUQC = fromItem, Convert = 1 }
                    : null;
            }
        }
        /// <summary>
        /// 1 when no unit is stored, so divisions by UoMConvert elsewhere have a neutral default.
        /// </summary>
        public double UoMConvert { get { if (InvDataMore.UnitOfMain == null) { return 1.0; } else return InvDataMore.UnitOfMain.Convert; } }

        /// <summary>
        /// Invoked when the purchase unit changes
        /// </summary>
        private void OnUnitOfMainChanged()
        {
            OnPropertyChanged("UnitOfMain");
            // LeastQty, FreeLeastQty and IsBundle all depend on the unit's Convert, so they are
            // re-announced before anything else.
            OnPropertyChanged("IsBundle");
            OnPropertyChanged("LeastQty");
            OnPropertyChanged("FreeLeastQty");
            RebuildFreeQtyUnitItems();
            OnPropertyChanged("FreeQtyUnitList");
            OnFreeUoMStringChanged();
            // The bundle rescale needs a stored unit, an item, a Convert other than 1 and
            // AllowCalcs. Any other combination takes the undo branch.
            if (InvDataMore.UnitOfMain != null && Item != null && IsBundle && AllowCalcs)
            {
                // Goes through the PurchaseAmtUnit setter, which marks the unit price as the last
                // edit and reruns OnPurchaseChanged. For example, a price of 10 on BOX (12)
                // becomes 120.
                PurchaseAmtUnit *= UoMConvert;
                PrevUoMConvert = UoMConvert;
                double salePerBundle = 0;
                // The bundle sale price is chosen from the unit's own price, then the item's
                // carton price, and finally the unit selling price times Convert. For example,
                // SellingPrice 5 with Convert 12 and no carton price gives 60.
                if (InvDataMore.UnitOfMain.Price != 0)
                {
                    salePerBundle = InvDataMore.UnitOfMain.Price;
                }
                else if (Item.SellingPriceCtn != 0)
                {
                    salePerBundle = Item.SellingPriceCtn;
                }
                else
                {
                    salePerBundle = Item.SellingPrice * UoMConvert;
                }



                SaleAmtPerBundle = salePerBundle;

                OnPropertyChanged("SaleAmtPerBundle");
            }
            else
            {
                // Divides by the last multiplier and resets it to 1, so a second call with no unit
                // change leaves the price unchanged.
                PurchaseAmtUnit /= PrevUoMConvert;
                PrevUoMConvert = 1;
            }
            // Only a new purchase re-predicts the line amount from OldPurchasePrice. Edits keep
            // their typed amounts.
            if (!IsPurchaseEdit)
            {
                AllowPredictPurchaseAmount = true;
                PredictPurchaseAmount();
            }
            // Reruns the quantity chain, because LeastQty and every per-unit figure changed with
            // the unit's Convert.
            OnQtyChanged();
        }

        /// <summary>
        /// A stored free unit wins. Otherwise the entry whose ToUQC equals FreeUoMString is used,
        /// falling back to the first list entry, which may be null if the list is empty.
        /// </summary>
        public UoMValue UnitOfFree
        {
            get
            {
                if (InvDataMore.UnitOfFree != null) return InvDataMore.UnitOfFree;
                return FreeQtyUnitList.FirstOrDefault(x => x.ToUQC == FreeUoMString) ?? FreeQtyUnitList.FirstOrDefault();
            }
        }

        private string _FreeUoMString = "NOS";
        /// <summary>
        /// The getter falls back to the first list entry when the stored code is not offered,
        /// without changing the stored field. An empty list returns the stored code as it is.
        /// </summary>
        public string FreeUoMString { get { if (!FreeQtyUnitList.Any()) return _FreeUoMString; return (FreeQtyUnitList.Any(x => x.ToUQC == _FreeUoMString)) ? _FreeUoMString : FreeQtyUnitList.First().ToUQC; } set { if (_FreeUoMString == value) { return; } _FreeUoMString = value; OnFreeUoMStringChanged(); } }
        /// <summary>
        /// Corrects the stored code to the first entry when it is not offered, then stores the
        /// matching entry in InvDataMore.UnitOfFree. It stores the first entry when no match
        /// exists. Nothing changes while the list is empty.
        /// </summary>
        private void OnFreeUoMStringChanged()
        {
            if (!FreeQtyUnitList.Any()) return;
            if (!FreeQtyUnitList.Where(x => x.ToUQC == _FreeUoMString).Any())
                _FreeUoMString = FreeQtyUnitList.First().ToUQC;
            if (_FreeUoMString != null)
                InvDataMore.UnitOfFree = FreeQtyUnitList.Where(x => x.ToUQC == FreeUoMString).Any() ?
                FreeQtyUnitList.Where(x => x.ToUQC == FreeUoMString).First() : null;
            if (InvDataMore.UnitOfFree == null)
                InvDataMore.UnitOfFree = FreeQtyUnitList.Any() ? FreeQtyUnitList.First() : null;
            OnPropertyChanged("FreeUoMString"); OnPropertyChanged("UnitOfFree");
            OnPropertyChanged("IsBundle"); OnPropertyChanged("LeastQty"); OnPropertyChanged("TotalQtyWithFree");
        }

        /// <summary>
        /// Starts with a single NOS 1:1 entry, so the free-unit combo has a choice before any item
        /// or unit is set.
        /// </summary>
        [JsonIgnore]
        private ObservableCollection<UoMValue> _freeQtyUnitItems = new ObservableCollection<UoMValue>() { new UoMValue { FromUQC = "NOS", ToUQC = "NOS", Convert = 1 } };

        [JsonIgnore]
        public ObservableCollection<UoMValue> FreeQtyUnitList => _freeQtyUnitItems;

        /// <summary>
        /// Offers either a NOS default when there is no main unit, or the main unit alone for a new
        /// item or a unit that converts to itself. Otherwise it offers the base unit plus the main
        /// unit. For example, an existing item with FromUQC NOS, ToUQC BOX and Convert 12 gets
        /// [NOS(1), BOX(12)].
        /// </summary>
        public void RebuildFreeQtyUnitItems()
        {
            var main = UnitOfMain;
            List<UoMValue> desired;
            if (main == null)
            {
                desired = new List<UoMValue> { new UoMValue { FromUQC = "NOS", ToUQC = "NOS", Convert = 1 } };
            }
            else if (IsNewItem || main.ToUQC == main.FromUQC)
            {
                desired = new List<UoMValue> { main };
            }
            else
            {
                desired = new List<UoMValue>
                {
                    new UoMValue { FromUQC = main.FromUQC, ToUQC = main.FromUQC, Convert = 1 },
                    main
                };
            }

            // Only rebuild (and nudge the ComboBox SelectedItem) when content actually differs.
            bool unchanged = _freeQtyUnitItems.Count == desired.Count;
            // Compares only ToUQC, position by position. Lists with the same codes but different
            // Convert values count as unchanged and are kept, so the ComboBox selection is not
            // disturbed.
            if (unchanged)
            {
                for (int i = 0; i < desired.Count; i++)
                {
                    if (_freeQtyUnitItems[i].ToUQC != desired[i].ToUQC) { unchanged = false; break; }
                }
            }
            if (unchanged) return;

            _freeQtyUnitItems.Clear();
            foreach (var u in desired) _freeQtyUnitItems.Add(u);
        }

        /// <summary>
        /// True only when a unit is stored and its Convert is not 1. For example, Convert 12 gives
        /// true, Convert 1 or no unit gives false.
        /// </summary>
        public bool IsBundle { get { return InvDataMore.UnitOfMain != null && UoMConvert != 1; } }

        private double _PurchaseQty = 1;

        private string _purchaseQtyString = "1";

        /// <summary>
        /// Negative quantities are clamped to 0, so -3 becomes 0. The string form is rewritten only
        /// when it no longer parses to the same number. The quantity chain then runs and the amount
        /// is re-predicted.
        /// </summary>
        public double PurchaseQty
        {
            get => _PurchaseQty;
            set
            {
                var clamped = value < 0 ? 0 : value;
                if (_PurchaseQty == clamped) return;
                _PurchaseQty = clamped;
                // For example, if the text is "2." and the value becomes 2, the text stays "2." so
                // typing can continue; a value of 3 rewrites the text to "3".
                if (!double.TryParse(_purchaseQtyString, out double parsed) || Math.Abs(parsed - clamped) > 1e-9)
                {
                    _purchaseQtyString = clamped.ToString();
                    OnPropertyChanged(nameof(PurchaseQtyString));
                }
                OnQtyChanged();
                AllowPredictPurchaseAmount = true;
                AllowCalcs = true;
                PredictPurchaseAmount();
            }
        }

        /// <summary>QtyTxt's source — string flows through typing tokens (e.g. "2.") without
        /// being clobbered by double coercion. <see cref="PurchaseQty"/> updates here so all
        /// downstream math (LeastQty, totals, journal) sees the dbl form.</summary>
        [JsonIgnore]
        public string PurchaseQtyString
        {
            get => _purchaseQtyString;
            set
            {
                if (_purchaseQtyString == value) return;
                _purchaseQtyString = value;
                OnPropertyChanged(nameof(PurchaseQtyString));
                // Text that double.TryParse rejects under the current culture, such as "" or ".",
                // is kept and shown, but leaves PurchaseQty unchanged.
                if (double.TryParse(value, out var parsed))
                    PurchaseQty = parsed;
            }
        }

        private double _actQty = 1;
        public double ActualQty
        {
            get { return _actQty; }
            set
            {
                // ActualQty entry recomputes PurchaseQty as the delta over PurchaseStock.
                if (_actQty == value)
                    return;
                _actQty = value;
                CalcActQty();
            }
        }
        /// <summary>
        /// The purchased quantity in base units. For example, 3 boxes with Convert 12 give 36. With
        /// no unit it equals PurchaseQty.
        /// </summary>
        public double LeastQty
        {
            get
            {
                if (InvDataMore.UnitOfMain != null)
                    return PurchaseQty * InvDataMore.UnitOfMain.Convert;
                else
                    return PurchaseQty;
            }
        }

        private double _boxQty;

        private bool _hasActQty;

        /// <summary>
        /// When true, changing PurchaseStock re-derives PurchaseQty through CalcActQty, and
        /// CalculateStock keeps ActualQty equal to stock plus quantity.
        /// </summary>
        public bool HasActQty { get => _hasActQty; set { if (_hasActQty == value) return; _hasActQty = value; OnPropertyChanged("HasActQty"); } }

        public double PrevPurchaseQty { get; set; }
        public double PrevPurchaseCost { get; set; }
        /// <summary>
        /// A non-zero value sets PurchaseQty to BoxQty times PurchaseStock. For example, 2 × 12
        /// gives 24. Zero leaves the quantity unchanged.
        /// </summary>
        public double BoxQty
        {
            get { return _boxQty; }
            set
            {
                if (_boxQty == value)
                    return;
                _boxQty = value;
                CalcBoxQty();
            }
        }

        private double _FreeQty = 0;
        /// <summary>
        /// Changing the free quantity reruns the whole quantity chain, because TotalQtyWithFree and
        /// the cost depend on it.
        /// </summary>
        public double FreeQty
        {
            get { return _FreeQty; }
            set
            {
                if (_FreeQty == value)
                    return;
                _FreeQty = value;
                OnQtyChanged();
            }
        }
        public bool HasFree { get { return FreeQty > 0; } }
        /// <summary>
        /// Free pieces in base units. For example, 2 free in a unit with Convert 12 give 24; with
        /// no free unit stored, FreeQty is used as it is.
        /// </summary>
        public double FreeLeastQty
        {
            get
            {
                if (InvDataMore.UnitOfFree != null)
                    return InvDataMore.UnitOfFree.Convert * FreeQty;
                else
                    return FreeQty;

            }
        }
        /// <summary>
        /// For example, 36 purchased plus 24 free base units give 60.
        /// </summary>
        public double TotalQtyWithFree { get => FreeLeastQty + LeastQty; }

        /// <summary>
        /// Re-announces the quantity-dependent cells, recomputes Cost and the ActualQty mirror,
        /// then re-enables and runs the purchase-amount prediction. Because of this, every quantity
        /// edit may replace PurchaseAmt from OldPurchasePrice.
        /// </summary>
        public void OnQtyChanged()
        {
            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("LeastQty");
            OnPropertyChanged("TotalQtyWithFree");
            OnPropertyChanged("FreeQty");
            OnPropertyChanged("PurchaseStock");
            OnPropertyChanged("HasFree");
            OnPropertyChanged("itemVariant");
            OnPropertyChanged("CostPerUnit");
            OnPropertyChanged("CostWithTaxAmt");
            OnPropertyChanged("PurchaseTaxAmt");
            OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("Quantityin");
            OnPropertyChanged("ActualQty");
            OnPropertyChanged("HasActQty");
            CalculateCost();
            CalculateStock();
            AllowPredictPurchaseAmount = true;
            AllowCalcs = true;
            PredictPurchaseAmount();
        }

        /// <summary>
        /// PurchaseQty is set through its setter, so the clamp and the quantity chain apply to the
        /// product.
        /// </summary>
        private void CalcBoxQty()
        {
            OnPropertyChanged("HasActQty");
            OnPropertyChanged("BoxQty");
            OnPropertyChanged("PurchaseQty");
            if (_boxQty != 0)
                PurchaseQty = _boxQty * PurchaseStock;
            OnPropertyChanged("BoxQty");
            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("ActualQty");
            OnPropertyChanged("PurchaseStock");
        }
        /// <summary>
        /// Derives the purchase quantity as actual minus current stock. The backing fields are
        /// written directly, so the setter's clamp and prediction are bypassed and the result can
        /// be negative. For example, actual 50 with stock 42 gives 8, and actual 30 gives -12.
        /// </summary>
        private void CalcActQty()
        {
            OnPropertyChanged("HasActQty");
            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("ActualQty");
            _PurchaseQty = _actQty - PurchaseStock;
            _purchaseQtyString = _PurchaseQty.ToString();
            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("PurchaseQtyString");
            OnPropertyChanged("ActualQty");
            OnPropertyChanged("BoxQty");
            OnPropertyChanged("PurchaseStock");
            // Runs the chain once, after both backing fields agree.
            OnQtyChanged();
        }

        /// <summary>
        /// Keeps ActualQty equal to stock plus quantity while HasActQty is set, so ActualQty
        /// follows a directly typed quantity. For example, stock 42 and quantity 8 give 50.
        /// </summary>
        private void CalculateStock()
        {
            OnPropertyChanged("HasActQty");

            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("ActualQty");
            // Written to the backing field, so CalcActQty does not run again and the two methods
            // cannot loop.
            if (HasActQty)
                _actQty = PurchaseStock - (_PurchaseQty * -1);

            OnPropertyChanged("PurchaseQty");
            OnPropertyChanged("ActualQty");
            OnPropertyChanged("BoxQty");
            OnPropertyChanged("PurchaseStock");
        }
        public void CalcVariantQty()
        {

            // Only a positive variant total replaces the purchase quantity. A zero total leaves
            // the typed quantity unchanged.
            if (itemVariant.VariantsQty > 0)
                PurchaseQty = itemVariant.VariantsQty;
            OnPropertyChanged("itemVariant");
        }

        // ===================== Batch splits (qty by batch) =====================

        /// <summary>Seeds the single-batch split line from the current header batch the first time
        /// the Qty column enters split mode, so the user edits a populated list instead of starting
        /// from an empty one.</summary>
        public void PrepareBatchSplits()
        {
            // Runs every time split mode is entered, but the header batch is cloned only while the
            // list is empty, so existing lines are not duplicated.
            var splits = InvDataMore.BatchSplits;
            // First split mode entry — clone the current header batch as the initial line
            if (splits.Count == 0)
            {
                // A row with no header batch starts its first line from a new BatchDetails.
                var clone = InvDataMore.Batch?.ShallowCopy() ?? new BatchDetails();
                clone.VariantQty.Clear();  // per-split variant qty starts empty; pool is the row's itemVariant
                // The first line takes the whole purchase quantity, so the splits start out equal
                // to the row.
                clone.Qty = PurchaseQty;
                splits.Add(clone);
            }
            // Location is row-level; lines default to it when their own tag is blank
            foreach (var batch in splits.Where(x => x.LocationId == null))
            {
                // Only a null LocationId counts as blank here; an empty string is kept as an
                // explicit value.
                batch.LocationId = InvDataMore.LocationId;
                batch.Location = InvDataMore.Location;
                if (string.IsNullOrWhiteSpace(batch.Rack)) batch.Rack = InvDataMore.Location;
            }
            // Variant counts on the lines are aligned with the pool even on first entry, which
            // gives the seeded line the full pool counts.
            ReconcileSplitVariants();
            InvDataMore.NotifyBatchSplits();
        }

        /// <summary>
        /// Counted variant rows (Qty &gt; 0) — the shared variant pool. Splits hold per-batch
        /// copies of these keyed by idx.
        /// </summary>
        private List<PurchaseVariants> CountedVariants() =>
            itemVariant.Variants.Where(x => x.Qty > 0).ToList();

        /// <summary>
        /// Display text for the Variants button when variants are counted. Each variant
        /// shows its code and name, plus each extra packing code alongside it.
        /// </summary>
        [JsonIgnore]
        public string VariantLabel
        {
            // With at most one counted variant and no extra codes, the label is "VCode -VName".
            // Otherwise each counted variant is listed. For example, A with code A1 and Qty 2, and
            // B with no code and Qty 1, give "A1 -A x2, B x1". Variants with several codes show
            // the codes without the "x" quantity.
            get
            {
                var counted = itemVariant?.Variants?.Where(x => x.Qty > 0).ToList();
                var hasMultiCode = counted != null && counted.Any(x => x.MultiCode && x.CodeList != null && x.CodeList.Count > 1);
                // No several variants or extra codes — show the item code - name
                if (counted == null || (counted.Count <= 1 && !hasMultiCode))
                    return $"{InvDataMore.VCode} -{InvDataMore.VName}";
                return string.Join(", ", counted.Select(v =>
                {
                    var hasCodes = v.MultiCode && v.CodeList != null && v.CodeList.Any();
                    var codes = hasCodes
                        ? string.Join(", ", v.CodeList.Select(c => c.Code))
                        : (v.Code ?? "");
                    var label = string.IsNullOrWhiteSpace(codes) ? v.Name : $"{codes} -{v.Name}";
                    return hasCodes ? label : $"{label} x{v.Qty}";
                }));
            }
        }

        /// <summary>True when any counted variant carries extra packing codes.</summary>
        public bool HasVariantCodes => itemVariant.Variants.Any(x => x.Qty > 0 && x.MultiCode && x.CodeList?.Any() == true);

        /// <summary>
        /// Keeps split lines aligned with the variant pool: variants added/removed
        /// afterwards are added/trimmed on every line, and line totals snap back to the
        /// pool — a shortfall lands on the first line, an excess is trimmed from the last.
        /// </summary>
        public void ReconcileSplitVariants()
        {
            // For example, a pool count of 10 with lines [4, 3] gives a diff of 3, so the lines
            // become [7, 3]. A pool of 5 gives diff -2, so they become [4, 1]. A pool of 2 gives
            // diff -5, so the last line drops to 0 and the first to 2.
            var splits = InvDataMore.BatchSplits;
            var variants = CountedVariants();
            // With no split lines there is nothing to align.
            if (splits.Count == 0) return;
            if (variants.Count == 0)
            {
                // When no variant is counted, every line's variant entries are removed.
                foreach (var batch in splits.Where(x => x.HasVariantQty))
                    batch.VariantQty.Clear();
                return;
            }

            // First, each line gets exactly one entry per pool variant, so the First() lookups
            // below always find one.
            foreach (var split in splits)
            {
                foreach (var stale in split.VariantQty.Where(e => !variants.Any(v => v.idx == e.Idx)).ToList())
                    split.VariantQty.Remove(stale);
                foreach (var v in variants.Where(v => !split.VariantQty.Any(e => e.Idx == v.idx)))
                    split.VariantQty.Add(new BatchVariantQty { Idx = v.idx, Type = v.Type, Name = v.Name });
            }
            foreach (var v in variants)
            {
                // A positive diff means the pool has more than the lines hold.
                var diff = v.Qty - splits.Sum(x => x.VariantQty.First(e => e.Idx == v.idx).Qty);
                if (diff > 0)
                    splits[0].VariantQty.First(e => e.Idx == v.idx).Qty += diff;
                // Over-allocated — trim from the end until the pool total is honored
                for (var i = splits.Count - 1; i >= 0 && diff < 0; i--)
                {
                    // Each line gives up at most what it holds, so no line goes below zero.
                    var splitVariant = splits[i].VariantQty.First(e => e.Idx == v.idx);
                    var cut = Math.Min(splitVariant.Qty, -diff);
                    splitVariant.Qty -= cut;
                    diff += cut;
                }
            }
        }

        /// <summary>
        /// A new command instance is created on each read, and it forwards the clicked line to
        /// RemoveBatchSplit.
        /// </summary>
        [JsonIgnore]
        public ICommand RemoveBatchSplitCommand => new RelayCommand<BatchDetails>(RemoveBatchSplit);

        /// <summary>
        /// Adds a fresh split line carrying this item's variant counts forward (prefilled
        /// from the pool). Mfg/Exp/Reminder and location follow the last line.
        /// </summary>
        public void AddBatchSplit()
        {
            // The new line takes the quantity not yet allocated. For example, PurchaseQty 10 with
            // lines totalling 7 gives 3; lines already totalling 12 give 0.
            var splits = InvDataMore.BatchSplits;
            var last = splits.LastOrDefault();
            // Mfg, Exp and ReminderDate copy the last line; with no lines they stay null.
            var newBatch = new BatchDetails
            {
                Mfg = last?.Mfg,
                Exp = last?.Exp,
                ReminderDate = last?.ReminderDate,
                // Next line becomes the new remainder: the rest of the line qty, not the full qty
                Qty = Math.Max(0, PurchaseQty - InvDataMore.BatchSplitsQty),
            };
            // Carry the previous line's location forward, else inherit the row's
            newBatch.LocationId = last?.LocationId ?? InvDataMore.LocationId;
            newBatch.Location = last?.Location ?? InvDataMore.Location;
            newBatch.Rack = last?.Rack ?? InvDataMore.Location;

            // Prefill the new line with each variant's remaining count
            foreach (var v in CountedVariants())
            {
                // Each variant's prefill is its pool count minus what the existing lines hold,
                // floored at 0.
                var allocated = splits.Sum(x => x.VariantQty.FirstOrDefault(e => e.Idx == v.idx)?.Qty ?? 0);
                newBatch.VariantQty.Add(new BatchVariantQty
                {
                    Idx = v.idx, Type = v.Type, Name = v.Name,
                    Qty = Math.Max(0, v.Qty - allocated),
                });
            }
            splits.Add(newBatch);
            InvDataMore.NotifyBatchSplits();
        }

        /// <summary>
        /// Removing a line does not realign variant counts; the next ReconcileSplitVariants or
        /// ApplyBatchSplits does that.
        /// </summary>
        public void RemoveBatchSplit(BatchDetails split)
        {
            if (split == null) return;
            InvDataMore.BatchSplits.Remove(split);
            InvDataMore.NotifyBatchSplits();
        }

        /// <summary>
        /// Collapses the split panel into the row. A single surviving split simply becomes
        /// the row's batch on the next save (no stock impact). With two or more, the
        /// purchased qty and variant counts roll up to the remainder so the row aggregates.
        /// </summary>
        public void ApplyBatchSplits()
        {
            // Line quantities and variant counts are written back to the row. One surviving line
            // becomes the header batch and the splits are cleared. Two or more lines are kept,
            // with the first line shown in the header and the row quantity set to the split total.
            var splits = InvDataMore.BatchSplits;

            // Drop empty lines before applying
            foreach (var empty in splits.Where(x => x.Qty <= 0).ToList()) splits.Remove(empty);

            // Variant pool shrinks to the sum of the surviving splits
            foreach (var v in itemVariant.Variants.ToList())
            {
                // Each pool variant becomes the sum of its entries on the surviving lines. A
                // variant with no entry on any line keeps its current count.
                var subset = splits.Select(x => x.VariantQty.FirstOrDefault(e => e.Idx == v.idx))
                                   .Where(e => e != null).ToList();
                if (subset.Count > 0) v.Qty = subset.Sum(e => e.Qty);
            }

            // With no lines left after dropping empty ones, neither branch runs and the row is
            // left as it was.
            if (splits.Count == 1)
            {
                // Single line → becomes the row batch (existing single-batch save flow)
                var kept = splits[0];
                ApplyLineLocation(kept);
                var batch = InvDataMore.Batch;
                batch.BatchNo = kept.BatchNo;
                batch.Mfg = kept.Mfg;
                batch.Exp = kept.Exp;
                batch.ReminderDate = kept.ReminderDate;
                batch.Rack = kept.Rack;
                batch.LocationId = kept.LocationId;
                batch.Location = kept.Location;
                // The header's BatchId is replaced only when the kept line has one, so an existing
                // id survives otherwise.
                if (!string.IsNullOrEmpty(kept.BatchId)) batch.BatchId = kept.BatchId;
                // Clearing the lines and BatchGroup returns the row to plain single-batch mode.
                splits.Clear();
                InvDataMore.BatchGroup = "";
                // Qty level is symmetric with the batch level: taking the single remainder
                // clears the grand total, and the variant pool snaps to that line's counts.
                PurchaseQty = kept.Qty;
                // A counted variant pool overrides the kept line's quantity. For example, line
                // quantity 6 with variants totalling 5 gives 5.
                if (itemVariant.VariantsQty > 0) CalcVariantQty();
            }
            else if (splits.Count > 1)
            {
                // Several batches of one item: adopt the first line's batch+location into
                // the single-batch display and roll qty up to the split sum
                var kept = splits[0];
                ApplyLineLocation(kept);
                var batch = InvDataMore.Batch;
                batch.BatchNo = kept.BatchNo;
                batch.Mfg = kept.Mfg;
                batch.Exp = kept.Exp;
                batch.ReminderDate = kept.ReminderDate;
                batch.Rack = kept.Rack;
                batch.LocationId = kept.LocationId;
                batch.Location = kept.Location;
                // The lines stay in InvDataMore; the row quantity becomes their total.
                PurchaseQty = InvDataMore.BatchSplitsQty;
            }

            // Written to the backing field, so OnTempBatchNoChanged and its helper call do not run
            // for a value that came from the lines.
            _tempBatchNo = InvDataMore.Batch?.BatchNo ?? "";
            OnPropertyChanged("TempBatchNo");
            OnPropertyChanged("InvDataMore");
            InvDataMore.NotifyBatchSplits();
        }

        /// <summary>
        /// Flattens the split panel into insertable rows — one slice per split line, each
        /// carrying its qty, the free pieces (all on the first slice) and its share of the
        /// row. With no splits, the row's own batch is the single slice.
        /// </summary>
        public sealed record BatchSlice(BatchDetails Batch, double Qty, double Free, double Share);

        /// <summary>
        /// For example, lines of 6 and 4 with FreeQty 2 give slices (6, free 2, share 0.6) and (4,
        /// free 0, share 0.4). If the lines total 0, each of n lines gets a share of 1 / n.
        /// </summary>
        public List<BatchSlice> GetBatchSlices()
        {
            var splits = InvDataMore.BatchSplits;
            // Without splits, the header batch is a single slice with the full quantity, all of
            // the free quantity and a share of 1.
            if (!InvDataMore.HasBatchSplits)
            {
                return new List<BatchSlice>
                {
                    new BatchSlice(InvDataMore.Batch, PurchaseQty, FreeQty, 1),
                };
            }

            // Stamp each entry with a unique BatchId — one stock row / movement / billing
            // link per entry, even when batch number and location match across entries
            foreach (var s in splits.Where(x => string.IsNullOrEmpty(x.BatchId)))
                s.BatchId = Guid.NewGuid().ToString();

            var total = splits.Sum(x => x.Qty);
            return splits
                .Select((x, i) => new BatchSlice(x, x.Qty, i == 0 ? FreeQty : 0,
                    total != 0 ? x.Qty / total : 1.0 / splits.Count))
                .ToList();
        }

        /// <summary>Location for one split slice — the slice's own tag with the row's
        /// location as its default.</summary>
        public string SliceLocationId(BatchSlice slice) => slice.Batch.LocationId ?? InvDataMore.LocationId;
        /// <summary>
        /// The row's location name is used whenever the slice's LocationId is null, even if the
        /// slice has its own Location text.
        /// </summary>
        public string SliceLocationName(BatchSlice slice) =>
            slice.Batch.LocationId == null ? InvDataMore.Location : slice.Batch.Location;

        /// <summary>The location fields of a picked batch follow onto the row.
        /// A batch without a location tag leaves the row location alone.</summary>
        private void ApplyLineLocation(BatchDetails picked)
        {
            // Location name and id follow the picked line only when it has a LocationId; an empty
            // name keeps the row's current name.
            if (picked.LocationId == null) return;
            InvDataMore.LocationId = picked.LocationId;
            InvDataMore.Location = string.IsNullOrEmpty(picked.Location) ? InvDataMore.Location : picked.Location;
        }
        /// <summary>
        /// Sets the row location from the tree node, then lets the node write into the header
        /// batch.
        /// </summary>
        public void ApplyLocation(LocationTreeNode node)
        {
            InvDataMore.LocationId = node.StockLocationId;
            InvDataMore.Location = node.Name;
            node.ApplyTo(InvDataMore.Batch);
            OnPropertyChanged("InvDataMore");
        }

        /// <summary>
        /// For example, a slice of 3 with Convert 12 and 2 free in a unit with Convert 1 gives 36 +
        /// 2 = 38 base units.
        /// </summary>
        public double BatchSliceLeastQty(BatchSlice slice)
            => (slice.Qty * UoMConvert) + (InvDataMore.UnitOfFree == null ? slice.Free : InvDataMore.UnitOfFree.Convert * slice.Free);

        private bool _OpenRackLocation;
        public bool OpenRackLocation { get { return _OpenRackLocation; } set { if (_OpenRackLocation == value) { return; } _OpenRackLocation = value; OnPropertyChanged("OpenRackLocation"); } }

        private double _purchaseStock;
        /// <summary>
        /// With HasActQty on, a stock change re-derives PurchaseQty as actual minus stock through
        /// CalcActQty.
        /// </summary>
        public double PurchaseStock { get { return _purchaseStock; } set { if (_purchaseStock == value) { return; } _purchaseStock = value; OnPropertyChanged("PurchaseStock"); if (HasActQty) { CalcActQty(); } } }

        //Charge For Total Purchase
        public double OldPurchasePrice { get; set; } = 0;

        /// <summary>
        /// OnPurchaseChanged clears this after every run. A prediction therefore happens only right
        /// after a quantity or unit change turns it back on.
        /// </summary>
        public bool AllowPredictPurchaseAmount { get; set; } = false;

        /// <summary>
        /// Recomputes the line amount from the remembered per-base-unit price, with an example of
        /// OldPurchasePrice 10 and Convert 12. Three boxes give 10 × 12 × 3 = 360; a 1:1 unit with
        /// quantity 5 gives 50. Setting PurchaseAmt marks it as the last edit, so OnPurchaseChanged
        /// derives the unit price 360 / 3 = 120.
        /// </summary>
        internal void PredictPurchaseAmount()
        {

            if (AllowPredictPurchaseAmount && AllowCalcs)
            {
                if (IsBundle)
                {
                    PurchaseAmt = (OldPurchasePrice * UoMConvert) * PurchaseQty;
                }
                else
                {
                    PurchaseAmt = OldPurchasePrice * LeastQty;
                }
                OnPurchaseChanged();
            }
        }
        private double _PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
        public double PurchaseTax
        {
            get
            {
                return _PurchaseTax;
            }
            set
            {
                if (_PurchaseTax == value) { return; }

                _PurchaseTax = value;

                OnPurchaseTaxChanged();
            }
        }
        /// <summary>
        /// Writes the rate back into the item's details. OnPurchaseChanged then updates the variant
        /// tax and possibly the sales tax.
        /// </summary>
        private void OnPurchaseTaxChanged()
        {
            //If the user changes PurchaseTaX , Take care about Perticular item
            if (Item != null)
                Item.moredetails.PurchaseTax = _PurchaseTax;
            OnPurchaseChanged();
        }

        private bool _PurchaseTaxIncl = InvetoryModel._inventorySetting.PurchaseIncl;

        /// <summary>
        /// Records whether the unit price (Unit) or the line amount (Bundle) was typed last.
        /// OnPurchaseChanged keeps that one and derives the other.
        /// </summary>
        private UpdatedTypePA LastUpdatedPurchaseType = UpdatedTypePA.Unit;
        /// <summary>
        /// Records whether the discount was entered as an amount or a percent. OnPurchaseChanged
        /// recomputes the other from it whenever prices move.
        /// </summary>
        private UpdatedTypePA LastUpdatedDisountType = UpdatedTypePA.Amount;

        /// <summary>
        /// When the flag flips, PurchaseAmtUnit is re-expressed through ZendeRixHelper.TaxCalc
        /// (turning inclusive on) or ReverseCalc (turning it off) using PurchaseTax, and the
        /// purchase chain then reruns.
        /// </summary>
        public bool PurchaseTaxIncl { get { return _PurchaseTaxIncl; } set { if (_PurchaseTaxIncl == value) { return; } _PurchaseTaxIncl = value; PurchaseAmtUnit = (_PurchaseTaxIncl) ? ZendeRixHelper.TaxCalc(PurchaseAmtUnit, PurchaseTax, true) : ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax); OnPurchaseChanged(); } }
        private double _PurchaseAmt;

        /// <summary>
        /// The line amount as typed or predicted. Outside deserialization, setting it marks Bundle
        /// as the last edit, so the unit price is derived from it.
        /// </summary>
        public double PurchaseAmt
        {
            get { return _PurchaseAmt; }
            set
            {
                if (_PurchaseAmt == value) { return; }

                _PurchaseAmt = value;
                if (IsDeserializing)
                {
                    OnPropertyChanged("PurchaseAmt"); return;
                }
                AllowCalcs = true;
                LastUpdatedPurchaseType = UpdatedTypePA.Bundle;
                OnPurchaseChanged();
            }
        }
        private double _PurchaseAmtUnit;

        /// <summary>
        /// The price per purchase unit. Setting it marks Unit as the last edit, so
        /// OnPurchaseChanged multiplies it by PurchaseQty for the line amount.
        /// </summary>
        public double PurchaseAmtUnit
        {
            get { return _PurchaseAmtUnit; }
            set
            {
                if (_PurchaseAmtUnit == value) { return; }
                _PurchaseAmtUnit = value;
                if (IsDeserializing) { OnPropertyChanged("PurchaseAmtUnit"); return; }
                AllowCalcs = true;

                LastUpdatedPurchaseType = UpdatedTypePA.Unit;
                OnPurchaseChanged();
            }
        }

        /// <summary>
        /// Purchase Amount per Unit report Bundle Price without Tax
        /// </summary>
        public double PurchaseWithoutTax
        {
            // For example, a line amount of 118 at 18% in inclusive mode gives 118 / 1.18 = 100;
            // exclusive mode returns the amount as it is.
            get
            {
                if (PurchaseTaxIncl == false)
                    return PurchaseAmt;
                else
                    return PurchaseAmt / (1 + PurchaseTax / 100);
            }
        }

        /// <summary>
        /// The exclusive amount goes through TaxCalc with PurchaseTax, and an inclusive amount is
        /// returned as it is.
        /// </summary>
        public double PurchaseWithTax
        {
            get
            {
                if (PurchaseTaxIncl == false)
                    return ZendeRixHelper.TaxCalc(PurchaseAmt, PurchaseTax, true);
                else
                    return PurchaseAmt;
            }
        }

        public double TotalPurchaseWithTax { get { return Math.Round(PurchaseWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); } }

        /// <summary>
        /// Tax is taken on the amount after discount, PriceAfterDiscWitoutTax, not on the gross
        /// line amount.
        /// </summary>
        public double PurchaseTaxAmt
        {
            get
            {
                if (PurchaseTaxIncl == false)
                    return PriceAfterDiscWitoutTax * PurchaseTax / 100;
                else
                    return ZendeRixHelper.TaxCalc(PriceAfterDiscWitoutTax, PurchaseTax, true) - PriceAfterDiscWitoutTax;
            }
        }

        /// <summary>
        /// These per-bundle figures divide by PurchaseQty. A quantity of 0 gives Infinity or NaN,
        /// which is why OnPurchaseChanged checks double.IsFinite before pinning IncPrice.
        /// </summary>
        public double PurchaseWithoutTaxPerBundle { get { return PurchaseWithoutTax / PurchaseQty; } }

        public double PurchaseWithTaxPerBundle { get { return PurchaseWithTax / PurchaseQty; } }

        public double PurchaseTaxAmtPerBundle { get { return PurchaseTaxAmt / PurchaseQty; } }
        /// <summary>
        /// For example, tax of 21.6 per box with Convert 12 gives 1.8 per base unit.
        /// </summary>
        public double PurchaseTaxAmtxPerUnit
        {
            get
            {
                return PurchaseTaxAmtPerBundle / UoMConvert;
            }
        }
        public double PurchaseWithoutTaxPerUnit
        {
            get
            {
                return PurchaseWithoutTaxPerBundle / UoMConvert;
            }
        }
        /// <summary>
        /// Adds the after-discount tax per unit to the pre-discount exclusive price per unit.
        /// </summary>
        public double PurchaseWithTaxPerUnit
        {
            get
            {
                return PurchaseTaxAmtxPerUnit + PurchaseWithoutTaxPerUnit;
            }
        }
        private double _cess;
        /// <summary>
        /// The setter also writes the rate into the item's details before rerunning the purchase
        /// chain.
        /// </summary>
        public double cess
        {
            get => _cess;
            set
            {
                if (_cess == value)
                    return;
                _cess = value;
                //If the user changes cess , Take care about Perticular item .
                Item.moredetails.moreDetials.Cess = _cess;
                OnPurchaseChanged();
            }
        }
        /// <summary>
        /// Cess on the after-discount amount. For example, 1000 at 1% gives 10; TotalCostPerUnit
        /// adds it once per line.
        /// </summary>
        public double cessAmt
        {
            get
            {
                return PriceAfterDiscWitoutTax * cess / 100;
            }
        }
        /// <summary>
        /// The hub of the purchase side. It derives the line amount or the unit price from
        /// whichever was typed last, and updates the variant tax, the sales tax and the taxable
        /// amount. It reapplies the discount, reruns both sales chains, stores OldPurchasePrice and
        /// IncPrice, resyncs FX and recomputes Cost.
        /// </summary>
        public void OnPurchaseChanged()
        {
            OnPropertyChanged("PurchaseTax");
            OnPropertyChanged("PurchaseTaxIncl");
            // For example, in Unit mode a unit price of 12 with quantity 5 gives an amount of 60.
            // In Bundle mode an amount of 60 with quantity 4 gives a unit price of 15, and
            // quantity 0 leaves the unit price unchanged.
            if (LastUpdatedPurchaseType == UpdatedTypePA.Unit && AllowCalcs)
                _PurchaseAmt = PurchaseAmtUnit * PurchaseQty;
            else if (LastUpdatedPurchaseType == UpdatedTypePA.Bundle && AllowCalcs && PurchaseQty != 0)
                _PurchaseAmtUnit = PurchaseAmt / PurchaseQty;

            // The variant dialog's tax follows the purchase tax on every pass.
            itemVariant.VariantTax = PurchaseTax;
            // Sales tax follows the purchase tax only when the item has no separate purchase rate
            // and InvDataMore has neither a saved nor a positive sales tax.
            if (!Item.moredetails.PurchaseTaxDiff && InvDataMore?.SalesTaxSaved != true && (InvDataMore?.SalesTax ?? 0) <= 0)
                SalesTax = PurchaseTax;
            //Update All Properties
            OnPropertyChanged("PurchaseTax"); OnPropertyChanged("PurchaseStock"); OnPropertyChanged("itemVariant");
            OnPropertyChanged("PurchaseAmt");
            OnPropertyChanged("PurchaseAmtUnit"); OnPropertyChanged("PurchaseTaxAmt"); OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("PurchaseWithoutTax"); OnPropertyChanged("PurchaseWithTax"); OnPropertyChanged("TotalPurchaseWithTax");
            OnPropertyChanged("PurchaseTaxAmtxPerUnit"); OnPropertyChanged("Quantityin"); OnPropertyChanged("PurchaseWithTaxPerBundle");
            OnPropertyChanged("PurchaseTaxAmtPerBundle"); OnPropertyChanged("PurchaseWithoutTaxPerBundle");
            OnPropertyChanged("PurchaseWithoutTaxPerUnit"); OnPropertyChanged("PurchaseWithTaxPerUnit");
            OnPropertyChanged("SalesTax"); OnPropertyChanged("SalesTaxCessInc");

            //Thus , Update Journal

            InvDataMore.Taxable = PurchaseWithoutTax; // passed as the taxable amount

            // Any extra discount switches the discount to percent mode, using the combined
            // percentage from InvDataMore.
            if (InvDataMore.ExtraDisc.Any())
            {
                InvDataMore.RefreshExtraDisc();
                LastUpdatedDisountType = UpdatedTypePA.Percent;
                DiscountPercent = InvDataMore.TotalDiscPer;
            }
            // Reapplies the discount in the mode last used. For example, 10% of 1000 is 100, and a
            // new price of 2000 makes it 200 in percent mode. In amount mode the discount stays
            // 100 and the percent becomes 5.
            if (LastUpdatedDisountType == UpdatedTypePA.Amount)
                UpdateDiscountAmt();
            else UpdateDiscountPercent();

            OnSalesPerUnitChanged(); OnSalesPerBundleChanged();
            // The prediction has been consumed; only the next quantity or unit change turns it
            // back on.
            AllowPredictPurchaseAmount = false;
            // Stored per base unit. For example, 120 per box with Convert 12 gives 10, so a later
            // unit switch predicts the amount correctly.
            OldPurchasePrice = PurchaseAmtUnit / UoMConvert;

            // Pin IncPrice to the per-unit cost with tax. Guard against transient
            // NaN/Infinity from zero-qty intermediate states.
            if (InvDataMore.IncTax && double.IsFinite(PurchaseWithTaxPerUnit))
            {
                InvDataMore.IncPrice = System.Math.Round(PurchaseWithTaxPerUnit, 6);
            }

            OnPropertyChanged("SalesTaxAmtPerUnit"); OnPropertyChanged("SaleAmtPerUnit");
            OnPropertyChanged("CostPerUnit");
            OnPropertyChanged("TotalCostPerUnit"); OnPropertyChanged("FxLineTotal"); OnPropertyChanged("PurchaseNetPerPurchaseUnit");
            OnPropertyChanged("PriceAfterDiscWitoutTax");
            OnPropertyChanged("cess");
            OnPropertyChanged("cessAmt");
            // FX is resynced and Cost recomputed last, after every amount they read has settled.
            SyncFxFromHome();
            CalculateCost();
        }
        private double _DiscountPercent;
        /// <summary>
        /// Setting a percent recomputes the discount amount from PurchaseWithoutTax and reruns the
        /// cost.
        /// </summary>
        public double DiscountPercent
        {
            get { return _DiscountPercent; }
            set
            {
                if (_DiscountPercent == value)
                    return;
                _DiscountPercent = value;
                UpdateDiscountPercent();
            }
        }
        private double _DiscountAmt;
        /// <summary>
        /// Setting an amount recomputes the percentage, rounded to 2 decimals, and reruns the cost.
        /// </summary>
        public double DiscountAmt
        {
            get { return _DiscountAmt; }
            set
            {
                if (_DiscountAmt == value)
                    return;
                _DiscountAmt = value;
                UpdateDiscountAmt();
            }
        }
        /// <summary>
        /// The discount spread over base units, so LeastQty 0 gives Infinity or NaN.
        /// </summary>
        public double DiscountAmtPerUnitWithoutTax
        {
            get
            {
                return DiscountAmt / LeastQty;
            }
        }

        /// <summary>
        /// The per-unit discount scaled back up by the unit's Convert.
        /// </summary>
        public double DiscountAmtPerBundleWithoutTax
        {
            get
            {
                return DiscountAmtPerUnitWithoutTax * UoMConvert;
            }
        }
        /// <summary>
        /// For example, PurchaseWithoutTax 1200 over 10 boxes of 12 gives 10 per unit; a discount
        /// of 120 removes 1 per unit, leaving 9.
        /// </summary>
        public double PriceAfterDiscPerUnit
        {
            get
            {
                return PurchaseWithoutTaxPerUnit - DiscountAmtPerUnitWithoutTax;
            }
        }
        /// <summary>
        /// The after-discount price for one purchase unit, such as one box.
        /// </summary>
        public double PriceAfterDiscPerBundle { get { return PriceAfterDiscPerUnit * UoMConvert; } }
        /// <summary>
        /// The line amount without tax, minus the discount. This is the base for PurchaseTaxAmt and
        /// cessAmt.
        /// </summary>
        public double PriceAfterDiscWitoutTax
        {
            get { return PurchaseWithoutTax - DiscountAmt; }
        }
        /// <summary>
        /// The after-discount amount passed through TaxCalc with PurchaseTax.
        /// </summary>
        public double PriceAfterDisc
        {
            get { return ZendeRixHelper.TaxCalc(PriceAfterDiscWitoutTax, PurchaseTax, true); }
        }
        /// <summary>
        /// After-discount exclusive price plus tax, per base unit.
        /// </summary>
        public double CostPerUnit
        {
            get
            {
                return PriceAfterDiscPerUnit + PurchaseTaxAmtxPerUnit;
            }
        }
        /// <summary>
        /// Despite the name, this is the whole line total: CostPerUnit × LeastQty plus cessAmt.
        /// FxLineTotal and StampFx divide it by the rate.
        /// </summary>
        public double TotalCostPerUnit
        {
            get
            {
                return CostPerUnit * LeastQty + cessAmt;
            }
        }

        /// <summary>
        /// Returns 0 for a zero or negative LeastQty, so this cell never shows Infinity.
        /// </summary>
        public double PurchaseNetPerPurchaseUnit
        {
            get
            {
                if (LeastQty <= 0) return 0;
                return TotalCostPerUnit / LeastQty;
            }
        }
        /// <summary>
        /// Keeps the discount amount and re-derives the percent. For example, 50 on 1200 gives
        /// 4.17.
        /// </summary>
        private void UpdateDiscountAmt()
        {
            OnPropertyChanged("DiscountAmt");
            LastUpdatedDisountType = UpdatedTypePA.Amount;
            // A zero discount gives 0% directly, which avoids dividing by a zero amount.
            if (_DiscountAmt != 0)
            {
                _DiscountPercent = Math.Round((_DiscountAmt / PurchaseWithoutTax) * 100, 2);
                OnPropertyChanged("DiscountPercent");
            }
            else
            {
                _DiscountPercent = 0;
                OnPropertyChanged("DiscountPercent");
            }
            OnPropertyChanged("DiscountAmtPerUnitWithoutTax"); OnPropertyChanged("DiscountAmtPerBundleWithoutTax"); OnPropertyChanged("PriceAfterDiscPerUnit");
            OnPropertyChanged("PriceAfterDiscPerBundle"); OnPropertyChanged("CostWithTaxAmt");
            OnPropertyChanged("PriceAfterDisc"); OnPropertyChanged("CostPerUnit");
            OnPropertyChanged("PriceAfterDiscWitoutTax");
            OnPropertyChanged("TotalCostPerUnit"); OnPropertyChanged("FxLineTotal"); OnPropertyChanged("PurchaseNetPerPurchaseUnit"); OnPropertyChanged("PurchaseTaxAmt"); OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("cess");
            OnPropertyChanged("cessAmt");
            CalculateCost();
        }
        /// <summary>
        /// Keeps the percent and re-derives the amount from PurchaseWithoutTax, without rounding.
        /// </summary>
        private void UpdateDiscountPercent()
        {
            OnPropertyChanged("DiscountPercent");
            LastUpdatedDisountType = UpdatedTypePA.Percent;
            _DiscountAmt = PurchaseWithoutTax * _DiscountPercent / 100;
            OnPropertyChanged("DiscountAmt");
            OnPropertyChanged("DiscountAmtPerUnitWithoutTax");
            OnPropertyChanged("DiscountAmtPerBundleWithoutTax");
            OnPropertyChanged("PriceAfterDiscPerUnit"); OnPropertyChanged("CostWithTaxAmt");
            OnPropertyChanged("PriceAfterDiscPerBundle");
            OnPropertyChanged("PriceAfterDisc"); OnPropertyChanged("CostPerUnit"); OnPropertyChanged("PriceAfterDiscWitoutTax");
            OnPropertyChanged("TotalCostPerUnit"); OnPropertyChanged("FxLineTotal"); OnPropertyChanged("PurchaseNetPerPurchaseUnit"); OnPropertyChanged("PurchaseTaxAmt");
            OnPropertyChanged("cess");
            OnPropertyChanged("cessAmt");
            CalculateCost();
        }
        /// <summary>
        /// Reruns the purchase, both sales chains and the MRP percentage in one call, after the
        /// inputs have been changed together.
        /// </summary>
        public void InputChange()
        {
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            OnSalesPerBundleChanged();
            OnMRPPercChanged();
        }

        private double _SaleAmtPerUnit;
        /// <summary>
        /// The sale price per base unit. Outside deserialization, setting it re-derives the profit
        /// percentage, so the profit follows the typed price.
        /// </summary>
        public double SaleAmtPerUnit
        {
            get { return _SaleAmtPerUnit; }
            set
            {
                if (_SaleAmtPerUnit == value) { return; }
                _SaleAmtPerUnit = value;
                if (IsDeserializing)
                {
                    OnPropertyChanged("SaleAmtPerUnit"); return;
                }
                OnSaleAmtChangedPerUnit();
            }
        }
        private bool _SalesTaxInclPerUnit = InvetoryModel._inventorySetting.SaleIncl;

        /// <summary>
        /// Flipping the flag re-expresses the current sale price through TaxCalc or ReverseCalc
        /// with SalesTaxCessInc, the tax plus cess.
        /// </summary>
        public bool SalesTaxInclPerUnit { get { return _SalesTaxInclPerUnit; } set { if (_SalesTaxInclPerUnit == value) { return; } _SalesTaxInclPerUnit = value; SaleAmtPerUnit = (_SalesTaxInclPerUnit) ? ZendeRixHelper.TaxCalc(SaleAmtPerUnit, SalesTaxCessInc, true) : ZendeRixHelper.ReverseCalc(SaleAmtPerUnit, SalesTaxCessInc); OnSalesPerUnitChanged(); } }

        private double _SalesProfitPercentPerUnit;
        /// <summary>
        /// Setting a profit percentage rebuilds the sale price from the purchase price after
        /// discount.
        /// </summary>
        public double SalesProfitPercentPerUnit
        {
            get { return _SalesProfitPercentPerUnit; }
            set
            {
                if (_SalesProfitPercentPerUnit == value) { return; }
                _SalesProfitPercentPerUnit = value; OnProfitPercentPerUnitChanged();
            }
        }

        /// <summary>
        /// Percent is the enum's first member, so until a sale amount is typed, the sales chain
        /// builds prices from the profit percentage.
        /// </summary>
        private UpdatedTypePA LastUpdatedSalePerUnitType;
        /// <summary>
        /// For example, 118 inclusive at 18% tax with no cess gives 100.
        /// </summary>
        public double SalesWithoutTaxPerUnit
        {
            get
            {
                if (!SalesTaxInclPerUnit)
                    return SaleAmtPerUnit;
                else return SaleAmtPerUnit / (1 + SalesTaxCessInc / 100);
            }
        }
        public double SalesTaxAmtPerUnit
        {
            get
            {
                if (!SalesTaxInclPerUnit)
                    return SaleAmtPerUnit * SalesTaxCessInc / 100;
                else
                    return SaleAmtPerUnit - SalesWithoutTaxPerUnit;
            }
        }
        public double SalesWithTaxPerUnit
        {
            get
            {
                return SalesWithoutTaxPerUnit + SalesTaxAmtPerUnit;
            }
        }
        /// <summary>
        /// The line total is rounded to the currency's configured decimals.
        /// </summary>
        public double TotalSalesWithTax { get { return Math.Round(SalesWithTaxPerUnit * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); } }
        private double _salesTax = PelbevanPref._govRules.DefaultTaxPercent;
        /// <summary>
        /// A change reruns the per-unit sales chain, so the sale amount or the profit percentage
        /// moves with the new rate.
        /// </summary>
        public double SalesTax { get { return _salesTax; } set { if (_salesTax == value) { return; } _salesTax = value; OnSalesPerUnitChanged(); } }

        /// <summary>
        /// For example, 18% tax and 1% cess give 19%.
        /// </summary>
        public double SalesTaxCessInc { get => SalesTax + cess; }

        /// <summary>
        /// sales Amount per Unit report Bundle Price Without Tax and discount
        /// </summary>

        public double SalesPriceAfterDiscWitoutTax
        {
            // Subtracts the whole line's DiscountAmt from one unit's exclusive sale price.
            get { return SalesWithoutTaxPerUnit - DiscountAmt; }
        }
        /// <summary>
        /// Tax, with cess, on that discounted sale figure, in the same inclusive or exclusive mode
        /// as the per-unit sale price.
        /// </summary>
        public double SalesTaxAmount
        {
            get
            {
                if (!SalesTaxInclPerUnit)
                    return SalesPriceAfterDiscWitoutTax * SalesTaxCessInc / 100;
                else return ZendeRixHelper.TaxCalc(SalesPriceAfterDiscWitoutTax, SalesTaxCessInc, true) - SalesPriceAfterDiscWitoutTax;
            }
        }


        //MRP Log Info:
        /// <summary>
        /// MRP = SellingPrice + (SelingPrice * (MRP%/100))
        /// ProfitPercentage = (SalesWithoutTxPerUnit -PurchaseWithoutTax) /PurchaseWithoutTax *100
        /// By this basic assumption my formula is you can refer in https://www.codecogs.com/latex/eqneditor.php?lang=en-us&url=https://latex.codecogs.com/png.latex?profit%20%25%20=((%5C%20SellingPrice%20/%20PurchaseWithoutTax)-1)%20*100 
        /// Where I can Get The PurchaseWithout Tax from Purchase Binding and Sellingprice From Sales Binding
        /// (And, PurchaseWithout Tax=PurchaseAmtUnit/(1+PurchaseTax/100);PurchasePriceAfterDiscWitoutTax=PurchaseWithoutTax-DiscountAmt) and
        /// (SaleAmtPerUnit =PurchaseLine.PurchasePriceAfterDiscWitoutTax * (100 + PurchaseLine.SalesProfitPercentPerUnit)/100;)
        /// So We have MRP Percent Both Bound to ItemModel So I WriteDown the Formula for MRP Percent like
        /// https://www.codecogs.com/latex/eqneditor.php?lang=en-us&url=https://latex.codecogs.com/png.latex?MRP%20%25%20=((MRP%20/%20SellingPrice)-1)*100
        /// And Here MRP is inclusive of Tax right
        /// </summary>
        private void OnSalesPerUnitChanged()
        {
            OnPropertyChanged("SalesTax");
            OnPropertyChanged("SalesTaxCessInc");
            OnPropertyChanged("SalesTaxAmount");
            // Keeps whichever the user last set: the sale amount (re-derive the percentage) or the
            // percentage (re-derive the amount).
            if (LastUpdatedSalePerUnitType == UpdatedTypePA.Amount) OnSaleAmtChangedPerUnit(); else OnProfitPercentPerUnitChanged();
            // The bundle price is built from the per-unit exclusive price times Convert. Inclusive
            // mode then adds tax with cess through TaxCalc.
            var salesWithoutTaxPerBundle = IsBundle ? (SalesWithoutTaxPerUnit * UoMConvert) : SalesWithoutTaxPerUnit;
            // Going through the SaleAmtPerBundle setter also recomputes the bundle profit
            // percentage.
            SaleAmtPerBundle = SalesTaxInclPerBundle ? ZendeRixHelper.TaxCalc(salesWithoutTaxPerBundle, SalesTaxCessInc, true) : salesWithoutTaxPerBundle;
            OnPropertyChanged("SalesTaxInclPerUnit"); OnPropertyChanged("SalesTaxAmount");
        }
        private void OnProfitPercentPerUnitChanged()
        {
            OnPropertyChanged("SalesTax");
            OnPropertyChanged("SalesTaxCessInc");
            OnPropertyChanged("SalesProfitPercentPerUnit");

            // From here on, the sale amount is derived from the percentage.
            LastUpdatedSalePerUnitType = UpdatedTypePA.Percent;
            // The base is the purchase price after discount. If that is 0, the unit purchase price
            // without tax is used, so a new line with no discount still gets a price.
            var sellingAmount = PriceAfterDiscPerUnit;
            if (sellingAmount == 0 && PurchaseAmtUnit != 0)
                sellingAmount = PurchaseTaxIncl ? ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax) : PurchaseAmtUnit;
            // For example, a base of 10 at 25% gives 12.5. A zero base gives a sale price of 0.
            _SaleAmtPerUnit = sellingAmount != 0 ? (sellingAmount * (100 + _SalesProfitPercentPerUnit) / 100) : 0;
            _SaleAmtPerUnit = SalesTaxInclPerUnit ? ZendeRixHelper.TaxCalc(_SaleAmtPerUnit, SalesTaxCessInc, true) : _SaleAmtPerUnit;
            OnPropertyChanged("itemVariant");
            OnPropertyChanged("SaleAmtPerUnit");

            OnPropertyChanged("SalesTaxInclPerUnit");
            OnPropertyChanged("SalesProfitPercentPerUnit");
            OnPropertyChanged("SalesWithoutTaxPerUnit"); OnPropertyChanged("SalesTaxAmtPerUnit"); OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("CostWithTaxAmt");
            OnPropertyChanged("SalesWithTaxPerUnit"); OnPropertyChanged("TotalSalesWithTax");
            // The bundle percentage copies the unit one, and the bundle amounts are rebuilt from
            // it.
            _SalesProfitPercentPerBundle = _SalesProfitPercentPerUnit;
            OnProfitPercentPerBundleChanged();
        }
        /// <summary>
        /// Keeps the typed sale price and re-derives the profit percentage and the MRP percentage
        /// from it.
        /// </summary>
        private void OnSaleAmtChangedPerUnit()
        {

            OnPropertyChanged("SalesTax");
            OnPropertyChanged("SalesTaxCessInc");
            OnPropertyChanged("SalesMRPPercent");
            OnPropertyChanged("SaleAmtPerUnit");
            LastUpdatedSalePerUnitType = UpdatedTypePA.Amount;
            var sellingAmount = PriceAfterDiscPerUnit;
            if (sellingAmount == 0 && PurchaseAmtUnit != 0)
                sellingAmount = PurchaseTaxIncl ? ZendeRixHelper.ReverseCalc(PurchaseAmtUnit, PurchaseTax) : PurchaseAmtUnit;

            // For example, an exclusive sale of 12.5 over a base of 10 gives 25%. An MRP of 0
            // first takes the sale price. An MRP of 15 against a sale of 12.5 then gives 20%, and
            // setting SalesMRPPercent recomputes MRP from that percentage.
            if (SaleAmtPerUnit != 0 && sellingAmount != 0)
            {
                _SalesProfitPercentPerUnit = ((SalesWithoutTaxPerUnit / sellingAmount) - 1) * 100;
                // Here I haven't Taken Sales Tax and List This Option in AssignSales Form of Items Form , I Had Saved MRP Amount without Sales Tax
                //So I assume here when calculate MRPparample if we have lesser than the MRP Amount we would take SaleAmtPerUnit as the Actual MRP Amount
                MRP = MRP > 0 ? MRP : SaleAmtPerUnit; SalesMRPPercent = MRP > 0 ? (((MRP - SaleAmtPerUnit) / SaleAmtPerUnit) * 100) : 0; OnPropertyChanged("SalesProfitPercentPerUnit");
            }


            OnPropertyChanged("SaleAmtPerUnit");
            OnPropertyChanged("SalesTaxInclPerUnit");
            OnPropertyChanged("SalesWithoutTaxPerUnit");
            OnPropertyChanged("SalesPriceAfterDiscWitoutTax");
            OnPropertyChanged("SalesTaxAmtPerUnit");
            OnPropertyChanged("itemVariant");
            OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("CostWithTaxAmt");
            OnPropertyChanged("SalesWithTaxPerUnit");
            OnPropertyChanged("TotalSalesWithTax");
            OnPropertyChanged("SalesMRPPercent");
            // The bundle percentage again mirrors the unit percentage, and the bundle chain
            // reruns.
            _SalesProfitPercentPerBundle = _SalesProfitPercentPerUnit;
            OnProfitPercentPerBundleChanged();
        }

        private double _SaleAmtPerBundle;
        /// <summary>
        /// Setting it derives the bundle profit percentage, and the bundle amount is then rebuilt
        /// from that percentage.
        /// </summary>
        public double SaleAmtPerBundle
        {
            get { return _SaleAmtPerBundle; }
            set
            {
                if (_SaleAmtPerBundle == value) { return; }
                _SaleAmtPerBundle = value;
                OnSaleAmtChangedPerBundle();
            }
        }
        private bool _SalesTaxInclPerBundle = InvetoryModel._inventorySetting.SaleIncl;
        private UpdatedTypePA LastUpdatedSalePerBundleType;

        /// <summary>
        /// Flipping the flag re-expresses the bundle price with tax plus cess, then reruns the
        /// bundle chain in its last mode.
        /// </summary>
        public bool SalesTaxInclPerBundle { get { return _SalesTaxInclPerBundle; } set { if (_SalesTaxInclPerBundle == value) { return; } _SalesTaxInclPerBundle = value; SaleAmtPerBundle = (_SalesTaxInclPerBundle) ? ZendeRixHelper.TaxCalc(SaleAmtPerBundle, SalesTaxCessInc, true) : ZendeRixHelper.ReverseCalc(SaleAmtPerBundle, SalesTaxCessInc); OnSalesPerBundleChanged(); } }

        /// <summary>
        /// Unit profit over the exclusive sale price. A sale price of 0 gives Infinity or NaN.
        /// </summary>
        public double GrossProfitPerc
        {
            get
            {
                // Grosspercentageprofitormarry= (profitamtinpercent / SalePrice from item register) * 100
                return (unitProfitAmt / SalesWithoutTaxPerUnit) * 100;
            }
        }
        /// <summary>
        /// Unit profit over the after-discount price times Convert.
        /// </summary>
        public double NetProfitPerc
        {
            get
            {
                // Netgrosspercentageprofitormarry = (profitamtinpercent / (Purchase PriceAfter Edisc * UOM_Ratio)) * 100
                return (unitProfitAmt / (PriceAfterDiscPerUnit * UoMConvert)) * 100;
            }
        }
        private double _SalesProfitPercentPerBundle;
        /// <summary>
        /// Setting it rebuilds SaleAmtPerBundle from the percentage.
        /// </summary>
        public double SalesProfitPercentPerBundle
        {
            get { return _SalesProfitPercentPerBundle; }
            set
            {
                if (_SalesProfitPercentPerBundle == value) { return; }
                _SalesProfitPercentPerBundle = value; OnProfitPercentPerBundleChanged();
            }
        }
        /// <summary>
        /// Exclusive sale price minus the after-discount purchase price, rounded to currency
        /// decimals.
        /// </summary>
        public double unitProfitAmt
        {
            get
            {
                return Math.Round(SalesWithoutTaxPerUnit - PriceAfterDiscPerUnit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// Multiplied by PurchaseQty, not LeastQty, and rounded to 4 decimals.
        /// </summary>
        public double TotalSalesProfitBundle { get { return Math.Round(unitProfitAmt * (PurchaseQty), 4); } }
        private double _SalesMRPPercent;
        /// <summary>
        /// Setting the percentage recomputes MRP from the current sale price through OnMRPChanged.
        /// </summary>
        public double SalesMRPPercent
        {
            get { return _SalesMRPPercent; }
            set
            {
                if (_SalesMRPPercent == value)
                    return;
                _SalesMRPPercent = value;
                OnMRPChanged();
            }
        }
        public double SalesWithoutTaxPerBundle
        {
            get
            {
                if (!SalesTaxInclPerBundle)
                    return SaleAmtPerBundle;
                else
                    return SaleAmtPerBundle / (1 + SalesTaxCessInc / 100);
            }
        }
        private bool _InvVariantView;
        public bool InvVariantView { get => _InvVariantView; set { if (_InvVariantView == value) return; _InvVariantView = value; OnPropertyChanged("InvVariantView"); } }
        /// <summary>
        /// The exclusive path multiplies by SalesTax alone, while the inclusive path removes
        /// SalesTaxCessInc through SalesWithoutTaxPerBundle.
        /// </summary>
        public double SalesTaxAmtPerBundle
        {
            get
            {
                if (!SalesTaxInclPerBundle)
                    return SaleAmtPerBundle * SalesTax / 100;
                else
                    return SaleAmtPerBundle - SalesWithoutTaxPerBundle;
            }
        }
        public double SalesWithTaxPerBundle
        {
            get
            {
                return SalesWithoutTaxPerBundle + SalesTaxAmtPerBundle;
            }
        }
        /// <summary>
        /// Multiplied by LeastQty, not by the number of bundles.
        /// </summary>
        public double TotalSalesWithTaxPerBundle { get { return Math.Round(SalesWithTaxPerBundle * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); } }

        // Configurable wholesale pricing tax options

        private bool _owtaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
        /// <summary>
        /// Flipping the flag re-expresses both the wholesale and the online price with tax plus
        /// cess, rounded to 2 decimals. Each assignment raises the OW notifications, and the final
        /// call raises them once more.
        /// </summary>
        public bool OWTaxInclPerUnit
        {
            get { return _owtaxInclPerUnit; }
            set
            {
                if (_owtaxInclPerUnit == value) { return; }
                _owtaxInclPerUnit = value;
                WholeSaleAmtPerUnit = _owtaxInclPerUnit ? Math.Round(ZendeRixHelper.TaxCalc(WholeSaleAmtPerUnit, SalesTaxCessInc, true), 2) : Math.Round(ZendeRixHelper.ReverseCalc(WholeSaleAmtPerUnit, SalesTaxCessInc), 2);
                OnlineAmtPerUnit = _owtaxInclPerUnit ? Math.Round(ZendeRixHelper.TaxCalc(OnlineAmtPerUnit, SalesTaxCessInc, true), 2) : Math.Round(ZendeRixHelper.ReverseCalc(OnlineAmtPerUnit, SalesTaxCessInc), 2);
                OnOWAmtChangedPerUnit();
            }
        }
        private double _WholeSaleAmtPerUnit;
        /// <summary>
        /// Changes only re-announce the wholesale and online cells; no other chain depends on them.
        /// </summary>
        public double WholeSaleAmtPerUnit { get { return _WholeSaleAmtPerUnit; } set { if (_WholeSaleAmtPerUnit == value) { return; } _WholeSaleAmtPerUnit = value; OnOWAmtChangedPerUnit(); } }
        private double _OnlineAmtPerUnit;
        public double OnlineAmtPerUnit { get { return _OnlineAmtPerUnit; } set { if (_OnlineAmtPerUnit == value) { return; } _OnlineAmtPerUnit = value; OnOWAmtChangedPerUnit(); } }
        /// <summary>
        /// In inclusive mode, the tax plus cess is divided out to get the exclusive base.
        /// </summary>
        public double WPWithoutPerUnit
        {
            get
            {
                if (!OWTaxInclPerUnit)
                    return WholeSaleAmtPerUnit;
                else return WholeSaleAmtPerUnit / (1 + SalesTaxCessInc / 100);
            }
        }
        public double OPWithoutPerUnit
        {
            get
            {
                if (!OWTaxInclPerUnit)
                    return OnlineAmtPerUnit;
                else return OnlineAmtPerUnit / (1 + SalesTaxCessInc / 100);
            }
        }
        /// <summary>
        /// Tax is always taken on the exclusive base, so these amounts are the same in either
        /// inclusion mode.
        /// </summary>
        public double WPPerUnitTaxAmt { get => WPWithoutPerUnit * SalesTaxCessInc / 100; }
        public double OPPerUnitTaxAmt { get => OPWithoutPerUnit * SalesTaxCessInc / 100; }
        public double WPWithPerUnit { get => WPWithoutPerUnit + WPPerUnitTaxAmt; }
        public double OPWithPerUnit { get => OPWithoutPerUnit + OPPerUnitTaxAmt; }
        /// <summary>
        /// These totals are per line: the with-tax price times LeastQty, rounded to currency
        /// decimals.
        /// </summary>
        public double WPWithPerUnitTotal { get => Math.Round(WPWithPerUnit * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); }
        public double OPWithPerUnitTotal { get => Math.Round(OPWithPerUnit * LeastQty, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); }

        private void OnSalesPerBundleChanged()
        {
            // Re-derives in the last bundle mode, which starts as Percent, the enum default.
            if (LastUpdatedSalePerBundleType == UpdatedTypePA.Amount) OnSaleAmtChangedPerBundle();
            else OnProfitPercentPerBundleChanged();
        }

        private void OnOWAmtChangedPerUnit()
        {
            OnPropertyChanged("OWTaxInclPerUnit");
            OnPropertyChanged("WholeSaleAmtPerUnit");
            OnPropertyChanged("OnlineAmtPerUnit");
            OnPropertyChanged("WPWithoutPerUnit"); OnPropertyChanged("OPWithoutPerUnit");
            OnPropertyChanged("WPPerUnitTaxAmt"); OnPropertyChanged("OPPerUnitTaxAmt");
            OnPropertyChanged("WPWithPerUnit"); OnPropertyChanged("OPWithPerUnit");
            OnPropertyChanged("WPWithPerUnitTotal");
            OnPropertyChanged("OPWithPerUnitTotal");
        }

        /// <summary>
        /// Prediction of MRP for NextTime is By Basic Logic
        /// </summary>
        private void OnMRPChanged()
        {
            OnPropertyChanged("MRP");
            // For example, 20% on a sale price of 12.5 gives 15. A zero percentage keeps the
            // current MRP, which is rounded to currency decimals.
            _MRP = SalesMRPPercent > 0 ? ((SalesMRPPercent * SaleAmtPerUnit / 100) + SaleAmtPerUnit) : MRP;
            OnPropertyChanged("MRP");
        }
        private void OnMRPPercChanged()
        {
            OnPropertyChanged("SalesMRPPercent");
            // Written to the backing field, so OnMRPChanged does not run and MRP and the
            // percentage do not loop. A sale price of 0 with a positive MRP gives Infinity or NaN.
            _SalesMRPPercent = MRP > 0 ? ((MRP - SaleAmtPerUnit) / SaleAmtPerUnit) * 100 : 0;

            OnPropertyChanged("SalesMRPPercent");
            OnPropertyChanged("MRP");

        }
        /// <summary>
        /// Rebuilds the bundle sale price from the bundle percentage. For example, a price of 10
        /// per unit, Convert 12 and 25% give 150 before any tax.
        /// </summary>
        private void OnProfitPercentPerBundleChanged()
        {
            OnPropertyChanged("SaleAmtPerUnit");
            OnPropertyChanged("MRP");
            OnPropertyChanged("SalesProfitPercentPerBundle");
            OnPropertyChanged("unitProfitAmt");
            OnPropertyChanged("SalesMRPPercent");
            // Any pass through here, including the one at the end of OnSaleAmtChangedPerBundle,
            // leaves the bundle mode as Percent.
            LastUpdatedSalePerBundleType = UpdatedTypePA.Percent;
            _SaleAmtPerBundle = PriceAfterDiscPerUnit * UoMConvert * (100 + _SalesProfitPercentPerBundle) / 100;
            // In inclusive mode the tax plus cess is added through TaxCalc.
            _SaleAmtPerBundle = SalesTaxInclPerBundle ? ZendeRixHelper.TaxCalc(_SaleAmtPerBundle, SalesTaxCessInc, true) : _SaleAmtPerBundle;
            OnPropertyChanged("SaleAmtPerUnit");
            OnPropertyChanged("MRP");
            OnPropertyChanged("SaleAmtPerBundle");
            OnPropertyChanged("SalesTaxInclPerUnit");
            OnPropertyChanged("SalesTaxInclPerBundle");
            OnPropertyChanged("SalesProfitPercentPerBundle");
            OnPropertyChanged("unitProfitAmt");
            OnPropertyChanged("TotalSalesProfitBundle");
            OnPropertyChanged("SalesWithoutTaxPerBundle");
            OnPropertyChanged("SalesTaxAmtPerBundle");
            OnPropertyChanged("SalesWithTaxPerBundle");
            OnPropertyChanged("TotalSalesWithTaxPerBundle");
            OnPropertyChanged("SalesMRPPercent");
            OnPropertyChanged("GrossProfitPerc");
            OnPropertyChanged("SalesTaxAmount");
            OnPropertyChanged("NetProfitPerc");
        }
        private void OnSaleAmtChangedPerBundle()
        {
            OnPropertyChanged("SaleAmtPerBundle");
            LastUpdatedSalePerBundleType = UpdatedTypePA.Amount;
            // Zero cost, zero Convert or a zero bundle price leaves the percentage unchanged,
            // which avoids dividing by zero.
            if (SaleAmtPerBundle != 0 && PriceAfterDiscPerUnit != 0 && UoMConvert != 0)
            {
                // For example, a bundle price of 150 against 10 × 12 gives 25%.
                _SalesProfitPercentPerBundle = ((_SaleAmtPerBundle / (PriceAfterDiscPerUnit * UoMConvert)) - 1) * 100;
                OnPropertyChanged("SalesProfitPercentPerBundle");
                OnPropertyChanged("unitProfitAmt");
            }
            OnPropertyChanged("SaleAmtPerBundle");
            OnPropertyChanged("SalesTaxInclPerBundle");
            OnPropertyChanged("SalesWithoutTaxPerBundle"); OnPropertyChanged("unitProfitAmt"); OnPropertyChanged("TotalSalesProfitBundle");
            OnPropertyChanged("SalesTaxAmtPerBundle"); OnPropertyChanged("SalesWithTaxPerBundle");
            OnPropertyChanged("TotalSalesWithTaxPerBundle");
            // The bundle price is then rebuilt from the percentage just derived, and the bundle
            // mode ends as Percent.
            OnProfitPercentPerBundleChanged();
        }

        private double _MRP;
        /// <summary>
        /// The getter rounds to currency decimals; the setter compares with the unrounded field and
        /// recomputes the MRP percentage.
        /// </summary>
        public double MRP { get { return Math.Round(_MRP, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); } set { if (_MRP == value) { return; } _MRP = value; OnMRPPercChanged(); } }

        private bool _BtnQty;
        /// <summary>
        /// A view flag only; changing it raises its own notification and nothing else.
        /// </summary>
        public bool BtnQty { get { return _BtnQty; } set { if (_BtnQty == value) { return; } _BtnQty = value; OnPropertyChanged("BtnQty"); } }

        public bool CanChangeItemInFuture { get; set; } = false; //Used to check the item is selected by User or not and also he can change it once before sale entry

        /// <summary>
        /// Produces an independent row for copying. The item, the details, the variants, both
        /// stored units, both unit combos and the change list are replaced with copies or new
        /// containers.
        /// </summary>
        public InventoryData ShallowCopy()
        {
            // MemberwiseClone copies every field, so reference fields not replaced below still
            // point at the source row's objects. These include _subscribedBatch,
            // _TempSelectedItem, ListNameSearch, _uidSearchCts and the callback delegates.
            InventoryData copy = (InventoryData)this.MemberwiseClone();
            // The Item setter also rebuilds the copy's unit combo, but the cloned collection
            // assigned below replaces it.
            copy.Item = Item.ShallowCopy(true);
            copy.InvDataMore = this.InvDataMore.ShallowCopy();
            copy.InventoryMore = this.InventoryMore.DeepCopy(true);
            copy.itemVariant = this.itemVariant == null ? new() : this.itemVariant.ShallowCopy();
            // Both stored units are copied after InvDataMore, so they replace the references that
            // InvDataMore.ShallowCopy carried over.
            copy.InvDataMore.UnitOfMain = this.InvDataMore.UnitOfMain == null ? null : this.InvDataMore.UnitOfMain.ShallowCopy();
            copy.InvDataMore.UnitOfFree = this.InvDataMore.UnitOfFree == null ? null : this.InvDataMore.UnitOfFree.ShallowCopy();
            // ObservableCollection copies need a new container to avoid shared state between cloned and live inventory rows.
            copy._purchaseUnitComboItems = CloneUoMCollection(this._purchaseUnitComboItems);
            copy._freeQtyUnitItems = CloneUoMCollection(this._freeQtyUnitItems);
            // List copies share nothing — copied rows must not see each other's change records
            copy.ChangesInItems = this.ChangesInItems == null
                ? new List<ChangesInModel>()
                : new List<ChangesInModel>(this.ChangesInItems);
            // The copy keeps the source's UniqueID, because the field is copied and not
            // regenerated.
            return copy;
        }

        /// <summary>
        /// Fully Clear the Row For fresh new entry
        /// </summary>
        public void Dispose()
        {
            // A new identity, so a cleared row is not mistaken for the one it replaced.
            UniqueID = Guid.NewGuid().ToString("N");
            IsPurchaseEdit = false;
            // Skipped while SearchUID clears a row for an unknown barcode, so the typed code stays
            // in the box.
            if (!_preserveUIDSearch)
                UIDSearch = "";
            NameSearch = "";
            // "NOS" reruns the unit chain whenever the previous unit differed, which resets
            // UnitOfMain and the free unit.
            MainUoMString = "NOS";
            ItemSearchPopup = false;
            // The reset is not inside a search window, so this assignment only stores the value
            // and notifies.
            TempSelectedItem = null;
            IsNewItem = true;
            IsUpdateItem = false;
            IsItemSelected = false;
            AllowSearch = true;
            AllowCalcs = true;
            // The per-item entries are reset last, after the flags that gate their chains have
            // been restored.
            DisposeEntries();
        }
        /// <summary>
        /// Empties the barcode box before Dispose, so it ends empty even when _preserveUIDSearch is
        /// set.
        /// </summary>
        public void DisposeWithClearUID()
        {
            UIDSearch = "";
            Dispose();
        }

        public void DisposeEntries()
        {
            // The item, the details, the variants and the more-details are reset in place, not
            // replaced, so existing bindings keep their instances.
            Item.Dispose();
            InvDataMore.Dispose();
            itemVariant.Dispose();
            InventoryMore.Dispose();
            TempBatchNo = "";
            TempLocationId = "";
            CurrentStock = 0;
            Notes = "";
            CostAdjust = 0;
            // Each property reset goes through its setter, so some of these steps run their own
            // chains. The explicit chain calls at the end republish everything, even for values
            // that were already at their defaults.
            OWTaxInclPerUnit = InvetoryModel._inventorySetting.Wholesalepricewtax;
            Cost = 0;
            PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
            OldPurchasePrice = 0;
            AllowPredictPurchaseAmount = false;
            PrevOnEditPriceAfterDiscPerUnit = 0;
            // HasActQty is cleared first, so the quantity and stock resets below cannot re-derive
            // each other.
            HasActQty = false;
            PrevOnEditStock = 0;
            PrevOnEditQty = 0;
            PrevCost = 0;
            PurchaseQty = 1;
            ActualQty = 1;
            FreeQty = 0;
            PurchaseStock = 0;
            SalesTax = PelbevanPref._govRules.DefaultTaxPercent;
            // Clearing both amounts last leaves the mode marked Unit, with a unit price of 0.
            PurchaseAmt = 0;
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
            // The quantity, purchase and sales chains rerun so every derived cell shows its
            // cleared value.
            OnQtyChanged();
            OnPurchaseChanged();
            OnSalesPerUnitChanged();
            OnSalesPerBundleChanged();
            CalcPrevCost = false;
            PrevPurchaseQty = 0;
            PrevPurchaseCost = 0;
            CanChangeItemInFuture = false;
            // The combo is rebuilt after the item reset, so entries from the previous item do not
            // linger.
            ChangesInItems.Clear();
            // Unit combo is rebuilt here so it never holds stale entries from a prev snapshot.
            RebuildPurchaseUnitComboItems();
        }

        /// <summary>Invoked when ItemNameSearch controll Element GotFocus</summary>
        [JsonIgnore]
        public Action? PurchaseQtyFocus { get; set; }

        /// <summary>Invoked after an item is applied to the row or a foreign unit price is typed,
        /// so the parent refreshes its totals and panels.</summary>
        [JsonIgnore]
        public Action? DataChangedCallback { get; set; }

        /// <summary>
        /// Supplied by the parent window so each row can display its cost pinned to the
        /// header's purchase currency. Returns "" + 0 when no FX is wired — Cost cell stays in
        /// home currency.
        /// </summary>
        [JsonIgnore]
        public Func<(string Currency, double Rate)>? FxHeader { get; set; }

        /// <summary>
        /// Each read calls FxHeader afresh, so the row always shows the parent's current currency
        /// and rate.
        /// </summary>
        [JsonIgnore] public string FxCurrency => FxHeader?.Invoke().Currency ?? "";
        [JsonIgnore] public double FxRate => FxHeader?.Invoke().Rate ?? 0;
        /// <summary>
        /// FX counts as active only with a non-empty currency and a rate above 0. A missing
        /// delegate means it is off.
        /// </summary>
        [JsonIgnore] public bool FxActive
        {
            get
            {
                if (FxHeader == null) return false;
                var (cur, rate) = FxHeader();
                return !string.IsNullOrEmpty(cur) && rate > 0;
            }
        }

        [JsonIgnore] public string FxUnitLabel => "Unit price (" + FxCurrency + ")";
        /// <summary>
        /// Typing a foreign unit price sets the home unit price to value × rate, rounded to 6
        /// decimals. For example, 2.5 at a rate of 80 gives 200. The input is ignored when FX is
        /// off, not finite or unchanged.
        /// </summary>
        [JsonIgnore] public double FxUnitPrice
        {
            get => InvDataMore.FxUnit;
            set
            {
                // The foreign value is stored before the home price changes, and the flag below
                // keeps SyncFxFromHome from rewriting it.
                if (!FxActive || !double.IsFinite(value) || value == InvDataMore.FxUnit) return;
                InvDataMore.FxUnit = value;
                _fxApplying = true;
                try
                {
                    // Pin the home-currency unit cost to what was typed; the flag keeps
                    // SyncFxFromHome from overwriting the typed foreign value.
                    PurchaseAmtUnit = System.Math.Round(value * FxRate, 6);
                }
                finally { _fxApplying = false; }
                // Announces every FX cell, then lets the parent refresh its totals.
                NotifyFx();
                DataChangedCallback?.Invoke();
            }
        }

        /// <summary>
        /// The home line total divided by the rate, rounded to 2 decimals. For example, 1600 at 80
        /// gives 20. It is 0 when FX is off or the total is not finite.
        /// </summary>
        [JsonIgnore] public double FxLineTotal
        {
            get
            {
                var rate = FxRate;
                if (!FxActive || !double.IsFinite(TotalCostPerUnit)) return 0;
                return System.Math.Round(TotalCostPerUnit / rate, 2);
            }
        }

        /// <summary>Keep the foreign unit-cost column tracking the home cost whenever a tax-chain
        /// OnPropertyChanged publishes — but skip while the user just typed a foreign value, or
        /// the round trip local→foreign→local would re-bind PurchaseAmtUnit and re-enter OnPurchaseChanged mid-edit.</summary>
        private bool _fxApplying;
        /// <summary>
        /// Recomputes the foreign unit price from the home one. For example, 200 at 80 gives 2.5.
        /// Nothing happens while a typed foreign price is being applied, during deserialization, or
        /// with FX off.
        /// </summary>
        private void SyncFxFromHome()
        {
            if (_fxApplying || IsDeserializing || !FxActive) return;
            var rate = FxRate;
            // A home price that is not finite stores 0 instead of carrying NaN or Infinity into
            // the foreign field.
            InvDataMore.FxUnit = double.IsFinite(PurchaseAmtUnit)
                ? System.Math.Round(PurchaseAmtUnit / rate, 6)
                : 0;
            OnPropertyChanged(nameof(FxUnitPrice));
        }

        /// <summary>Recompute FxUnit from the current values.
        /// <paramref name="keepForeign"/> = true keeps FxUnit and drives the home cost from it,
        /// = false re-derives FxUnit from the home cost. Without active FX, FxUnit is cleared.</summary>
        public void ReapplyFx(bool keepForeign)
        {
            // With FX off, the foreign unit price is cleared.
            if (!FxActive)
            {
                InvDataMore.FxUnit = 0;
                NotifyFx();
                return;
            }
            var rate = FxRate;
            // With keepForeign and a stored foreign price, the home price follows the new rate.
            // For example, 2.5 at a new rate of 82 gives 205.
            if (keepForeign && InvDataMore.FxUnit != 0)
            {
                // Drive the home-currency cost from the locked foreign unit so a rate change moves the
                // total, not just the displayed numbers.
                _fxApplying = true;
                try { PurchaseAmtUnit = System.Math.Round(InvDataMore.FxUnit * rate, 6); }
                finally { _fxApplying = false; }
            }
            else
            {
                // Otherwise the foreign price is re-derived from the home price. A home price of 0
                // or one that is not finite stores 0.
                InvDataMore.FxUnit = (PurchaseAmtUnit != 0 && double.IsFinite(PurchaseAmtUnit))
                    ? System.Math.Round(PurchaseAmtUnit / rate, 6) : 0;
            }
            NotifyFx();
        }

        /// <summary>Writes the FX fields (currency, rate, unit and total) for the given currency
        /// and rate, or clears them when no currency or rate is given.</summary>
        internal void StampFx(string currency, double rate)
        {
            // A missing currency or a non-positive rate clears all four stored FX fields.
            if (string.IsNullOrEmpty(currency) || rate <= 0)
            {
                InvDataMore.FxCur = "";
                InvDataMore.FxRate = 0;
                InvDataMore.FxUnit = 0;
                InvDataMore.FxTotal = 0;
                return;
            }
            InvDataMore.FxCur = currency;
            InvDataMore.FxRate = rate;
            // An existing foreign unit price is kept; only a zero one is filled from the home
            // price.
            if (InvDataMore.FxUnit == 0 && PurchaseAmtUnit != 0 && double.IsFinite(PurchaseAmtUnit))
                InvDataMore.FxUnit = System.Math.Round(PurchaseAmtUnit / rate, 6);
            // The stored total is recomputed on every call, rounded to 2 decimals.
            InvDataMore.FxTotal = double.IsFinite(TotalCostPerUnit)
                ? System.Math.Round(TotalCostPerUnit / rate, 2) : 0;
        }

        /// <summary>
        /// Raises every FX-related notification together, because these cells all read FxHeader and
        /// InvDataMore.FxUnit.
        /// </summary>
        internal void NotifyFx()
        {
            OnPropertyChanged(nameof(FxActive));
            OnPropertyChanged(nameof(FxCurrency));
            OnPropertyChanged(nameof(FxRate));
            OnPropertyChanged(nameof(FxUnitLabel));
            OnPropertyChanged(nameof(FxUnitPrice));
            OnPropertyChanged(nameof(FxLineTotal));
        }
        #endregion
        #endregion

        /// <summary>
        /// Shared by the purchase, discount and sales chains to record which input was set last.
        /// Purchase uses Unit and Bundle, while discount and sales use Amount and Percent.
        /// </summary>
        private enum UpdatedTypePA
        {
            /// <summary>
            /// As the first member, Percent is the default value, so both sale-type fields start in
            /// Percent mode.
            /// </summary>
            Percent,
            Amount,
            Unit,
            Bundle,
        }
    }
}
