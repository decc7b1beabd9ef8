/*
 * Drives a stock transfer screen: the user builds one line at a time in tempStockTransfer, adds
 * finished lines to list, and saves them all under one TransferID in the stocktransfer table. The
 * transport details go to the moredetails table, and an E-Way Bill can be generated for outward
 * transfers. Stock levels are posted through stock_available by comparing the new movements with
 * PreviousStockAvailable, which LoadStockTransfer fills when an existing transfer is opened.
 * Because of that, a transfer being edited must be loaded before it is saved. Three flags keep the
 * handlers from feeding into each other while the working line changes: _isSyncingInhouseLocation,
 * _skipNextAutoLocationSelect and _IsLoading.
 */
using System.Collections.Generic;
using ZendeRix.Models.ItemsModel;
using System.Collections.ObjectModel;
using ZendeRix.Models;
using System;
using System.ComponentModel;
using ZendeRix.Constants;
using System.Threading.Tasks;
using ZendeRix.cs;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using MySqlConnector;
using EinvoiceAuth;

namespace ZendeRix.VM.Stock
{
    public partial class StockTransferVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// The change handler is attached before Initialize starts. Initialize runs without being
        /// awaited, so the constructor returns before the transfer number and the location lists
        /// are ready.
        /// </summary>
        public StockTransferVM()
        {
            // Subscribes the screen to SelectedItem changes on the first working line, so that
            // picking an item can choose a default in-house location.
            AttachTempStockTransferHandlers(tempStockTransfer);
            _ = Initialize();
        }

        /// <summary>
        /// Removes the handler before adding it, so calling this again on the same instance never
        /// leaves two subscriptions. EditFromList calls it after it swaps in a new working line.
        /// </summary>
        private void AttachTempStockTransferHandlers(StockTransSingle target)
        {
            target.PropertyChanged -= OnTempStockTransferPropertyChanged;
            target.PropertyChanged += OnTempStockTransferPropertyChanged;
        }

        #region HELPER

        /// <summary>
        /// Set by LoadStockTransfer and cleared by Dispose. While it is true, SetTransferID keeps
        /// the loaded number and SaveTransfer deletes the existing rows before it inserts the lines
        /// again.
        /// </summary>
        private bool _isEditing;
        [JsonIgnore]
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
        

