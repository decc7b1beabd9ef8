/*
 * Drives a stock-transfer screen: one draft line (tempStockTransfer) is filled by barcode, UID or
 * name search, checked against live stock, and merged into the committed list. When an item is
 * picked for the draft, a default in-house source location is chosen and its live stock is
 * fetched, guarded by re-entrancy flags so the bindings and the draft stay in step.
 * LoadStockTransfer rebuilds an existing transfer into list and records its old stock effect in
 * PreviousStockAvailable. SaveTransfer may first push to central sync, then rewrites the
 * stocktransfer rows and transMore, may request an E-Way Bill, and posts stock deltas measured
 * against PreviousStockAvailable. Dispose returns everything to the blank new-transfer state.
 */
using MySqlConnector;
using EinvoiceAuth;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ZendeRix.VM.Stock
{
    public partial class StockTransferVM : ObservableObject, IDisposable
    {        
        /// <summary>
        /// Target location id read from the first row of a loaded transfer; ChangeInLocation
        /// compares the current selection against it. JsonIgnore keeps it out of Newtonsoft
        /// serialization of this view model.
        /// </summary>
        [JsonIgnore]
        public string PrevLocationId { get ; set; } = "";
        private bool _isEditing = false;
        /// <summary>
        /// True while LoadStockTransfer runs. It stops a second load from starting, and it stops
        /// SelectDefaultInhouseLocationAsync from choosing a location while rows are being rebuilt.
        /// </summary>
        private bool _IsLoading;
        /// <summary>
        /// Backing field for TransferID. The [ObservableProperty] field below makes the toolkit
        /// generate a separate TransferId property, and the rest of this class reads and writes
        /// TransferID.
        /// </summary>
        private string _transferID = "";
        private DateTime _transferDate = DateTime.Today;
        private LocationModel? _SelectedLocation;
        /// <summary>
        /// Transfer direction, "Out" or "In". The default "Out" is restored by Dispose, and several
        /// computed properties are derived from it.
        /// </summary>
        private string _inout = "Out";
        [ObservableProperty]
        private string _transferId = string.Empty;
        /// <summary>
        /// Filter flags for _ActiveLocationList. Both start true, so every transfer location is
        /// listed until the user hides a type.
        /// </summary>
        private bool _showLocalLocations = true;
        private bool _showCentralLocations = true;
        /// <summary>
        /// Snapshot of ItemsModel._locationList.InhouseLocations taken by ReloadLocationList.
        /// FindInhouseLocation searches only this list, so it stays empty until ReloadLocationList
        /// has run.
        /// </summary>
        private List<LocationModel> _inhouseLocationsList = new List<LocationModel>();
        /// <summary>
        /// Draft line the user edits before adding it. Its PropertyChanged is watched so that
        /// choosing an item can auto-select a source location.
        /// </summary>
        private StockTransSingle _tempStockTransfer = new StockTransSingle();
        [JsonIgnore]
        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new List<StockAvailableModel>();
        /// <summary>
        /// Committed transfer lines. ItemsCount, TotalQty and the price totals are computed from it
        /// on every read, so each change is followed by explicit notifications for those totals.
        /// </summary>
        public ObservableCollection<StockTransSingle> list { get; set; } = new ObservableCollection<StockTransSingle>();
        private string _SearchKey = "";
        private string _uidSearchKey = string.Empty;
        private TransferMore _transMore = new TransferMore();
        /// <summary>
        /// The handler is attached before Initialize starts. Initialize's Task is not awaited, so
        /// TransferID and the location lists fill in after construction has returned.
        /// </summary>
        public StockTransferVM()
        {
            AttachTempStockTransferHandlers(tempStockTransfer);
            Initialize();
        }

        /// <summary>
        /// Removing before adding leaves exactly one subscription, even when the same draft object
        /// is passed again. EditFromList calls this after it swaps in a new draft.
        /// </summary>
        private void AttachTempStockTransferHandlers(StockTransSingle target)
        {
            target.PropertyChanged -= OnTempStockTransferPropertyChanged;
            target.PropertyChanged += OnTempStockTransferPropertyChanged;
        }
        [JsonIgnore]
        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                // The equality check stops bindings from receiving a change notification when the
                // value has not changed.
                if (_isEditing == value)
                {
                    return;
                }
                _isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
            }
        }
        /// <summary>
        /// True only while editing when the chosen target differs from the loaded one. Example:
        /// loaded "5", now "7" gives true. A null selection against "5" also gives true.
        /// </summary>
        [JsonIgnore]
        public bool ChangeInLocation => IsEditing && PrevLocationId != SelectedLocation?.Id;
        public string TransferID
        {
            get => _transferID;
            set
            {
                if (_transferID == value)
                {
                    return;
                }
                _transferID = value;
                OnPropertyChanged(nameof(TransferID));
            }
        }
        
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime TransferDate
        {
            get => _transferDate;
            set
            {
                if (_transferDate == value)
                {
                    return;
                }
                _transferDate = value;
                OnPropertyChanged(nameof(TransferDate));
            }
        }
        /// <summary>
        /// The setter raises notifications for every computed property that reads inout, because
        /// those getters have no change events of their own.
        /// </summary>
        public string inout
        {
            get => _inout;
            set
            {
                if (_inout != value)
                {
                    _inout = value;
                    OnPropertyChanged(nameof(inout));
                    OnPropertyChanged(nameof(inoutInvert));
                    OnPropertyChanged(nameof(inoutBgColor));
                    OnPropertyChanged(nameof(EwbAllowedForTransfer));
                    OnPropertyChanged(nameof(EwbDiagIsOutward));
                    OnPropertyChanged(nameof(EwbDiagDirectionText));
                }
            }
        }

        /// <summary>
        /// Reads and writes the shared settings object. Each real change is saved to general
        /// settings at once. AddToListAsync consults this flag before it refuses an outward line
        /// with too little stock.
        /// </summary>
        [JsonIgnore]
        public bool AllowZeroStockTransfer
        {
            get => SettingsModel._PelbevanSet.AllowZeroStockItemTransfer;
            set
            {
                if (SettingsModel._PelbevanSet.AllowZeroStockItemTransfer == value) return;
                SettingsModel._PelbevanSet.AllowZeroStockItemTransfer = value;
                OnPropertyChanged(nameof(AllowZeroStockTransfer));
                ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
            }
        }
        /// <summary>
        /// Returns the opposite direction for "Out" and "In", and an empty string for any other
        /// value.
        /// </summary>
        [JsonIgnore]
        public string inoutInvert
        {
            get
            {
                switch (inout)
                {
                    case "Out":
                        return "In";
                    case "In":
                        return "Out";
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Keyed on the inverted direction, so inout "Out" maps to "In" and gives Green, inout "In"
        /// gives Red, and anything else gives White.
        /// </summary>
        [JsonIgnore]
        public string inoutBgColor
        {
            get
            {
                switch (inoutInvert)
                {
                    case "Out":
                        return "Red";
                    case "In":
                        return "Green";
                    default:
                        return "White";
                }
            }
        }
        /// <summary>
        /// Uses a reference comparison, so assigning another LocationModel object with the same Id
        /// still counts as a change and refills the shipment fields.
        /// </summary>
        [JsonIgnore]
        public LocationModel? SelectedLocation
        {
            get => _SelectedLocation;
            set
            {
                if (ReferenceEquals(_SelectedLocation, value))
                {
                    return;
                }
                _SelectedLocation = value;
                OnSelectedLocationChanged();
            }
        }
        /// <summary>
        /// With an id, loads that transfer. Without one, reserves a preview number and refreshes
        /// locations. LocationList is awaited before ReloadLocationList so the bound lists read
        /// fresh data.
        /// </summary>
        public async Task Initialize(string idx = "")
        {
            if (!string.IsNullOrEmpty(idx))
            {
                await LoadStockTransfer(idx);
            }
            else
            {
                await SetTransferID();
                await ItemsModel._locationList.LocationList();
                ReloadLocationList();
            }
        }
        /// <summary>
        /// A new command object is built on each read. Dispose runs only after a successful save,
        /// which has already invoked CloseWindow.
        /// </summary>
        public IAsyncCommand SaveCommand_Btn => new RelayCommandAsync(SaveCommandExecute);
        public async Task SaveCommandExecute(object parameter)
        {
            if (await SaveTransfer(false, true))
            {
                Dispose();
            }
        }
        public IAsyncCommand SaveAndPrintCommand_Btn => new RelayCommandAsync(SaveAndPrintCommandExecute);
        public async Task SaveAndPrintCommandExecute(object parameter)
        {
            if (await SaveTransfer(true, true))
            {
                Dispose();
            }
        }
        /// <summary>
        /// Copies the target location's name, GSTIN and address into the shipment block. Clearing
        /// the selection to null leaves the previous shipment values in place, and only the E-Way
        /// flags are re-notified.
        /// </summary>
        private void OnSelectedLocationChanged()
        {
            OnPropertyChanged(nameof(SelectedLocation));
            if (SelectedLocation != null)
            {
                transMore.Shipmentx.ShipmentDetails = SelectedLocation.Location;
                transMore.Shipmentx.TrnNo = SelectedLocation.locationMore.GSTIN;
                transMore.Shipmentx.ShipmentVia = SelectedLocation.locationMore.Address;
                OnPropertyChanged(nameof(transMore));
            }
            OnPropertyChanged(nameof(EwbAllowedForTransfer));
            OnPropertyChanged(nameof(EwbDiagCentralSync));
            OnPropertyChanged(nameof(EwbDiagLocationText));
        }
        /// <summary>
        /// All four conditions must hold: E-Way provisioning, the GSTIN EwbAllow setting, an "Out"
        /// direction, and a central-sync target. The EwbDiag properties below expose each condition
        /// separately.
        /// </summary>
        [JsonIgnore]
        public bool EwbAllowedForTransfer => EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned
                                             && PelbevanPref._govRules.gstinInfo.EwbAllow
                                             && inout == "Out"
                                             && (SelectedLocation?.locationMore?.CentralSync ?? false);
        // EWB diagnostic helpers — show which condition keeps the E-Way section hidden.
        [JsonIgnore]
        public bool IsIndiaTaxCountry => PelbevanPref._govRules.TaxCountryIndia;
        /// <summary>
        /// Returns the provisioning flag, which is the first condition in EwbAllowedForTransfer.
        /// </summary>
        [JsonIgnore]
        public bool EwbDiagIsIND => EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned;
        [JsonIgnore]
        public bool EwbDiagEwbAllow => PelbevanPref._govRules.gstinInfo.EwbAllow;
        [JsonIgnore]
        public bool EwbDiagIsOutward => inout == "Out";
        [JsonIgnore]
        public bool EwbDiagCentralSync => SelectedLocation?.locationMore?.CentralSync ?? false;
        /// <summary>
        /// "Out" and "In" get fixed phrases. Any other direction value is shown as it stands.
        /// </summary>
        [JsonIgnore]
        public string EwbDiagDirectionText => inout == "Out" ? "Transfer to" : inout == "In" ? "Received from" : inout;
        [JsonIgnore]
        public string EwbDiagLocationText => !string.IsNullOrEmpty(SelectedLocation?.Location) ? SelectedLocation.Location : "(none selected)";
        /// <summary>
        /// These getters read static settings that raise no change events here, so this method
        /// re-notifies all of them together.
        /// </summary>
        public void RefreshEwbAvailability()
        {
            OnPropertyChanged(nameof(EwbAllowedForTransfer));
            OnPropertyChanged(nameof(IsIndiaTaxCountry));
            OnPropertyChanged(nameof(EwbDiagIsIND));
            OnPropertyChanged(nameof(EwbDiagEwbAllow));
            OnPropertyChanged(nameof(EwbDiagIsOutward));
            OnPropertyChanged(nameof(EwbDiagCentralSync));
            OnPropertyChanged(nameof(EwbDiagDirectionText));
            OnPropertyChanged(nameof(EwbDiagLocationText));
        }
        /// <summary>
        /// SetProperty returns true only on a real change. Only then is the filtered location list
        /// re-read.
        /// </summary>
        [JsonIgnore]
        public bool ShowLocalLocations
        {
            get => _showLocalLocations;
            set
            {
                if (SetProperty(ref _showLocalLocations, value))
                {
                    OnPropertyChanged(nameof(_ActiveLocationList));
                }
            }
        }
        [JsonIgnore]
        public bool ShowCentralLocations
        {
            get => _showCentralLocations;
            set
            {
                if (SetProperty(ref _showCentralLocations, value))
                {
                    OnPropertyChanged(nameof(_ActiveLocationList));
                }
            }
        }
        [JsonIgnore]
        public IList<LocationModel> _AllTransferLocations => ItemsModel._locationList.StockTrasferLocations;
        /// <summary>
        /// A location is kept when the flag for its type is on. Central-sync locations obey
        /// ShowCentralLocations, and all others, including those with null locationMore, obey
        /// ShowLocalLocations. A new list is built on every read.
        /// </summary>
        [JsonIgnore]
        public IList<LocationModel> _ActiveLocationList => _AllTransferLocations
            .Where(x => (x.locationMore?.CentralSync ?? false) ? ShowCentralLocations : ShowLocalLocations)
            .ToList();

        /// <summary>
        /// Used while loading, so the saved target location is not filtered out of the list the
        /// selector binds to. It only ever turns a flag on.
        /// </summary>
        private void EnsureLocationTypeVisible(LocationModel? loc)
        {
            if (loc == null)
            {
                return;
            }

            if (loc.locationMore?.CentralSync ?? false)
            {
                ShowCentralLocations = true;
                return;
            }

            ShowLocalLocations = true;
        }
        [JsonIgnore]
        public IList<LocationModel> InhouseLocationsForTransfer => _inhouseLocationsList;
        /// <summary>
        /// Notifies the filtered list first, then replaces the in-house snapshot and asks the draft
        /// to refresh its own copy of the in-house locations.
        /// </summary>
        public void ReloadLocationList()
        {
            OnPropertyChanged(nameof(_ActiveLocationList));
            _inhouseLocationsList = ItemsModel._locationList.InhouseLocations;
            OnPropertyChanged(nameof(InhouseLocationsForTransfer));
            tempStockTransfer.RefreshInhouseLocations();
        }
        /// <summary>
        /// With consume false the number is only previewed; SaveTransfer passes true just before
        /// inserting. Editing keeps the loaded id, and an empty or "0" result leaves TransferID
        /// unchanged.
        /// </summary>
        public async Task SetTransferID(bool consume = false)
        {
            if (IsEditing) return;
            var invoiceNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.stocktransfer, consume);
            if (!string.IsNullOrEmpty(invoiceNo) && invoiceNo != "0")
            {
                TransferID = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.stocktransfer, invoiceNo);
            }
        }      
        [JsonIgnore]
        public StockTransSingle tempStockTransfer
        {
            get => _tempStockTransfer;
            set
            {
                if (ReferenceEquals(_tempStockTransfer, value))
                {
                    return;
                }
                _tempStockTransfer = value;
                OnPropertyChanged(nameof(tempStockTransfer));
            }
        }
        /// <summary>
        /// Merges entries that share UID, Variant_id, Loc_id and Batch_id by summing all four
        /// quantities. Example: two rows for UID A at LC_3 with Stock_out 2 and 5 become one entry
        /// with Stock_out 7.
        /// </summary>
        public void AddPreviousStockAvailable(StockAvailableModel stockAvailable)
        {
            var matchprev = PreviousStockAvailable.FirstOrDefault(x => x.UID == stockAvailable.UID && x.Variant_id == stockAvailable.Variant_id && x.Loc_id == stockAvailable.Loc_id && x.Batch_id == stockAvailable.Batch_id);
            if (matchprev != null)
            {
                matchprev.Stock_in += stockAvailable.Stock_in;
                matchprev.Stock_out += stockAvailable.Stock_out;
                matchprev.Stock_in_hold += stockAvailable.Stock_in_hold;
                matchprev.Stock_out_hold += stockAvailable.Stock_out_hold;
            }
            else
            {
                PreviousStockAvailable.Add(stockAvailable);
            }
        }
        /// <summary>
        /// Adds ShallowCopy() of the given line rather than the line itself, then notifies that
        /// list has changed.
        /// </summary>
        public void AddStockTransferItem(StockTransSingle Transfer)
        {
            list.Add(Transfer.ShallowCopy());
            OnPropertyChanged(nameof(list));
        }
        public IAsyncCommand AddTransferItemCommand => new RelayCommandAsync(AddTransferItemAsync);
        /// <summary>
        /// After a successful add, clears both search keys, leaves edit mode, empties the barcode
        /// box without starting a new search, and hands focus back to it.
        /// </summary>
        public async Task AddTransferItemAsync(object obj)
        {
            if (await AddToListAsync())
            {
                SearchKey = string.Empty;
                tempStockTransfer.ItemNaneSearchKey = string.Empty;
                tempStockTransfer.isEditing = false;
                SetUidSearchKeySilent(string.Empty);
                FocusBarcodeFocus?.Invoke();
            }
        }
        public IAsyncCommand BarcodeKeyUpCommand => new RelayCommandAsync(BarcodeKeyUp);
        /// <summary>
        /// The scan path passes AddToInvoice true, so a single match is added straight to the list.
        /// The keys are cleared only when the search succeeds.
        /// </summary>
        public async Task BarcodeKeyUp(object obj)
        {
            if (await UIDSearch(UidSearchKey, true))
            {
                UidSearchKey = string.Empty;
                SearchKey = string.Empty;
                tempStockTransfer.ItemNaneSearchKey = string.Empty;
                FocusBarcodeFocus?.Invoke();
            }
        }

        /// <summary>
        /// Rejects a missing item or a quantity of zero or less. The stock check runs only for
        /// outward transfers when zero-stock transfer is off.
        /// </summary>
        public async Task<bool> AddToListAsync()
        {
            if (tempStockTransfer.SelectedItem == null)
            {
                await MessageBox2.GetService().ShowMD("Select an item before adding.", "No item selected");
                return false;
            }
            if (tempStockTransfer.quantity <= 0)
            {
                await MessageBox2.GetService().ShowMD("Quantity must be greater than zero.", "Invalid quantity");
                return false;
            }
            if (!AllowZeroStockTransfer
                && string.Equals(inout, "Out", StringComparison.OrdinalIgnoreCase))
            {
                // BaseQuantity is compared with stock, so the limit applies in base units. When
                // stock is unknown (0 or less), the item's stockcalc is used instead. Example:
                // stock 0, stockcalc 12, requested 15 gives "Insufficient stock. Available: 12".
                double requestedQty = tempStockTransfer.BaseQuantity;
                double availableStock = tempStockTransfer.stock;
                if (availableStock <= 0
                    && tempStockTransfer.SelectedItem != null
                    && tempStockTransfer.SelectedItem.stockcalc > 0)
                {
                    tempStockTransfer.stock = tempStockTransfer.SelectedItem.stockcalc;
                    availableStock = tempStockTransfer.stock;
                }
                if (availableStock <= 0 || requestedQty > availableStock)
                {
                    string msg = availableStock <= 0
                        ? $"Cannot transfer item with zero stock.\nEnable \"Allow zero stock transfer\" to continue."
                        : $"Insufficient stock. Available: {Math.Round(availableStock, 3)}.\nEnable \"Allow zero stock transfer\" to continue.";
                    await MessageBox2.GetService().ShowMD(msg, "Out of stock");
                    return false;
                }
            }
            // Lines merge only when uid, name, variant, unit and conversion, source location,
            // BPrice and priceqty all match. The same item at another price or from another
            // location becomes a separate line. A match adds quantity in the shared unit.
            var _Item = list.FirstOrDefault(x => x.uid == tempStockTransfer.uid &&
            x.itemname == tempStockTransfer.itemname &&
            x.moredetails.VName == tempStockTransfer.moredetails.VName &&
            x.moredetails.VIdx == tempStockTransfer.moredetails.VIdx &&
            string.Equals(x.moredetails.VCode ?? "", tempStockTransfer.moredetails.VCode ?? "", StringComparison.OrdinalIgnoreCase) &&
            x.moredetails.UoM?.UoM == tempStockTransfer.moredetails.UoM?.UoM &&
            x.moredetails.UoM?.Conv == tempStockTransfer.moredetails.UoM?.Conv &&
            x.moredetails.LocId == tempStockTransfer.moredetails.LocId &&
            x.BPrice == tempStockTransfer.BPrice &&
            x.priceqty == tempStockTransfer.priceqty);
            if (_Item == null)
            {
                tempStockTransfer.isEditing = false;
                AddStockTransferItem(tempStockTransfer.ShallowCopy());
            }
            else
            {
                _Item.quantity += tempStockTransfer.quantity;
            }
            // The draft is disposed only after its copy is in the list, and the totals are
            // re-notified because they are computed from list.
            tempStockTransfer.Dispose();
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));
            OnPropertyChanged(nameof(TotalSellingPriceWTax));
            SearchKey = "";
            return true;
        }

        /// <summary>
        /// Values read with -&gt;&gt; from JSON arrive as text, so both "true" (any case) and "1"
        /// count as set.
        /// </summary>
        private static bool IsTrueFlag(string? value)
            => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";

        /// <summary>
        /// Rebuilds PreviousStockAvailable from the saved rows. The query converts quantity to base
        /// units by multiplying by UoM.Conv; an empty conversion or invalid JSON counts as 1.
        /// Example: quantity 3 with Conv 12 gives Qty 36.
        /// </summary>
        public async Task ReloadPreviousStockAvailable(string id)
        {
            PreviousStockAvailable.Clear();
            var reqQuery =
                $"SELECT `uid`, (`quantity` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END) AS 'Qty', locref, loc_id,\r\n" +
                $"                          COALESCE(`moredetails`->>'$.VariantStock','false') AS 'VarStock',\r\n" +
                $"                          COALESCE(`moredetails`->>'$.VIdx','0')            AS 'VIdx',\r\n" +
                $"                          COALESCE(`moredetails`->>'$.VCode','')            AS 'VCode',\r\n" +
                $"                          COALESCE(`moredetails`->>'$.VMultiCode','false')  AS 'VMulti'\r\n" +
                $"                   FROM stocktransfer WHERE `transferid` = '{PelbeVanDb.MEs(id)}' ;";
            await foreach (var (_uid, _qty, _locref, _locId, _varStock, _vIdx, _vCode, _vMulti) in
                           PelbeVanDb.MySQLStreamAsync(reqQuery, r => (
                               r["uid"] is DBNull ? "" : r["uid"].ToString() ?? "",
                               r["Qty"] is DBNull ? "" : r["Qty"].ToString() ?? "",
                               r["locref"] is DBNull ? "" : r["locref"].ToString() ?? "",
                               r["loc_id"] is DBNull ? "" : r["loc_id"].ToString() ?? "",
                               r["VarStock"] is DBNull ? "false" : r["VarStock"].ToString() ?? "false",
                               r["VIdx"] is DBNull ? "0" : r["VIdx"].ToString() ?? "0",
                               r["VCode"] is DBNull ? "" : r["VCode"].ToString() ?? "",
                               r["VMulti"] is DBNull ? "false" : r["VMulti"].ToString() ?? "false")))
            {
                // Only one of qtyin and qtyout is non-zero, chosen by the current direction. Rows
                // with a locref keep that order, and rows without one swap it below.
                var qtyin = inout == "In" ? ZendeRix.cs.ZendeRixHelper.ToDouble(_qty ?? "0") : 0;
                var qtyout = inout == "Out" ? ZendeRix.cs.ZendeRixHelper.ToDouble(_qty ?? "0") : 0;
                string colVari = string.Empty;
                // A variant id is derived only when the row was saved with VariantStock set, which
                // SaveTransfer does for every line. Other rows use an empty variant id.
                if (IsTrueFlag(_varStock))
                {
                    var variantTemp = new stockTransferMore
                    {
                        VIdx = ZendeRix.cs.ZendeRixHelper.ConvertToInt(_vIdx ?? "0"),
                        VCode = _vCode ?? "",
                        VMultiCode = IsTrueFlag(_vMulti)
                    };
                    colVari = variantTemp.StockVariantId;
                }
                // Loc_id is "LC_" plus loc_id only when locref is empty. Rows that have a locref
                // are booked under an empty location id.
                AddPreviousStockAvailable(new StockAvailableModel
                {
                    UID = _uid ?? "",
                    Loc_id = (!string.IsNullOrEmpty(_locId) && string.IsNullOrEmpty(_locref)) ? "LC_" + _locId : "",
                    Variant_id = colVari,
                    Stock_in = !string.IsNullOrEmpty(_locref) ? qtyin : qtyout,
                    Stock_out = !string.IsNullOrEmpty(_locref) ? qtyout : qtyin
                });
            }
        }
        /// <summary>
        /// Created once and cached, unlike the save and add commands, which are rebuilt on each
        /// read.
        /// </summary>
        public ICommand BtnNewLocation => _btnNewLocation ??= new RelayCommand(async (param) => { await LocationAdd(); });
        private ICommand? _btnNewLocation;
        /// <summary>
        /// After the location window call returns, reloads location data and rebinds the location
        /// lists, so a newly added location can be chosen.
        /// </summary>
        public async Task LocationAdd()
        {
            PelbeVanItemHelper2.GetService().OpenLocationWindow(this, LocationWindowType.Location);
            await ItemsModel._locationList.LocationList();
            ReloadLocationList();
            ReloadLocationList();
        }

        /// <summary>
        /// Re-entrancy guard. While it is set, the SelectedInhouseLocId and SelectedLocationBulk
        /// setters ignore the writes that this class's own updates push back through the bindings.
        /// </summary>
        private bool _isSyncingInhouseLocation;
        /// <summary>
        /// Set before the draft's item is changed by code (edit or load). The next SelectedItem
        /// change then keeps the line's stored location instead of picking a default, and the flag
        /// is cleared.
        /// </summary>
        private bool _skipNextAutoLocationSelect;

        /// <summary>
        /// The incoming id is normalized before comparing, so "LC_5" and "5" count as the same
        /// location and cause no reselection.
        /// </summary>
        public string SelectedInhouseLocId
        {
            get => tempStockTransfer?.moredetails?.LocId ?? string.Empty;
            set
            {
                if (_isSyncingInhouseLocation) return;
                var normalized = NormalizeInhouseLocationId(value);
                if (tempStockTransfer.moredetails.LocId == normalized)
                {
                    return;
                }
                ApplySelectedLocationBulk(normalized, tempStockTransfer.moredetails.LocName);
            }
        }

        private LocationModel? _selectedLocationBulk;
        /// <summary>
        /// Null clears only the selection; the draft keeps its location. An equal Id is ignored.
        /// Otherwise the draft's LocId and LocName are written under the guard, then live stock is
        /// refreshed.
        /// </summary>
        public LocationModel? SelectedLocationBulk
        {
            get => _selectedLocationBulk;
            set
            {
                if (_isSyncingInhouseLocation) return;
                if (value == null)
                {
                    _selectedLocationBulk = null;
                    OnPropertyChanged(nameof(SelectedLocationBulk));
                    return;
                }
                if (_selectedLocationBulk != null && _selectedLocationBulk.Id == value.Id)
                {
                    return;
                }
                _isSyncingInhouseLocation = true;
                try
                {
                    _selectedLocationBulk = value;
                    tempStockTransfer.moredetails.LocId = value.Id;
                    tempStockTransfer.moredetails.LocName = value.Location;
                }
                finally
                {
                    _isSyncingInhouseLocation = false;
                }
                OnPropertyChanged(nameof(SelectedInhouseLocId));
                OnChangeSelectedLocation();
            }
        }
        /// <summary>
        /// Sets the draft's stock for its item, source location and variant. Live rows are
        /// preferred: in 10, out 4, hold-in 2, hold-out 1 gives 10 − 4 + (2 − 1) = 7. Without rows
        /// it falls back to GetCurrentStock, then to stockcalc.
        /// </summary>
        private async Task OnChangeSelectedLocation()
        {
            if (tempStockTransfer?.SelectedItem == null)
            {
                return;
            }

            // The draft's own uid is preferred. The selected item's uidx is used only when the
            // draft has none yet.
            var uid = string.IsNullOrEmpty(tempStockTransfer.uid)
                ? tempStockTransfer.SelectedItem.uidx
                : tempStockTransfer.uid;
            if (string.IsNullOrEmpty(uid))
            {
                return;
            }

            var rows = await PelbeVanItemHelper.GetLiveStockAvailableForItem(uid);
            var targetLocId = tempStockTransfer.moredetails.LocId ?? string.Empty;
            var variantId = tempStockTransfer.moredetails.StockVariantId;
            var requested = PelbeVanItemHelper.FilterLiveStockRows(rows, targetLocId, null, variantId);

            if (requested.Any())
            {
                tempStockTransfer.stock = requested.Sum(x => x.Stock_in - x.Stock_out + (x.Stock_in_hold - x.Stock_out_hold));
                return;
            }

            var livePositive = await PelbeVanItemHelper.GetCurrentStock(new ItemStockCheckMd(
                uid,
                targetLocId,
                tempStockTransfer.SelectedItem?.moredetails?.Batch?.BatchNo,
                variantId));

            if (livePositive > 0)
            {
                tempStockTransfer.stock = livePositive;
            }
            else if (string.IsNullOrEmpty(PelbeVanItemHelper.NormalizeStockLocationId(targetLocId)))
            {
                tempStockTransfer.stock = tempStockTransfer.SelectedItem.stockcalc > 0
                    ? tempStockTransfer.SelectedItem.stockcalc
                    : 0;
            }
            else
            {
                tempStockTransfer.stock = 0;
            }
        }

        /// <summary>
        /// Reacts only to SelectedItem. Clearing the item clears the bulk location. Edit or load
        /// changes consume the skip flag. A user's pick starts default location selection without
        /// awaiting it.
        /// </summary>
        private void OnTempStockTransferPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(StockTransSingle.SelectedItem))
            {
                return;
            }

            if (tempStockTransfer.SelectedItem == null)
            {
                _selectedLocationBulk = null;
                OnPropertyChanged(nameof(SelectedLocationBulk));
                OnPropertyChanged(nameof(SelectedInhouseLocId));
                return;
            }

            if (_skipNextAutoLocationSelect || tempStockTransfer.isEditing)
            {
                _skipNextAutoLocationSelect = false;
                return;
            }

            _ = SelectDefaultInhouseLocationAsync();
        }

        /// <summary>
        /// Chooses the in-house location holding the most stock of this item within the branch
        /// condition. It checks the exact variant first, then any row, preferring rows without a
        /// variant id. Nothing is chosen while loading.
        /// </summary>
        private async Task SelectDefaultInhouseLocationAsync()
        {
            if (_IsLoading || tempStockTransfer?.SelectedItem == null)
            {
                return;
            }

            string uid = tempStockTransfer.SelectedItem.uidx;
            if (string.IsNullOrEmpty(uid))
            {
                return;
            }

            string variantId = tempStockTransfer.moredetails.StockVariantId;
            string locId = string.Empty;
            if (!string.IsNullOrEmpty(variantId))
            {
                locId = await PelbeVanDb.MySQLStringAsync(
                    $@"
                    SELECT loc_id
                    FROM stock_available
                    WHERE uid = '{PelbeVanDb.MEs(uid)}'
                    AND variant_id = '{PelbeVanDb.MEs(variantId)}'
                    AND stock_actual > 0
                    AND {ItemsModel.LocationListModel.BranchStockLocCond("loc_id")}
                    ORDER BY stock_actual DESC
                    LIMIT 1");
            }

            if (string.IsNullOrEmpty(locId))
            {
                locId = await PelbeVanDb.MySQLStringAsync(
                    $@"
                    SELECT loc_id
                    FROM stock_available
                    WHERE uid = '{PelbeVanDb.MEs(uid)}'
                    AND stock_actual > 0
                    AND {ItemsModel.LocationListModel.BranchStockLocCond("loc_id")}
                    ORDER BY CASE WHEN COALESCE(variant_id, '') = '' THEN 0 ELSE 1 END, stock_actual DESC
                    LIMIT 1");
            }

            // Stock rows store local ids with an "LC_" prefix, so it is removed before matching
            // the in-house list. An empty result falls through to the defaults in
            // FindInhouseLocation.
            if (!string.IsNullOrEmpty(locId))
            {
                locId = locId.StartsWith("LC_") ? locId.Substring(3) : locId;
            }

            ApplySelectedLocationBulk(locId, null);
            await OnChangeSelectedLocation();
        }

        /// <summary>
        /// Example: " LC_7 " becomes "7", and blank input becomes empty. This prefix check ignores
        /// case, while the check in SelectDefaultInhouseLocationAsync is case-sensitive.
        /// </summary>
        private static string NormalizeInhouseLocationId(string? locId)
        {
            if (string.IsNullOrWhiteSpace(locId))
            {
                return string.Empty;
            }
            locId = locId.Trim();
            if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
            {
                locId = locId.Substring(3);
            }
            return locId;
        }

        /// <summary>
        /// Match order: by id (an empty id matches a location with an empty Id), then by name
        /// unless the name is "Main Stock", then the first empty-Id location, then the branch's
        /// item location, then the first entry. Returns null only when the list is empty.
        /// </summary>
        private LocationModel? FindInhouseLocation(string? locId, string? locName)
        {
            locId = NormalizeInhouseLocationId(locId);
            var loc = _inhouseLocationsList.FirstOrDefault(loc => loc.Id == locId || (string.IsNullOrEmpty(locId) && string.IsNullOrEmpty(loc.Id)));
            if (loc == null || (string.IsNullOrEmpty(locId) && string.IsNullOrEmpty(loc.Id)))
            {
                if (!string.IsNullOrEmpty(locName) && !locName.Equals("Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    loc = _inhouseLocationsList.FirstOrDefault(loc => loc.Location.Equals(locName, StringComparison.OrdinalIgnoreCase));
                }
            }
            return loc ?? _inhouseLocationsList.FirstOrDefault(loc => string.IsNullOrEmpty(loc.Id))
                ?? _inhouseLocationsList.FirstOrDefault(loc => loc.Id == PelbeVanBranchScope.ItemLocationId)
                ?? _inhouseLocationsList.FirstOrDefault();
        }

        /// <summary>
        /// With no name given, the draft's current LocName is used for the fallback lookup.
        /// Notifications are raised after the guard is cleared, and the stock refresh it starts is
        /// not awaited.
        /// </summary>
        private void ApplySelectedLocationBulk(string? locId, string? locName = null)
        {
            if (_isSyncingInhouseLocation)
            {
                return;
            }
            _isSyncingInhouseLocation = true;
            try
            {
                if (locName == null)
                {
                    locName = tempStockTransfer.moredetails.LocName;
                }
                var loc = FindInhouseLocation(locId, locName);
                if (loc == null)
                {
                    return;
                }
                _selectedLocationBulk = loc;
                tempStockTransfer.moredetails.LocId = loc.Id;
                tempStockTransfer.moredetails.LocName = loc.Location;
            }
            finally
            {
                _isSyncingInhouseLocation = false;
            }

            OnPropertyChanged(nameof(SelectedLocationBulk));
            OnPropertyChanged(nameof(SelectedInhouseLocId));

            _ = OnChangeSelectedLocation();
        }

        /// <summary>
        /// Moves a line back into the draft: it is removed from list and a copy becomes the
        /// editable draft. The skip flag is set before the swap so the stored source location
        /// survives, and then that location is applied explicitly.
        /// </summary>
        public void EditFromList(StockTransSingle EditStockItem)
        {
            if (EditStockItem == null)
            {
                return;
            }
            list.Remove(EditStockItem);
            var newTransfer = EditStockItem.ShallowCopy();
            newTransfer.isEditing = true;
            newTransfer.EnsureQtyUnitsForEdit();
            newTransfer.RestoreInhouseLocationDetails();
            _skipNextAutoLocationSelect = true;
            tempStockTransfer = newTransfer;
            AttachTempStockTransferHandlers(tempStockTransfer);
            ApplySelectedLocationBulk(tempStockTransfer.moredetails.LocId, tempStockTransfer.moredetails.LocName);
            // The barcode box shows the line's uid without starting a UID search that would
            // replace the draft's item.
            SetUidSearchKeySilent(tempStockTransfer.uid);
            _ = RefreshEditStockAsync();
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));
            OnPropertyChanged(nameof(TotalSellingPriceWTax));
        }
        /// <summary>
        /// For outward edits, the line's own base quantity is added to the live figure, so the
        /// quantity being edited counts as available. Example: live 5 and a line of 3 allow up to
        /// 8.
        /// </summary>
        private async Task RefreshEditStockAsync()
        {
            await OnChangeSelectedLocation();
            if (inout == "Out" && tempStockTransfer != null)
            {
                tempStockTransfer.stock += tempStockTransfer.BaseQuantity;
            }
            tempStockTransfer?.NotifyEditBindings();
        }
        /// <summary>
        /// Removes only after a Yes answer and then re-notifies the totals. A null argument does
        /// nothing.
        /// </summary>
        public async Task DeleteFromList(StockTransSingle SelectedItem)
        {
            if (SelectedItem != null && await MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete item", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                list.Remove(SelectedItem);
                OnPropertyChanged(nameof(TotalQty));
                OnPropertyChanged(nameof(ItemsCount));
                OnPropertyChanged(nameof(TotalTransferPrice));
                OnPropertyChanged(nameof(TotalSellingPriceWTax));
            }

        }
       
        [JsonIgnore]
        public bool ItemSearchShow
        {
            get => _ItemSearchShow;

            set
            {
                if (_ItemSearchShow != value)
                {
                    _ItemSearchShow = value;
                    OnPropertyChanged(nameof(ItemSearchShow));
                }
            }
        }
        private bool _ItemSearchShow = false;

        [JsonIgnore]
        public bool IsBottomDrawerOpen
        {
            get => _IsBottomDrawerOpen;

            set
            {
                if (_IsBottomDrawerOpen != value)
                {
                    _IsBottomDrawerOpen = value;
                    OnPropertyChanged(nameof(IsBottomDrawerOpen));
                }
            }
        }
        private bool _IsBottomDrawerOpen = false;

        [JsonIgnore]
        public bool IsEWayDrawerOpen
        {
            get => _IsEWayDrawerOpen;
            set
            {
                if (_IsEWayDrawerOpen != value)
                {
                    _IsEWayDrawerOpen = value;
                    OnPropertyChanged(nameof(IsEWayDrawerOpen));
                }
            }
        }
        private bool _IsEWayDrawerOpen = false;

        [JsonIgnore]
        public string SearchKey
        {
            get => _SearchKey;

            set
            {
                if (_SearchKey != value)
                {
                    _SearchKey = value;
                    OnPropertyChanged(nameof(SearchKey));
                }
            }
        }
       
        /// <summary>
        /// Every real change triggers FilterUIDSearch, which is not awaited, unless
        /// SetUidSearchKeySilent is writing the value.
        /// </summary>
        public string UidSearchKey
        {
            get => _uidSearchKey;

            set
            {
                if (_uidSearchKey != value)
                {
                    _uidSearchKey = value;
                    OnPropertyChanged(nameof(UidSearchKey));
                    if (_suppressUidSearch)
                    {
                        return;
                    }
                    FilterUIDSearch();
                }
            }
        }
        private bool _suppressUidSearch;
        /// <summary>
        /// The try/finally clears the suppression flag even if a handler throws, so later typing
        /// still searches.
        /// </summary>
        private void SetUidSearchKeySilent(string value)
        {
            _suppressUidSearch = true;
            try
            {
                UidSearchKey = value;
            }
            finally
            {
                _suppressUidSearch = false;
            }
        }
        /// <summary>
        /// Runs as the user types: no adding and no picker. A single match fills the draft, and
        /// several matches are left alone.
        /// </summary>
        public async Task FilterUIDSearch()
        {
            await UIDSearch(UidSearchKey, false, false);
        }

        public IAsyncCommand BarcodeCommitCommand => new RelayCommandAsync(BarcodeCommit);
        /// <summary>
        /// Ignores blank input and input arriving while the picker is open. The same code committed
        /// twice is ignored once an item is selected, so a repeated Enter does not reselect it.
        /// </summary>
        public async Task BarcodeCommit(object obj)
        {
            if (string.IsNullOrWhiteSpace(UidSearchKey) || _isPickerOpen)
            {
                return;
            }
            if (UidSearchKey == _lastCommittedUid && tempStockTransfer?.SelectedItem != null)
            {
                return;
            }
            _lastCommittedUid = UidSearchKey;
            await UIDSearch(UidSearchKey, false, true);
        }
        /// <summary>
        /// Set while the multi-item picker is awaited in UIDSearch, so overlapping searches cannot
        /// open a second picker.
        /// </summary>
        private bool _isPickerOpen;
        private string _lastCommittedUid = "";
        private IEnumerable<ItemsMain>? _ItemSearchList;
        [JsonIgnore]
        public IEnumerable<ItemsMain>? ItemSearchList
        {
            get => _ItemSearchList;
            set
            {
                if (ReferenceEquals(_ItemSearchList, value))
                {
                    return;
                }

                _ItemSearchList = value;
                OnPropertyChanged(nameof(ItemSearchList));
            }
        }
        public TransferMore transMore
        {
            get => _transMore;
            set
            {
                if (ReferenceEquals(_transMore, value))
                {
                    return;
                }
                _transMore = value;
                OnPropertyChanged(nameof(transMore));
            }
        }

        // Calculations
        [JsonIgnore]
        public int ItemsCount => list.Count;
        /// <summary>
        /// Sums each line's quantity in its own unit, so mixed units add raw numbers. Example: 2
        /// boxes and 5 pieces give 7.
        /// </summary>
        [JsonIgnore]
        public double TotalQty => list.Sum(x => x.quantity);
        [JsonIgnore]
        public Action? CloseWindow { get; set; }
        [JsonIgnore]
        public Action? FocusBarcodeFocus { get; set; }
        [JsonIgnore]
        public double TotalTransferPrice => list.Sum(x => x.GTotal);
        /// <summary>
        /// Rounded to the currency's configured number of decimals; TotalTransferPrice is not
        /// rounded.
        /// </summary>
        [JsonIgnore]
        public double TotalSellingPriceWTax => Math.Round(list.Sum(x => x.SellingWTaxTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        /// <summary>
        /// A new command is built on each read. The delete command below discards the Task returned
        /// by DeleteFromList.
        /// </summary>
        public ICommand StockTransferEditCommand => new RelayCommand<StockTransSingle>(StockTransferEdit);
        public void StockTransferEdit(StockTransSingle param) => EditFromList(param);
        public ICommand StockTransferDeleteCommand => new RelayCommand<StockTransSingle>(StockTransferDelete);
        public void StockTransferDelete(StockTransSingle param) => DeleteFromList(param);
        #region FOR SAVING
        /// <summary>
        /// Order matters: validation, optional central sync, numbering, row rewrite, E-Way Bill,
        /// shipment details, user log, stock update, balance refresh, print, reload. toCentralSync
        /// is narrowed to the target's CentralSync flag, and a failed upload can still be saved
        /// locally if the user agrees.
        /// </summary>
        public async Task<bool> SaveTransfer(bool _print, bool toCentralSync)
        {
            if (SelectedLocation == null)
            {
                MessageBox2.GetService().Alert("Select any location", "Location not selected");
                return false;
            }
            if (list == null)
            {
                MessageBox2.GetService().Alert("List is empty", "No data");
                return false;
            }
            if (!list.Any())
            {
                MessageBox2.GetService().Alert("List is empty", "No data");
                return false;
            }
            if (toCentralSync)
            {
                toCentralSync = SelectedLocation.locationMore.CentralSync;
            }
            if (CentralSyncStatic._centralSync.IsEnabled
                && toCentralSync
                && !await PelbeVanCentralSyncHelper.AddStockTransfer(this))
            {
                if (await MessageBox2.GetService().ShowMD("Central Sync Failed.\nDo you want to save transfer data locally?", "Failed to upload",
                    MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return false;
                }
            }
            // A new transfer consumes its number only now, after all checks have passed, so an
            // aborted save reserves no number.
            if (!IsEditing)
            {
                await SetTransferID(true);
            }
            bool _success = false;
            // On edit, all old rows of this transfer are deleted in the same batch that inserts
            // the new ones, so the lines are fully replaced rather than merged.
            var delquery = IsEditing ? "DELETE FROM `stocktransfer` where transferid = '" + PelbeVanDb.MEs(TransferID) + "'; " : "";
            var inquery = "INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`location`,`transferdate`,`priceqty`,`totalprice`,`inout`,`reff`, `note`,`discount`, `locref`, `fromd`,`status`,`transferid`,`settlement`,`BPrice`,`TotalBPrice`,`moredetails`) VALUES ";
            var insertGenerator = new List<string>();
            foreach (var item in list)
            {
                // Every line is stamped with the transfer id and VariantStock true.
                // ReloadPreviousStockAvailable relies on that flag to rebuild variant stock ids
                // when the transfer is edited.
                item.moredetails.idx = TransferID;
                item.moredetails.VariantStock = true;
                EnsureTransferUoMConv(item);
                item.EnsureSellingPriceTax();
                item.moredetails.SPWTaxTotal = item.SellingWTaxTotal;

                // The central barcode prefix is stripped before storage, and
                // LoadTransferLineFromRowAsync adds it back. Example: with prefix "CX", "CX123" is
                // stored as "123".
                if (!string.IsNullOrEmpty(item.moredetails.CentralSyncId) && item.moredetails.CentralSyncId.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var prefix = PelbevanPref._orgRules.CentralBarcodePrefix;
                    item.moredetails.CentralSyncId = item.moredetails.CentralSyncId.Substring(prefix.Length);
                }

                var _moreDetails = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                // One VALUES tuple per line. Target location, SystemId (as locref), date,
                // direction and transfer id are the same in every row.
                insertGenerator.Add(
                    $"('{PelbeVanDb.MEs(item.uid)}', '{PelbeVanDb.MEs(item.itemname)}', '{item.quantity}', '{PelbeVanDb.MEs(SelectedLocation.Id)}',\r\n" +
                    $"'{PelbeVanDb.MEs(SelectedLocation.Location)}', '{TransferDate.ToString("yyyy-MM-dd")}',\r\n" +
                    $"'{item.priceqty}','{item.totalprice}','{PelbeVanDb.MEs(inout)}', '{PelbeVanDb.MEs(item.reff)}', '{PelbeVanDb.MEs(item.note)}', '{item.discount}',\r\n" +
                    $"'{PelbeVanDb.MEs(SelectedLocation.SystemId)}', '{PelbeVanDb.MEs(item.fromd)}','{PelbeVanDb.MEs(item.status)}','{PelbeVanDb.MEs(TransferID)}','{PelbeVanDb.MEs(item.settlement)}','{item.BPrice}',\r\n" +
                    $"'{item.TotalBPrice}','{PelbeVanDb.MEs(_moreDetails)}')");
            }
            if (insertGenerator.Any() == false)
            {
                return false;
            }
            // Delete, insert and all rows go in one call, so a failure reports "Some datas not
            // added!" and returns before stock is touched.
            _success = await PelbeVanDb.MySQLWorkAsync(delquery + inquery + string.Join(", ", insertGenerator) + ";");
            if (_success)
            {
                // The E-Way Bill is attempted only after the rows are saved, so a failed or
                // skipped bill does not undo the transfer.
                await GenerateStockTransferEwb();
            }
            else
            {
                MessageBox2.GetService().ShowE("Some datas not added!");
                return false;
            }
            // Replaces the transfer's shipment details (transMore) by deleting the old moredetails
            // row and inserting the current JSON.
            var moredetailsquery = $" DELETE FROM `moredetails` WHERE `Table` = 'stocktransfer' and `RefNo` = '{PelbeVanDb.MEs(TransferID)}' and `mode` = 'StockTransfer'; INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(transMore, ZendeRixHelper.JsonSettings))}', 'stocktransfer', '{PelbeVanDb.MEs(TransferID)}', 'StockTransfer');";
            await PelbeVanDb.MySQLWorkAsync(moredetailsquery);
            PelbeVanItemHelper.InsertUserLogs(TransferID, TotalTransferPrice, "Stock transfer", "stocktransfer", "Stock transfer", IsEditing);
            // Stock is posted after the rows are written, as the difference from
            // PreviousStockAvailable.
            await UpdateStockAvailable();
            if (_success)
            {
                // Balances are refreshed once per distinct non-blank settlement account used by
                // the lines.
                var affectedSettlements = list.Select(x => x.settlement).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (affectedSettlements.Count > 0)
                {
                    await PelbeVanAccountBalanceHelper.RefreshBalancesAsync(affectedSettlements);
                }
                MessageBox2.GetService().ShowS("Bulk stock transfered Successfully");
                if (_print)
                {
                    await PrintBulid.PrintStockTransferBill("StockTransfer", SettingsModel._PelbevanSet.BillPrinter1, "stocktransfer", TransferID.ToString(), false, false);
                }
                await PelbeVanItemHelper.LoadItems();
                CloseWindow?.Invoke();
                return true;
            }
            else
            {
                MessageBox2.GetService().ShowE("Some datas not added!");
            }
            return false;
        }

        /// <summary>
        /// Optional E-Way Bill submission for outward transfers to central-sync locations.
        /// </summary>
        private async Task GenerateStockTransferEwb()
        {
            // Returns silently when E-Way is not allowed, the distance is not positive, or a bill
            // already exists. The checks after this show an alert and stop without generating a
            // bill.
            if (!EwbAllowedForTransfer || transMore.Shipmentx.Distance <= 0 || transMore.Shipmentx.HasEwb)
            {
                return;
            }

            if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.gstin))
            {
                MessageBox2.GetService().Alert("Your GSTIN is not present in settings", "No GSTIN");
                return;
            }

            if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin)
                || string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd)
                || PelbevanPref._govRules.gstinInfo.userInfo.Pin <= 0)
            {
                MessageBox2.GetService().Alert("Your GSTIN, state code and pincode must be filled in Gov Rules settings.",
                                "Seller Details Incomplete");
                return;
            }

            // Both the location's resolved state code and its pincode must be positive. A pincode
            // that does not convert to a positive number counts as missing.
            if (EinvoiceAuth.EWayBillHelper.ResolveLocationStateCode(SelectedLocation)
                <= 0 || ZendeRixHelper.ConvertToInt(SelectedLocation?.locationMore?.Pincode ?? "") <= 0)
            {
                MessageBox2.GetService().Alert("Add a GSTIN (or state) and pincode to location '" + SelectedLocation?.Location + "' before generating an E-Way Bill.",
                                "Location Details Incomplete");
                return;
            }

            // The HSN code is read from each line's SelectedItem.NameAli. A line without a
            // selected item also fails this check.
            if (list.Any(x => string.IsNullOrEmpty(x.SelectedItem?.NameAli)))
            {
                MessageBox2.GetService().Alert("Every item needs an HSN code before an E-Way Bill can be generated.",
                                "HSN Missing");
                return;
            }

            if (string.IsNullOrEmpty(transMore.Shipmentx.vehicleno) && string.IsNullOrEmpty(transMore.Shipmentx.TransId))
            {
                MessageBox2.GetService().Alert("Enter a vehicle number or a transporter ID for the E-Way Bill.", "Transport Details Required");
                return;
            }

            var ewb = await EinvoiceAuth.EWayBillHelper.GenerateEWayBillForStockTransfer(this);
            if (ewb == null || ewb.ewayBillNo <= 0)
            {
                MessageBox2.GetService().Alert("E-Way Bill not generated", "E-Way Bill");
                return;
            }

            // The returned bill is written into the shipment block. SaveTransfer saves transMore
            // right after this call, so the bill details are stored with the transfer.
            PelbeVanInvoiceHelper.ApplyEwbToShipment(transMore.Shipmentx, ewb);
        }

        /// <summary>
        /// Fills UoM.Conv only when a unit is set and Conv is 1 or less. Lookup order: the item's
        /// UoM entry whose ToUQC is the chosen unit, then bundle when greater than 1, then a
        /// base-to-chosen ratio. Example: base NOS, chosen BOX, ratio 12 gives Conv 12.
        /// </summary>
        private static void EnsureTransferUoMConv(StockTransSingle line)
        {
            if (line?.moredetails?.UoM == null || string.IsNullOrWhiteSpace(line.moredetails.UoM.UoM))
            {
                return;
            }
            if (line.moredetails.UoM.Conv > 1)
            {
                return;
            }

            var liveItem = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == line.uid);
            var itemMaster = liveItem ?? line.SelectedItem;
            if (itemMaster == null)
            {
                return;
            }

            string selectedUom = line.moredetails.UoM.UoM;
            // The live item master's base unit is preferred, then the line's item; "NOS" is used
            // when neither has one.
            string baseUom = !string.IsNullOrEmpty(liveItem?.Quantityin)
                ? liveItem.Quantityin
                : string.IsNullOrEmpty(itemMaster.Quantityin) ? "NOS" : itemMaster.Quantityin;

            if (line.SelectedItem?.moredetails?.isUOM == true
                && (liveItem == null || !string.Equals(selectedUom, baseUom, StringComparison.OrdinalIgnoreCase)))
            {
                var fromBase = (liveItem ?? itemMaster).moredetails?.UoM?
                    .FirstOrDefault(u => string.Equals(u.ToUQC, selectedUom, StringComparison.OrdinalIgnoreCase));
                if (fromBase != null && fromBase.Convert > 0)
                {
                    line.moredetails.UoM.Conv = fromBase.Convert;
                    return;
                }
                if (line.SelectedItem.bundle > 1)
                {
                    line.moredetails.UoM.Conv = line.SelectedItem.bundle;
                    return;
                }
            }

            // When the chosen unit is the base unit, Conv stays as it is and no ratio lookup is
            // done.
            if (string.Equals(selectedUom, baseUom, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var ratio = (liveItem ?? itemMaster).moredetails?.UoM?
                .FirstOrDefault(u => string.Equals(u.FromUQC, baseUom, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(u.ToUQC, selectedUom, StringComparison.OrdinalIgnoreCase));
            if (ratio != null && ratio.Convert > 0)
            {
                line.moredetails.UoM.Conv = ratio.Convert;
            }
        }

        /// <summary>
        /// Posts stock for each line. A local target gets two rows: the target in-house location
        /// and the source. Example: Out of 10 from LC_3 to local 7 gives LC_7 in 10 and LC_3 out
        /// 10. A central-sync target gives one row with an empty Loc_id and out 10.
        /// </summary>
        public async Task UpdateStockAvailable()
        {
            var stocks = new List<StockAvailableModel>();
            foreach (var item in list)
            {
                var isIn = inout == "In";
                var qty = item.BaseQuantity;
                var inQty = isIn ? qty : 0;
                var outQty = !isIn ? qty : 0;
                string variantId = item?.moredetails?.StockVariantId ?? string.Empty;
                stocks.Add(new StockAvailableModel
                {
                    UID = item.uid,
                    Loc_id = !string.IsNullOrEmpty(SelectedLocation?.Id) && !(SelectedLocation?.locationMore?.CentralSync ?? false) ? "LC_" + SelectedLocation?.Id : "",
                    Variant_id = variantId,
                    Stock_in = SelectedLocation?.locationMore.CentralSync ?? false ? inQty : outQty,
                    Stock_out = SelectedLocation?.locationMore.CentralSync ?? false ? outQty : inQty
                });
                // The source-location row is added only for non-central targets. An empty source
                // LocId books it under an empty Loc_id.
                if (SelectedLocation?.locationMore.CentralSync != true)
                {
                    stocks.Add(new StockAvailableModel
                    {
                        UID = item.uid,
                        Loc_id = !string.IsNullOrEmpty(item?.moredetails?.LocId) ? "LC_" + item?.moredetails?.LocId : "",
                        Variant_id = variantId,
                        Stock_in = inQty,
                        Stock_out = outQty
                    });
                }
            }
            // The earlier effect recorded in PreviousStockAvailable is compared with the new rows
            // before posting, so an edit adjusts stock by the difference.
            stocks = PelbeVanItemHelper.ComparePrevStockAvailable(PreviousStockAvailable, stocks);
            await PelbeVanItemHelper.UpdateStockAvailable(stocks);
        }
        
        #endregion
        /// <summary>
        /// Resets to a blank new transfer. IsEditing false lets SetTransferID fetch a number again.
        /// TransferID and AllowZeroStockTransfer are left as they are. The bulk location is set
        /// through its field, so its notifications are raised by hand.
        /// </summary>
        public void Dispose()
        {
            IsEditing = false;
            TransferDate = DateTime.Today;
            inout = "Out";
            SelectedLocation = null;
            IsBottomDrawerOpen = false;
            IsEWayDrawerOpen = false;
            UidSearchKey = string.Empty;
            _selectedLocationBulk = null;
            OnPropertyChanged(nameof(SelectedLocationBulk));
            OnPropertyChanged(nameof(SelectedInhouseLocId));
            tempStockTransfer.Dispose();
            list.Clear();
            transMore.Dispose();
            PreviousStockAvailable.Clear();
        }
        /// <summary>
        /// Maps a stored or scanned id to search entries using the same "*" and "$" rules as
        /// UIDSearch, but ignores any quantity. Returns null for empty input or when nothing
        /// matches.
        /// </summary>
        private IEnumerable<ItemsSearchLibrary>? FindItemsForSearch(string searchId)
        {
            if (string.IsNullOrEmpty(searchId))
            {
                return null;
            }
            if (searchId.Contains("*"))
            {
                var _id = searchId.Split('*');
                searchId = _id[0];
            }
            else if (searchId.StartsWith("$") && searchId.Length == 11)
            {
                var _id1 = searchId.Substring(1, 5);
                if (_id1.StartsWith("0"))
                {
                    _id1 = ZendeRixHelper.ConvertToInt(_id1.Substring(1)).ToString();
                }
                searchId = _id1;
            }
            else if (searchId.StartsWith("$") && searchId.Length == 10)
            {
                var _id1 = searchId.Substring(1, 4);
                if (_id1.StartsWith("0"))
                {
                    _id1 = ZendeRixHelper.ConvertToInt(_id1.Substring(1)).ToString();
                }
                searchId = _id1;
            }
            IEnumerable<ItemsSearchLibrary>? _items = null;
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            // An id carrying the central prefix is first matched by CentralSyncId alone. An empty
            // remainder or no match falls through to the general search.
            if (!string.IsNullOrEmpty(centralPrefix) && searchId.StartsWith(centralPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var centralId = searchId.Substring(centralPrefix.Length);
                if (!string.IsNullOrEmpty(centralId))
                {
                    _items = ItemsModel._itemList.ItemSearchList
                        .Where(x => x.CentralSyncId != null && x.CentralSyncId.Equals(centralId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (!_items.Any())
                    {
                        _items = null;
                    }
                }
            }
            if (_items == null)
            {
                string _id2 = searchId.ToLower();
                // The general search compares, ignoring case, the barcode, UID, CentralSyncId with
                // and without the prefix, unit barcodes, variant codes and names, and advanced
                // codes.
                _items = ItemsModel._itemList.ItemSearchList
                .Where(x =>
                    x.Barcode.ToLower() == _id2 ||
                    x.UID.ToLower() == _id2 ||
                    (x.CentralSyncId?.ToLower() == _id2) ||
                    (x.CentralSyncId != null && centralPrefix + x.CentralSyncId.ToLower() == _id2) ||
                    (x.Item?.moredetails?.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToLower() == _id2)) ||
                    (x.Item?.moredetails?.VariantList != null && x.Item.moredetails.VariantList.Any(v =>
                        (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToLower() == _id2) ||
                        (!string.IsNullOrEmpty(v.VName) && v.VName.ToLower() == _id2))) ||
                    (x.Item?.moredetails?.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c =>
                        !string.IsNullOrEmpty(c.Code) && c.Code.ToLower() == _id2))
                );
            }
            if (_items == null || !_items.Any())
            {
                return null;
            }
            return _items;
        }

        /// <summary>
        /// Rebuilds one saved row as a list line and records its old stock effect. It takes the
        /// first matching item and returns false when none exists, which makes LoadStockTransfer
        /// abandon the edit.
        /// </summary>
        private async Task<bool> LoadTransferLineFromRowAsync(Stocktransfer row, LocationModel? targetLocation)
        {
            var items = FindItemsForSearch(row.Uid ?? string.Empty);
            if (items == null)
            {
                return false;
            }

            ItemsMain mainItem = items.First().Item.ShallowCopy(true);
            tempStockTransfer.Dispose();
            // The skip flag and isEditing are set before the item is assigned, so the stored
            // source location is kept.
            _skipNextAutoLocationSelect = true;
            tempStockTransfer.isEditing = true;
            tempStockTransfer.id = row.Id.ToString() ?? string.Empty;
            tempStockTransfer.moredetails = row.Moredetails?.ShallowCopy() ?? new stockTransferMore();
            // Older rows without variant details take them from the item's current variant.
            if (string.IsNullOrEmpty(tempStockTransfer.moredetails.VName) && mainItem.moredetails.isVariant && mainItem.moredetails.Variant != null)
            {
                tempStockTransfer.moredetails.VName = mainItem.moredetails.Variant.VName ?? string.Empty;
                tempStockTransfer.moredetails.VCode = mainItem.moredetails.Variant.VCode ?? string.Empty;
                tempStockTransfer.moredetails.VIdx = mainItem.moredetails.Variant.VIdx;
                tempStockTransfer.moredetails.VSingleCode = mainItem.moredetails.Variant.SingleCode;
                tempStockTransfer.moredetails.VMultiCode = mainItem.moredetails.Variant.MultiCode;
                tempStockTransfer.moredetails.VCentralSyncId = mainItem.moredetails.Variant.CentralSyncId ?? "";
                tempStockTransfer.moredetails.VType = mainItem.moredetails.Variant.VType ?? "";
            }
            tempStockTransfer.SetSelectedItemSilent(mainItem);
            tempStockTransfer.quantity = row.Quantity ?? 0;
            tempStockTransfer.reff = row.Reff;
            tempStockTransfer.note = row.Note;
            tempStockTransfer.discount = row.Discount ?? 0;
            tempStockTransfer.status = row.Status;
            tempStockTransfer.settlement = row.Settlement;
            tempStockTransfer.BPrice = ZendeRixHelper.ToDouble(row.BPrice);
            tempStockTransfer.priceqty = row.Priceqty ?? 0;
            // Restores the central prefix that SaveTransfer removed, so saving again strips it
            // back to the same id.
            if (!string.IsNullOrEmpty(tempStockTransfer.moredetails.CentralSyncId) && !tempStockTransfer.moredetails.CentralSyncId.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix, StringComparison.OrdinalIgnoreCase))
            {
                tempStockTransfer.moredetails.CentralSyncId = PelbevanPref._orgRules.CentralBarcodePrefix + tempStockTransfer.moredetails.CentralSyncId;
            }
            tempStockTransfer.RestoreInhouseLocationDetails();
            tempStockTransfer.EnsureQtyUnitsForEdit();
            tempStockTransfer.EnsureSellingPriceTax();
            var liveRows = await PelbeVanItemHelper.GetLiveStockAvailableForItem(tempStockTransfer.uid);
            var targetLocId = tempStockTransfer.moredetails.LocId ?? string.Empty;
            var variantId = tempStockTransfer.moredetails.StockVariantId;
            var requested = PelbeVanItemHelper.FilterLiveStockRows(liveRows, targetLocId, null, variantId);
            // Live stock at the source location, plus the line's own base quantity for outward
            // transfers, so the loaded quantity stays within the Out stock check.
            tempStockTransfer.stock = requested.Sum(x => x.Stock_in - x.Stock_out + (x.Stock_in_hold - x.Stock_out_hold));
            var editQty = tempStockTransfer.BaseQuantity;
            if (inout == "Out")
            {
                tempStockTransfer.stock += editQty;
            }
            var inQty = inout == "In" ? editQty : 0;
            var outQty = inout == "Out" ? editQty : 0;
            // These entries use the same shape as UpdateStockAvailable's rows for the same target.
            // This lets ComparePrevStockAvailable pair them and post only the change.
            PreviousStockAvailable.Add(new StockAvailableModel
            {
                UID = tempStockTransfer.uid,
                Loc_id = !string.IsNullOrEmpty(targetLocation?.Id) && !(targetLocation?.locationMore?.CentralSync ?? false) ? "LC_" + targetLocation?.Id : "",
                Variant_id = variantId,
                Stock_in = targetLocation?.locationMore.CentralSync ?? false ? inQty : outQty,
                Stock_out = targetLocation?.locationMore.CentralSync ?? false ? outQty : inQty
            });
            if (targetLocation?.locationMore.CentralSync != true)
            {
                PreviousStockAvailable.Add(new StockAvailableModel
                {
                    UID = tempStockTransfer.uid,
                    Loc_id = string.IsNullOrEmpty(tempStockTransfer.moredetails.LocId) ? "" : "LC_" + tempStockTransfer.moredetails.LocId,
                    Variant_id = variantId,
                    Stock_in = inQty,
                    Stock_out = outQty,
                });
            }
            AddStockTransferItem(tempStockTransfer.ShallowCopy());
            tempStockTransfer.Dispose();
            return true;
        }

        /// <summary>
        /// Loads an existing transfer for editing. Locations are reloaded before Dispose clears the
        /// screen, then IsEditing is set so SetTransferID keeps the loaded id. An empty id or a
        /// load already in progress returns at once.
        /// </summary>
        public async Task LoadStockTransfer(string _idx)
        {
            if (string.IsNullOrEmpty(_idx))
            {
                return;
            }
            if (_IsLoading)
            {
                return;
            }
            _IsLoading = true;
            await ItemsModel._locationList.LocationList();
            ReloadLocationList();
            Dispose();
            IsEditing = true;
            string sqll = "SELECT * FROM stocktransfer where `transferid` = '" + PelbeVanDb.MEs(_idx) + "'; ";
            var _moredetails = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM moredetails where RefNo = '" + PelbeVanDb.MEs(_idx) + "' and `mode` = 'StockTransfer' ");
            if (ZendeRixHelper.IsValidJson(_moredetails))
            {
                // Shipment details are replaced only when stored JSON is valid. Otherwise the
                // blank transMore left by Dispose stays.
                transMore = JsonConvert.DeserializeObject<TransferMore>(_moredetails) ?? new TransferMore();
            }
            Stocktransfer? firstRow = null;
            LocationModel? targetLocation = null;
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqll, r => new Stocktransfer
            {
                Id = r.GetInt32("id"), Uid = r.GetString("uid"), Inout = r.GetString("inout"), LocId = r.GetString("loc_id"), Quantity = r.GetDouble("quantity"), Reff = r.GetString("reff"), Note = r.GetString("note"), Discount = r.GetDouble("discount"), Status = r.GetString("status"),
                Settlement = r.GetString("settlement"), BPrice = r.GetString("BPrice"), Priceqty = r.GetDouble("priceqty"),
                Transferdate = r.IsDBNull(r.GetOrdinal("transferdate")) ? (DateTime?)null : r.GetDateTime("transferdate"),
                Moredetails = ZendeRixHelper.TryDeserialize<stockTransferMore>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails"))
            }))
            {
                // Header fields come from the first row only. The target is looked up among all
                // transfer locations, and its type is made visible before it is selected.
                if (firstRow == null)
                {
                    firstRow = row;
                    TransferID = _idx;
                    TransferDate = row.Transferdate ?? DateTime.Today;
                    inout = row.Inout ?? "Out";
                    PrevLocationId = row.LocId ?? string.Empty;
                    targetLocation = _AllTransferLocations.FirstOrDefault(x => x.Id == row.LocId);
                    EnsureLocationTypeVisible(targetLocation);
                    SelectedLocation = targetLocation;
                }
                if (!await LoadTransferLineFromRowAsync(row, targetLocation))
                {
                    // One missing item abandons the whole edit. Dispose clears IsEditing, so
                    // SetTransferID can then fetch a fresh number for a new transfer.
                    MessageBox2.GetService().Alert("Item " + row.Uid + " was not found. This transfer cannot be edited.", "Item not found");
                    Dispose();
                    await SetTransferID();
                    _IsLoading = false;
                    return;
                }
            }
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));
            OnPropertyChanged(nameof(TotalSellingPriceWTax));
            _IsLoading = false;
        }

        /// <summary>
        /// Resolves a search entry to an item at the given quantity, applies batch resolution, and
        /// returns a copy. It returns null when either step yields nothing.
        /// </summary>
        private static ItemsMain? ItemFromSearchLibrary(ItemsSearchLibrary library, double qty)
        {
            if (library == null)
            {
                return null;
            }
            var resolved = PelbeVanItemHelper.BarcodeLibToItem(library, qty).Item1;
            if (resolved == null)
            {
                return null;
            }
            return PelbeVanInventoryHelper.ResolveItemWithBatch(resolved).ShallowCopy(true);
        }

        /// <summary>
        /// Parses quantity from the code. "ABC*3" gives id ABC and quantity 3. For an 11-character
        /// "$0123401500", chars 1–5 "01234" lose the leading zero and become "1234", and chars from
        /// 6, "01500", become "01.500". The 10-character form uses four id characters.
        /// </summary>
        public async Task<bool> UIDSearch(string _searchId, bool AddToInvoice, bool ShowPicker = true)
        {
            string _qty = "1";
            if (_searchId == "")
            {
                return false;
            }
            else if (_searchId.Contains("*"))
            {
                var _id = _searchId.Split('*');
                if (_id.Length > 1)
                {
                    _qty = _id[1];
                }
                _searchId = _id[0];
            }
            else if (_searchId.StartsWith("$") && _searchId.Length == 11)
            {
                var _id1 = _searchId.Substring(1, 5);
                if (_id1.StartsWith("0"))
                {
                    _id1 = ZendeRixHelper.ConvertToInt(_id1.Substring(1)).ToString();
                }
                _qty = _searchId.Substring(6);
                _qty = _qty.Insert(2, ".");
                _searchId = _id1;
            }
            else if (_searchId.StartsWith("$") && _searchId.Length == 10)
            {
                var _id1 = _searchId.Substring(1, 4);
                if (_id1.StartsWith("0"))
                {
                    _id1 = ZendeRixHelper.ConvertToInt(_id1.Substring(1)).ToString();
                }
                _qty = _searchId.Substring(5);
                _qty = _qty.Insert(2, ".");
                _searchId = _id1;
            }
            IEnumerable<ItemsSearchLibrary>? _items = null;
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            if (!string.IsNullOrEmpty(centralPrefix) && _searchId.StartsWith(centralPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var centralId = _searchId.Substring(centralPrefix.Length);
                if (!string.IsNullOrEmpty(centralId))
                {
                    _items = ItemsModel._itemList.ItemSearchList
                        .Where(x => x.CentralSyncId != null && x.CentralSyncId.Equals(centralId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (!_items.Any())
                    {
                        _items = null;
                    }
                }
            }
            if (_items == null)
            {
                string _id2 = _searchId.ToLower();
                _items = ItemsModel._itemList.ItemSearchList
                .Where(x =>
                    x.Barcode.ToLower() == _searchId.ToLower() ||
                    x.UID.ToLower() == _searchId.ToLower() ||
                    (x.CentralSyncId?.ToLower() == _searchId.ToLower()) ||
                    (x.CentralSyncId != null && centralPrefix + x.CentralSyncId.ToLower() == _searchId.ToLower()) ||
                    (x.Item?.moredetails?.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToLower() == _id2)) ||
                    (x.Item?.moredetails?.VariantList != null && x.Item.moredetails.VariantList.Any(v =>
                        (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToLower() == _id2) ||
                        (!string.IsNullOrEmpty(v.VName) && v.VName.ToLower() == _id2))) ||
                    (x.Item?.moredetails?.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c =>
                        !string.IsNullOrEmpty(c.Code) && c.Code.ToLower() == _id2))
                );
            }
            if (_items == null || !_items.Any())
            {
                if (AddToInvoice)
                {
                    MessageBox2.GetService().Alert("Item not found", "UID/Barcode Search");
                }
                // With no match, the draft is cleared and the name search is hidden. Only the scan
                // path shows an alert.
                tempStockTransfer.SelectedItem = null;
                SearchKey = "";
                ItemSearchShow = false;
                tempStockTransfer.Dispose();
                return false;
            }
            if (_items == null || !_items.Any())
            {
                if (AddToInvoice)
                {
                    MessageBox2.GetService().Alert("Item not found", "UID/Barcode Search");
                }
                tempStockTransfer.SelectedItem = null;
                SearchKey = "";
                ItemSearchShow = false;
                tempStockTransfer.Dispose();
                return false;
            }
            else if (_items.Any())
            {
                var qty = ZendeRix.cs.ZendeRixHelper.ToDouble(_qty);
                // A single match fills the draft directly. Several matches need the picker, which
                // is skipped while typing or when a picker is already open.
                if (_items.Count() == 1)
                {
                    var itemMore = ItemFromSearchLibrary(_items.First(), qty);
                    if (itemMore == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }
                    tempStockTransfer.SelectedItem = itemMore;
                    tempStockTransfer.moredetails.CentralSyncId = !string.IsNullOrEmpty(tempStockTransfer.moredetails.CentralSyncId) ? PelbevanPref._orgRules.CentralBarcodePrefix + tempStockTransfer.moredetails.CentralSyncId : tempStockTransfer.moredetails.CentralSyncId;
                    SearchKey = _items.First().Item.Name;
                }
                else
                {
                    if (!ShowPicker || _isPickerOpen)
                    {
                        return false;
                    }
                    tempStockTransfer.ItemNaneSearchKey = string.Empty;
                    _isPickerOpen = true;
                    List<ItemsSearchLibrary> ItemList;
                    try
                    {
                        ItemList = await PelbeVanItemHelper2.GetService().MultiItemsSelect(_items);
                    }
                    finally
                    {
                        _isPickerOpen = false;
                    }
                    var selected = ItemList.FirstOrDefault();
                    if (selected?.Item == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }
                    var itemMore = ItemFromSearchLibrary(selected, qty);
                    if (itemMore == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }
                    tempStockTransfer.SelectedItem = itemMore;
                    tempStockTransfer.moredetails.CentralSyncId = !string.IsNullOrEmpty(selected.Item.moredetails.CentralSyncId) ? PelbevanPref._orgRules.CentralBarcodePrefix + selected.Item.moredetails.CentralSyncId : selected.Item.moredetails.CentralSyncId;
                    SearchKey = selected.Item.Name;
                }
                ItemSearchShow = false;
                // A parsed quantity of 0 or less becomes 1.
                tempStockTransfer.quantity = qty > 0 ? qty : 1;
                // On the scan path the default source location is chosen and its stock refreshed
                // before adding, so the Out stock check sees live figures.
                if (AddToInvoice)
                {
                    await SelectDefaultInhouseLocationAsync();
                    await OnChangeSelectedLocation();
                    await AddToListAsync();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Lists items whose name starts with the text first, then others containing it in name,
        /// NameAli, article number, nick, part, description, unit barcodes, variants or advanced
        /// codes, each group sorted by name. Child, variant, service, rental, subscription and
        /// package items are left out.
        /// </summary>
        public void ItemNameSearch(string item)
        {
            if (!string.IsNullOrEmpty(item))
            {
                string itname = PelbeVanDb.MEs(item);
                var nameStarts = ItemsModel._itemList.ItemList.Where(x => x.Name.ToLower().StartsWith(itname.ToLower())).OrderBy(y => y.Name).ToList();
                var nameContains = ItemsModel._itemList.ItemList
                    .Where(x => (x.Name.ToLower().Contains(itname.ToLower()) ||
                                 x.NameAli.ToLower().Contains(itname.ToLower()) ||
                                 x.moredetails.StockDetails.ArticleNo.ToLower().Contains(itname.ToLower()) ||
                                 x.moredetails.StockDetails.nick.ToLower().Contains(itname.ToLower()) ||
                                 x.moredetails.StockDetails.Part.ToLower().Contains(itname.ToLower()) ||
                                 x.Description.ToLower().Contains(itname.ToLower()) ||
                                 (x.moredetails?.UoM != null && x.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToLower().Contains(itname.ToLower()))) ||
                                 (x.moredetails?.VariantList != null && x.moredetails.VariantList.Any(v => (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToLower().Contains(itname.ToLower())) || (!string.IsNullOrEmpty(v.VName) && v.VName.ToLower().Contains(itname.ToLower())))) ||
                                 (x.moredetails?.CodeAdvList != null && x.moredetails.CodeAdvList.Any(c => !string.IsNullOrEmpty(c.Code) && c.Code.ToLower().Contains(itname.ToLower())))
                                 ) &&
                   !x.Name.ToLower().StartsWith(itname.ToLower())).OrderBy(y => y.Name).ToList();
                var _items = nameStarts
                    .Concat(nameContains)
                    .Where(x => !x.moredetails.isChild && !x.moredetails.isVariant && !ItemsTypeHelper.IsServiceType(x.porc) && x.porc != ItemsType.Rental && x.porc != ItemsType.Subscription && x.porc != ItemsType.package);
                if (_items != null)
                {
                    ItemSearchList = _items;
                    if (_items.Count() != 0)
                    {
                        ItemSearchShow = true;
                    }
                    else
                    {
                        ItemSearchShow = false;
                    }
                }
                else
                {
                    ItemSearchShow = false;
                }
            }
        }
        /// <summary>
        /// MemberwiseClone shares every field. The copy then gets its own list of line copies and
        /// its own transMore copy, so editing those does not change the original's;
        /// tempStockTransfer and PreviousStockAvailable stay shared.
        /// </summary>
        public StockTransferVM ShallowCopy()
        {
            var copy = (StockTransferVM)MemberwiseClone();
            copy.list = new ObservableCollection<StockTransSingle>();
            foreach (var item in list)
            {
                copy.AddStockTransferItem(item.ShallowCopy());
            }
            copy.transMore = transMore.ShallowCopy();
            return copy;
        }
    
}
}