        /// <summary>
        /// True only while a loaded transfer is being edited and the chosen destination's Id
        /// differs from the one it was saved with. For example, PrevLocationId "5" with a selected
        /// Id of "7" gives true; with no location selected, "5" compared with null also gives true.
        /// </summary>
        [JsonIgnore]
        public bool ChangeInLocation
        {
            get
            {
                if (IsEditing)
                {
                    return PrevLocationId != SelectedLocation?.Id;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Captured from the first row's loc_id in LoadStockTransfer; ChangeInLocation compares
        /// against it.
        /// </summary>
        [JsonIgnore]
        public string PrevLocationId { get; set; } = "";

        /// <summary>
        /// The toolkit's source generator turns this field into a public TransferId property. That
        /// property is separate from TransferID below, which is the value the save, load and log
        /// paths read and write.
        /// </summary>
        [ObservableProperty]
        private string _transferId = string.Empty;

        /// <summary>
        /// Display transfer ID with prefix/suffix applied.
        /// </summary>
        private string _transferID = "";
        /// <summary>
        /// Holds the formatted number. SaveTransfer uses it as the transferid of every inserted
        /// row, as the RefNo of the moredetails record and as the key for the user log and the
        /// print call.
        /// </summary>
        public string TransferID
        {
            get => _transferID;
            set
            {
                if (_transferID == value) return;
                _transferID = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Transfer date for the transfer.
        /// </summary>
        private DateTime _transferDate = DateTime.Today;
        /// <summary>
        /// The custom converter governs the JSON form of this date; SaveTransfer writes it to SQL
        /// separately in yyyy-MM-dd form.
        /// </summary>
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime TransferDate
        {
            get => _transferDate;
            set
            {
                if (_transferDate == value) return;
                _transferDate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Transfer direction:
        /// "In" = Receive transfer
        /// "Out" = Send transfer
        /// </summary>
        private string _inout = "Out";
        /// <summary>
        /// Every property derived from the direction is notified here, so bindings to the colour,
        /// the inverted label and the E-Way checks refresh when the direction flips. The code
        /// compares against exactly "In" and "Out"; any other value makes inoutInvert empty and
        /// makes EwbDiagDirectionText show the raw value.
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
        /// Allow transferring items with zero stock; saved to the general settings.
        /// </summary>
        [JsonIgnore]
        public bool AllowZeroStockTransfer
        {
            // Reads and writes a flag on the static general settings object, so a change made on
            // this screen is seen by any other code that reads the same settings. The setter saves
            // the settings without awaiting the save. AddToListAsync consults the flag only for
            // outward transfers.
            get => ZendeRix.Models.SettingsModel._PelbevanSet.AllowZeroStockItemTransfer;
            set
            {
                if (ZendeRix.Models.SettingsModel._PelbevanSet.AllowZeroStockItemTransfer == value) return;
                ZendeRix.Models.SettingsModel._PelbevanSet.AllowZeroStockItemTransfer = value;
                OnPropertyChanged(nameof(AllowZeroStockTransfer));
                _ = ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(ZendeRix.Models.SettingsModel._PelbevanSet);
            }
        }

        /// <summary>
        /// Returns the opposite flow for UI highlighting.
        /// </summary>
        [JsonIgnore]
        public string inoutInvert
        {
            // "Out" gives "In", "In" gives "Out", and anything else gives an empty string;
            // inoutBgColor builds on this.
            get
            {
                if (inout == "Out")
                {
                    return "In";
                }
                else if (inout == "In")
                {
                    return "Out";
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns the selected row color based on transfer direction.
        /// </summary>
        [JsonIgnore]
        public string inoutBgColor
        {
            // Works from the inverted value: an "Out" transfer inverts to "In" and gives "Green",
            // an "In" transfer gives "Red", and any other direction gives "White".
            get
            {
                if (inoutInvert == "Out")
                    return "Red";
                else if (inoutInvert == "In")
                    return "Green";
                return "White";
            }
        }



        /// <summary>
        /// The destination (for "Out") or source (for "In") of the transfer as a whole; it is
        /// distinct from the per-line in-house location kept in each line's moredetails.
        /// </summary>
        private LocationModel? _SelectedLocation;

        [JsonIgnore]
        public LocationModel? SelectedLocation
        {
            get => _SelectedLocation;
            set
            {
                // Uses reference equality, so assigning a different LocationModel instance with
                // the same Id still counts as a change and copies the shipment fields again.
                if (ReferenceEquals(_SelectedLocation, value))
                    return;

                _SelectedLocation = value;
                OnSelectedLocationChanged();
            }
        }

        /// <summary>
        /// With an id, the transfer is loaded for editing and LoadStockTransfer reloads the
        /// locations itself. Without one, a new transfer gets a preview number, and the shared
        /// location list is fetched before the local lists are rebuilt from it.
        /// </summary>
        public async Task Initialize(string idx = "")
        {
            if(!string.IsNullOrEmpty(idx))
                await LoadStockTransfer(idx);
            else
            {
                await SetTransferID();
                await ItemsModel._locationList.LocationList();
                ReloadLocationList();
            }
        }

        
        #endregion


        #region ACTIONS
        /// <summary>
        /// A new command object is built each time the property is read. A successful save resets
        /// the form through Dispose, after SaveTransfer has already invoked CloseWindow.
        /// </summary>
        public IAsyncCommand SaveCommand_Btn => new RelayCommandAsync(SaveCommandExecute);
        public async Task SaveCommandExecute(object parameter)
        {
            if (await SaveTransfer(false, true))
                Dispose();
        }

        /// <summary>
        /// Same as the plain save, but passes the print flag so SaveTransfer prints the bill after
        /// writing.
        /// </summary>
        public IAsyncCommand SaveAndPrintCommand_Btn => new RelayCommandAsync(SaveAndPrintCommandExecute);
        public async Task SaveAndPrintCommandExecute(object parameter)
        {
            if (await SaveTransfer(true, true))
                Dispose();
        }

        private ICommand? _btnNewLocation;
        /// <summary>
        /// Created once and cached in the backing field, unlike the save commands, which are
        /// rebuilt on every read.
        /// </summary>
        public ICommand BtnNewLocation => _btnNewLocation ?? (_btnNewLocation = new RelayCommand(async param => await LocationAdd()));



        /// <summary>
        /// Copies the location's name, GSTIN and address into the shipment's ShipmentDetails, TrnNo
        /// and ShipmentVia. This overwrites whatever those three fields held, including values just
        /// deserialized in LoadStockTransfer, because that method sets SelectedLocation after it
        /// loads transMore. With a null location, only the notifications run.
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
        /// True when the transfer can be turned into an E-Way Bill.
        /// </summary>
        [JsonIgnore]
        public bool EwbAllowedForTransfer =>
            EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned
            && PelbevanPref._govRules.gstinInfo.EwbAllow
            && inout == "Out"
            && (SelectedLocation?.locationMore?.CentralSync ?? false);

        /// <summary>
        /// The org is set up in India as its tax country.
        /// </summary>
        [JsonIgnore]
        public bool IsIndiaTaxCountry => PelbevanPref._govRules.TaxCountryIndia;

        /// <summary>
        /// Mirrors the E-Way provisioning state.
        /// </summary>
        [JsonIgnore]
        public bool EwbDiagIsIND => EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned;

        /// <summary>
        /// Mirrors the GSTIN E-Way allow flag.
        /// </summary>
        [JsonIgnore]
        public bool EwbDiagEwbAllow => PelbevanPref._govRules.gstinInfo.EwbAllow;

        /// <summary>
        /// Mirrors inout == "Out".
        /// </summary>
        [JsonIgnore]
        public bool EwbDiagIsOutward => inout == "Out";

        /// <summary>
        /// Mirrors the destination (selected) location's CentralSync. Defaults false when no location is selected.
        /// </summary>
        [JsonIgnore]
        public bool EwbDiagCentralSync => SelectedLocation?.locationMore?.CentralSync ?? false;

        /// <summary>
        /// 'Transfer to' / 'Received from' display string for the inout value.
        /// </summary>
        [JsonIgnore]
        public string EwbDiagDirectionText => inout == "Out" ? "Transfer to" : inout == "In" ? "Received from" : inout;

        /// <summary>
        /// Display text for the currently selected transfer location, or placeholder.
        /// </summary>
        [JsonIgnore]
        public string EwbDiagLocationText => !string.IsNullOrEmpty(SelectedLocation?.Location)
            ? SelectedLocation.Location
            : "(none selected)";

        /// <summary>
        /// Raises change notifications for all the E-Way availability helpers.
        /// </summary>
        public void RefreshEwbAvailability()
        {
            // Call this after the provisioning state, the GSTIN settings or the tax-country rule
            // change elsewhere. Those values are read from static objects and raise no
            // notifications of their own.
            OnPropertyChanged(nameof(EwbAllowedForTransfer));
            OnPropertyChanged(nameof(IsIndiaTaxCountry));
            OnPropertyChanged(nameof(EwbDiagIsIND));
            OnPropertyChanged(nameof(EwbDiagEwbAllow));
            OnPropertyChanged(nameof(EwbDiagIsOutward));
            OnPropertyChanged(nameof(EwbDiagCentralSync));
            OnPropertyChanged(nameof(EwbDiagDirectionText));
            OnPropertyChanged(nameof(EwbDiagLocationText));
        }
        #endregion

        // Locations available as transfer targets
        [JsonIgnore]
        public IList<LocationModel> _ActiveLocationList => ItemsModel._locationList.StockTrasferLocations;

        /// <summary>
        /// Holds the reference taken from the shared list at the last ReloadLocationList. It is
        /// empty until the first reload, and FindInhouseLocation searches only this list.
        /// </summary>
        private List<LocationModel> _inhouseLocationsList = new List<LocationModel>();

        /// <summary>
        /// Inhouse locations for per-line row bindings.
        /// </summary>
        [JsonIgnore]
        public IList<LocationModel> InhouseLocationsForTransfer => _inhouseLocationsList;

        /// <summary>
        /// Reloads the source list for location items
        /// </summary>
        public void ReloadLocationList()
        {
            // The shared list must already be fetched (LocationList) for this to pick up new
            // entries. The working line is asked to refresh its own in-house options last, after
            // this view model's list reference has been updated.
            OnPropertyChanged(nameof(_ActiveLocationList));
            _inhouseLocationsList = ItemsModel._locationList.InhouseLocations;
            OnPropertyChanged(nameof(InhouseLocationsForTransfer));
            tempStockTransfer.RefreshInhouseLocations();
        }

        /// <summary>
        /// Set TransferID for the transfer
        /// </summary>
        public async Task SetTransferID(bool consume = false)
        {
            // A loaded transfer keeps its number. The preview call passes consume false, and
            // SaveTransfer passes true just before writing a new transfer. An empty or "0" result
            // leaves the current TransferID unchanged. For example, a raw "42" becomes whatever
            // ApplyInvoiceNoPrefixSuffix builds around 42 for the stocktransfer mode.
            if (IsEditing) return;
            var genNoRaw = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.stocktransfer, consume);
            if (!string.IsNullOrEmpty(genNoRaw) && genNoRaw != "0")
                TransferID = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.stocktransfer, genNoRaw);
        }

        /// <summary>
        /// Temporary stock transfer.
        /// </summary>
        private StockTransSingle _tempStockTransfer = new();
        /// <summary>
        /// The setter does not subscribe to the new instance. Any code that replaces the working
        /// line must also call AttachTempStockTransferHandlers, as EditFromList does, or default
        /// location selection stops for that line.
        /// </summary>
        [JsonIgnore]
        public StockTransSingle tempStockTransfer
        {
            get => _tempStockTransfer;
            set
            {
                if (ReferenceEquals(_tempStockTransfer, value)) return;
                _tempStockTransfer = value;
                OnPropertyChanged(nameof(tempStockTransfer));
            }
        }




        // To track the previous stock Available count. This will help to compare with current working count.
        [JsonIgnore]
        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new();
        /// <summary>
        /// Merges entries that share UID, Variant_id, Loc_id and Batch_id by adding their four
        /// counters, so the list holds one total per key. For example, adding Stock_in 4 to an
        /// existing entry with Stock_in 6 and the same key leaves one entry with 10.
        /// </summary>
        public void AddPreviousStockAvailable(StockAvailableModel stockAvailable)
        {
            var existing = PreviousStockAvailable.FirstOrDefault(x => x.UID == stockAvailable.UID && x.Variant_id == stockAvailable.Variant_id && x.Loc_id == stockAvailable.Loc_id && x.Batch_id == stockAvailable.Batch_id);
            if (existing != null)
            {
                existing.Stock_in += stockAvailable.Stock_in;
                existing.Stock_out += stockAvailable.Stock_out;
                existing.Stock_in_hold += stockAvailable.Stock_in_hold;
                existing.Stock_out_hold += stockAvailable.Stock_out_hold;
                return;
            }
            PreviousStockAvailable.Add(stockAvailable);

        }
        /// <summary>
        /// Stores a copy rather than the passed instance, so later resets of the working line
        /// through Dispose act on a different object than the table row.
        /// </summary>
        public void AddStockTransferItem(StockTransSingle Transfer)
        {
            list.Add(Transfer.ShallowCopy());
            OnPropertyChanged(nameof(list));
        }

        #region List
        /// <summary>
        /// The table of finished lines. ItemsCount, TotalQty and TotalTransferPrice are computed
        /// from it, so code that changes it must raise those three notifications itself.
        /// </summary>
        public ObservableCollection<StockTransSingle> list { get; set; } = new();

        /// <summary>
        /// Add item to table
        /// </summary>
        public IAsyncCommand AddTransferItemCommand => new RelayCommandAsync(AddTransferItemAsync);
        /// <summary>
        /// The search boxes are cleared and focus returns to the barcode box only when the line was
        /// actually added. The barcode box is cleared silently so that clearing it does not start
        /// another UID search.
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
        /// UIDSearch with AddToInvoice true calls AddToListAsync itself. It returns true once an
        /// item is found and selected, whatever the add returned, and that result is what clears
        /// the search boxes here.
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
        /// Checks run in this order: an item is selected, the quantity is positive, then (only for
        /// "Out" without zero-stock permission) the available stock. The direction check here
        /// ignores case. A missing or non-positive Conv counts as 1.
        /// </summary>
        public async Task<bool> AddToListAsync()
        {
            if (tempStockTransfer.SelectedItem == null)
            {
                await cs.MessageBox2.GetService().ShowMD("Select an item before adding.", "No item selected");
                return false;
            }

            if (tempStockTransfer.quantity <= 0)
            {
                await cs.MessageBox2.GetService().ShowMD("Quantity must be greater than zero.", "Invalid quantity");
                return false;
            }

            if (!AllowZeroStockTransfer && string.Equals(inout, "Out", StringComparison.OrdinalIgnoreCase))
            {
                double convertFactor = tempStockTransfer.moredetails?.UoM?.Conv ?? 1.0;
                if (convertFactor <= 0) convertFactor = 1.0;

                // Worked example: a quantity of 2 with a Conv of 12 asks for 24 units. Against a
                // stock of 20 the user sees "Insufficient stock. Available: 20", and against a
                // stock of 0 or less the zero-stock message appears instead.
                double quantityInBaseUnit = tempStockTransfer.quantity * convertFactor;
                double availableStock = tempStockTransfer.stock;

                if (availableStock <= 0 || quantityInBaseUnit > availableStock)
                {
                    string message = availableStock <= 0
                        ? "Cannot transfer item with zero stock.\nEnable \"Allow zero stock transfer\" to continue."
                        : $"Insufficient stock. Available: {Math.Round(availableStock, 3)}.\nEnable \"Allow zero stock transfer\" to continue.";
                    await cs.MessageBox2.GetService().ShowMD(message, "Out of stock");
                    return false;
                }
            }

            StockTransSingle single;
            // A new line is merged into an existing row when UID, name, variant name and index,
            // UoM and Conv, in-house LocId, BPrice and priceqty all match. Only the quantity is
            // added in that case; the other fields of the new line, such as note or reff, are not
            // carried over.
            var Existing = list.FirstOrDefault(x =>
                x.uid == tempStockTransfer.uid && x.itemname == tempStockTransfer.itemname &&
                x.moredetails.VName == tempStockTransfer.moredetails.VName && x.moredetails.VIdx == tempStockTransfer.moredetails.VIdx &&
                x.moredetails.UoM?.UoM == tempStockTransfer.moredetails.UoM?.UoM && x.moredetails.UoM?.Conv == tempStockTransfer.moredetails.UoM?.Conv &&
                x.moredetails.LocId == tempStockTransfer.moredetails.LocId && x.BPrice == tempStockTransfer.BPrice && x.priceqty == tempStockTransfer.priceqty);

            if (Existing == null)
            {
                tempStockTransfer.isEditing = false;
                single = tempStockTransfer.ShallowCopy();
                AddStockTransferItem(single);
            }
            else
            {
                Existing.quantity += tempStockTransfer.quantity;
            }
            // Resets the working line after its values were copied or merged, ready for the next
            // entry.
            tempStockTransfer.Dispose();

            // The totals are computed properties with no change tracking of their own, so the
            // three notifications are raised by hand after every change to list.
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));
            SearchKey = "";
            return true;
        }

        /// <summary>
        /// Rebuilds PreviousStockAvailable from the saved rows, and uses the current inout, so
        /// inout must be set first. Qty is the quantity times the JSON UoM Conv, or times 1 when no
        /// Conv is stored. A row with a locref gets an empty Loc_id with in = add and out = less. A
        /// row without a locref is booked against "LC_" + loc_id with the counters swapped. For
        /// example, an "Out" row with no locref, loc_id 7 and Qty 10 gives LC_7 with Stock_in 10.
        /// </summary>
        public async Task ReloadPreviousStockAvailable(string id)
        {
            PreviousStockAvailable.Clear();

            await foreach (var (uid, Qty, locref, loc_id) in PelbeVanDb.MySQLStreamAsync(
       "SELECT `uid`, `quantity` * COALESCE(`moredetails`->>'$.UoM.Conv', 1) AS 'Qty', locref, loc_id  FROM stocktransfer WHERE `transferid` = '" + PelbeVanDb.MEs(id) + "' ;",
       r => (
           r["uid"] is System.DBNull ? "" : r["uid"].ToString(),
           r["Qty"] is System.DBNull ? "" : r["Qty"].ToString(),
           r["locref"] is System.DBNull ? "" : r["locref"].ToString(),
           r["loc_id"] is System.DBNull ? "" : r["loc_id"].ToString()
       )))
            {
                // Qty
                var add = inout == "In" ? ZendeRixHelper.ToDouble(Qty ?? "0") : 0;
                var less = inout == "Out" ? ZendeRixHelper.ToDouble(Qty ?? "0") : 0;
                AddPreviousStockAvailable(new StockAvailableModel
                {
                    UID = uid ?? "",
                    Loc_id = string.IsNullOrEmpty(loc_id!) || !string.IsNullOrEmpty(locref!) ? "" : "LC_" + loc_id,
                    Stock_in = !string.IsNullOrEmpty(locref!) ? add : less,
                    Stock_out = !string.IsNullOrEmpty(locref!) ? less : add
                });
            }
        }


        /// <summary>
        /// Create a new location
        /// </summary>
        public async Task LocationAdd()
        {
            // Opens the location editor with this view model as its owner, then fetches the shared
            // list and rebuilds the local lists so a newly created location can be picked.
            PelbeVanItemHelper2.GetService().OpenLocationWindow(this, LocationWindowType.Location);
            await ItemsModel._locationList.LocationList();
            ReloadLocationList();
            ReloadLocationList();
        }
        /// <summary>
        /// The in-house location chosen for the line being entered; it is separate from
        /// SelectedLocation, which belongs to the transfer as a whole.
        /// </summary>
        private LocationModel? _selectedLocationBulk;
        /// <summary>
        /// Re-entrancy guard. While it is set, both in-house setters and ApplySelectedLocationBulk
        /// ignore calls, so binding echoes raised during an update cannot start a second update.
        /// </summary>
        private bool _isSyncingInhouseLocation;

        /// <summary>
        /// Inhouse dropdown binds loc id; applies to the unsaved transfer line and its stock check.
        /// </summary>
        public string SelectedInhouseLocId
        {
            // The getter returns the working line's LocId as stored. The setter first normalizes
            // the value, so " LC_12 " becomes "12", and does nothing if the line already has that
            // Id. Otherwise it resolves the location, falling back to the line's current name.
            get => tempStockTransfer?.moredetails?.LocId ?? string.Empty;
            set
            {
                if (_isSyncingInhouseLocation) return;
                var normalized = NormalizeInhouseLocationId(value);
                if (tempStockTransfer.moredetails.LocId == normalized)
                    return;

                ApplySelectedLocationBulk(normalized, tempStockTransfer.moredetails.LocName);
            }
        }

        /// <summary>
        /// Applies inhouse location to the unsaved transfer line.
        /// </summary>
        public LocationModel? SelectedLocationBulk
        {
            // Setting null clears only the dropdown selection and leaves the line's LocId and
            // LocName unchanged. An Id equal to the current selection is ignored. Otherwise the Id
            // and name are written under the guard, and the stock refresh starts without being
            // awaited.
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
                    return;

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
                _ = OnChangeSelectedLocation();
            }
        }

        /// <summary>
        /// Refreshes total available stock for the unsaved line at the selected inhouse location.
        /// </summary>
        private async Task OnChangeSelectedLocation()
        {
            if (tempStockTransfer?.SelectedItem == null) return;

            var uid = !string.IsNullOrEmpty(tempStockTransfer.uid)
                ? tempStockTransfer.uid
                : tempStockTransfer.SelectedItem.uidx;
            if (string.IsNullOrEmpty(uid)) return;

            var stocks = await PelbeVanItemHelper.GetLiveStockAvailableForItem(uid);
            var targetLocId = tempStockTransfer.moredetails.LocId ?? string.Empty;
            if (!string.IsNullOrEmpty(targetLocId) && !targetLocId.StartsWith("LC_"))
                targetLocId = "LC_" + targetLocId;

            // Net stock counts both settled and held movements. For example, rows for LC_3 with in
            // 50, out 20, in-hold 0 and out-hold 5 give (50 − 20) + (0 − 5) = 25.
            tempStockTransfer.stock = stocks
                .Where(x => string.IsNullOrEmpty(targetLocId) ? string.IsNullOrEmpty(x.Loc_id) : x.Loc_id == targetLocId)
                .Sum(x => (x.Stock_in - x.Stock_out) + (x.Stock_in_hold - x.Stock_out_hold));
        }

        /// <summary>
        /// Reacts only to SelectedItem changes on the working line. Clearing the item also clears
        /// the in-house selection. The skip flag is consumed by the first change after it is set,
        /// and lines being edited never get an automatic location.
        /// </summary>
        private void OnTempStockTransferPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(StockTransSingle.SelectedItem))
                return;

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
        /// Picks first inhouse loc with stock (or inhouse); applies to this unsaved line.
        /// </summary>
        private async Task SelectDefaultInhouseLocationAsync()
        {
            if (_IsLoading || tempStockTransfer?.SelectedItem == null)
                return;

            var uid = tempStockTransfer.SelectedItem.uidx;
            if (string.IsNullOrEmpty(uid)) return;

            string locId = string.Empty;
            var bestLoc = await PelbeVanDb.MySQLStringAsync(@"
                    SELECT loc_id
                    FROM stock_available
                    WHERE uid = '" + PelbeVanDb.MEs(uid) + @"'
                    AND COALESCE(variant_id, '') = ''
                    AND stock_actual > 0
                    ORDER BY stock_actual DESC
                    LIMIT 1");

            if (!string.IsNullOrEmpty(bestLoc))
                locId = bestLoc.StartsWith("LC_") ? bestLoc.Substring(3) : bestLoc;

            ApplySelectedLocationBulk(locId, null);
        }

        /// <summary>
        /// Blank input becomes an empty string; otherwise the value is trimmed and a leading "LC_"
        /// is removed in any letter case. For example, "lc_9 " becomes "9".
        /// </summary>
        private static string NormalizeInhouseLocationId(string? locId)
        {
            if (string.IsNullOrWhiteSpace(locId)) return string.Empty;
            locId = locId.Trim();
            if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                locId = locId.Substring(3);
            return locId;
        }

        /// <summary>
        /// Looks for a location with the given Id. If none matches, or the match is the entry with
        /// an empty Id, it tries the name instead, unless the name is "Main Stock". It then falls
        /// back to the location whose Id is empty. The result is null only when the list has no
        /// such entry. For example, an empty Id with the name "Store 2" returns the location called
        /// Store 2 if one exists.
        /// </summary>
        private LocationModel? FindInhouseLocation(string? locId, string? locName)
        {
            locId = NormalizeInhouseLocationId(locId);

            var selectedLoc = _inhouseLocationsList.FirstOrDefault(loc => loc.Id == locId
                || (string.IsNullOrEmpty(locId) && string.IsNullOrEmpty(loc.Id)));

            if (selectedLoc == null || (string.IsNullOrEmpty(locId) && string.IsNullOrEmpty(selectedLoc.Id)))
            {
                if (!string.IsNullOrEmpty(locName) && !locName.Equals("Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    selectedLoc = _inhouseLocationsList.FirstOrDefault(loc =>
                        loc.Location.Equals(locName, StringComparison.OrdinalIgnoreCase));
                }
            }

            return selectedLoc ?? _inhouseLocationsList.FirstOrDefault(loc => string.IsNullOrEmpty(loc.Id));
        }

        /// <summary>
        /// A null locName falls back to the working line's current name. If no location is found,
        /// the early return still clears the guard through finally but skips the notifications and
        /// the stock refresh, so the line keeps its old LocId.
        /// </summary>
        private void ApplySelectedLocationBulk(string? locId, string? locName = null)
        {
            if (_isSyncingInhouseLocation) return;

            _isSyncingInhouseLocation = true;
            try
            {
                locName ??= tempStockTransfer.moredetails.LocName;
                var selectedLoc = FindInhouseLocation(locId, locName);

                if (selectedLoc == null)
                    return;

                _selectedLocationBulk = selectedLoc;
                tempStockTransfer.moredetails.LocId = selectedLoc.Id;
                tempStockTransfer.moredetails.LocName = selectedLoc.Location;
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
        /// Set just before the working line's item is loaded programmatically (edit and load
        /// paths), so the stored in-house location is not replaced by the best-stock default.
        /// </summary>
        private bool _skipNextAutoLocationSelect;

        /// <summary>
        /// Load a listed item back for editing
        /// </summary>
        /// <param name="EditStockItem"></param>
        public void EditFromList(StockTransSingle EditStockItem)
        {
            if (EditStockItem == null) return;
            list.Remove(EditStockItem);

            // Clone before disposing so we never mutate a live table row.
            var workStock = EditStockItem.ShallowCopy();
            workStock.isEditing = true;
            workStock.EnsureQtyUnitsForEdit();
            workStock.RestoreInhouseLocationDetails();

            _skipNextAutoLocationSelect = true;
            tempStockTransfer = workStock;
            AttachTempStockTransferHandlers(tempStockTransfer);
            ApplySelectedLocationBulk(tempStockTransfer.moredetails.LocId, tempStockTransfer.moredetails.LocName);
            SetUidSearchKeySilent(tempStockTransfer.uid);

            _ = RefreshEditStockAsync();

            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));
        }

        /// <summary>
        /// For an "Out" line, the line's own quantity is added back, because the saved transfer
        /// already removed it from live stock. For example, a live stock of 15 with a quantity of 5
        /// shows 20 while editing.
        /// </summary>
        private async Task RefreshEditStockAsync()
        {
            await OnChangeSelectedLocation();
            if (inout == "Out" && tempStockTransfer != null)
            {
                tempStockTransfer.stock += tempStockTransfer.quantity;
            }
            tempStockTransfer?.NotifyEditBindings();
        }



        /// <summary>
        /// Delete item from bulk list
        /// </summary>
        /// <param name="SelectedItem"></param>
        public async Task DeleteFromList(StockTransSingle SelectedItem)
        {
            if (SelectedItem != null
                && await cs.MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete item", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                list.Remove(SelectedItem);
                OnPropertyChanged(nameof(TotalQty));
                OnPropertyChanged(nameof(ItemsCount));
                OnPropertyChanged(nameof(TotalTransferPrice));
            }
        }

        /// <summary>
        /// Controls whether the item-name results dropdown is visible; ItemNameSearch sets it from
        /// the result count, and UIDSearch hides it.
        /// </summary>
        private bool _ItemSearchShow;


        [JsonIgnore]
        public bool ItemSearchShow
        {
            get => _ItemSearchShow;
            set
            {
                if (_ItemSearchShow == value) return;
                _ItemSearchShow = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Location drawer open state.
        /// </summary>
        private bool _IsBottomDrawerOpen;
        [JsonIgnore]
        public bool IsBottomDrawerOpen
        {
            get => _IsBottomDrawerOpen;
            set
            {
                if (_IsBottomDrawerOpen == value) return;
                _IsBottomDrawerOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// E-Way drawer open state.
        /// </summary>
        private bool _IsEWayDrawerOpen;
        [JsonIgnore]
        public bool IsEWayDrawerOpen
        {
            get => _IsEWayDrawerOpen;
            set
            {
                if (_IsEWayDrawerOpen == value) return;
                _IsEWayDrawerOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Search key for searching items.
        /// </summary>
        private string _SearchKey = "";
        [JsonIgnore]
        public string SearchKey
        {
            get => _SearchKey;
            set
            {
                if (_SearchKey == value) return;
                _SearchKey = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Backing field for the barcode box; the setter starts a live search on every change
        /// unless _suppressUidSearch is set.
        /// </summary>
        private string _uidSearchKey = string.Empty;
        /// <summary>
        /// While set, changing UidSearchKey updates the box without starting FilterUIDSearch.
        /// </summary>
        private bool _suppressUidSearch;

        /// <summary>
        /// UID/barcode search key; set via <see cref="SetUidSearchKeySilent"/> when loading from edit.
        /// </summary>
        public string UidSearchKey
        {
            get => _uidSearchKey;
            set
            {
                if (_uidSearchKey == value) return;
                _uidSearchKey = value;
                OnPropertyChanged();
                if (_suppressUidSearch) return;
                _ = FilterUIDSearch();
            }
        }

        /// <summary>
        /// The finally block clears the suppression flag even if a property-change handler throws,
        /// so later typing still searches.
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
        /// A live lookup while typing: a single match is selected but not added, and several
        /// matches never open the picker because ShowPicker is false.
        /// </summary>
        public async Task FilterUIDSearch()
        {
            await UIDSearch(UidSearchKey, false, false);
        }

        // Last value committed via Enter / LostFocus. Prevents the second commit (LostFocus)
        // from re-firing the item picker after Enter already handled the value.
        private string _lastCommittedUid = "";
        private bool _isPickerOpen; // guard against double-fire while the item picker is open

        /// <summary>
        /// Called on Enter (Return) or LostFocus of the barcode box.
        /// Picker is shown only once per committed value; if it was already handled
        /// by the Enter key, the subsequent LostFocus commit is ignored.
        /// </summary>
        public IAsyncCommand BarcodeCommitCommand => new RelayCommandAsync(BarcodeCommit);
        /// <summary>
        /// For example, pressing Enter on "ABC" picks the item and records "ABC"; the LostFocus
        /// commit that follows sees the same value with an item selected and returns. If the
        /// working line has no item, the same value is searched again.
        /// </summary>
        public async Task BarcodeCommit(object obj)
        {
            if (string.IsNullOrWhiteSpace(UidSearchKey) || _isPickerOpen) return;

            // Skip if this barcode was already committed and handled (picker already shown or item added)
            if (UidSearchKey == _lastCommittedUid && tempStockTransfer?.SelectedItem != null)
                return;

            _lastCommittedUid = UidSearchKey;
            await UIDSearch(UidSearchKey, false);
        }

        /// <summary>
        /// Results of ItemNameSearch bound to the dropdown; the reference check means only a new
        /// sequence raises a change.
        /// </summary>
        private IEnumerable<ItemsMain>? _ItemSearchList;
        [JsonIgnore]
        public IEnumerable<ItemsMain>? ItemSearchList
        {
            get => _ItemSearchList;
            set
            {
                if (_ItemSearchList == value) return;
                _ItemSearchList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Transport Details for the invoice.
        /// </summary>
        private TransferMore _transMore = new TransferMore();
        /// <summary>
        /// Replaced wholesale in LoadStockTransfer from stored JSON; its Shipmentx part is filled
        /// by OnSelectedLocationChanged and by the E-Way result, and SaveTransfer writes the whole
        /// object to moredetails.
        /// </summary>
        public TransferMore transMore
        {
            get => _transMore;
            set
            {
                if (_transMore == value) return;
                _transMore = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Number of items added.
        /// </summary>
        [JsonIgnore]
        public int ItemsCount => list.Count;

        /// <summary>
        /// Total qty added.
        /// </summary>
        [JsonIgnore]
        public double TotalQty => list.Sum(x => x.quantity);


        /// <summary>
        /// To close the window.
        /// </summary>
        [JsonIgnore]
        public Action CloseWindow { get; set; }


        /// <summary>
        /// To focus on the barcode.
        /// </summary>
        [JsonIgnore]
        public Action FocusBarcodeFocus { get; set; }

        /// <summary>
        /// Sums each line's GTotal. SaveTransfer also passes this figure to the user log.
        /// </summary>
        [JsonIgnore]
        public double TotalTransferPrice => list.Sum(x => x.GTotal);



        #endregion

        #region ICommand

        /// <summary>
        /// Both table-row commands are rebuilt on each read and forward the clicked row to the list
        /// methods.
        /// </summary>
        public ICommand StockTransferEditCommand => new RelayCommand<StockTransSingle>(StockTransferEdit);
        public void StockTransferEdit(StockTransSingle param)
        {
            EditFromList(param);
        }


        public ICommand StockTransferDeleteCommand => new RelayCommand<StockTransSingle>(StockTransferDelete);
        public void StockTransferDelete(StockTransSingle param)
        {
            // The delete runs without being awaited; its confirmation dialog and removal finish
            // after the command returns.
            DeleteFromList(param);
        }
        #endregion


        #region SQL

        /// <summary>
        /// Save the stock transfer
        /// </summary>
        /// <returns>Returns true if saved</returns>
        public async Task<bool> SaveTransfer(bool _print, bool toCentralSync)
        {
            if (SelectedLocation == null)
            {
                cs.MessageBox2.GetService().Alert("Select any location", "Location not selected");
                return false;
            }
            if (list == null)
            {
                cs.MessageBox2.GetService().Alert("List is empty", "No data");
                return false;
            }
            if (list.Any() == false)
            {
                cs.MessageBox2.GetService().Alert("List is empty", "No data");
                return false;
            }
            if (toCentralSync)
            {
                toCentralSync = SelectedLocation.locationMore.CentralSync;
            }
            if (CentralSyncStatic._centralSync.IsEnabled && toCentralSync
                && !await PelbeVanCentralSyncHelper.AddStockTransfer(this))
            {
                if (await cs.MessageBox2.GetService().ShowMD("Central Sync Failed.\nDo you want to save transfer data locally?", "Failed to upload", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return false;
            }
            if (!IsEditing) { await SetTransferID(true); }
            bool _success = false;
            // Build the SQL query
            string IsExist = IsEditing ? "DELETE FROM `stocktransfer` where transferid = '" + PelbeVanDb.MEs(TransferID) + "'; " : "";
            string query = "INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`location`,`transferdate`,`priceqty`,`totalprice`,`inout`,`reff`, `note`,`discount`, `locref`, `fromd`,`status`,`transferid`,`settlement`,`BPrice`,`TotalBPrice`,`moredetails`) VALUES ";
            var values = new List<string>();

            // Iterate through the list and prepare values for insertion
            foreach (var item in list)
            {
                // Each line is stamped with the transfer number, and the central barcode prefix is
                // removed from CentralSyncId before the JSON is built. This changes the row
                // objects themselves; LoadTransferLineFromRowAsync adds the prefix back on load.
                item.moredetails.idx = TransferID;
                if (!string.IsNullOrEmpty(item.moredetails.CentralSyncId)
                    && item.moredetails.CentralSyncId.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    item.moredetails.CentralSyncId = item.moredetails.CentralSyncId.Substring(PelbevanPref._orgRules.CentralBarcodePrefix.Length);
                }
                var jsonmore = PelbeVanDb.MEs(JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings));
                values.Add($"('{PelbeVanDb.MEs(item.uid)}', '{PelbeVanDb.MEs(item.itemname)}', '{item.quantity}', '{SelectedLocation.Id}',\r\n" +
                    $"'{PelbeVanDb.MEs(SelectedLocation.Location)}', '{TransferDate.ToString("yyyy-MM-dd")}',\r\n" +
                    $"'{item.priceqty}','{item.totalprice}','{PelbeVanDb.MEs(inout)}', '{PelbeVanDb.MEs(item.reff)}', '{PelbeVanDb.MEs(item.note)}', '{item.discount}',\r\n" +
                    $"'{PelbeVanDb.MEs(SelectedLocation.SystemId)}', '{PelbeVanDb.MEs(item.fromd)}','{PelbeVanDb.MEs(item.status)}','{PelbeVanDb.MEs(TransferID)}','{PelbeVanDb.MEs(item.settlement)}','{item.BPrice}',\r\n" +
                    $"'{item.TotalBPrice}','{jsonmore}')");
            }
            if (!values.Any()) return false;

            // Execute the query

            _ = await PelbeVanDb.MySQLWorkAsync(IsExist + query + string.Join(", ", values) + ";") ? _success = true : _success = false;

            // The E-Way Bill is attempted before transMore is written, so any bill details that
            // ApplyEwbToShipment puts into Shipmentx are included in the stored JSON.
            if (_success)
                await GenerateStockTransferEwb();


            var jsonsqlMore = PelbeVanDb.MEs(JsonConvert.SerializeObject(transMore, ZendeRixHelper.JsonSettings));
            // Replaces the transfer's transport record by deleting any earlier one with the same
            // RefNo and mode, then inserting the current JSON.
            var queryShpment = $" DELETE FROM `moredetails` WHERE `Table` = 'stocktransfer' and `RefNo` = '{PelbeVanDb.MEs(TransferID)}' and `mode` = 'StockTransfer'; " +
                      $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{jsonsqlMore}', 'stocktransfer', '{PelbeVanDb.MEs(TransferID)}', 'StockTransfer');";
            if (_success)
                await PelbeVanDb.MySQLWorkAsync(queryShpment);

            // The user log is written whether or not the insert succeeded, and the edit flag marks
            // it as an edit or a new entry.
            PelbeVanItemHelper.InsertUserLogs(TransferID, TotalTransferPrice, "Stock transfer", "stocktransfer", "Stock transfer", IsEditing);

            // Stock posting depends on PreviousStockAvailable from the load, so an edited transfer
            // posts only the difference from what it had already moved.
            if (_success)
                await UpdateStockAvailable();

            if (_success == true)
            {
                // Refresh running totals for any settlement accounts touched by this transfer's lines.
                var touchedSettlements = list
                    .Select(x => x.settlement)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .ToList();

                if (touchedSettlements.Count > 0)
                {
                    await cs.PelbeVanAccountBalanceHelper.RefreshBalancesAsync(touchedSettlements);
                }

                // Show a success message
                cs.MessageBox2.GetService().ShowS("Bulk stock transfered Successfully");

                if (_print)
                    await cs.PrintBulid.PrintStockTransferBill("StockTransfer", Models.SettingsModel._PelbevanSet.BillPrinter1,
                        "stocktransfer", TransferID.ToString());

                // Reloads the item cache after the save, before the window is closed.
                await PelbeVanItemHelper.LoadItems();

                CloseWindow?.Invoke();
                return true;
            }
            else
            {
                cs.MessageBox2.GetService().ShowE("Some datas not added!", "Something went wrong.");
                return false;
            }
        }

        /// <summary>
        /// Auto-generates an E-Way Bill for the saved transfer via
        /// <see cref="EinvoiceAuth.EWayBillHelper.GenerateEWayBillForStockTransfer"/>.
        /// </summary>
        private async Task GenerateStockTransferEwb()
        {
            // Three cases return without a message: E-Way not allowed, a distance of zero or less,
            // and a shipment that already has a bill. Each later check shows an alert naming the
            // missing data and stops. Only when every check passes is the bill requested, and a
            // result without a bill number is reported as not generated.
            if (!EwbAllowedForTransfer) return;
            if (transMore.Shipmentx.Distance <= 0) return;
            if (transMore.Shipmentx.HasEwb) return;

            if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.gstin))
            {
                cs.MessageBox2.GetService().Alert("Your GSTIN is not present in settings", "No GSTIN");
                return;
            }
            if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin)
                || string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd)
                || PelbevanPref._govRules.gstinInfo.userInfo.Pin <= 0)
            {
                cs.MessageBox2.GetService().Alert(
                    "Your GSTIN, state code and pincode must be filled in Gov Rules settings.", "Seller Details Incomplete");
                return;
            }
            if (EinvoiceAuth.EWayBillHelper.ResolveLocationStateCode(SelectedLocation) <= 0
                || ZendeRixHelper.ConvertToInt(SelectedLocation?.locationMore?.Pincode ?? "") <= 0)
            {
                cs.MessageBox2.GetService().Alert(
                    $"Add a GSTIN (or state) and pincode to location '{SelectedLocation?.Location}' before generating an E-Way Bill.",
                    "Location Details Incomplete");
                return;
            }
            // The HSN check reads NameAli from each line's selected item; a line with an empty
            // value, or without an item, blocks generation.
            if (list.Any(x => string.IsNullOrEmpty(x.SelectedItem?.NameAli)))
            {
                cs.MessageBox2.GetService().Alert("Every item needs an HSN code before an E-Way Bill can be generated.", "HSN Missing");
                return;
            }
            if (string.IsNullOrEmpty(transMore.Shipmentx.vehicleno) && string.IsNullOrEmpty(transMore.Shipmentx.TransId))
            {
                cs.MessageBox2.GetService().Alert("Enter a vehicle number or a transporter ID for the E-Way Bill.", "Transport Details Required");
                return;
            }

            var ewayData = await EinvoiceAuth.EWayBillHelper.GenerateEWayBillForStockTransfer(this);
            if (ewayData == null || string.IsNullOrEmpty(ewayData.ewayBillNo))
            {
                cs.MessageBox2.GetService().Alert("E-Way Bill not generated", "E-Way Bill");
                return;
            }
            PelbeVanInvoiceHelper.ApplyEwbToShipment(transMore.Shipmentx, ewayData);
        }


        /// <summary>
        /// Update the stocks in the stock_available 
        /// </summary>
        public async Task UpdateStockAvailable()
        {
            List<StockAvailableModel> stockAvailables = new List<StockAvailableModel>();

            foreach (var item in list)
            {
                bool isInward = inout == "In";
                // Quantities are converted to base units with the line's UoM Conv; a missing,
                // zero or negative Conv counts as 1.
                double conv = item.moredetails?.UoM?.Conv ?? 1.0;
                if (conv <= 0) conv = 1.0;
                double stockIn = isInward ? item.quantity * conv : 0;
                double stockOut = !isInward ? item.quantity * conv : 0;

                // Primary movement: Use transfer-level loc_id
                stockAvailables.Add(new StockAvailableModel
                {
                    UID = item.uid,
                    Loc_id = !string.IsNullOrEmpty(SelectedLocation?.Id) && !(SelectedLocation?.locationMore?.CentralSync ?? false) ? "LC_" + SelectedLocation?.Id : "",
                    Stock_in = SelectedLocation?.locationMore.CentralSync ?? false ? stockIn : stockOut,
                    Stock_out = SelectedLocation?.locationMore.CentralSync ?? false ? stockOut : stockIn
                });
                if (SelectedLocation?.locationMore.CentralSync != true)
                    stockAvailables.Add(new StockAvailableModel
                    {
                        UID = item.uid,
                        Loc_id = !string.IsNullOrEmpty(item?.moredetails?.LocId) ? "LC_" + item?.moredetails?.LocId : "",
                        Stock_in = stockIn,
                        Stock_out = stockOut
                    });
            }

            // The new movements are compared with what the loaded transfer had already posted, and
            // the result is written to stock_available.
            stockAvailables = PelbeVanItemHelper.ComparePrevStockAvailable(PreviousStockAvailable, stockAvailables);

            await PelbeVanItemHelper.UpdateStockAvailable(stockAvailables);
        }

        #endregion

        #region Multi dispose

        /// <summary>
        /// Resets the screen for the next transfer rather than releasing resources. It is used
        /// after a successful save and at the start of LoadStockTransfer. TransferID, SearchKey and
        /// the location lists are not reset. Clearing UidSearchKey starts a search, which returns
        /// at once on the empty value.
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

        #endregion

        #region Load transfer from sql

        /// <summary>
        /// The load path's item lookup. It applies the same key parsing and matching as UIDSearch
        /// but keeps no quantity. For example, "ABC*3" searches "ABC", and "$0123412345" searches
        /// "1234". A central-prefixed key is matched on CentralSyncId first, and the result is null
        /// when nothing matches.
        /// </summary>
        private IEnumerable<ItemsSearchLibrary>? FindItemsForSearch(string searchId)
        {
            if (string.IsNullOrEmpty(searchId)) return null;

            // Strip trailing *qty
            if (searchId.Contains('*'))
                searchId = searchId.Split('*')[0];
            else if (searchId.StartsWith("$") && searchId.Length == 11)
            {
                var tempMRP = searchId.Substring(1, 5);
                if (tempMRP.StartsWith("0"))
                    tempMRP = ZendeRixHelper.ConvertToInt(tempMRP.Substring(1)).ToString();
                searchId = tempMRP;
            }
            else if (searchId.StartsWith("$") && searchId.Length == 10)
            {
                var tempMRP = searchId.Substring(1, 4);
                if (tempMRP.StartsWith("0"))
                    tempMRP = ZendeRixHelper.ConvertToInt(tempMRP.Substring(1)).ToString();
                searchId = tempMRP;
            }

            IEnumerable<ItemsSearchLibrary>? result = null;
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;

            if (!string.IsNullOrEmpty(centralPrefix)
                && searchId.StartsWith(centralPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var centralId = searchId.Substring(centralPrefix.Length);
                if (!string.IsNullOrEmpty(centralId))
                {
                    result = ItemsModel._itemList.ItemSearchList
                        .Where(x => x.CentralSyncId != null
                            && x.CentralSyncId.Equals(centralId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (!result.Any()) result = null;
                }
            }

            result ??= ItemsModel._itemList.ItemSearchList
                .Where(x => x.Barcode.ToLower() == searchId.ToLower()
                          || x.UID.ToLower() == searchId.ToLower()
                          || x.CentralSyncId.ToLower() == searchId.ToLower()
                          || (centralPrefix + x.CentralSyncId.ToLower()) == searchId.ToLower());

            return result == null || result.Count() == 0 ? null : result;
        }

        /// <summary>
        /// Converts a library match to a fully resolved <see cref="ItemsMain"/> with batch applied.
        /// </summary>
        private static ItemsMain? ItemFromSearchLibrary(ItemsSearchLibrary library, double qty)
        {
            if (library == null)
                return null;

            var cachedModel = PelbeVanItemHelper.BarcodeLibToItem(library, qty).Item1;
            if (cachedModel == null)
                return null;

            var resolved = PelbeVanInventoryHelper.ResolveItemWithBatch(cachedModel);
            return resolved.ShallowCopy(true);
        }

        /// <summary>
        /// Rebuilds one saved row as a table line and returns false when its UID matches no item,
        /// in which case the row is left out of both list and PreviousStockAvailable. The first
        /// match is used. Variant details come from the item only when the stored JSON has no
        /// variant name. The item is set silently so the change handler is not triggered.
        /// </summary>
        private async Task<bool> LoadTransferLineFromRowAsync(Models.Sealed.Stocktransfer row, LocationModel? targetLocation)
        {
            var candidates = FindItemsForSearch(row.Uid ?? string.Empty);
            if (candidates == null)
                return false;

            var first = candidates.First();
            var item = first.Item.ShallowCopy(true);

            tempStockTransfer.Dispose();
            _skipNextAutoLocationSelect = true;
            tempStockTransfer.isEditing = true;
            tempStockTransfer.id = row.Id.ToString() ?? string.Empty;
            tempStockTransfer.moredetails = row.Moredetails?.ShallowCopy() ?? new stockTransferMore();
            if (string.IsNullOrEmpty(tempStockTransfer.moredetails.VName) && item.moredetails.isVariant && item.moredetails.Variant != null)
            {
                tempStockTransfer.moredetails.VName = item.moredetails.Variant.VName ?? string.Empty;
                tempStockTransfer.moredetails.VCode = item.moredetails.Variant.VCode ?? string.Empty;
                tempStockTransfer.moredetails.VIdx = item.moredetails.Variant.VIdx;
            }
            tempStockTransfer.SetSelectedItemSilent(item);
            tempStockTransfer.quantity = row.Quantity ?? 0;
            tempStockTransfer.reff = row.Reff;
            tempStockTransfer.note = row.Note;
            tempStockTransfer.discount = row.Discount ?? 0;
            tempStockTransfer.status = row.Status;
            tempStockTransfer.settlement = row.Settlement;
            tempStockTransfer.BPrice = ZendeRixHelper.ToDouble(row.BPrice);
            tempStockTransfer.priceqty = row.Priceqty ?? 0;

            // Puts the central barcode prefix back on CentralSyncId, which SaveTransfer stored
            // without it.
            if (!string.IsNullOrEmpty(tempStockTransfer.moredetails.CentralSyncId)
                && !tempStockTransfer.moredetails.CentralSyncId
                    .StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix, StringComparison.OrdinalIgnoreCase))
            {
                tempStockTransfer.moredetails.CentralSyncId =
                    PelbevanPref._orgRules.CentralBarcodePrefix + tempStockTransfer.moredetails.CentralSyncId;
            }

            tempStockTransfer.RestoreInhouseLocationDetails();
            tempStockTransfer.EnsureQtyUnitsForEdit();

            // This live-stock total removes "LC_" from the line's LocId before comparing it with
            // each row's Loc_id. For "Out", the line's quantity is added back, as
            // RefreshEditStockAsync does.
            var stocks = await PelbeVanItemHelper.GetLiveStockAvailableForItem(tempStockTransfer.uid);
            var targetLocId = tempStockTransfer.moredetails.LocId ?? string.Empty;
            if (targetLocId.StartsWith("LC_"))
                targetLocId = targetLocId.Substring(3);

            tempStockTransfer.stock = stocks
                .Where(x => string.IsNullOrEmpty(targetLocId) ? string.IsNullOrEmpty(x.Loc_id) : x.Loc_id == targetLocId)
                .Sum(x => (x.Stock_in - x.Stock_out) + (x.Stock_in_hold - x.Stock_out_hold));
            if (inout == "Out")
                tempStockTransfer.stock += tempStockTransfer.quantity;

            // Records what this line had already posted, using the same rules as
            // UpdateStockAvailable, so an unchanged line cancels out at save. For example, "In"
            // with a quantity of 4, Conv 1 and a non-central target 7 with line LocId 3 records
            // LC_7 with Stock_out 4 and LC_3 with Stock_in 4.
            double conv = tempStockTransfer.moredetails?.UoM?.Conv ?? 1.0;
            if (conv <= 0) conv = 1.0;
            var add = inout == "In" ? tempStockTransfer.quantity * conv : 0;
            var less = inout == "Out" ? tempStockTransfer.quantity * conv : 0;
            PreviousStockAvailable.Add(new StockAvailableModel
            {
                UID = tempStockTransfer.uid,
                Loc_id = !string.IsNullOrEmpty(targetLocation?.Id) && !(targetLocation?.locationMore?.CentralSync ?? false) ? "LC_" + targetLocation?.Id : "",
                Stock_in = targetLocation?.locationMore.CentralSync ?? false ? add : less,
                Stock_out = targetLocation?.locationMore.CentralSync ?? false ? less : add
            });
            if (targetLocation?.locationMore.CentralSync != true)
                PreviousStockAvailable.Add(new StockAvailableModel
                {
                    UID = tempStockTransfer.uid,
                    Loc_id = string.IsNullOrEmpty(tempStockTransfer.moredetails.LocId) ? "" : "LC_" + tempStockTransfer.moredetails.LocId,
                    Stock_in = add,
                    Stock_out = less
                });

            // Adds a copy of the working line to the table, then resets the working line for the
            // next row.
            AddStockTransferItem(tempStockTransfer.ShallowCopy());
            tempStockTransfer.Dispose();
            return true;
        }

        /// <summary>
        /// Set for the whole of LoadStockTransfer. It stops the method from running twice at once
        /// and stops default in-house location selection while lines are loaded.
        /// </summary>
        private bool _IsLoading;
        /// <summary>
        /// Loads the stock transfer from the database for editing.
        /// </summary>
        /// <param name="_idx">Transfer ID of the stock transfer</param>
        /// <returns></returns>
        public async Task LoadStockTransfer(string _idx)
        {
            // Locations are reloaded before Dispose so _ActiveLocationList can resolve the saved
            // destination. IsEditing is set after Dispose, because Dispose clears it.
            if (string.IsNullOrEmpty(_idx)) return;
            if (_IsLoading) return;
            _IsLoading = true;
            await ItemsModel._locationList.LocationList();
            ReloadLocationList();
            // Clear the current transfer and set as editing
            Dispose();
            IsEditing = true;
           
            string sqll = "SELECT * FROM stocktransfer where `transferid` = '" + PelbeVanDb.MEs(_idx) + "'; ";
            var jsonmore = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM moredetails where RefNo = '" + PelbeVanDb.MEs(_idx) + "' and `mode` = 'StockTransfer' ");
			

            // transMore is replaced only when the stored text is valid JSON; otherwise the value
            // Dispose left in place stays.
            if (ZendeRixHelper.IsValidJson(jsonmore))
            {
                transMore = JsonConvert.DeserializeObject<TransferMore>(jsonmore) ?? new TransferMore();
            }

            Models.Sealed.Stocktransfer? firstRow = null;
            LocationModel? targetLocation = null;

            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqll, r => new Models.Sealed.Stocktransfer
            {
                Id = r.GetInt32("id"),
                Uid = r.GetString("uid"),
                Inout = r.GetString("inout"),
                LocId = r.GetString("loc_id"),
                Transferdate = r.IsDBNull(r.GetOrdinal("transferdate")) ? (DateTime?)null : r.GetDateTime("transferdate"),
                Quantity = r.GetDouble("quantity"),
                Reff = r.GetString("reff"),
                Note = r.GetString("note"),
                Discount = r.GetDouble("discount"),
                Status = r.GetString("status"),
                Settlement = r.GetString("settlement"),
                BPrice = r.GetString("BPrice"),
                Priceqty = r.GetDouble("priceqty"),
                Moredetails = ZendeRixHelper.TryDeserialize<Models.ItemsModel.stockTransferMore>(
                    r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails"))
            }))
            {
                // Header fields (number, date, direction, destination) come from the first row
                // only; each row, including the first, then becomes a line. A destination Id not
                // found in the active list leaves SelectedLocation null.
                if (firstRow == null)
                {
                    firstRow = row;
                    TransferID = _idx;
                    TransferDate = row.Transferdate ?? DateTime.Today;

                    inout = row.Inout ?? "Out";
                    PrevLocationId = row.LocId ?? string.Empty;
                    targetLocation = _ActiveLocationList.FirstOrDefault(x => x.Id == row.LocId);
                    SelectedLocation = targetLocation;
                }

                await LoadTransferLineFromRowAsync(row, targetLocation);
            }



            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(TotalTransferPrice));

            _IsLoading = false;
        }


        /// <summary>
        /// Parses the key first. "uid*qty" splits into key and quantity. A "$" code of 11
        /// characters takes characters 1 to 5 as the key and the rest as a quantity with a point
        /// after two digits. For example, "$0123412345" becomes key "1234" (the leading zero
        /// dropped through ConvertToInt) and quantity "12.345". The 10-character form uses four key
        /// characters. A quantity that parses to zero or less becomes 1.
        /// </summary>
        public async Task<bool> UIDSearch(string _searchId, bool AddToInvoice, bool ShowPicker = true)
        {
            string qty = "1";

            if (_searchId == "") return false;

            if (_searchId.Contains("*"))
            {
                var _uid = _searchId.Split('*')[0];
                if (_searchId.Split('*').Length > 1)
                    qty = _searchId.Split('*')[1];
                _searchId = _uid;
            }
            else if (_searchId.StartsWith("$") && _searchId.Length == 11)
            {
                var tempMRP = _searchId.Substring(1, 5);
                if (tempMRP.StartsWith("0"))
                    tempMRP = ZendeRixHelper.ConvertToInt(tempMRP.Substring(1)).ToString();
                qty = _searchId.Substring(6);
                qty = qty.Insert(2, ".");
                _searchId = tempMRP;
            }
            else if (_searchId.StartsWith("$") && _searchId.Length == 10)
            {
                var tempMRP = _searchId.Substring(1, 4);
                if (tempMRP.StartsWith("0"))
                    tempMRP = ZendeRixHelper.ConvertToInt(tempMRP.Substring(1)).ToString();
                qty = _searchId.Substring(5);
                qty = qty.Insert(2, ".");
                _searchId = tempMRP;
            }


            IEnumerable<ItemsSearchLibrary>? IsItem = null;
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            // A key that starts with the central barcode prefix is matched first on CentralSyncId
            // alone. If that finds nothing, the general match on barcode, UID, CentralSyncId and
            // prefixed CentralSyncId is used.
            if (!string.IsNullOrEmpty(centralPrefix) && _searchId.StartsWith(centralPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var centralId = _searchId.Substring(centralPrefix.Length);
                if (!string.IsNullOrEmpty(centralId))
                {
                    IsItem = ItemsModel._itemList.ItemSearchList
                        .Where(x => x.CentralSyncId != null
                            && x.CentralSyncId.Equals(centralId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (!IsItem.Any()) IsItem = null;
                }
            }

            IsItem ??= ItemsModel._itemList.ItemSearchList
                .Where(x => x.Barcode.ToLower() == _searchId.ToLower()
                          || x.UID.ToLower() == _searchId.ToLower()
                          || x.CentralSyncId.ToLower() == _searchId.ToLower()
                          || (centralPrefix + x.CentralSyncId.ToLower()) == _searchId.ToLower());

            // An alert appears only when the caller wanted the item added; in every not-found case
            // the working line and the name search are reset.
            if (IsItem == null || !IsItem.Any())
            {
                if (AddToInvoice == true)
                {
                    cs.MessageBox2.GetService().Alert("Item not found", "UID/Barcode Search");
                }
                tempStockTransfer.SelectedItem = null;
                SearchKey = "";
                ItemSearchShow = false;
                tempStockTransfer.Dispose();
                return false;
            }

            if (IsItem.Any())
            {
                var qtyValue = ZendeRixHelper.ToDouble(qty);
                if (IsItem.Count() == 1)
                {
                    var item = ItemFromSearchLibrary(IsItem.First(), qtyValue);
                    if (item == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }

                    tempStockTransfer.SelectedItem = item;
                    // A non-empty CentralSyncId on the working line is given the central barcode
                    // prefix; an empty one is left as is.
                    tempStockTransfer.moredetails.CentralSyncId =
                        !string.IsNullOrEmpty(tempStockTransfer.moredetails.CentralSyncId)
                            ? PelbevanPref._orgRules.CentralBarcodePrefix + tempStockTransfer.moredetails.CentralSyncId
                            : tempStockTransfer.moredetails.CentralSyncId;
                    SearchKey = IsItem.First().Item.Name;
                }
                else
                {
                    // Several matches open the picker only when the caller allows it and none is
                    // already open. The flag is cleared in finally so a failed picker cannot block
                    // later scans. Cancelling, or picking an entry that does not convert, clears
                    // the selection.
                    if (!ShowPicker || _isPickerOpen) return false;
                    tempStockTransfer.ItemNaneSearchKey = string.Empty;
                    _isPickerOpen = true;
                    List<ItemsSearchLibrary>? selected;
                    try
                    {
                        selected = await PelbeVanItemHelper2.GetService().MultiItemsSelect(IsItem);
                    }
                    finally
                    {
                        _isPickerOpen = false;
                    }
                    var selectedLib = selected.FirstOrDefault();
                    if (selectedLib?.Item == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }

                    var item = ItemFromSearchLibrary(selectedLib, qtyValue);
                    if (item == null)
                    {
                        tempStockTransfer.SelectedItem = null;
                        SearchKey = "";
                        return false;
                    }

                    tempStockTransfer.SelectedItem = item;
                    tempStockTransfer.moredetails.CentralSyncId =
                        !string.IsNullOrEmpty(selectedLib.Item.moredetails.CentralSyncId)
                            ? PelbevanPref._orgRules.CentralBarcodePrefix + selectedLib.Item.moredetails.CentralSyncId
                            : selectedLib.Item.moredetails.CentralSyncId;
                    SearchKey = selectedLib.Item.Name;
                }
                ItemSearchShow = false;
                // The parsed quantity is applied last, after the item is selected, and the line is
                // then added when AddToInvoice is set.
                tempStockTransfer.quantity = qtyValue > 0 ? qtyValue : 1;
                if (AddToInvoice)
                {
                    await AddToListAsync();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Names that start with the text come first, then items whose name, alias, article number,
        /// nick, part or description contain it, each group sorted by name. Child, variant,
        /// service, rental, subscription and package items are dropped. The dropdown shows only
        /// when at least one item remains.
        /// </summary>
        public void ItemNameSearch(string item)
        {
            if (!string.IsNullOrEmpty(item))
            {
                var itname = PelbeVanDb.MEs(item);
                var StartsWith = ItemsModel._itemList.ItemList.Where(x => x.Name.ToLower().StartsWith(itname.ToLower())).OrderBy(y => y.Name).ToList();

                var Others = ItemsModel._itemList.ItemList
                    .Where(x => (x.Name.ToLower().Contains(itname.ToLower()) ||
                         x.NameAli.ToLower().Contains(itname.ToLower()) ||
                          x.moredetails.StockDetails.ArticleNo.ToLower().Contains(itname.ToLower()) ||
                           x.moredetails.StockDetails.nick.ToLower().Contains(itname.ToLower()) ||
                            x.moredetails.StockDetails.Part.ToLower().Contains(itname.ToLower()) ||
                             x.Description.ToLower().Contains(itname.ToLower())) && !x.Name.ToLower().StartsWith(itname.ToLower()))
                    .OrderBy(y => y.Name)
                    .ToList();

                var All = StartsWith.Concat(Others).Where(x => !x.moredetails.isChild && !x.moredetails.isVariant && 
                       !Constants.ItemsTypeHelper.IsServiceType(x.porc) && x.porc != ItemsType.Rental && x.porc != ItemsType.Subscription && x.porc != ItemsType.package);
                if (All != null)
                {
                    ItemSearchList = All;
                    if (All.Count() == 0)
                    {
                        ItemSearchShow = false;
                    }
                    else
                    {
                        ItemSearchShow = true;
                    }

                }
                else
                {
                    ItemSearchShow = false;
                }
            }
        }

        #endregion

        #region ShallowCopy




        /// <summary>
        /// MemberwiseClone shares every field with the original. Only list and transMore are
        /// replaced with copies here, so members such as tempStockTransfer and
        /// PreviousStockAvailable stay shared between the two objects.
        /// </summary>
        public StockTransferVM ShallowCopy()
        {
            StockTransferVM copy = (StockTransferVM)MemberwiseClone();

            copy.list = new ObservableCollection<StockTransSingle>();
            foreach (StockTransSingle cart in this.list)
            {
                copy.AddStockTransferItem(cart.ShallowCopy());
            }

            copy.transMore = this.transMore.ShallowCopy();

            return copy;
        }
        #endregion
    }
}
