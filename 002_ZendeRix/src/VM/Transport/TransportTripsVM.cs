/*
 * Backs two screens, picked by IsEntryPage: a trips register and a one-trip entry page. The
 * register pages through trips by date, status, vehicle and search text, shows count chips and
 * shows a read-only preview of the chosen row. The entry page edits one trip. NewTripAsync or
 * LoadIntoEditorAsync fills the editor's observable fields, and most change hooks then call
 * Recalc. Recalc gathers the fields with ToTrip, runs the shared recalculation engine and writes
 * the computed figures back. The _suspend flag marks writes made by code, so hooks skip
 * recalculation and lookups and leave auto flags alone. Each async lookup bumps its own counter
 * and drops its result once a newer one has started; saves and status changes end in
 * AfterWriteAsync, which reloads the list and re-reads the trip.
 */
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using ClosedXML.Excel;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Office2010.Excel;
using ZendeRix.Helper;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using DocumentFormat.OpenXml.Drawing;
using Path = System.IO.Path;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using LiveChartsCore.Measure;
using ZendeRix.VM;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

/// <summary>
/// The board + editor for transport trip sheets.
/// </summary>
public partial class TransportTripsVM : ObservableObject, ITransportLive, IDisposable
{
    /// <summary>
    /// Bumped by every keystroke's delayed search; after the pause only the search whose number
    /// still matches goes on to reload.
    /// </summary>
    private int _searchSeq;

    /// <summary>
    /// The register's vehicle filter. An entry whose Id is empty stands for all vehicles, and its
    /// Id is passed to the search as the vehicle id.
    /// </summary>
    [ObservableProperty] private TransportVehicle? _vehicleFilter;
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// Set by LoadAsync when the query brought back more rows than one page; ShowLoadMore follows
    /// it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowLoadMore))] private bool _hasMore;

    /// <summary>
    /// Rows per page. The search asks for Page + 1 rows so it can tell whether a further page
    /// exists without a separate count.
    /// </summary>
    private const int Page = 100;

    /// <summary>
    /// Bumped by each LoadAsync. A load whose number is no longer current leaves Rows and Busy
    /// alone.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Vehicles, drivers and load locations are fetched only once per instance, although settings
    /// are re-read on every fresh load.
    /// </summary>
    private bool _mastersLoaded;

    // ---- editor ---------------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EditorTitle))] private bool _isEditorOpen;
    /// <summary>
    /// Comes from the saved trip. While set, CanEditTrip is false and the annexure and
    /// delivery-pack commands are allowed.
    /// </summary>
    [ObservableProperty] private bool _isBilled;
    /// <summary>
    /// True once the saved trip's material has left stock. It changes StockText and makes Reopen
    /// ask for confirmation first.
    /// </summary>
    [ObservableProperty] private bool _stockMoved;
    /// <summary>
    /// The editor's vehicle. Picking one through OnVehicleChanged pulls that vehicle's trip
    /// defaults and last meter readings.
    /// </summary>
    [ObservableProperty] private TransportVehicle? _vehicle;
    /// <summary>
    /// The charge type used by Add charge; FillChargeTypes sets it to the first visible type when
    /// nothing is picked yet.
    /// </summary>
    [ObservableProperty] private TransportChargeTypeDef? _chargeType;
    /// <summary>
    /// Id of the rate card applied to the trip, where 0 means none. ApplyRateCardAsync re-applies
    /// only when the card it finds has a different id.
    /// </summary>
    [ObservableProperty] private long _rateCardId;
    /// <summary>
    /// Bumped by each ApplyRateCardAsync run, so only the newest card lookup may change the form.
    /// </summary>
    private int _rateSeq;

    /// <summary>Last applied card object — used to tell a real selection change from the first load.</summary>
    private TransportRateCard? _lastCard;
    /// <summary>
    /// Hour-meter reading at the start. Any value above zero makes ShowHire true. A vehicle pick
    /// fills it from the vehicle's last end reading while it is empty or was filled that way.
    /// </summary>
    [ObservableProperty] private double _hmrStart;
    [ObservableProperty] private double _hmrEnd;
    /// <summary>
    /// Idle and breakdown hours go into the trip for the engine, and changing either recalculates.
    /// </summary>
    [ObservableProperty] private double _idleHours;
    [ObservableProperty] private double _breakdownHours;
    [ObservableProperty] private double _clientDieselL;
    [ObservableProperty] private double _emptyDistance;

    // ---- advance ---------------------------------------------------------------------------------------------------------------------------

    private int _hireSeq;

    // ---- proof of delivery -----------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private bool _podReceived;
    /// <summary>
    /// Set to the current time when a proof-of-delivery file is attached and no date was given.
    /// SavePodCoreAsync sends no date while PodReceived is false.
    /// </summary>
    [ObservableProperty] private DateTime? _podDate;

    /// <summary>
    /// Quantity unloaded at the site. Recalc compares it with the goods to build ShortageText.
    /// </summary>
    [ObservableProperty] private double _unloadedQty;

    /// <summary>Whether to offer the driver-app link buttons — needs a server to point it at.</summary>
    [ObservableProperty] private bool _hasDriverLink;

    /// <summary>
    /// Error shown when neither a local nor a public driver-link address can be built, for the
    /// default Copy link and for New link.
    /// </summary>
    private const string NoLinkAddress = "There is no address for the link: start the PWA server on this PC (PWA window ▸ Drivers) for a local link, or keep the database on PelbeVan cloud (dbN.cloud.example) or enter the PelbeVan Web driver address in Transport settings for a public one.";

    // ---- advance (add form) ------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private bool _isAddingAdvance;
    /// <summary>
    /// Amount of the advance being added; StartAddAdvanceAsync resets it to 0 each time the form
    /// opens.
    /// </summary>
    [ObservableProperty] private double _advanceAmount;
    /// <summary>
    /// Account the advance is paid from. StartAddAdvanceAsync keeps an earlier pick and only
    /// defaults it to the first account when empty.
    /// </summary>
    [ObservableProperty] private TransportPick? _advancePaidFrom;

    /// <summary>
    /// True only when the driver's sheet has some figure and is not yet settled; LoadAdvancesAsync
    /// sets it.
    /// </summary>
    [ObservableProperty] private bool _canSettleDriver;

    #region e-waybill

    /// <summary>
    /// E-way bill date. A change recalculates, which refreshes EwbText.
    /// </summary>
    [ObservableProperty] private DateTime? _ewbDate;

    #endregion
    // ---- route/order/permit choosers ---------------------------------------------------------------------------------------------------------

    [ObservableProperty] private TransportRoute? _pickedRoute;
    /// <summary>
    /// Mirrors OrderNo for the order drop-down. SyncPicksAsync sets it while _syncingPicks is on,
    /// so OnPickedOrderChanged does not write it back.
    /// </summary>
    [ObservableProperty] private TransportOrder? _pickedOrder;
    /// <summary>
    /// Mirrors PermitNo for the permit drop-down, kept in step the same way as PickedOrder.
    /// </summary>
    [ObservableProperty] private TransportPermit? _pickedPermit;

    /// <summary>
    /// Same value as the Id -1 that the NoOrder and NoPermit placeholders carry, the first "none"
    /// entry in each picker.
    /// </summary>
    public const long NoPickId = -1;
    /// <summary>
    /// Evaluates to -2. SyncPicksAsync gives this Id to a permit number that is typed but not
    /// found, so it can still be listed.
    /// </summary>
    public const long MissingPermitId = NoPickId - 1;

    /// <summary>
    /// On while SyncPicksAsync rebuilds the pickers. The picker and number hooks then do not start
    /// another sync or apply an order.
    /// </summary>
    private bool _syncingPicks;

    // ---- weighment ---------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private double _grossKg;
    /// <summary>
    /// Tare weight in kg. Typing it marks its source Manual unless code is pushing a scale or
    /// stored value.
    /// </summary>
    [ObservableProperty] private double _tareKg;
    [ObservableProperty] private DateTime? _grossAt;
    [ObservableProperty] private DateTime? _tareAt;
    /// <summary>
    /// Passed to the weighment save so this tare is kept as the vehicle's stored tare.
    /// </summary>
    [ObservableProperty] private bool _storeTare;

    /// <summary>
    /// True while a scale read runs; ReadScaleIntoAsync clears it in a finally block.
    /// </summary>
    [ObservableProperty] private bool _weighing;
    /// <summary>
    /// While true, code-made writes to GrossKg or TareKg do not flip their source back to "Manual".
    /// </summary>
    private bool _weighPushing;

    /// <summary>
    /// Start odometer. A vehicle pick fills it from that vehicle's last end reading while it is 0
    /// or was auto-filled.
    /// </summary>
    [ObservableProperty] private double _startOdo;
    [ObservableProperty] private double _endOdo;
    /// <summary>
    /// Readings on reaching and leaving the site. The preview shows them next to the site times, in
    /// hours when the trip uses an hour meter.
    /// </summary>
    [ObservableProperty] private double _arriveReading;
    [ObservableProperty] private double _departReading;

    /// <summary>When the two time-meters (start/end or arrived/departed) are in, the hours work out on their own; otherwise they can be typed.</summary>
    [ObservableProperty] private double _workingHours;

    /// <summary>
    /// While true, Recalc leaves WorkingHours as typed. Typing into WorkingHours sets it.
    /// </summary>
    [ObservableProperty] private bool _hoursManual;

    /// <summary>
    /// Stock location the material leaves from. A new trip defaults to the branch's item location,
    /// or else to the first location.
    /// </summary>
    [ObservableProperty] private TransportPick? _loadLocation;

    // ---- trip figures -------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private double _billQty;

    /// <summary>
    /// While true, Recalc does not overwrite BillQty. Typing a bill quantity sets it, and rate-card
    /// or vehicle changes clear it.
    /// </summary>
    [ObservableProperty] private bool _billQtyManual;

    /// <summary>
    /// Rate per billing unit. It comes from the vehicle defaults, a rate card or a hire contract,
    /// and can be typed.
    /// </summary>
    [ObservableProperty] private double _rate;

    [ObservableProperty] private double _taxPct;

    [ObservableProperty] private bool _taxInclusive;

    /// <summary>
    /// Freight amount worked out by the engine; Recalc copies it back every time.
    /// </summary>
    [ObservableProperty] private double _amount;

    [ObservableProperty] private double _materialAmount;

    /// <summary>
    /// Quantity the hired vehicle's owner is paid on. Like BillQty, it is protected by its own
    /// manual flag.
    /// </summary>
    [ObservableProperty] private double _ownerQty;

    [ObservableProperty] private bool _ownerQtyManual;

    /// <summary>
    /// Owner's rate per owner basis unit; a change recalculates.
    /// </summary>
    [ObservableProperty] private double _ownerRate;

    [ObservableProperty] private double _ownerAmount;

    /// <summary>
    /// Minimum billable quantity and amount on the customer side; the engine uses them and
    /// MinimumNote explains the result.
    /// </summary>
    [ObservableProperty] private double _minQty;

    [ObservableProperty] private double _minAmount;

    /// <summary>
    /// Owner-side minimums, used the same way for the owner's pay.
    /// </summary>
    [ObservableProperty] private double _ownerMinQty;

    [ObservableProperty] private double _ownerMinAmount;

    /// <summary>While the form fills itself in from entered fields, those writes are not free text any more.</summary>
    private bool _suspend;

    /// <summary>
    /// True while the driver came from the vehicle's defaults. A later vehicle pick may then
    /// replace the driver; a user edit clears the flag.
    /// </summary>
    private bool _driverAuto;
    /// <summary>
    /// The same rule for crew rows: AddCrew, RemoveCrew and user edits turn it off so a vehicle
    /// pick keeps the crew.
    /// </summary>
    private bool _crewAuto;

    /// <summary>
    /// True while StartOdo was filled from the vehicle's last reading; typing a start reading
    /// clears it.
    /// </summary>
    private bool _odoAuto;
    /// <summary>
    /// True while HmrStart was filled from the vehicle's last hour-meter reading; typing clears it.
    /// </summary>
    private bool _hmrAuto;

    /// <summary>
    /// Trip shown in the register's preview; PreviewTripAsync sets it last, after the sections are
    /// built.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPreview))] private TransportTrip? _preview;
    /// <summary>
    /// The register row picked by the user. Picking a row starts PreviewTripAsync for it.
    /// </summary>
    [ObservableProperty] private TransportTrip? _selectedRow;
    /// <summary>
    /// Bumped per preview request, so only the newest request shows when several overlap.
    /// </summary>
    private int _previewSeq;

    /// <summary>
    /// Toggled by StartAddDriver to show the staff/agent choice; either choice or Cancel closes it.
    /// </summary>
    [ObservableProperty] private bool _isChoosingDriverKind;

    /// <summary>
    /// Whether the item search results show; cleared after a line is added.
    /// </summary>
    [ObservableProperty] private bool _showItemResults;

        // ---------------------------------------------------------------- the list

        private TransportSettings _s = new();


        /// <summary>
        /// Start of the register's date range, thirty days before today. Changing it reloads.
        /// </summary>
        [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-30);

        [ObservableProperty] private DateTime _dateTo = DateTime.Today;

        [ObservableProperty] private string _statusFilter = "";     // "", Open, Unbilled, Billed, Cancelled

        /// <summary>
        /// Register search text. A change reloads only after typing pauses, and only on the
        /// register.
        /// </summary>
        [ObservableProperty] private string _search = "";

        /// <summary>
        /// Footer line with row count and totals over the rows loaded so far.
        /// </summary>
        [ObservableProperty] private string _summary = "";

        /// <summary>
        /// Names up to ten trips that are on more than one live invoice; empty when there are none.
        /// </summary>
        [ObservableProperty] private string _warning = "";


        /// <summary>
        /// The register's grid rows. Fresh loads replace them and Load more appends to them.
        /// </summary>
        public ObservableCollection<TransportTrip> Rows { get; } = [];

        /// <summary>
        /// Vehicles for the editor. LoadIntoEditorAsync can add an inactive vehicle so an old trip
        /// still shows its vehicle.
        /// </summary>
        public ObservableCollection<TransportVehicle> Vehicles { get; } = [];

        /// <summary>
        /// Filter list: an "All vehicles" entry with an empty Id, then the same vehicles as
        /// Vehicles.
        /// </summary>
        public ObservableCollection<TransportVehicle> VehicleFilters { get; } = [];

        /// <summary>
        /// Drivers for the editor and crew rows; AddDriverAsync reloads it after creating a driver.
        /// </summary>
        public ObservableCollection<TransportDriver> Drivers { get; } = [];

        /// <summary>
        /// Stock locations offered as the trip's load location.
        /// </summary>
        public ObservableCollection<TransportPick> LoadLocations { get; } = [];

        /// <summary>
        /// Copy of the freight modes the trip can use, "Separate" or "Included" among them.
        /// </summary>
        public List<string> FreightModes { get; } = [.. ZendeRix.cs.FreightMode.All];


        public TransportTripsVM()
        {
            // The branch-change event is static, so this instance stays subscribed until Dispose
            // (when the session drops its page view-models). The constructor also starts the first
            // load without waiting for it.
            PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
            _ = LoadAsync();
        }


        /// <summary>
        /// For derived entry pages. It neither subscribes to branch changes nor starts a load;
        /// StartEntryAsync does the loading. Dispose still unsubscribes, which does nothing when no
        /// handler was added.
        /// </summary>
        protected TransportTripsVM(bool entryPage)
        {
            // Set once here. It decides whether LoadAsync searches, whether commands navigate or
            // edit in place, and whether the pickers sync.
            IsEntryPage = entryPage;
        }


        /// <summary>
        /// False for the register, true for the entry page.
        /// </summary>
        public bool IsEntryPage { get; }


        protected async Task StartEntryAsync(string? tripNo, ZendeRix.cs.TransportOrder? order)
        {
            // On the entry page this loads settings and master lists and returns before any
            // search.
            await LoadAsync();
            // A bare trip with only the number is enough: OpenTripAsync re-reads the full trip by
            // number. A trip number wins over an order, and an order wins over a new trip.
            if (!string.IsNullOrEmpty(tripNo)) await OpenTripAsync(new TransportTrip { TripNo = tripNo });
            else if (order != null) await TripForOrderAsync(order);
            else await NewTripAsync();
        }


        /// <summary>
        /// Navigates through the main service; when a view model is given it goes along to the
        /// target page.
        /// </summary>
        private static void GoTo(MenuUri uri, object? vm = null)
        {
            if (vm == null)
            {
                PelbeVanMainHelper2.GetService().Navigate(uri);
                return;
            }
            PelbeVanMainHelper2.GetService().Navigate(uri, vm);
        }


        /// <summary>
        /// A branch change reloads settings and the list without waiting.
        /// </summary>
        private void OnOutletChanged() => _ = LoadAsync();


        /// <summary>
        /// Must run when the page is dropped, or the static event keeps this instance alive.
        /// </summary>
        public void Dispose() => PelbeVanBranchScope.ReportSelectionChanged -= OnOutletChanged;


        /// <summary>
        /// Field label by the settings' TripSiteRule: "ToSave" and "ToComplete" mark the site
        /// required, and any other value gives plain "Site".
        /// </summary>
        public string SiteLabel => _s.TripSiteRule switch
        {
            "ToSave" => "Site (required)",
            "ToComplete" => "Site (required to complete)",
            _ => "Site"
        };

        /// <summary>
        /// Unit labels come from the settings, which LoadAsync re-reads; it then raises these three
        /// so the labels refresh.
        /// </summary>
        public string DistanceUnit => _s.DistanceUnit;

        public string WeightUnit => _s.WeightUnit;

        public string VolumeUnit => _s.VolumeUnit;


        /// <summary>Chip labels carry the tile counts.</summary>
        [ObservableProperty] private string _chipAll = "All";

        /// <summary>
        /// Like ChipAll, these start as bare labels and LoadAsync appends each status's count.
        /// </summary>
        [ObservableProperty] private string _chipOpen = "Open";

        [ObservableProperty] private string _chipUnbilled = "Completed · unbilled";

        [ObservableProperty] private string _chipBilled = "Billed";

        [ObservableProperty] private string _chipCancelled = "Cancelled";


        /// <summary>Filter-as-you-type: the search runs once typing pauses.</summary>
        private async Task SearchAfterPauseAsync()
        {
            // Each keystroke takes a new number. If "ab" is typed quickly, calls 1 and 2 start;
            // after 450 ms call 1 sees the counter at 2 and stops, and only call 2 reloads.
            int seq = ++_searchSeq;
            await Task.Delay(450);
            if (seq == _searchSeq) await TransportCommon.Guard(() => LoadAsync());
        }

        /// <summary>
        /// Bound by the Load more button; HasMore raises it when it changes.
        /// </summary>
        public bool ShowLoadMore => HasMore;


        /// <summary>
        /// Opens the transport orders page; the next command does the same for permits.
        /// </summary>
        [RelayCommand] private void GoToOrders() => GoTo(MenuUri.TransportOrders);

        [RelayCommand] private void GoToPermits() => GoTo(MenuUri.TransportPermits);


        /// <summary>Which chip is lit. A bool per chip.</summary>
        public bool FilterIsAll => StatusFilter == "";

        /// <summary>
        /// Each chip's lit state compares StatusFilter with one status; OnStatusFilterChanged
        /// raises all five at once.
        /// </summary>
        public bool FilterIsOpen => StatusFilter == "Open";

        public bool FilterIsUnbilled => StatusFilter == "Unbilled";

        public bool FilterIsBilled => StatusFilter == "Billed";

        public bool FilterIsCancelled => StatusFilter == "Cancelled";


        /// <summary>
        /// Fresh load when more is false: settings, masters once, then the first page, chip counts
        /// and the double-billing warning. With more true it appends the next page at offset
        /// Rows.Count.
        /// </summary>
        public async Task LoadAsync(bool more = false)
        {
            // A reload cancels the one in flight. Two calls that both grab 101 rows would double the list.
            int seq = ++_loadSeq;
            // Only the newest load may clear Busy in the finally, so an older load finishing does
            // not hide a newer one in progress.
            Busy = true;
            try
            {
                // Settings, unit labels and master lists belong to fresh loads; Load more only
                // fetches rows.
                if (!more)
                {
                    // Re-read on every fresh load so unit and rule changes made in settings show
                    // after a refresh or a branch change.
                    _s = await PelbeVanTransport.LoadSettingsAsync();
                    OnPropertyChanged(nameof(DistanceUnit));
                    OnPropertyChanged(nameof(WeightUnit));
                    OnPropertyChanged(nameof(VolumeUnit));
                    OnPropertyChanged(nameof(SiteLabel));
                    // The flag is set before the awaits, so a second load started meanwhile does
                    // not add the vehicles again.
                    if (!_mastersLoaded)
                    {
                        _mastersLoaded = true;
                        var vehicles = await PelbeVanTransport.ListVehiclesAsync(false);
                        foreach (var v in vehicles) Vehicles.Add(v);
                        // The empty-Id entry is the "no vehicle filter" choice, placed first.
                        VehicleFilters.Add(new TransportVehicle { Id = "", VehicleNo = "All vehicles" });
                        foreach (var v in vehicles) VehicleFilters.Add(v);
                        // Writes the backing field and raises the property by hand, so
                        // OnVehicleFilterChanged does not start a second load.
                        _vehicleFilter = VehicleFilters[0];
                        OnPropertyChanged(nameof(VehicleFilter));
                        // Drivers and load locations are filled in the same one-time pass.
                        foreach (var d in await PelbeVanTransport.DriversAsync()) Drivers.Add(d);
                        foreach (var l in await PelbeVanTransport.LoadLocationsAsync()) LoadLocations.Add(l);
                    }
                    // The entry page needs settings and masters only, never the register rows or
                    // counts.
                    if (IsEntryPage) return;
                }
                // One more row than the page, so Load more knows whether there is a next page.
                var page = await PelbeVanTransport.SearchTripsAsync(new TripFilter
                {
                    From = DateFrom, To = DateTo, Status = StatusFilter,
                    VehicleId = VehicleFilter?.Id ?? "",
                    Search = Search, Limit = Page + 1, Offset = more ? Rows.Count : 0
                });
                if (seq != _loadSeq) return;  // a newer load owns the grid now
                // Cleared only after the stale check, so the old rows stay until their replacement
                // has arrived.
                if (!more) Rows.Clear();
                // For example, 101 rows back gives HasMore true and only 100 are added. The next
                // Load more then asks from offset 100.
                HasMore = page.Count > Page;
                // Take(Page) drops the extra probe row.
                foreach (var r in page.Take(Page)) Rows.Add(r);
                // Chip counts and the warning change only on fresh loads, not on Load more.
                if (!more)
                {
                    // Counts take only the date range, so the chips ignore the status, vehicle and
                    // search filters.
                    var counts = await PelbeVanTransport.TripCountsAsync(DateFrom, DateTo);
                    ChipAll = $"All {counts["All"]}";
                    ChipOpen = $"Open {counts["Open"]}";
                    ChipUnbilled = $"Completed · unbilled {counts["Unbilled"]}";
                    ChipBilled = $"Billed {counts["Billed"]}";
                    ChipCancelled = $"Cancelled {counts["Cancelled"]}";
                    // Checked on every fresh load. The warning lists at most ten trip numbers.
                    var doubles = await PelbeVanTransport.DoubleBilledTripsAsync();
                    Warning = doubles.Count == 0 ? "" :
                        "On more than one live invoice: " + string.Join(", ", doubles.Take(10)) +
                        ". Disable the extra invoice.";
                }
                // Totals cover the loaded rows only, and the money total leaves out cancelled
                // trips. With 100 rows and more waiting it reads "Showing 100+".
                Summary = $"Showing {Rows.Count}{(HasMore ? "+" : "")} · " +
                    $"{TransportCommon.Num(Rows.Sum(r => r.Distance))} {_s.DistanceUnit} · " +
                    $"{TransportCommon.Num(Rows.Sum(r => r.WorkingHours))} hrs · " +
                    $"{TransportCommon.Money(Rows.Where(r => r.Status != "Cancelled").Sum(r => r.TotalValue))}";
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "TransportTrips.Load"); }
            finally { if (seq == _loadSeq) Busy = false; }
        }


        /// <summary>
        /// Refresh reruns a fresh load; Load more appends through the same method.
        /// </summary>
        [RelayCommand] private Task RefreshAsync() => LoadAsync();

        [RelayCommand] private Task LoadMoreAsync() => LoadAsync(more: true);

        /// <summary>
        /// A chip passes its status; a null parameter means All.
        /// </summary>
        [RelayCommand] private void Filter(string? status) => StatusFilter = status ?? "";


        /// <summary>
        /// Adds an empty crew row bound to the drivers list.
        /// </summary>
        [RelayCommand]
        private void AddCrew()
        {
            // A hand-added row makes the crew the user's, so a later vehicle pick keeps it.
            _crewAuto = false;
            CrewRows.Add(new TransportCrewRow(Drivers));
        }


        /// <summary>
        /// Removes the row; a null parameter does nothing.
        /// </summary>
        [RelayCommand]
        private void RemoveCrew(TransportCrewRow? row)
        {
            if (row == null) return;
            // Removing counts as a user edit too, so a vehicle pick no longer refills the crew.
            _crewAuto = false;
            CrewRows.Remove(row);
        }


        // ------------------------------------------------------------- the entry window

        [ObservableProperty, NotifyPropertyChangedFor(nameof(EditorTitle))] private string _tripNo = "";

        /// <summary>
        /// The number the next saved trip is expected to get, shown on a blank trip.
        /// </summary>
        [ObservableProperty] private string _nextNumber = "";

        /// <summary>
        /// "Open", "Completed" or "Cancelled". Several flags read it: IsCompleted, IsCancelled,
        /// ShowDriverLink and CanSendDriverLink.
        /// </summary>
        [ObservableProperty] private string _status = "Open";

        /// <summary>
        /// Invoice number the trip is billed on; StatusText and the annexure and pack commands use
        /// it.
        /// </summary>
        [ObservableProperty] private string _billedInvoice = "";

        /// <summary>
        /// Owner settlement number. While it is set the trip can be neither reopened nor cancelled.
        /// </summary>
        [ObservableProperty] private string _settlementNo = "";


        /// <summary>
        /// A change queues the rate-card and hire-contract lookups, since both depend on the date.
        /// </summary>
        [ObservableProperty] private DateTime _tripDate = DateTime.Today;

        /// <summary>
        /// A change of customer id raises TripCustomer and queues rate-card and hire lookups.
        /// </summary>
        [ObservableProperty] private string _customerId = "", _customerName = "";

        [ObservableProperty] private string _projectSite = "";

        /// <summary>
        /// Typing a driver id fills the name from Drivers and marks the driver as the user's
        /// choice.
        /// </summary>
        [ObservableProperty] private string _driverId = "", _driverName = "";

        /// <summary>
        /// Loading and unloading places. A change queues the rate-card lookup, since cards can
        /// depend on the route.
        /// </summary>
        [ObservableProperty] private string _loadingLocation = "", _unloadingLocation = "";


        /// <summary>
        /// Extra charge lines. Each row calls Recalc when edited.
        /// </summary>
        public ObservableCollection<TripChargeRow> Charges { get; } = [];

        /// <summary>
        /// Crew rows; ToTrip keeps only members with a name.
        /// </summary>
        public ObservableCollection<TransportCrewRow> CrewRows { get; } = [];

        /// <summary>
        /// Charge types not marked hidden, refilled by FillChargeTypes.
        /// </summary>
        public ObservableCollection<TransportChargeTypeDef> ChargeTypes { get; } = [];


        /// <summary>
        /// Text in the customer box; it is set to the customer's name whenever a customer is
        /// applied.
        /// </summary>
        [ObservableProperty] private string _customerSearch = "";

        /// <summary>
        /// Item search text. AddFreeLine uses it as the free line's name, then clears it.
        /// </summary>
        [ObservableProperty] private string _itemSearch = "";


        /// <summary>
        /// Adapter for the customer picker. Reading builds a customer model from the id and name;
        /// writing applies the picked customer.
        /// </summary>
        public CustomerModel? TripCustomer
        {
            get => TransportCommon.ToCustomer(CustomerId, CustomerName);
            set
            {
                // Re-picking the same customer, or clearing when there is none, changes nothing.
                if ((value?.id ?? "") == CustomerId) return;
                // Name and search text are written before the id, so OnCustomerIdChanged raises
                // TripCustomer after the name is in place.
                _suspend = true;
                CustomerName = value?.Name ?? "";
                CustomerSearch = CustomerName;
                CustomerId = value?.id ?? "";
                _suspend = false;
            }
        }


        /// <summary>Rate, minimum, basis and unit off the card, and each charge line taken from it again.</summary>
        private void QueueRateCard()
        {
            // Runs without waiting; ApplyRateCardAsync drops its own result when a newer lookup
            // starts.
            if (!_suspend && IsEditorOpen && CanEditTrip) _ = ApplyRateCardAsync();
        }

        /// <summary>
        /// Finds the card for the current fields. A newly found card overwrites basis, unit, rate
        /// and minimums, and re-takes each charge line from it.
        /// </summary>
        private async Task ApplyRateCardAsync()
        {
            // Taken before any await; each later check compares it with the current counter.
            int seq = ++_rateSeq;
            try
            {
                // The card search works from the same trip snapshot the engine gets.
                var t = ToTrip();
                if (t.ContractId > 0) { UpdateRateSource(); return; }   // a hire contract bills the trip, not a rate card
                // Looked up from the trip's current fields; null when no card applies.
                var card = await PelbeVanTransportRates.FindAsync(t);
                // The same card again: it is only cached, so CurrentCardAsync and the rate label
                // can use it. The rate already on the form is kept.
                if (seq == _rateSeq && card != null && card.Id == RateCardId)
                    _lastCard = card;
                // A stale lookup, no card, or the card already applied: only the rate-source label
                // is refreshed.
                if (seq != _rateSeq || card == null || card.Id == RateCardId) { UpdateRateSource(); return; }

                // Suspended so each field write below neither recalculates nor queues another card
                // lookup.
                _suspend = true;
                BillingBasis = card.Basis;
                BillingUnit = card.Unit;
                Rate = card.Rate;
                MinQty = card.MinQty;
                MinAmount = card.MinAmount;
                // Cleared so the engine's quantity for the new basis replaces a typed one.
                BillQtyManual = false;
                RateCardId = card.Id;
                _suspend = false;
                _lastCard = card;
                // Charges are matched to types by key, ignoring case. A line whose type is not in
                // the settings keeps its figures.
                foreach (var row in Charges)
                {
                    var type = _s.ChargeTypes.FirstOrDefault(c =>
                        string.Equals(c.Key, row.Charge.Type, StringComparison.OrdinalIgnoreCase));
                    if (type != null) row.Retake(PelbeVanTransportRates.ChargeFor(type, card));
                }
                // Label and totals are redone once, after all fields are in.
                UpdateRateSource();
                Recalc();
            }
            catch { _suspend = false; }
        }


        /// <summary>
        /// ContractKey as a number. Empty or non-numeric text counts as 0, which means not on a
        /// contract.
        /// </summary>
        public long ContractId => long.TryParse(ContractKey, out var id) ? id : 0;


        /// <summary>
        /// The hire block shows when a contract could be picked (more entries than the "Not on a
        /// contract" one), when one is picked, when hour-meter readings exist, or when billing is
        /// by the hour.
        /// </summary>
        public bool ShowHire =>
            HireContracts.Count > 1 || ContractId > 0 || HmrStart > 0 || HmrEnd > 0 || BillingBasis == "Hour";


        /// <summary>
        /// One of three texts: the picked contract's rate text, a hint when this customer has
        /// contracts for this machine, or nothing.
        /// </summary>
        private void UpdateHireText()
        {
            HireText = _hire.TryGetValue(ContractId, out var contract)
                ? contract.RateText + ". Billed monthly from Trip Billing ▸ Hire contracts, not one trip at a time."
                : HireContracts.Count > 1
                    ? "This customer has a hire contract for this machine: pick it to bill the log through the contract."
                    : "";
            // ShowHire depends on the contracts list and key, so it is raised whenever the text is
            // rebuilt.
            OnPropertyChanged(nameof(ShowHire));
        }


        /// <summary>
        /// Runs for an open editor only; code-made writes under _suspend do not start it.
        /// </summary>
        private void QueueHire()
        {
            if (!_suspend && IsEditorOpen) _ = LoadHireContractsAsync();
        }


        /// <summary>
        /// Rebuilds the visible charge types from the current settings.
        /// </summary>
        private void FillChargeTypes()
        {
            ChargeTypes.Clear();
            foreach (var t in _s.ChargeTypes.Where(c => !c.Hidden)) ChargeTypes.Add(t);
            // An existing pick is kept; otherwise the first type is picked, or none when there are
            // none.
            ChargeType ??= ChargeTypes.FirstOrDefault();
        }


        /// <summary>
        /// Adds a charge of the picked type, priced from the trip's current rate card when it has
        /// one.
        /// </summary>
        [RelayCommand]
        private async Task AddChargeAsync()
        {
            // The list may still be empty if the editor was never filled; fill it before choosing.
            if (ChargeTypes.Count == 0) FillChargeTypes();
            var type = ChargeType ?? ChargeTypes.FirstOrDefault();
            // No charge types at all: the user is sent to settings and nothing is added.
            if (type == null) { TransportCommon.Info("Add charge types in Transport settings first."); return; }
            // Null when the trip has no card or the card cannot be read.
            var card = await CurrentCardAsync();
            // The row gets Recalc as its change callback, so later edits to the row update the
            // totals.
            Charges.Add(new TripChargeRow(PelbeVanTransport.NewCharge(PelbeVanTransportRates.ChargeFor(type, card)),
                Recalc));
            Recalc();
        }


        /// <summary>The card a trip's lines already came from.</summary>
        private async Task<TransportRateCard?> CurrentCardAsync()
        {
            // A trip with no card id has no card.
            if (RateCardId <= 0) return null;
            if (_lastCard?.Id != RateCardId)
                try { _lastCard = await PelbeVanTransportRates.GetAsync(RateCardId); }
                catch { return null; }
            // Returned only when the cached card really has the trip's card id; otherwise null.
            return _lastCard?.Id == RateCardId ? _lastCard : null;
        }


        [RelayCommand]
        private void RemoveCharge(TripChargeRow? row)
        {
            // A null row does nothing.
            if (row == null) return;
            // Removing a line recalculates the totals.
            Charges.Remove(row);
            Recalc();
        }


        /// <summary>
        /// Typed arrival and departure clock times. TimeOn reads them onto the trip date, and a
        /// change recalculates.
        /// </summary>
        [ObservableProperty] private string _siteArrivalText = "", _siteDepartureText = "";

        /// <summary>
        /// Totals line for the extra charges, written by Recalc.
        /// </summary>
        [ObservableProperty] private string _chargesText = "";

        /// <summary>
        /// Where the rate came from: "Rate card #id" with its scope, or the vehicle's default rate.
        /// </summary>
        [ObservableProperty] private string _rateSourceText = "";


        // -------------------------------- the hire contract
        public ObservableCollection<TransportPick> HireContracts { get; } = [];

        /// <summary>
        /// Id of the picked contract as text, where "0" means none. ContractId parses it.
        /// </summary>
        [ObservableProperty] private string _contractKey = "0";

        /// <summary>
        /// Number of a linked trip, passed straight into the trip.
        /// </summary>
        [ObservableProperty] private string _linkedTrip = "";

        /// <summary>
        /// Order number. Typing it syncs the order picker on the entry page.
        /// </summary>
        [ObservableProperty] private string _orderNo = "";

        /// <summary>
        /// Hire explanation under the contract picker, built by UpdateHireText.
        /// </summary>
        [ObservableProperty] private string _hireText = "";

        /// <summary>
        /// Contracts now listed for the trip, by id. OnContractKeyChanged and UpdateHireText look
        /// the pick up here.
        /// </summary>
        private readonly Dictionary<long, TransportHireContract> _hire = [];


        /// <summary>
        /// Who took delivery and the path of the stored proof-of-delivery file.
        /// </summary>
        [ObservableProperty] private string _podBy = "", _podFile = "";

        /// <summary>
        /// Shortage line from the unloaded quantity, rebuilt by Recalc.
        /// </summary>
        [ObservableProperty] private string _shortageText = "";

        /// <summary>
        /// PIN the driver's link asks for; empty means the link opens without one.
        /// </summary>
        [ObservableProperty] private string _driverPin = "";

        /// <summary>
        /// Link status line: expiry, whether a PIN is asked, and any lock after wrong PINs.
        /// </summary>
        [ObservableProperty] private string _driverLinkText = "";


        /// <summary>
        /// Describes which link addresses exist. RefreshDriverLinkAsync refreshes it, and its texts
        /// explain a missing local or public link.
        /// </summary>
        public DriverLinkOptions LinkOptions { get; } = new();


        /// <summary>
        /// Advances on the saved trip, reloaded after each save or settlement.
        /// </summary>
        public ObservableCollection<TripAdvance> Advances { get; } = [];

        /// <summary>
        /// Accounts an advance can be paid from; FillPaidFromAsync fills them once per instance.
        /// </summary>
        public ObservableCollection<TransportPick> PaidFromAccounts { get; } = [];

        /// <summary>
        /// "Driver" or "Owner"; the owner choice is offered only for hired vehicles.
        /// </summary>
        [ObservableProperty] private string _advanceKind = "Driver";

        [ObservableProperty] private string _advanceMode = "Cash";


        /// <summary>
        /// Driver's sheet summary; it stays empty when the sheet has no figures.
        /// </summary>
        [ObservableProperty] private string _driverSheetText = "";

        /// <summary>
        /// E-way bill number and the vehicle registered on it.
        /// </summary>
        [ObservableProperty] private string _ewbNo = "", _ewbVehicle = "";

        [ObservableProperty] private string _bayanNo = "", _permitNo = "";

        /// <summary>
        /// E-way bill validity text, rebuilt by Recalc.
        /// </summary>
        [ObservableProperty] private string _ewbText = "";

        /// <summary>
        /// An order's agreed routes, filled only when the order has several.
        /// </summary>
        public ObservableCollection<TransportRoute> OrderRoutes { get; } = [];


        /// <summary>
        /// Order picker entries: the "none" placeholder first, then open orders, plus the typed
        /// order if it is not open.
        /// </summary>
        public ObservableCollection<ZendeRix.cs.TransportOrder> OpenOrders { get; } = [];

        public ObservableCollection<TransportPermit> OpenPermits { get; } = [];

        /// <summary>
        /// Open orders as last fetched, before the placeholder and the typed order are added.
        /// </summary>
        private List<ZendeRix.cs.TransportOrder> _openOrders = [];

        private List<TransportPermit> _openPermits = [];


        /// <summary>
        /// "Manual", "Scale" or, for tare, "StoredTare"; UpdateWeighText words them as typed, scale
        /// or stored.
        /// </summary>
        [ObservableProperty] private string _grossSource = "Manual", _tareSource = "Manual";

        /// <summary>
        /// Camera snapshots taken with each scale read; empty when no shot was taken.
        /// </summary>
        [ObservableProperty] private string _grossPhoto = "", _tarePhoto = "";

        /// <summary>
        /// Reason given for typed weights, saved as the weighment's manual reason.
        /// </summary>
        [ObservableProperty] private string _weighReason = "";


        /// <summary>
        /// Net weight line with the source of each weight.
        /// </summary>
        [ObservableProperty] private string _weighText = "";

        [ObservableProperty] private string _originCountry = "", _destCountry = "";


        /// <summary>
        /// Driver step points for the open trip, in step order.
        /// </summary>
        public ObservableCollection<StepPointRow> StepPoints { get; } = [];

        /// <summary>
        /// Step points of the previewed trip in the register.
        /// </summary>
        public ObservableCollection<StepPointRow> PreviewPoints { get; } = [];

        /// <summary>
        /// Typed start and end clock times; ToTrip wraps the end past midnight.
        /// </summary>
        [ObservableProperty] private string _startTimeText = "", _endTimeText = "";

        /// <summary>
        /// Number of loads; a new trip starts at 1.
        /// </summary>
        [ObservableProperty] private double _loads = 1;

        /// <summary>
        /// "Separate" or "Included". Included hides the minimum note and the tax text.
        /// </summary>
        [ObservableProperty] private string _freightMode = "Separate";

        [ObservableProperty] private string _serviceUid = "", _serviceName = "";


        /// <summary>
        /// Billing basis and unit. ShowLineBillQty, ShowMinQty and the labels read these. "Trip" is
        /// the basis of a blank trip.
        /// </summary>
        [ObservableProperty] private string _billingBasis = "Trip", _billingUnit = "";

        /// <summary>
        /// "Own" or "Hired"; IsHired compares against "Hired".
        /// </summary>
        [ObservableProperty] private string _ownership = "Own";

        [ObservableProperty] private string _ownerSupplierId = "";

        [ObservableProperty] private string _ownerBasis = "Trip", _ownerUnit = "";

        [ObservableProperty] private string _minimumNote = "", _ownerMinimumNote = "";

        [ObservableProperty] private string _notes = "";

        /// <summary>
        /// Must be filled before CancelTripAsync cancels.
        /// </summary>
        [ObservableProperty] private string _cancelReason = "";

        /// <summary>
        /// Weight, volume and material value line from Recalc.
        /// </summary>
        [ObservableProperty] private string _totalsText = "";

        /// <summary>
        /// Distance and hours line. It says whether the hours were typed, came from the hour meter
        /// or came from the times.
        /// </summary>
        [ObservableProperty] private string _readingsText = "";

        /// <summary>
        /// Asks for typed quantities when some goods cannot be converted to the billing unit.
        /// </summary>
        [ObservableProperty] private string _hint = "";

        /// <summary>
        /// Goods lines. Each calls LineChanged when edited.
        /// </summary>
        public ObservableCollection<TripLineVM> Lines { get; } = [];

        /// <summary>
        /// Tax sentence built by UpdateGstText. While it is empty, TaxText falls back to the trip's
        /// own tax percentage.
        /// </summary>
        private string _gstText = "";


        /// <summary>
        /// Whether each customer id is tax-registered, cached after the first lookup.
        /// </summary>
        private readonly Dictionary<string, bool> _registered = [];

        /// <summary>
        /// Item facts by item id. They feed the engine's conversions and each line view model.
        /// </summary>
        private Dictionary<string, TransportItemFacts> _facts = [];


        /// <summary>
        /// Vehicle number as saved on the trip, taken when it loads into the editor.
        /// </summary>
        private string _loadedVehicleNo = "";

        /// <summary>
        /// Driver-side stamp read when the trip loaded. LiveRefreshAsync compares with it to spot
        /// driver changes.
        /// </summary>
        private string _driverStamp = "";


        /// <summary>
        /// Notice that the driver changed the open trip; clearing it hides the notice.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLiveNotice))] private string _liveNotice = "";


        /// <summary>
        /// Preview blocks; AddPreviewSection skips any block whose fields are all blank.
        /// </summary>
        public ObservableCollection<PreviewSection> PreviewSections { get; } = [];

        /// <summary>
        /// Trip total shown under the preview.
        /// </summary>
        [ObservableProperty] private string _previewTotal = "";

        
        /// <summary>
        /// Asks for the shortage unit with a throwaway trip that carries only basis and unit, so
        /// the label needs no full ToTrip.
        /// </summary>
        public string UnloadedLabel => "Unloaded at site (" + PelbeVanTransportPapers.ShortageUnit(new TransportTrip { BillingBasis = BillingBasis, BillingUnit = BillingUnit }, _s) + ")";

        /// <summary>
        /// PodFile raises this when it changes.
        /// </summary>
        public bool HasPodFile => !string.IsNullOrWhiteSpace(PodFile);


        /// <summary>
        /// Copies a chosen scan into a shared folder under a name made from the trip number, then
        /// records it as received and saves the proof of delivery.
        /// </summary>
        [RelayCommand]
        private Task AttachPodAsync() => TransportCommon.Guard(async () =>
        {
            // The copy is named after the trip number, so a new trip has nothing to name it by.
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // Cancelling the dialog gives an empty path, which ends the command below.
            var (pick, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("Scans and photos|*.pdf;*.jpg;*.jpeg;*.png|All files|*.*");
            // Ends when nothing was picked or the picked file is gone.
            if (string.IsNullOrWhiteSpace(pick) || !File.Exists(pick)) return;
            // The trailing slash is trimmed so GetDirectoryName returns the parent. For example,
            // "D:\Pelbevan\Print\" becomes "D:\Pelbevan\TransportPOD". A root folder has no parent and
            // falls back to the temp path.
            var pods = Path.Combine(Path.GetDirectoryName(PelbeVanSettingsHelper2.GetService().PrintBaseFolder().TrimEnd('\\', '/')) ?? Path.GetTempPath(), "TransportPOD");
            // Creates the folder if needed; an existing folder is fine.
            Directory.CreateDirectory(pods);
            // Characters not allowed in file names become underscores; for example, "TRP/12" gives
            // "TRP_12".
            var safe = new string(TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // For example, "TRP_12-POD.jpg". Attaching again replaces the earlier file of the same
            // extension.
            var dest = Path.Combine(pods, safe + "-POD" + Path.GetExtension(pick));
            File.Copy(pick, dest, true);
            // Share the file so other computers can open it.
            _ = LanFileServer.DeleteFileAsync(dest).ContinueWith(_ => LanFileServer.PushFileAsync(dest));
            // The stored copy's path is recorded, not the picked original.
            PodFile = dest;
            // Attaching counts as received; an existing date is kept.
            if (!PodReceived) { PodReceived = true; PodDate = PodDate ?? DateTime.Now; }
            // Saves at once, so the attachment needs no separate save.
            await SavePodCoreAsync();
        });


        /// <summary>
        /// Opens the proof-of-delivery file in its default program. Failing that, it says where the
        /// file is or that it is not here.
        /// </summary>
        [RelayCommand]
        private async Task OpenPod()
        {
            // The stored path may belong to another computer, so it is first resolved to a local
            // copy.
            var path = HasPodFile ? await PelbeVanTransportDriver.LocalPathAsync(PodFile) : "";
            if (path.Length > 0 && File.Exists(path)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); return; }
            // Only asked when the file could not be opened here.
            var where = HasPodFile ? await PelbeVanTransportDriver.WhereIsAsync(PodFile) : "";
            TransportCommon.Info(where.Length > 0 ? "The proof of delivery photo can't be opened here. " + where : "The proof of delivery file is not on this computer.");
        }


        // Sending the link needs a saved, open trip with a driver.
        public bool CanSendDriverLink => !IsNew && Status == "Open" && !string.IsNullOrEmpty(DriverId);


        /// <summary>
        /// Sends the driver link for the saved trip. Either way the link status is refreshed, and
        /// on failure the link is shown so it can be sent another way.
        /// </summary>
        [RelayCommand]
        private Task SendDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // The link comes back even when sending failed.
            var (err, link) = await PelbeVanTransportDriver.SendAsync(TripNo, false);
            // Refreshed before the message, so the PIN quoted below is the current one.
            await RefreshDriverLinkAsync(TripNo);
            if (err.Length > 0) { TransportCommon.Error(err + (link.Length > 0 ? "\n\nThe link (to send another way):\n" + link : "")); return; }
            // The PIN is mentioned only when one is set.
            TransportCommon.Saved("Link sent to the driver" + (DriverPin.Length > 0 ? ". Tell them the PIN (" + DriverPin + "): it is not sent with the link." : ""));
        });


        // Driver link and PIN show on saved trips that are still open.
        public bool ShowDriverLink => !IsNew && Status == "Open";

        // The driver card shows on a new trip too.
        public bool ShowDriverCard => IsNew || ShowDriverLink;

        /// <summary>
        /// Service name and basis label joined by " · "; a blank part is left out, and with one
        /// part there is no separator.
        /// </summary>
        public string BillingSubtitle => string.Join(" · ", new[] { ServiceName, BasisLabel }.Where(x => !string.IsNullOrWhiteSpace(x)));


        /// <summary>
        /// Re-reads the link addresses, then the trip's PIN, link expiry and lock state, and builds
        /// DriverLinkText.
        /// </summary>
        private async Task RefreshDriverLinkAsync(string tripNo)
        {
            // Link options are refreshed even for a new trip, so the address hints stay current.
            await LinkOptions.RefreshAsync();
            // A trip with no number has no link: all link fields are cleared.
            if (string.IsNullOrEmpty(tripNo)) { DriverPin = ""; DriverLinkText = ""; HasDriverLink = false; return; }
            var info = await PelbeVanTransportDriver.InfoAsync(tripNo);
            DriverPin = info.Pin;
            HasDriverLink = info.HasLink;
            // Expiry shows as day-month-year hours:minutes.
            var link = info.HasLink ? $"Link works until {info.Expires:dd-MM-yyyy HH:mm}" : "No link yet: Send to driver or Copy link makes one";
            var pin = info.Pin.Length > 0 ? " · asks for the PIN" : " · opens without a PIN";
            // A lock after wrong PINs shows its end time; saving the PIN lifts it.
            var locked = info.LockedUntil.HasValue ? $" · locked after wrong PINs until {info.LockedUntil.Value:HH:mm} (Save PIN unlocks it)" : "";
            DriverLinkText = link + pin + locked;
        }


        /// <summary>
        /// Saves the typed PIN; an empty PIN makes the link open without one.
        /// </summary>
        [RelayCommand]
        private Task SaveDriverPinAsync() => TransportCommon.Guard(SaveDriverPinCoreAsync);


        /// <summary>
        /// Stores the PIN for the saved trip and refreshes the link status.
        /// </summary>
        private async Task SaveDriverPinCoreAsync()
        {
            // A PIN belongs to a saved trip.
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // An empty return string means success; any text is the error to show.
            var err = await PelbeVanTransportDriver.SetPinAsync(TripNo, DriverPin);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            // Refreshed so the lock and PIN notes reflect the change.
            await RefreshDriverLinkAsync(TripNo);
            // No link copied here: the PIN change works on its own.
            TransportCommon.Saved(DriverPin.Length > 0 ? $"PIN {DriverPin} set for {TripNo}. Tell the driver: it is not sent in the link." : TripNo + ": the link opens without a PIN");
        }


        /// <summary>
        /// Generates a new PIN and saves it at once.
        /// </summary>
        [RelayCommand]
        private Task RandomDriverPinAsync() => TransportCommon.Guard(async () =>
        {
            DriverPin = PelbeVanTransportDriver.RandomPin();
            await SaveDriverPinCoreAsync();
        });


        // Copies the link the settings prefer.
        [RelayCommand]
        private Task CopyDriverLinkAsync() => CopyDriverLinkCoreAsync(null);


        // Each button names the kind of link it copies.
        [RelayCommand]
        private Task CopyLocalLinkAsync() => CopyDriverLinkCoreAsync(false);


        /// <summary>
        /// Copies the public link; CopyLocalLink copies the local one.
        /// </summary>
        [RelayCommand]
        private Task CopyPublicLinkAsync() => CopyDriverLinkCoreAsync(true);


        /// <summary>
        /// null copies the link the settings prefer, false the local link and true the public link.
        /// An empty link reports why that kind is missing.
        /// </summary>
        private Task CopyDriverLinkCoreAsync(bool? publicLink) => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // Every kind is fetched together, and the one asked for is picked from them.
            var links = await PelbeVanTransportDriver.LinksAsync(TripNo, false);
            var link = publicLink == true ? links.Public : publicLink == false ? links.Local : links.Preferred;
            // Status is refreshed before reporting, as in SendDriverLinkAsync.
            await RefreshDriverLinkAsync(TripNo);
            // Each kind has its own explanation; the preferred kind uses NoLinkAddress.
            if (link.Length == 0) { TransportCommon.Error(publicLink == true ? LinkOptions.PublicText : publicLink == false ? LinkOptions.LocalText : NoLinkAddress); return; }
            PelbeVanHelper2.GetService().CopyToClipboard(link);
            // The message names the kind copied and adds the PIN when there is one.
            TransportCommon.Saved((publicLink == true ? "Public link" : publicLink == false ? "Local link" : "Driver link") + " copied" + (DriverPin.Length > 0 ? " (PIN " + DriverPin + ")" : ""));
        });


        /// <summary>
        /// Makes a fresh link and copies it, which stops the earlier one. The user confirms only
        /// when a link already exists.
        /// </summary>
        [RelayCommand]
        private Task NewDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            if (HasDriverLink && !await TransportCommon.ConfirmAsync("Make a new link for " + TripNo + "? The link sent before stops working.")) return;
            // The true argument makes a new link rather than reusing the old one.
            var (link, _) = await PelbeVanTransportDriver.LinkAsync(TripNo, true);
            // No address to build a link on: the shared explanation is shown.
            if (link.Length == 0) { TransportCommon.Error(NoLinkAddress); return; }
            PelbeVanHelper2.GetService().CopyToClipboard(link);
            await RefreshDriverLinkAsync(TripNo);
            TransportCommon.Saved("New link copied. The old link no longer opens the trip.");
        });


        /// <summary>
        /// Revokes the trip's link after confirmation.
        /// </summary>
        [RelayCommand]
        private Task StopDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            // A new trip, or one with no link, has nothing to stop, so nothing is shown.
            if (IsNew || !HasDriverLink) return;
            if (!await TransportCommon.ConfirmAsync("Stop the driver link for " + TripNo + "? It stops opening the trip at once.")) return;
            // Empty text back means the link was stopped.
            var err = await PelbeVanTransportDriver.RevokeAsync(TripNo);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            await RefreshDriverLinkAsync(TripNo);
            TransportCommon.Saved("Driver link stopped");
        });


        /// <summary>
        /// Saves the proof-of-delivery fields as they stand on the form.
        /// </summary>
        [RelayCommand]
        private Task SavePodAsync() => TransportCommon.Guard(SavePodCoreAsync);


        /// <summary>
        /// Writes the received flag, date, receiver, file and unloaded quantity for the saved trip.
        /// </summary>
        private async Task SavePodCoreAsync()
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // With received ticked and no date, the current time is used; with it unticked no date
            // is sent.
            var err = await PelbeVanTransportPapers.SetPodAsync(TripNo, PodReceived, PodReceived ? (PodDate ?? DateTime.Now) : null, PodBy, PodFile, UnloadedQty);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved(PodReceived ? "Proof of delivery for " + TripNo + " saved" : TripNo + ": proof of delivery pending");
        }


        /// <summary>
        /// Shows the card's scope only when the cached card is the applied one; with no card it
        /// names the vehicle's default rate.
        /// </summary>
        private void UpdateRateSource()
        {
            RateSourceText = RateCardId > 0 ? $"Rate card #{RateCardId}" + (_lastCard?.Id == RateCardId ? " · " + _lastCard.ScopeText : "") : "Vehicle's default rate";
        }

        
        // Expense - advance, and the driver's sheet

        public List<TransportPick> AdvanceKinds => IsHired
            ? new() { new TransportPick("Driver", "Driver"), new TransportPick("Owner", "Owner (hired vehicle)") }
            : new() { new TransportPick("Driver", "Driver") };

        /// <summary>
        /// Payment modes offered for an advance.
        /// </summary>
        public string[] AdvanceModes => PelbeVanTransportAdvances.Modes;


        /// <summary>
        /// Reloads the advances and the driver's sheet for the saved trip; a new trip gets the
        /// cleared state only.
        /// </summary>
        private async Task LoadAdvancesAsync()
        {
            // Cleared first, so a trip without advances never shows the previous trip's.
            Advances.Clear();
            DriverSheetText = "";
            CanSettleDriver = false;
            if (IsNew) return;
            // Captured before the await, so a result for a trip the editor has since left is
            // dropped.
            var trip = TripNo;
            var rows = await PelbeVanTransportAdvances.ListAsync(trip);
            // The editor moved to another trip during the fetch; its own load fills the list.
            if (trip != TripNo) return;
            foreach (var a in rows) Advances.Add(a);
            // A driver id starting with "AG:" has no driver's sheet.
            if (!string.IsNullOrWhiteSpace(DriverId) && !DriverId.StartsWith("AG:", StringComparison.Ordinal))
            {
                // The sheet is read for the trip's current driver.
                var sheet = await PelbeVanTransportAdvances.DriverSheetAsync(trip, DriverId);
                // A sheet with no figures at all leaves the summary empty and settling off.
                if (sheet.Advances > 0 || sheet.Expenses > 0 || sheet.Returned > 0 || sheet.PaidOut > 0)
                {
                    // A positive balance means the driver returns money and a negative one means
                    // the driver is owed it; a settled sheet shows neither.
                    DriverSheetText = "Driver: advance " + TransportCommon.Money(sheet.Advances) + " · trip expenses paid " + TransportCommon.Money(sheet.Expenses) +
                        (sheet.Returned > 0 ? " · returned " + TransportCommon.Money(sheet.Returned) : "") +
                        (sheet.PaidOut > 0 ? " · paid " + TransportCommon.Money(sheet.PaidOut) : "") +
                        (sheet.Settled ? " · settled" : sheet.Balance > 0 ? " · driver to return " + TransportCommon.Money(sheet.Balance) : " · we owe the driver " + TransportCommon.Money(-sheet.Balance));
                    // Settling is offered until the sheet is marked settled.
                    CanSettleDriver = !sheet.Settled;
                }
            }
        }


        /// <summary>
        /// Fetched once per instance; later calls return at once.
        /// </summary>
        private async Task FillPaidFromAsync()
        {
            if (PaidFromAccounts.Count > 0) return;
            foreach (var x in await TransportCommon.PaidFromAsync()) PaidFromAccounts.Add(x);
        }


        /// <summary>
        /// Opens the advance form with fresh defaults for a saved trip.
        /// </summary>
        [RelayCommand]
        private async Task StartAddAdvanceAsync()
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            await FillPaidFromAsync();
            // AdvanceKinds depends on whether the vehicle is hired, so it is raised each time the
            // form opens.
            OnPropertyChanged(nameof(AdvanceKinds));
            AdvanceKind = "Driver";
            AdvanceAmount = 0;
            AdvanceMode = "Cash";
            // An account picked earlier stays picked.
            AdvancePaidFrom ??= PaidFromAccounts.FirstOrDefault();
            IsAddingAdvance = true;
        }


        [RelayCommand] private void CancelAddAdvance() => IsAddingAdvance = false;


        /// <summary>
        /// Posts the advance dated today. A payment number is made for it, and the form closes only
        /// on success.
        /// </summary>
        [RelayCommand]
        private Task SaveAdvanceAsync() => TransportCommon.Guard(async () =>
        {
            // An empty paid-from pick is sent as an empty account id.
            var (err, payNo) = await PelbeVanTransportAdvances.PostAdvanceAsync(TripNo, AdvanceKind, AdvanceAmount, AdvancePaidFrom?.Id ?? "", AdvanceMode, DateTime.Today, "", new DesktopTransportNumberSource());
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved("Advance saved · payment " + payNo);
            IsAddingAdvance = false;
            // Reloaded so the new advance and the updated sheet show.
            await LoadAdvancesAsync();
        });


        /// <summary>
        /// Settles the driver's sheet through a cash or bank account after confirmation, then
        /// reloads the sheet.
        /// </summary>
        [RelayCommand]
        private Task SettleDriverAsync() => TransportCommon.Guard(async () =>
        {
            await FillPaidFromAsync();
            // The advance form's account is used if it is a cash or bank one; otherwise the first
            // cash or bank account is.
            var cash = (AdvancePaidFrom is { Extra: "Cash / bank" } ? AdvancePaidFrom : null) ?? PaidFromAccounts.FirstOrDefault(a => a.Extra == "Cash / bank");
            if (cash == null) { TransportCommon.Info("No cash or bank account to settle through."); return; }
            // The confirmation repeats the current sheet summary.
            if (!await TransportCommon.ConfirmAsync($"Settle the driver's sheet for {TripNo} through {cash.Name}? {DriverSheetText}")) return;
            // Dated today; a voucher number is made for the settlement.
            var (err, no) = await PelbeVanTransportAdvances.SettleDriverAsync(TripNo, cash.Id, DateTime.Today, new DesktopTransportNumberSource());
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved("Driver settled · voucher " + no);
            await LoadAdvancesAsync();
        });

        
        /// <summary>E-way bill fields show where the tax country is India, Bayan fields where Saudi VAT applies.</summary>
        public bool ShowEwb => ZendeRix.Models.Sealed.PelbevanPref._govRules?.TaxCountryIndia == true;

        /// <summary>
        /// Reads the tax rules; with no rules loaded, both flags are false.
        /// </summary>
        public bool ShowBayan => ZendeRix.Models.Sealed.PelbevanPref._govRules?.TaxTypeVATSaudi == true;


        /// <summary>
        /// Sends the saved vehicle to the saved e-way bill as Part B, but only when the screen
        /// matches what is saved.
        /// </summary>
        [RelayCommand]
        private Task PushEwbVehicleAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }

            // Ask the trip itself, not an in-memory copy: the number on screen may not be the one that is saved.
            var saved = await PelbeVanTransport.GetTripAsync(TripNo);
            // A trip that can no longer be read ends the command without a message.
            if (saved == null) return;
            // Only the digits of the typed number count; for example, "1234 5678" becomes
            // "12345678".
            var typed = new string((EwbNo ?? "").Where(char.IsDigit).ToArray());
            // The e-way bill number or vehicle differs from the saved trip, so the user must save
            // first.
            if (saved.EwbNo != typed || saved.VehicleNo != (Vehicle?.VehicleNo ?? ""))
            { TransportCommon.Info("Save the trip first: the e-way bill or vehicle on screen is not saved yet."); return; }

            if (!await TransportCommon.ConfirmAsync($"Send vehicle {saved.VehicleNo} to e-way bill {saved.EwbNo} as Part B?")) return;
            // Empty text back means Part B was updated.
            var err = await PelbeVanTransportPapers.PushVehicleAsync(saved);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            // Takes the vehicle now on the bill from the saved trip.
            EwbVehicle = saved.EwbVehicle;
            TransportCommon.Saved("Part B updated: " + saved.VehicleNo);
            // Recalculated so the e-way bill validity text is redone.
            Recalc();
        });


        /// <summary>
        /// Renders the consignment note of the saved trip to a temporary PDF and opens it; copies
        /// "3" asks for the three-copy layout.
        /// </summary>
        [RelayCommand]
        private Task PrintConsignmentNoteAsync(string copies) => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // The note is drawn from the saved trip, not from the form.
            var trip = await PelbeVanTransport.GetTripAsync(TripNo);
            if (trip == null) return;
            // Write the built-in template to the print folder when it is not there yet.
            try
            {
                // A template already in the print folder is left alone; any failure writing it is
                // ignored and printing goes on.
                var dir = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                Directory.CreateDirectory(dir);
                var tmpl = Path.Combine(dir, "TransportConsignmentNote.json");
                if (!File.Exists(tmpl)) await File.WriteAllTextAsync(tmpl, PelbeVanTransportPapers.BuiltInTemplate());
            }
            catch { }
            // Any copies text other than "3" gives the single layout.
            var pdf = await PelbeVanTransportPapers.RenderPdfAsync(trip, copies == "3");
            // An empty render is reported instead of opening a blank file.
            if (pdf == null || pdf.Length == 0) { TransportCommon.Error("The consignment note template drew nothing."); return; }
            // Notes go to a fixed temp subfolder, named after the trip number with unsafe
            // characters replaced.
            var dirTmp = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
            Directory.CreateDirectory(dirTmp);
            var file = Path.Combine(dirTmp, new string(trip.TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + "-CN.pdf");
            // Overwrites the earlier note of the same trip.
            await File.WriteAllBytesAsync(file, pdf);
            // Opens the PDF in the default viewer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        });

        
        // Work order to trip

        
        [RelayCommand]
        private Task TripForOrderAsync(TransportOrder o) => TransportCommon.Guard(async () =>
        {
            // A missing order does nothing.
            if (o == null) return;
            // Only an active order makes a trip; otherwise its status is reported in lower case.
            if (!o.IsActive) { TransportCommon.Info($"Order {o.OrderNo} is {o.Status.ToLowerInvariant()}."); return; }

            // On another screen, carry the order over, customer, site, points, permit, material, straight into Add a trip.
            if (!IsEntryPage) { GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(o)); return; }

            // The editor is cleared first; the order's fields then go into the blank trip.
            await NewTripAsync();
            // Written outside _suspend, so the customer change queues rate-card and hire lookups.
            CustomerId = o.CustomerId; CustomerName = o.CustomerName; CustomerSearch = o.CustomerName;
            ProjectSite = o.Site;
            LoadingLocation = o.FromPlace; UnloadingLocation = o.ToPlace;
            OrderNo = o.OrderNo;
            PermitNo = o.PermitNo;
            // Offers the order's routes and picks the one matching the places just set.
            SetOrderRoutes(o);
            // The order's material becomes a goods line at the order's quantity and unit.
            if (o.MaterialUid.Length > 0) await AddItemLineAsync(new TransportPick(o.MaterialUid, o.MaterialName), o);
        });

        
        
        /// <summary>True when the order agreed several points, so the picker has a choice to show.</summary>
        public bool HasOrderRoutes { get => OrderRoutes.Count > 1; }


        /// <summary>
        /// Fills OrderRoutes from an order with several routes; a null order or a single-route
        /// order clears them.
        /// </summary>
        private void SetOrderRoutes(TransportOrder o)
        {
            OrderRoutes.Clear();
            if (o != null && o.HasManyRoutes)
                foreach (var r in o.Routes) OrderRoutes.Add(r);
            // Which of them is these points, so opening a trip names the right route.
            var prev = _suspend; _suspend = true;
            // Picked under _suspend, so OnPickedRouteChanged does not write the route's places
            // back over the typed ones. No match leaves nothing picked.
            PickedRoute = OrderRoutes.FirstOrDefault(r => r.Matches(LoadingLocation ?? "", UnloadingLocation ?? ""));
            // The earlier flag is restored rather than cleared, because callers may already be
            // suspended.
            _suspend = prev;
            // HasOrderRoutes counts the list, which has just changed.
            OnPropertyChanged(nameof(HasOrderRoutes));
        }

        
        
        /// <summary>
        /// Fetches the open orders and permits, then rebuilds the pickers around the typed numbers.
        /// </summary>
        private async Task LoadPickListsAsync()
        {
            _openOrders = await PelbeVanTransportOrders.ListAsync(false);
            _openPermits = await PelbeVanTransportPermits.ListAsync(false);
            await SyncPicksAsync();
        }


        
        // Contract hire: the cards for this trip

        
        private async Task LoadHireContractsAsync()
        {
            // Taken before the lookups, so a reload started meanwhile wins.
            var seq = ++_hireSeq;
            try
            {
                // Contracts that fit the customer, the vehicle and the trip date.
                var list = await PelbeVanTransportHire.ForTripAsync(CustomerId, Vehicle?.Id ?? "", TripDate);
                // Any contract the trip is already on stays listed, falling out of the dates must not unpin it.
                var keep = ContractId;
                // The trip's own contract is added even when it no longer fits the dates.
                if (keep > 0 && !list.Any(c => c.Id == keep))
                {
                    var cur = await PelbeVanTransportHire.GetAsync(keep);
                    if (cur != null) list.Add(cur);
                }
                // A newer load started during the awaits; its list replaces this one.
                if (seq != _hireSeq) return;
                // Reloading the cards after a pick never adopts again.
                var prev = _suspend; _suspend = true;
                // The map and the picker are rebuilt together so a listed contract can always be
                // looked up.
                _hire.Clear(); HireContracts.Clear();
                // The "0" entry is the first choice and matches ContractKey "0".
                HireContracts.Add(new TransportPick("0", "Not on a contract"));
                foreach (var c in list)
                {
                    _hire[c.Id] = c;
                    HireContracts.Add(new TransportPick(c.Id.ToString(CultureInfo.InvariantCulture), c.Title));
                }
                // Written as "" and then as the kept id, so the change hook fires even when the id
                // is unchanged. Under _suspend that hook only rebuilds the hire text.
                ContractKey = "";
                ContractKey = keep.ToString(CultureInfo.InvariantCulture);
                // The flag is restored before the auto pick below, so picking there applies the
                // contract's rates.
                _suspend = prev;
                // A trip being made on a desktop with one option goes in ticked: pages given no contract stay off contract.
                if (keep == 0 && IsNew && list.Count == 1 && CanEditTrip)
                {
                    // This write runs OnContractKeyChanged, which applies the contract and
                    // rebuilds the text itself.
                    ContractKey = list[0].Id.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                // Every other path rebuilds the text here.
                UpdateHireText();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Trips.Hire"); }
        }

    // ── Order / permit pickers ─────────────────────────────────────────────

    private async Task SyncPicksAsync()
    {
        // The pickers exist only on the entry page.
        if (!IsEntryPage) return;
        // The numbers are trimmed once; the check below compares against these.
        string ono = (OrderNo ?? "").Trim();
        string pno = (PermitNo ?? "").Trim();

        // The "none" placeholder always heads the list.
        List<TransportOrder> orders = new() { NoOrder };
        orders.AddRange(_openOrders);
        // A typed order that is not among the open ones is fetched by the id held in its number,
        // so a closed order still shows.
        if (ono.Length > 0 && !orders.Any(o => o.Id > 0 && o.OrderNo.Equals(ono, StringComparison.OrdinalIgnoreCase)))
        {
            // IdOf gives 0 or less when the number holds no id, and then nothing is fetched.
            long id = PelbeVanTransportOrders.IdOf(ono);
            if (id > 0 && await PelbeVanTransportOrders.GetAsync(id, "") is { } order)
                orders.Insert(1, order);
        }

        // Permits follow the same pattern.
        List<TransportPermit> permits = new() { NoPermit };
        permits.AddRange(_openPermits);
        // The placeholder's Id -1 is left out of the match, so the number in the "none" entry is
        // never compared.
        if (pno.Length > 0 && !permits.Any(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase)))
        {
            // A permit number that is not found is still listed, as an entry with Id -2
            // (MissingPermitId).
            permits.Insert(1, await PelbeVanTransportPermits.GetAsync(pno, "")
                ?? new TransportPermit { Id = -2, PermitNo = pno, PermitType = "" });
        }

        // The boxes changed while the lookups ran: a later sync handles the new text.
        if ((OrderNo ?? "").Trim() != ono || (PermitNo ?? "").Trim() != pno) return;

        // Raised while the lists and picks change, so the picker hooks do not write OrderNo, write
        // PermitNo or apply an order.
        _syncingPicks = true;
        try
        {
            // A list equal to the current one is left as it is.
            if (!OpenOrders.SequenceEqual(orders))
            {
                OpenOrders.Clear();
                foreach (TransportOrder o in orders) OpenOrders.Add(o);
            }
            if (!OpenPermits.SequenceEqual(permits))
            {
                OpenPermits.Clear();
                foreach (TransportPermit p in permits) OpenPermits.Add(p);
            }
            // An empty order number clears the pick. The placeholder is never picked because its
            // Id is not above zero.
            PickedOrder = ono.Length == 0 ? null
                : OpenOrders.FirstOrDefault(o => o.Id > 0 && o.OrderNo.Equals(ono, StringComparison.OrdinalIgnoreCase));
            // The -2 entry for a missing permit can be picked; the -1 placeholder cannot.
            PickedPermit = pno.Length == 0 ? null
                : OpenPermits.FirstOrDefault(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Always cleared, even if a collection change throws.
            _syncingPicks = false;
        }
    }


    /// <summary>
    /// Applies a picked order. The customer and order number are replaced, while site, places,
    /// permit and material fill only where the trip has none yet.
    /// </summary>
    private Task ApplyOrderAsync(TransportOrder o) => TransportCommon.Guard(async () =>
    {
        // Setting the number starts a picker sync through OnOrderNoChanged.
        OrderNo = o.OrderNo;
        // The customer is replaced only when it differs, so the same customer does not queue fresh
        // lookups.
        if (CustomerId != o.CustomerId)
        {
            CustomerId = o.CustomerId;
            CustomerName = o.CustomerName;
            CustomerSearch = o.CustomerName;
        }
        // Site and places are taken from the order only when they are blank.
        if (string.IsNullOrWhiteSpace(ProjectSite)) ProjectSite = o.Site;
        if (string.IsNullOrWhiteSpace(LoadingLocation)) LoadingLocation = o.FromPlace;
        if (string.IsNullOrWhiteSpace(UnloadingLocation)) UnloadingLocation = o.ToPlace;
        // Routes are offered even when the places were already typed; the picker then names the
        // matching route.
        SetOrderRoutes(o);
        // The order's permit fills an empty permit box only.
        if (o.PermitNo.Length > 0 && string.IsNullOrWhiteSpace(PermitNo)) PermitNo = o.PermitNo;
        // The material line is added only to a trip with no goods yet, so a repeat pick adds no
        // second line.
        if (o.MaterialUid.Length > 0 && Lines.Count == 0)
            await AddItemLineAsync(new TransportPick(o.MaterialUid, o.MaterialName, ""), o);
    });


    // ── Weighment (manual + scale) ─────────────────────────────────────────

    public bool HasScale => !string.IsNullOrWhiteSpace(_s.Weighbridge.Port);


    /// <summary>
    /// True when either weight was typed, which is when a reason for typed weights is needed.
    /// </summary>
    public bool WeighTyped => GrossSource == "Manual" || TareSource == "Manual";


    /// <summary>
    /// Builds the net line: net in kg, the net in the settings' weight unit when that is not kg,
    /// and the source of each weight.
    /// </summary>
    private void UpdateWeighText()
    {
        // For example, gross 25000 and tare 9200 give a net of 15800 kg. With only a tare entered
        // the net is negative.
        double net = Math.Round(GrossKg - TareKg, 3);
        // With neither weight entered the line stays empty.
        if (GrossKg <= 0 && TareKg <= 0)
        {
            WeighText = "";
            return;
        }
        string main = $"Net {net:#,0.###} kg";
        // The converted figure is left out when the weight unit is kg, since it would repeat the
        // net.
        string inUnit = _s.WeightUnit.Equals("kg", StringComparison.OrdinalIgnoreCase) ? "" : $" ({_s.WeightOut(net):0.###} {_s.WeightUnit})";
        string gross = GrossSource == "Manual" ? "typed" : "scale";
        // Sources other than "Manual" and "StoredTare" read as scale.
        string tare = TareSource switch
        {
            "Manual" => "typed",
            "StoredTare" => "stored",
            _ => "scale"
        };
        WeighText = main + inUnit + " · gross " + gross + " · tare " + tare;
    }


    /// <summary>
    /// Resets the weighment fields, then loads the saved weighment of a saved trip.
    /// </summary>
    private async Task LoadWeighmentAsync()
    {
        // The resets are code writes, so they must not mark the sources as manual.
        _weighPushing = true;
        GrossKg = 0;
        TareKg = 0;
        GrossSource = "Manual";
        TareSource = "Manual";
        GrossAt = null;
        TareAt = null;
        GrossPhoto = "";
        TarePhoto = "";
        WeighReason = "";
        _weighPushing = false;
        // The scale setting may have changed with the settings, so HasScale is raised.
        OnPropertyChanged(nameof(HasScale));
        // A new trip has no weighment.
        if (IsNew)
        {
            UpdateWeighText();
            return;
        }
        // Null when the trip was never weighed.
        TransportWeighment? w = await PelbeVanTransportWeigh.GetAsync(TripNo, "");
        if (w is null)
        {
            UpdateWeighText();
            return;
        }
        // Loaded values keep their saved sources.
        _weighPushing = true;
        GrossKg = w.GrossKg;
        TareKg = w.TareKg;
        GrossSource = w.GrossSource;
        TareSource = w.TareSource;
        GrossAt = w.GrossAt;
        TareAt = w.TareAt;
        GrossPhoto = w.GrossPhoto;
        TarePhoto = w.TarePhoto;
        WeighReason = w.ManualReason;
        _weighPushing = false;
        UpdateWeighText();
    }


    /// <summary>Snapshot from the weighbridge camera; "" when there is no camera, no saved trip or the shot failed.</summary>
    private async Task<string> PhotoAsync(string kind)
    {
        // No camera URL or no saved trip means no photo path.
        if (string.IsNullOrWhiteSpace(_s.Weighbridge.CameraUrl) || IsNew) return "";
        // The folder sits next to the print folder; a print folder at a drive root falls back to
        // the temp path.
        string folder = Path.Combine(
            Path.GetDirectoryName(PelbeVanSettingsHelper2.GetService().PrintBaseFolder().TrimEnd('\\', '/')) ?? Path.GetTempPath(),
            "TransportWeigh");
        string safeTrip = string.Concat(TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // For example, "TRP_12-gross-143005.jpg". The time stamp keeps repeated reads apart.
        string path = Path.Combine(folder, $"{safeTrip}-{kind}-{DateTime.Now:HHmmss}.jpg");
        // The snapshot call returns empty text on success; any text means failure, and then "" is
        // returned.
        return (await PelbeVanTransportWeigh.SnapshotAsync(_s.Weighbridge.CameraUrl, path)).Length == 0 ? path : "";
    }


    [RelayCommand]
    private Task ReadGrossAsync() => ReadScaleIntoAsync(true);


    [RelayCommand]
    private Task ReadTareAsync() => ReadScaleIntoAsync(false);


    /// <summary>
    /// Reads the scale into gross or tare, with a camera snapshot when one is set up, and marks the
    /// source as scale.
    /// </summary>
    private Task ReadScaleIntoAsync(bool gross) => TransportCommon.Guard(async () =>
    {
        // Reads are tied to a saved trip, which the snapshot file is named after.
        if (IsNew)
        {
            TransportCommon.Info("Save the trip first.");
            return;
        }
        // Turned off in the finally, even after a failure.
        Weighing = true;
        try
        {
            var (kg, _, note) = await PelbeVanTransportWeigh.ReadScaleAsync(_s.Weighbridge, 8000);
            // A note with no weight is a failure; a note with a weight is shown as information and
            // the weight is used.
            if (note.Length > 0 && kg <= 0)
            {
                TransportCommon.Error(note);
                return;
            }
            if (note.Length > 0) TransportCommon.Info(note);
            // The photo is taken before the fields change.
            string photo = await PhotoAsync(gross ? "gross" : "tare");
            // On so the writes keep the "Scale" source instead of flipping to Manual.
            _weighPushing = true;
            if (gross)
            {
                GrossKg = kg;
                GrossSource = "Scale";
                GrossAt = DateTime.Now;
                GrossPhoto = photo;
            }
            else
            {
                TareKg = kg;
                TareSource = "Scale";
                TareAt = DateTime.Now;
                TarePhoto = photo;
            }
            _weighPushing = false;
            // Redone once after both the weight and the source are in.
            UpdateWeighText();
        }
        finally
        {
            Weighing = false;
        }
    });


    /// <summary>
    /// Puts the vehicle's stored tare into the tare field.
    /// </summary>
    [RelayCommand]
    private Task UseStoredTareAsync() => TransportCommon.Guard(async () =>
    {
        // No vehicle means no stored tare to look up.
        if (Vehicle is null) return;
        var (tare, at) = await PelbeVanTransportWeigh.StoredTareAsync(Vehicle.Id, "");
        // No stored tare yet: the user is told how to store one.
        if (tare <= 0)
        {
            TransportCommon.Info(Vehicle.VehicleNo + " has no stored tare yet: weigh it empty and tick \"Keep as stored tare\".");
            return;
        }
        // On so the stored value keeps its "StoredTare" source.
        _weighPushing = true;
        TareKg = tare;
        TareSource = "StoredTare";
        TareAt = at;
        _weighPushing = false;
        UpdateWeighText();
    });


    /// <summary>
    /// Saves the weighment of the saved trip, then reloads the whole trip into the editor.
    /// </summary>
    [RelayCommand]
    private Task SaveWeighmentAsync() => TransportCommon.Guard(async () =>
    {
        if (IsNew)
        {
            TransportCommon.Info("Save the trip first.");
            return;
        }
        // Times never set are saved as now.
        TransportWeighment w = new()
        {
            TripNo = TripNo,
            GrossKg = GrossKg,
            TareKg = TareKg,
            GrossSource = GrossSource,
            TareSource = TareSource,
            GrossAt = GrossAt ?? DateTime.Now,
            TareAt = TareAt ?? DateTime.Now,
            GrossPhoto = GrossPhoto,
            TarePhoto = TarePhoto,
            ManualReason = WeighReason
        };
        // StoreTare decides whether this tare is kept for the vehicle.
        string msg = await PelbeVanTransportWeigh.SaveAsync(w, StoreTare, await TransportCommon.UserAsync(), "");
        // A message starting "The weighment is saved" is success with a note; any other text is an
        // error.
        if (msg.Length > 0 && !msg.StartsWith("The weighment is saved", StringComparison.Ordinal))
        {
            TransportCommon.Error(msg);
            return;
        }
        if (msg.Length > 0) TransportCommon.Info(msg);
        else TransportCommon.Saved($"Weighment saved · net {w.NetKg:#,0.###} kg");
        // The editor is refilled from the saved trip, so unsaved edits in other fields are
        // replaced too.
        TransportTrip? trip = await PelbeVanTransport.GetTripAsync(TripNo, "");
        if (trip is not null) await LoadIntoEditorAsync(trip);
    });


    /// <summary>
    /// Renders the slip from the saved weighment and trip into a temp PDF named after the slip
    /// number.
    /// </summary>
    [RelayCommand]
    private Task PrintWeighSlipAsync() => TransportCommon.Guard(async () =>
    {
        // Both are read from storage; a new trip has neither.
        TransportWeighment? w = IsNew ? null : await PelbeVanTransportWeigh.GetAsync(TripNo, "");
        TransportTrip? trip = IsNew ? null : await PelbeVanTransport.GetTripAsync(TripNo, "");
        // Either one missing means the weighment has not been saved yet.
        if (w is null || trip is null)
        {
            TransportCommon.Info("Save the weighment first.");
            return;
        }
        byte[]? pdf = await PelbeVanTransportWeigh.RenderSlipAsync(w, trip, "");
        // An empty render is reported as an error.
        if (pdf is null || pdf.Length <= 0)
        {
            TransportCommon.Error("The weighment slip drew nothing.");
            return;
        }
        string dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(dir);
        // Unsafe characters in the slip number become underscores.
        string file = Path.Combine(dir, string.Concat(w.SlipNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".pdf");
        await File.WriteAllBytesAsync(file, pdf);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });


    // ── Invoice annexure and delivery pack ─────────────────────────────────

    [RelayCommand]
    private Task OpenAnnexureAsync() => TransportCommon.Guard(async () =>
    {
        // The annexure lists the trips of one invoice, so it needs a billed trip.
        if (!IsBilled || string.IsNullOrEmpty(BilledInvoice))
        {
            TransportCommon.Info("Bill the trip first: the annexure lists every trip on its invoice.");
            return;
        }
        // Every trip on the invoice is fetched and drawn into one PDF.
        byte[]? pdf = await PelbeVanTransportStatement.RenderAnnexurePdfAsync(
            await PelbeVanTransportStatement.TripsOnInvoiceAsync(BilledInvoice, ""), BilledInvoice, "");
        if (pdf is null || pdf.Length <= 0)
        {
            TransportCommon.Error("The trip annexure drew nothing.");
            return;
        }
        try
        {
            // Leave an editable copy of the built-in layout in the print folder.
            string printFolder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            string template = Path.Combine(printFolder, "TransportTripAnnexure.json");
            // An editable layout is written only when the print folder exists and has none.
            // Failures are ignored.
            if (Directory.Exists(printFolder) && !File.Exists(template))
                await File.WriteAllTextAsync(template, PelbeVanTransportStatement.BuiltInTemplate());
        }
        catch { }
        string dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(dir);
        // Named "Trips-" plus the invoice number, so reopening overwrites the earlier file.
        string file = Path.Combine(dir, "Trips-" + string.Concat(BilledInvoice.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".pdf");
        await File.WriteAllBytesAsync(file, pdf);
        // Opens the PDF in the default viewer.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });


    [RelayCommand]
    private Task SendPackAsync() => TransportCommon.Guard(async () =>
    {
        // The pack belongs to an invoice, so an unbilled trip cannot send one.
        if (!IsBilled || string.IsNullOrEmpty(BilledInvoice))
        {
            TransportCommon.Info("Bill the trip first.");
            return;
        }
        // The user confirms before anything is sent to the customer.
        if (!await TransportCommon.ConfirmAsync($"Send the trip annexure of invoice {BilledInvoice} and the proof of delivery scans to {CustomerName} on WhatsApp?"))
            return;
        // The result says how many files went and which were skipped.
        var result = await PelbeVanTransportStatement.SendPackAsync(BilledInvoice, "", "");
        if (result.Error.Length > 0)
        {
            TransportCommon.Error(result.Error);
            return;
        }
        // Skipped files are listed after the count.
        TransportCommon.Saved($"Sent {result.FilesSent} file(s) on WhatsApp"
            + (result.Skipped.Count > 0 ? " · not sent: " + string.Join(", ", result.Skipped) : ""));
    });


    // ── Countries (VAT rules) ──────────────────────────────────────────────

    public bool ShowCountries => PelbevanPref._govRules?.TaxTypeVAT ?? false;


    /// <summary>The business's own tax country first, then the rest of the list.</summary>
    public List<string> Countries
    {
        // Rebuilt on every read, with the business's own tax country first.
        get
        {
            // No tax rules or no country gives an empty string, and the list stays in its fixed
            // order.
            string own = PelbevanPref._govRules?.TaxCountry ?? "";
            // Fixed list of the countries offered.
            List<string> list = new() { "Saudi Arabia", "United Arab Emirates", "Bahrain", "Oman", "Qatar", "Kuwait", "Jordan", "Iraq", "Yemen", "Egypt", "Syria", "Lebanon", "Turkey" };
            // For example, "Oman" moves to the front. A country not in the list is added at the
            // front, giving 14 entries.
            list.Remove(own);
            if (own.Length > 0) list.Insert(0, own);
            return list;
        }
    }


    // ── Step points (where the driver marked each stage) ───────────────────

    public bool HasStepPoints => StepPoints.Count > 0;


    /// <summary>
    /// A null dictionary clears the rows; HasStepPoints is raised afterwards.
    /// </summary>
    private void SetStepPoints(Dictionary<string, TransportStepPoint> points)
    {
        FillPoints(StepPoints, points);
        OnPropertyChanged(nameof(HasStepPoints));
    }


    /// <summary>
    /// Rows follow the fixed step order in StepNames; steps the driver never marked are left out.
    /// </summary>
    private static void FillPoints(ObservableCollection<StepPointRow> rows, Dictionary<string, TransportStepPoint> points)
    {
        rows.Clear();
        foreach (var (key, label) in TransportTrip.StepNames)
        {
            // Shows when the step was marked, its map link and its accuracy in metres when known.
            if (points != null && points.TryGetValue(key, out TransportStepPoint? p))
                rows.Add(new StepPointRow(label, p.At.ToString("dd-MM HH:mm", CultureInfo.InvariantCulture), p.MapUrl, p.Acc > 0 ? $"±{p.Acc:0} m" : ""));
        }
    }


    /// <summary>
    /// Raised by PreviewTripAsync after the preview's points are filled.
    /// </summary>
    public bool HasPreviewPoints => PreviewPoints.Count > 0;


    /// <summary>
    /// Opens a step's map link in the default browser; an empty link does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenMap(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to start the browser is shown rather than thrown.
            TransportCommon.Error("The map could not be opened: " + ex.Message);
        }
    }


    // ══════════════════════════════════════════════════ edit state flags ══

    public string EditorTitle => !IsEditorOpen ? "" : TripNo.Length == 0 ? "New trip" : "Trip " + TripNo;


    /// <summary>
    /// Hired vehicles show owner fields and allow owner advances.
    /// </summary>
    public bool IsHired => Ownership == "Hired";

    public bool IsCancelled => Status == "Cancelled";

    public bool IsCompleted => Status == "Completed";

    /// <summary>
    /// The trip is new until it has a number; saving gives it one.
    /// </summary>
    public bool IsNew => TripNo.Length == 0;


    /// <summary>
    /// Editing needs an open editor on a trip that is not cancelled and not billed. A completed
    /// trip is editable unless the user's rights forbid it.
    /// </summary>
    public bool CanEditTrip => IsEditorOpen && !IsCancelled && !IsBilled && (!IsCompleted || !TransportCommon.Power.DenyEditCompletedTrip);

    /// <summary>
    /// Rates can also be locked by the user's rights.
    /// </summary>
    public bool CanEditRates => CanEditTrip && !TransportCommon.Power.DenyRateEdit;

    /// <summary>
    /// Only an editable trip that is not yet completed can be completed.
    /// </summary>
    public bool CanComplete => CanEditTrip && !IsCompleted;

    /// <summary>
    /// Reopening needs a completed trip that is neither billed nor settled with the owner, plus the
    /// right to edit completed trips. It does not need an open editor.
    /// </summary>
    public bool CanReopen => IsCompleted && !IsBilled && SettlementNo.Length == 0 && !TransportCommon.Power.DenyEditCompletedTrip;

    /// <summary>
    /// Cancelling needs a saved trip that is not cancelled, billed or settled, plus the right to
    /// cancel.
    /// </summary>
    public bool CanCancel => !IsNew && !IsCancelled && !IsBilled && SettlementNo.Length == 0 && !TransportCommon.Power.DenyCancelTrip;


    /// <summary>
    /// A billed trip shows its invoice in place of the status.
    /// </summary>
    public string StatusText => IsBilled ? "Billed · " + BilledInvoice : Status;


    /// <summary>
    /// Labels and units come from the settings for the trip's basis and unit.
    /// </summary>
    public string BasisLabel => _s.BasisLabel(BillingBasis, BillingUnit);

    public string BasisUnit => _s.BasisUnit(BillingBasis, BillingUnit);

    public string OwnerBasisLabel => _s.BasisLabel(OwnerBasis, OwnerUnit);

    public string OwnerBasisUnit => _s.BasisUnit(OwnerBasis, OwnerUnit);


    /// <summary>
    /// The per-line "In unit" column shows only when billing by quantity.
    /// </summary>
    public bool ShowLineBillQty => BillingBasis == "Quantity";

    public string LineBillQtyHeader => "In " + BillingUnit;

    /// <summary>
    /// True when freight is included in the material price.
    /// </summary>
    public bool FreightIncluded => FreightMode == "Included";

    /// <summary>
    /// Minimum quantity does not apply to per-trip billing.
    /// </summary>
    public bool ShowMinQty => BillingBasis != "Trip";

    public bool ShowOwnerMinQty => OwnerBasis != "Trip";

    public string MinQtyLabel => "Minimum " + BasisUnit;

    public string OwnerMinQtyLabel => "Minimum " + OwnerBasisUnit;


    // ── Tax text ───────────────────────────────────────────────────────────

    public string TaxText => _gstText.Length > 0 ? _gstText
        : TaxPct > 0 ? $"Tax {TaxPct:0.##}% {(TaxInclusive ? "included" : "added")} on the invoice"
        : "No tax on the service";


    /// <summary>
    /// Looks up whether the customer is tax-registered, caches the answer and recalculates.
    /// Failures leave the cache empty.
    /// </summary>
    private async Task LookUpRegistrationAsync(string id)
    {
        try
        {
            bool registered = await PelbeVanTransportInvoice.CustomerRegisteredAsync(id, "");
            // With the answer cached, the next Recalc finds it and builds the tax text.
            _registered[id] = registered;
            Recalc();
        }
        catch { }
    }


    /// <summary>
    /// Builds the tax sentence. Freight included gives none; outside India it is the freight VAT;
    /// in India it is GST, which may need the customer's registration.
    /// </summary>
    private void UpdateGstText(TransportTrip t)
    {
        // Freight included in the price has no separate tax line.
        if (FreightMode == "Included")
        {
            _gstText = "";
            return;
        }
        // Any country other than India takes the freight VAT label.
        if (PelbevanPref._govRules?.TaxCountryIndia != true)
        {
            string vat = PelbeVanTransportInvoice.FreightVat(t).Label;
            _gstText = vat.Length == 0 ? "" : "VAT on the invoice: " + vat;
            return;
        }
        // When no registration lookup is needed, the customer counts as unregistered.
        bool registered = false;
        // The first time a customer needs checking, the lookup starts and the old text stays until
        // its Recalc.
        if (PelbeVanTransportInvoice.NeedsRegistration(t, _s) && !_registered.TryGetValue(CustomerId ?? "", out registered))
        {
            // Unknown yet: the lookup recalculates once the answer is in.
            _ = LookUpRegistrationAsync(CustomerId ?? "");
            return;
        }
        // GST for the trip, worked out from the settings and registration.
        FreightGst gst = PelbeVanTransportInvoice.FreightGstFor(t, _s, registered);
        _gstText = gst.Label.Length == 0 ? "" : "GST on the invoice: " + gst.Label;
    }


    // ── Stock ──────────────────────────────────────────────────────────────

    public bool HasSellLines => Lines.Any(l => l.IsSell);


    /// <summary>
    /// Empty with no lines to sell. Otherwise it says the material has left the load location, or
    /// will leave it on completion.
    /// </summary>
    public string StockText => !HasSellLines ? ""
        : StockMoved ? "Material has left " + (LoadLocation?.Name ?? "stock") + " (moved to Delivered not invoiced)."
        : "Material leaves " + (LoadLocation?.Name ?? "Main Stock") + " when the trip is completed.";


    /// <summary>
    /// Raises every derived flag and label at once; Recalc calls it after each pass.
    /// </summary>
    private void RaiseFlags()
    {
        foreach (string name in new[]
                 {
                     nameof(IsHired), nameof(IsCancelled), nameof(IsCompleted), nameof(IsNew), nameof(CanEditTrip),
                     nameof(CanEditRates), nameof(CanComplete), nameof(CanReopen), nameof(CanCancel), nameof(StatusText),
                     nameof(BasisLabel), nameof(BasisUnit), nameof(OwnerBasisLabel), nameof(OwnerBasisUnit),
                     nameof(ShowLineBillQty), nameof(LineBillQtyHeader), nameof(FreightIncluded), nameof(ShowMinQty),
                     nameof(ShowOwnerMinQty), nameof(MinQtyLabel), nameof(OwnerMinQtyLabel), nameof(TaxText),
                     nameof(HasSellLines), nameof(StockText), nameof(ShowHire), nameof(CanSendDriverLink),
                     nameof(ShowDriverLink), nameof(ShowDriverCard), nameof(BillingSubtitle)
                 })
        {
            OnPropertyChanged(name);
        }
    }


    /// <summary>A typed clock time placed on the given day; null when empty or unreadable.</summary>
    private DateTime? TimeOn(string text, DateTime day)
    {
        // Null text counts as empty.
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        // Accepts 24-hour times such as "19:05" and 12-hour ones such as "7:05 PM", read with the
        // invariant culture.
        if (DateTime.TryParseExact(text, new[] { "H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "Hmm", "HHmm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
            return day.Date.Add(time.TimeOfDay);
        // Unreadable text gives null rather than an error.
        return null;
    }

        
        /// <summary>The screen's values, gathered for the engine.</summary>
        private TransportTrip ToTrip()
        {
            // Times late in the shift wrap over midnight.
            DateTime? start = TimeOn(StartTimeText, TripDate), end = TimeOn(EndTimeText, TripDate);
            // For example, start 22:30 and end 01:15 put the end on the next day, 2 h 45 min
            // later.
            if (start.HasValue && end.HasValue && end < start) end = end.Value.AddDays(1);
            DateTime? arrived = TimeOn(SiteArrivalText, TripDate), left = TimeOn(SiteDepartureText, TripDate);
            // Site arrival and departure wrap over midnight the same way.
            if (arrived.HasValue && left.HasValue && left < arrived) left = left.Value.AddDays(1);

            // Fresh object each time, so the engine can fill it in without touching the form.
            return new TransportTrip
            {
                TripNo = TripNo, TripDate = TripDate.Date, Status = Status,
                CustomerId = CustomerId, CustomerName = CustomerName, ProjectSite = ProjectSite,
                VehicleId = Vehicle?.Id ?? "", VehicleNo = Vehicle?.VehicleNo ?? "",
                Ownership = Ownership, OwnerSupplierId = OwnerSupplierId, DriverId = DriverId, DriverName = DriverName,
                LoadingLocation = LoadingLocation, UnloadingLocation = UnloadingLocation,
                OriginCountry = OriginCountry ?? "", DestCountry = DestCountry ?? "",
                EwbNo = EwbNo ?? "", EwbDate = EwbDate, EwbVehicle = EwbVehicle ?? "", BayanNo = BayanNo ?? "",
                PermitNo = PermitNo ?? "",
                PodReceived = PodReceived, PodDate = PodDate, PodBy = PodBy ?? "", PodFile = PodFile ?? "",
                UnloadedQty = UnloadedQty,
                SiteArrival = arrived, SiteDeparture = left,
                Charges = Charges.Select(c => c.Charge).ToList(),
                Crew = CrewRows.Select(r => r.ToMember()).Where(m => m.Name.Length > 0).ToList(),
                ContractId = ContractId, HmrStart = HmrStart, HmrEnd = HmrEnd, IdleHours = IdleHours,
                BreakdownHours = BreakdownHours, ClientDieselL = ClientDieselL,
                EmptyDistance = EmptyDistance, LinkedTrip = LinkedTrip ?? "", OrderNo = OrderNo ?? "",
                StartOdo = StartOdo, EndOdo = EndOdo, ArriveReading = ArriveReading, DepartReading = DepartReading,
                StartTime = start, EndTime = end, WorkingHours = WorkingHours, HoursManual = HoursManual,
                Loads = Loads, FreightMode = FreightMode,
                LoadLocationId = LoadLocation?.Id ?? "", LoadLocationName = LoadLocation?.Name ?? "Main Stock",
                ServiceUid = ServiceUid, ServiceName = ServiceName,
                BillingBasis = BillingBasis, BillingUnit = BillingUnit, BillQty = BillQty, BillQtyManual = BillQtyManual,
                Rate = Rate, TaxPct = TaxPct, TaxInclusive = TaxInclusive,
                OwnerBasis = OwnerBasis, OwnerUnit = OwnerUnit, OwnerQty = OwnerQty, OwnerQtyManual = OwnerQtyManual,
                OwnerRate = OwnerRate, Notes = Notes,
                MinQty = MinQty, MinAmount = MinAmount, OwnerMinQty = OwnerMinQty, OwnerMinAmount = OwnerMinAmount,
                RateCardId = RateCardId, BilledInvoice = BilledInvoice, SettlementNo = SettlementNo,
                Items = Lines.Select(l => l.ToLine()).ToList()
            };
        }


        /// <summary>Recalculates from the screen. Guarded against the feedback loop that re-entry would otherwise cause.</summary>
        private void Recalc()
        {
            // Nothing is computed while code is filling the form or while the editor is closed.
            if (_suspend || !IsEditorOpen) return;
            // Built from the form as it stands.
            TransportTrip t = ToTrip();
            // The engine fills the computed figures into the trip object in place.
            PelbeVanTransport.Recalculate(t, _s, _facts);

            // Suspended so the write-backs below do not fire further recalculations or flip manual
            // flags.
            _suspend = true;
            try
            {
                // Only copy what the engine changed: a manual quantity beats the computed one.
                for (int i = 0; i < Lines.Count && i < t.Items.Count; i++)
                    if (!Lines[i].BillQtyManual) Lines[i].PushBillQty(t.Items[i].BillQty);
                // Typed hours, bill quantity and owner quantity are kept; amounts are always
                // copied.
                if (!HoursManual) WorkingHours = t.WorkingHours;
                if (!BillQtyManual) BillQty = t.BillQty;
                if (!OwnerQtyManual) OwnerQty = t.OwnerQty;
                Amount = t.Amount;
                MaterialAmount = t.MaterialAmount;
                OwnerAmount = t.OwnerAmount;
                // No minimum note when freight is included in the price.
                MinimumNote = t.FreightMode == "Included" ? "" : PelbeVanTransport.MinimumNote(t, _s);
                OwnerMinimumNote = PelbeVanTransport.OwnerMinimumNote(t, _s);
                // May start a registration lookup, which recalculates later.
                UpdateGstText(t);
                EwbText = PelbeVanTransportPapers.EwbValidityText(t, _s);
                ShortageText = PelbeVanTransportPapers.ShortageOf(t, _s).Text;
                // Each charge row shows the figures the engine worked out.
                foreach (var c in Charges) c.Push();
                // Site hours and the owner's share appear only when above zero.
                ChargesText = Charges.Count == 0 ? ""
                    : "Charges " + TransportCommon.Money(t.ChargesAmount)
                      + (t.SiteHours > 0 ? $" · {t.SiteHours:0.##} h at the site" : "")
                      + (t.Charges.Sum(c => c.OwnerShare) > 0 ? " · owner's share " + TransportCommon.Money(t.Charges.Sum(c => c.OwnerShare)) : "");
                // The label follows the current basis and unit.
                OnPropertyChanged(nameof(UnloadedLabel));
                // Weight and volume are shown in the settings' units.
                TotalsText = $"{_s.WeightOut(t.TotalWeightKg):0.###} {_s.WeightUnit} · {_s.VolumeOut(t.TotalVolumeM3):0.###} {_s.VolumeUnit}"
                             + (t.MaterialAmount > 0 ? " · material " + TransportCommon.Money(t.MaterialAmount) : "");
                // Says whether the hours were typed, came from the hour meter or came from the
                // times.
                ReadingsText = $"{TransportCommon.Num(t.Distance)} {_s.DistanceUnit} run · {TransportCommon.Num(t.WorkingHours)} hrs"
                               + (HoursManual ? " (typed)" : t.HasHourMeter ? " (from the hour meter)" : " (from times)");
                // Shown when billing by quantity and some line has no bill quantity that was
                // worked out or typed.
                Hint = BillingBasis == "Quantity" && t.Items.Any(i => i.BillQty <= 0 && !i.BillQtyManual)
                    ? $"Some goods can't be converted to {BillingUnit}: type their quantity in the \"In {BillingUnit}\" column." : "";
            }
            finally { _suspend = false; }
            // Raised after _suspend is cleared, so handlers reading the flags see a settled form.
            RaiseFlags();
        }


        /// <summary>A goods line changed. Its rate card, too: a line added after the service was picked still gets the card's rate.</summary>
        private void LineChanged()
        {
            // Totals first, then a card lookup, since the goods can change which card applies.
            Recalc();
            QueueRateCard();
        }


        /// <summary>Clears the editor for a new trip; away from the entry page it opens that page instead.</summary>
        [RelayCommand]
        private Task NewTripAsync() => TransportCommon.Guard(async () =>
        {
            // Away from the entry page the new trip opens on the entry page.
            if (!IsEntryPage) { GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM()); return; }
            // Suspended for the whole reset, so none of these writes recalculates or starts a
            // lookup.
            _suspend = true;
            PickedOrder = null;
            PickedPermit = null;
            SetOrderRoutes(null);
            // Nothing on a blank trip is auto-filled yet.
            _driverAuto = _crewAuto = _odoAuto = _hmrAuto = false;
            TripNo = "";
            Status = "Open";
            IsBilled = false;
            BilledInvoice = "";
            SettlementNo = "";
            StockMoved = false;
            TripDate = DateTime.Today;
            CustomerId = ""; CustomerName = ""; CustomerSearch = ""; ProjectSite = "";
            Vehicle = null; DriverId = ""; DriverName = "";
            CrewRows.Clear();
            LoadingLocation = ""; UnloadingLocation = "";
            OriginCountry = ""; DestCountry = "";
            EwbNo = "";
            EwbDate = null;
            EwbVehicle = "";
            BayanNo = "";
            PermitNo = "";
            EwbText = "";
            PodReceived = false;
            PodDate = null;
            PodBy = "";
            PodFile = "";
            UnloadedQty = 0;
            ShortageText = "";
            DriverPin = "";
            DriverLinkText = "";
            HasDriverLink = false;
            SiteArrivalText = "";
            SiteDepartureText = "";
            // Charges, charge types and hire contracts are reset together.
            Charges.Clear();
            ChargesText = "";
            FillChargeTypes();
            HireContracts.Clear();
            _hire.Clear();
            // Back to "Not on a contract".
            ContractKey = "0";
            HmrStart = 0;
            HmrEnd = 0;
            IdleHours = 0;
            BreakdownHours = 0;
            ClientDieselL = 0;
            HireText = "";
            EmptyDistance = 0;
            LinkedTrip = "";
            OrderNo = "";
            StartOdo = EndOdo = 0;
            ArriveReading = DepartReading = 0;
            // A null dictionary clears the step points.
            SetStepPoints(null);
            StartTimeText = EndTimeText = "";
            WorkingHours = 0;
            HoursManual = false;
            Loads = 1;
            FreightMode = "Separate";
            // The branch's item location when it is listed, otherwise the first location.
            LoadLocation = LoadLocations.FirstOrDefault(l => l.Id == PelbeVanBranchScope.ItemLocationId) ?? LoadLocations.FirstOrDefault();
            ServiceUid = ""; ServiceName = "";
            // A blank trip's basis is Trip, not whatever the drop-down's first entry happens to be.
            BillingBasis = "Trip";
            BillingUnit = "";
            BillQty = 0; BillQtyManual = false; Rate = 0; TaxPct = 0; TaxInclusive = false; Amount = 0; MaterialAmount = 0;
            Ownership = "Own"; OwnerSupplierId = "";
            OwnerBasis = "Trip"; OwnerUnit = ""; OwnerQty = 0; OwnerQtyManual = false; OwnerRate = 0; OwnerAmount = 0;
            Notes = ""; CancelReason = "";
            MinQty = MinAmount = OwnerMinQty = OwnerMinAmount = 0;
            MinimumNote = OwnerMinimumNote = "";
            // No card yet, so the first lookup applies any card it finds.
            RateCardId = 0;
            Lines.Clear();
            // Facts from the previous trip go too.
            _facts.Clear();
            ItemSearch = "";

            Advances.Clear();
            DriverSheetText = "";
            CanSettleDriver = false;
            IsAddingAdvance = false;
            // Cleared before the editor opens, so later changes behave as user edits.
            _suspend = false;
            // From here QueueRateCard, QueueHire and Recalc can run.
            IsEditorOpen = true;
            // Preview of the next trip number for this branch.
            NextNumber = await PelbeVanTransport.PreviewNumberAsync("transporttrip", "TRP", TransportCommon.TripBranch);
            // One own vehicle is the common case, so it is picked for a new trip; otherwise the pick is left to be made.
            if (Vehicles.Count == 1) Vehicle = Vehicles[0];
            // Builds the pickers; they sync only on the entry page.
            await LoadPickListsAsync();
            // First pass over the blank trip.
            Recalc();
        });


        /// <summary>Opens a trip of the table in the editor.</summary>
        [RelayCommand]
        private Task OpenTripAsync(TransportTrip? row) => TransportCommon.Guard(async () =>
        {
            // A null row does nothing.
            if (row == null) return;
            // The full trip is re-read, since a grid row may not carry every field.
            TransportTrip? t = await PelbeVanTransport.GetTripAsync(row.TripNo);
            if (t == null) { TransportCommon.Error($"Trip {row.TripNo} was not found."); return; }
            // A trip that is found fills the editor; one that is gone is reported.
            await LoadIntoEditorAsync(t);
        });


        /// <summary>Whether the notice above the editor has anything to say.</summary>
        public bool HasLiveNotice => LiveNotice.Length > 0;


        /// <summary>Taken when the driver's part of a trip changed, as ITransportLive. Away from the entry page the list and the
        /// preview are reloaded. In the editor a trip that can no longer be edited is reloaded at once; otherwise a notice
        /// offers the reload, so that nothing being typed is overwritten.</summary>
        public async Task LiveRefreshAsync(string tripNo)
        {
            // Away from the entry page the list reloads, and so does any open preview.
            if (!IsEntryPage)
            {
                await LoadAsync(false);
                if (Preview != null) await PreviewTripAsync(Preview);
                return;
            }
            // Ignored with no saved trip open, or when the change names another trip; an empty
            // number matches any trip.
            if (!IsEditorOpen || TripNo.Length == 0 || (tripNo.Length > 0 && tripNo != TripNo)) return;
            // The stamp changes when the driver side updates the trip.
            string stamp = await PelbeVanTransportLive.TripDriverStampAsync(TripNo);
            // No stamp, or the one seen at load, means nothing new.
            if (stamp.Length == 0 || stamp == _driverStamp) return;
            // A trip no longer being edited (finished or cancelled) follows on its own; anything else waits for the click.
            if (!CanEditTrip) { await ReloadTripAsync(); return; }
            // The notice leaves the reload to the user, so typed changes are not lost.
            LiveNotice = "The driver updated this trip at " + DateTime.Now.ToString("HH:mm")
                + " (readings, site times, POD). Reload to see it; unsaved changes here would be lost.";
        }


        /// <summary>Clears the notice and re-reads the trip in the editor.</summary>
        [RelayCommand]
        private Task ReloadTripAsync() => TransportCommon.Guard(async () =>
        {
            // The notice goes whether or not a trip is re-read.
            LiveNotice = "";
            TransportTrip? t = null;
            // A new trip has nothing to re-read.
            if (TripNo.Length > 0) t = await PelbeVanTransport.GetTripAsync(TripNo);
            if (t != null) await LoadIntoEditorAsync(t);
        });


        /// <summary>
        /// Hides the notice without reloading.
        /// </summary>
        [RelayCommand]
        private void DismissLiveNotice() => LiveNotice = "";


        /// <summary>Fills the editor from a saved trip.</summary>
        private async Task LoadIntoEditorAsync(TransportTrip t)
        {
            // Loading a trip clears any earlier notice.
            LiveNotice = "";
            // Read before the fields, so a driver change after this point still shows as new.
            _driverStamp = await PelbeVanTransportLive.TripDriverStampAsync(t.TripNo);
            // Facts are fetched before the lines, which need them.
            _facts = await PelbeVanTransport.FactsForAsync(t.Items.Select(i => i.ItemUid));

            // Suspended so filling fields neither recalculates nor starts lookups.
            _suspend = true;
            PickedOrder = null;
            PickedPermit = null;
            SetOrderRoutes(null);
            _driverAuto = _crewAuto = _odoAuto = _hmrAuto = false;
            TripNo = t.TripNo;
            Status = t.Status;
            IsBilled = t.IsBilled;
            BilledInvoice = t.BilledInvoice;
            SettlementNo = t.SettlementNo;
            StockMoved = t.StockMoved;
            TripDate = t.TripDate;
            CustomerId = t.CustomerId;
            CustomerName = t.CustomerName;
            CustomerSearch = t.CustomerName;
            ProjectSite = t.ProjectSite;
            // The vehicle may have been retired after the trip was logged; keep it pickable.
            TransportVehicle? v = Vehicles.FirstOrDefault(x => x.Id == t.VehicleId);
            // The vehicle is not in the active list, so it is fetched and added.
            if (v == null && t.VehicleId.Length > 0)
            {
                // Added only when found; otherwise the vehicle stays empty.
                TransportVehicle? inactive = await PelbeVanTransport.GetVehicleAsync(t.VehicleId);
                if (inactive != null) { Vehicles.Add(inactive); v = inactive; }
            }
            // Set under _suspend, so loading does not pull vehicle defaults over the saved values.
            Vehicle = v;
            // The saved vehicle number is kept even when the vehicle record is gone.
            _loadedVehicleNo = t.VehicleNo;
            DriverId = t.DriverId;
            DriverName = t.DriverName;
            LoadingLocation = t.LoadingLocation;
            UnloadingLocation = t.UnloadingLocation;
            CrewRows.Clear();
            // Crew rows are rebuilt against the current drivers.
            foreach (TransportCrewMember m in t.Crew) CrewRows.Add(TransportCrewRow.From(m, Drivers));
            OriginCountry = t.OriginCountry;
            DestCountry = t.DestCountry;
            EwbNo = t.EwbNo;
            EwbDate = t.EwbDate;
            EwbVehicle = t.EwbVehicle;
            BayanNo = t.BayanNo;
            PermitNo = t.PermitNo;
            PodReceived = t.PodReceived;
            PodDate = t.PodDate;
            PodBy = t.PodBy;
            PodFile = t.PodFile;
            UnloadedQty = t.UnloadedQty;
            // Awaited while still suspended, so the link status is in before the editor opens.
            await RefreshDriverLinkAsync(t.TripNo);
            SiteArrivalText = t.SiteArrival?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            SiteDepartureText = t.SiteDeparture?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";

            Charges.Clear();
            // Each row gets Recalc as its change callback.
            foreach (TripCharge c in t.Charges) Charges.Add(new TripChargeRow(c, Recalc));
            FillChargeTypes();
            HmrStart = t.HmrStart; HmrEnd = t.HmrEnd;
            IdleHours = t.IdleHours; BreakdownHours = t.BreakdownHours; ClientDieselL = t.ClientDieselL;
            EmptyDistance = t.EmptyDistance;
            LinkedTrip = t.LinkedTrip;
            OrderNo = t.OrderNo;
            // Under _suspend the contract hook only rebuilds the hire text and leaves the saved
            // rates alone.
            ContractKey = t.ContractId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            StartOdo = t.StartOdo;
            EndOdo = t.EndOdo;
            ArriveReading = t.ArriveReading;
            DepartReading = t.DepartReading;
            // Step points come straight from the trip.
            SetStepPoints(t.Points);
            StartTimeText = t.StartTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            EndTimeText = t.EndTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            WorkingHours = t.WorkingHours;
            HoursManual = t.HoursManual;
            Loads = t.Loads;
            FreightMode = t.FreightMode;
            // Keep the trip's own location even if it has just been put out of use.
            LoadLocation = LoadLocations.FirstOrDefault(l => l.Id == t.LoadLocationId)
                           ?? new TransportPick(t.LoadLocationId, t.LoadLocationName);
            // Service, basis, quantities, rates and amounts are loaded as saved; Recalc below then
            // redoes the amounts that are not typed.
            ServiceUid = t.ServiceUid;
            ServiceName = t.ServiceName;
            BillingBasis = t.BillingBasis; BillingUnit = t.BillingUnit;
            BillQty = t.BillQty; BillQtyManual = t.BillQtyManual;
            Rate = t.Rate; TaxPct = t.TaxPct; TaxInclusive = t.TaxInclusive;
            Amount = t.Amount; MaterialAmount = t.MaterialAmount;
            Ownership = t.Ownership; OwnerSupplierId = t.OwnerSupplierId; OwnerBasis = t.OwnerBasis; OwnerUnit = t.OwnerUnit;
            OwnerQty = t.OwnerQty; OwnerQtyManual = t.OwnerQtyManual; OwnerRate = t.OwnerRate; OwnerAmount = t.OwnerAmount;
            MinQty = t.MinQty; MinAmount = t.MinAmount; OwnerMinQty = t.OwnerMinQty; OwnerMinAmount = t.OwnerMinAmount;
            // The saved card id, so a later lookup that finds the same card leaves the rates
            // alone.
            RateCardId = t.RateCardId;
            Notes = t.Notes; CancelReason = t.CancelReason;
            ItemSearch = "";
            // Lines are rebuilt with their item facts; LineChanged is each line's callback.
            Lines.Clear();
            foreach (TransportTripItem l in t.Items)
                Lines.Add(new TripLineVM(l, _facts.GetValueOrDefault(l.ItemUid), _s, LineChanged));
            // Cleared before the editor opens and before the first Recalc.
            _suspend = false;
            IsEditorOpen = true;
            IsAddingAdvance = false;
            // Recalculates once with all fields in place.
            Recalc();
            // These loads run without being awaited, so they fill in after the editor shows.
            LoadAdvancesAsync();
            LoadWeighmentAsync();
            LoadHireContractsAsync();
            if (IsEntryPage) LoadPickListsAsync();
            // An order number on the trip brings back its route choice.
            if (t.OrderNo.Length > 0)
            {
                long orderId = PelbeVanTransportOrders.IdOf(t.OrderNo);
                // An order that is not found gives null, which clears the routes.
                if (orderId > 0) SetOrderRoutes(await PelbeVanTransportOrders.GetAsync(orderId));
            }
        }


        /// <summary>Returns to the trips table.</summary>
        [RelayCommand]
        private void CloseEditor() => GoTo(MenuUri.TransportTrips);


        
        
        /// <summary>Whether the preview beside the list is showing.</summary>
        public bool HasPreview => Preview != null;


        /// <summary>Shows a trip's own detail, below the list. Only the latest request is shown when several overlap.</summary>
        [RelayCommand]
        private Task PreviewTripAsync(TransportTrip? row) => TransportCommon.Guard(async () =>
        {
            // A null row does nothing.
            if (row == null) return;
            // Taken before the fetch, so an older request that finishes later is dropped.
            int seq = ++_previewSeq;
            TransportTrip? t = await PelbeVanTransport.GetTripAsync(row.TripNo);
            // A newer preview request owns the panel.
            if (seq != _previewSeq) return;
            if (t == null) { TransportCommon.Error($"Trip {row.TripNo} was not found."); return; }
            // Sections and points are built before Preview is set, so the panel opens filled.
            BuildPreview(t);
            FillPoints(PreviewPoints, t.Points);
            OnPropertyChanged(nameof(HasPreviewPoints));
            Preview = t;
        });


        /// <summary>Opens a trip of the table on the entry page.</summary>
        [RelayCommand]
        private void EditTrip(TransportTrip? row)
        { if (row != null) GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(row.TripNo)); }


        /// <summary>Opens the previewed trip on the entry page.</summary>
        [RelayCommand]
        private void EditPreview()
        { if (Preview != null) GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(Preview.TripNo)); }


        /// <summary>
        /// Clears the preview and the grid selection together, so the same row can be picked again.
        /// </summary>
        [RelayCommand]
        private void ClosePreview()
        {
            Preview = null;
            SelectedRow = null;
        }


        /// <summary>When the vehicle reached the site and left it, with the reading at each; a part with neither time nor reading is left out.</summary>
        private string SiteText(TransportTrip t)
        {
            // Readings are in hours when the trip runs on an hour meter, otherwise in the distance
            // unit.
            string unit = PelbeVanTransportDriver.UsesHourMeter(t) ? "h" : _s.DistanceUnit;
            // A part shows its time, its reading or both; a part with neither is empty. For
            // example, a 09:15 arrival with reading 0 gives "reached 09:15".
            string Part(string what, DateTime? at, double reading)
                => at.HasValue || reading > 0 ? what + (at.HasValue ? " " + at.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "")
                                                   + (reading > 0 ? " at " + TransportCommon.Num(reading) + " " + unit : "") : "";
            // Empty parts are dropped, so a trip with only an arrival shows just that.
            return string.Join(" · ", new[] { Part("reached", t.SiteArrival, t.ArriveReading), Part("left", t.SiteDeparture, t.DepartReading) }
                .Where(x => x.Length > 0));
        }


        /// <summary>Everything on a trip, in the order people ask about it: customer first, who carried what, what it cost, and the papers that went with it.</summary>
        private void BuildPreview(TransportTrip t)
        {
            // Rebuilt from scratch for each trip.
            PreviewSections.Clear();
            // Every section goes through AddPreviewSection, which skips blank fields.
            void Sec(string title, (string, string)[] lines) { AddPreviewSection(title, lines); }

            // Date, customer, site and order come first.
            Sec("TRIP", new (string, string)[]
            {
                ("Date", t.DateText), ("Customer", t.CustomerName),
                ("Project / site", t.ProjectSite), ("Order", t.OrderNo)
            });
            // Odometer shows only with an end reading; time shows if either end is known.
            Sec("VEHICLE AND ROUTE", new (string, string)[]
            {
                ("Vehicle", t.VehicleNo + (t.IsHired ? " · hired" : "")), ("Driver", t.DriverName),
                ("Crew", TransportCrewMember.Text(t.Crew)),
                ("Loading at", t.LoadingLocation), ("Unloading at", t.UnloadingLocation),
                ("Loads", t.Loads > 0 ? TransportCommon.Num(t.Loads) : ""),
                ("Odometer", t.EndOdo > 0 ? $"{TransportCommon.Num(t.StartOdo)} → {TransportCommon.Num(t.EndOdo)} = {TransportCommon.Num(t.Distance)} {_s.DistanceUnit}" : ""),
                // A trip only part filled in still shows the time it has.
                ("Time", (t.StartTime == null && t.EndTime == null) ? ""
                    : FormatDate(t.StartTime, "dd-MM HH:mm") + " → " + FormatDate(t.EndTime, "dd-MM HH:mm")),
                ("At the site", SiteText(t)),
                ("Working hours", t.WorkingHours > 0 ? TransportCommon.Num(t.WorkingHours) + " h" : ""),
                ("Hour meter", t.HasHourMeter ? TransportCommon.Num(t.HmrStart) + " → " + TransportCommon.Num(t.HmrEnd) : "")
            });
            // One field per goods line. Weight shows in tonnes, for example 12500 kg as 12.5 t,
            // and value only for lines sold.
            Sec("GOODS", t.Items.Select(i => (
                i.LineType + " · " + i.ItemName,
                TransportCommon.Num(i.Qty) + " " + i.Unit
                + (i.WeightKg > 0 ? " · " + TransportCommon.Num(Math.Round(i.WeightKg / 1000, 3)) + " t" : "")
                + (i.IsSell && i.Value > 0 ? " · " + TransportCommon.Money(i.Value) : ""))).ToArray());
            // Freight shows as quantity × rate = amount when there is an amount or a quantity.
            Sec("MONEY", new (string, string)[]
            {
                ("Service", t.ServiceName),
                ("Freight", t.Amount > 0 || t.BillQty > 0 ? $"{TransportCommon.Num(t.BillQty)} {_s.BasisLabel(t.BillingBasis, t.BillingUnit)} × {TransportCommon.Num(t.Rate)} = {TransportCommon.Money(t.Amount)}" : ""),
                ("Material sold", t.MaterialAmount > 0 ? TransportCommon.Money(t.MaterialAmount) : ""),
                ("Extra charges", t.ChargesAmount > 0 ? TransportCommon.Money(t.ChargesAmount) : ""),
                ("Owner pay", t.IsHired ? TransportCommon.Money(t.OwnerAmount) : "")
            });
            // Total of the whole trip, shown separately from the sections.
            PreviewTotal = TransportCommon.Money(t.TotalValue);
            // Invoice, settlement, papers, proof of delivery, cancel reason and notes come last.
            Sec("PAPERS AND LINKS", new (string, string)[]
            {
                ("Invoice", t.IsBilled ? t.BilledInvoice : ""),
                ("Owner settlement", t.SettlementNo),
                ("E-way bill", t.EwbNo),
                ("Permit / pass", t.PermitNo),
                ("Proof of delivery",
                    t.PodReceived ? "received " + FormatDate(t.PodDate, "dd-MM-yyyy")
                                    + (string.IsNullOrWhiteSpace(t.PodBy) ? "" : " by " + t.PodBy) : ""),
                ("Cancelled because", t.CancelReason),
                ("Notes", t.Notes)
            });
        }


        /// <summary>Driver's details</summary>
        [RelayCommand]
        private void StartAddDriver() => IsChoosingDriverKind = !IsChoosingDriverKind;


        /// <summary>
        /// Closes the staff/agent choice without adding a driver.
        /// </summary>
        [RelayCommand]
        private void CancelAddDriver() => IsChoosingDriverKind = false;


        /// <summary>Adds a staff driver: one of the company's employees.</summary>
        [RelayCommand]
        private Task AddStaffDriverAsync() => AddDriverAsync(agent: false);


        /// <summary>Adds an agent driver.</summary>
        [RelayCommand]
        private Task AddAgentDriverAsync() => AddDriverAsync(agent: true);

    
    /// <summary>
    /// Creates a driver of the chosen kind and reloads the drivers. The new driver is picked, or
    /// the earlier pick is kept when none was created.
    /// </summary>
    private Task AddDriverAsync(bool agent) => TransportCommon.Guard(async () =>
    {
        // The choice closes before the create dialog.
        IsChoosingDriverKind = false;
        // Null when no driver was created.
        TransportDriver? created = await TransportCommon.CreateDriverAsync(agent);
        // Kept because the list is about to be cleared.
        string keep = DriverId;
        // The list is refilled so the new driver can be chosen.
        Drivers.Clear();
        foreach (TransportDriver d in await PelbeVanTransport.DriversAsync())
            Drivers.Add(d);
        if (created != null)
        {
            // Setting the id runs OnDriverIdChanged; the name is then set from the created driver.
            DriverId = created.Id;
            DriverName = created.Name;
        }
        else
        {
            // The backing field is emptied first, so setting the kept id counts as a change when
            // it is not empty. Bindings and OnDriverIdChanged then see it against the refilled
            // list.
            _driverId = ""; DriverId = keep;
        }
    });


    
    
    /// <summary>Pick strip: a chosen material is added as a line; the property itself always reads back empty.</summary>
    public Models.ItemsModel.ItemsMain? ItemToAdd
    {
        // Always reads null, so the picker shows empty after each pick.
        get => null;
        set
        {
            // A value that cannot become a pick is ignored.
            if (TransportCommon.ToPick(value) is { } p)
                _ = AddItemAsync(p);
            // Raised every time, so the bound picker clears again.
            OnPropertyChanged();
        }
    }


    /// <summary>Adds a material line for the picked item.</summary>
    [RelayCommand]
    private Task AddItemAsync(TransportPick item) => TransportCommon.Guard(() => AddItemLineAsync(item, null));


    /// <summary>Adds a hand-typed line for something that is not in the catalogue, named by the
    /// text in the search box.</summary>
    [RelayCommand]
    private void AddFreeLine()
    {
        // Read-only trips take no new lines.
        if (!CanEditTrip)
            return;
        // The trimmed search text becomes the line's name.
        string name = (ItemSearch ?? "").Trim();
        if (name.Length == 0)
        {
            TransportCommon.Info("Type what is carried in the search box first.");
            return;
        }
        // A free line carries one unit in the weight unit and has no item facts.
        Lines.Add(new TripLineVM(new TransportTripItem
        {
            LineType = "Carry",
            ItemName = name,
            Unit = _s.WeightUnit,
            Qty = 1
        }, null, _s, LineChanged));
        // The search box and its results are cleared once the line is in.
        ItemSearch = "";
        ShowItemResults = false;
        Recalc();
    }


    /// <summary>
    /// Removes a goods line and recalculates.
    /// </summary>
    [RelayCommand]
    private void RemoveLine(TripLineVM? line)
    {
        // A null line, or a trip that cannot be edited, does nothing.
        if (line is null || !CanEditTrip)
            return;
        Lines.Remove(line);
        Recalc();
    }


    
    
    /// <summary>
    /// Recalculates, validates and saves. It returns the trip number, or null when errors stopped
    /// it, the user declined the warnings or saving failed.
    /// </summary>
    private async Task<string?> SaveCoreAsync(bool completing)
    {
        // Built from the form again, so the engine's figures are current when saved.
        TransportTrip trip = ToTrip();
        PelbeVanTransport.Recalculate(trip, _s, _facts);
        (List<string> errors, List<string> warnings) = await PelbeVanTransport.ValidateTripAsync(trip, completing);
        // Errors block the save and are listed one per line.
        if (errors.Count > 0)
        {
            TransportCommon.Error(string.Join("\n", errors));
            return null;
        }
        if (warnings.Count > 0
            && !await TransportCommon.ConfirmAsync(string.Join("\n", warnings) + "\n\nSave anyway?"))
            return null;
        (string error, string no) = await PelbeVanTransport.SaveTripAsync(trip, await TransportCommon.UserAsync(), TransportCommon.TripBranch);
        // A save error is shown and no number is returned.
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return null;
        }
        // The saved trip's number, new or existing.
        return no;
    }


    /// <summary>
    /// Saves without changing the status.
    /// </summary>
    [RelayCommand]
    private Task SaveTripAsync() => TransportCommon.Guard(async () =>
    {
        // Nothing happens on a read-only trip.
        if (!CanEditTrip)
            return;
        // Any null result has already been reported.
        if (await SaveCoreAsync(false) is { } no)
        {
            TransportCommon.Saved("Trip " + no + " saved");
            await AfterWriteAsync(no);
        }
    });


    /// <summary>
    /// Saves with the checks for completing, then marks the trip completed.
    /// </summary>
    [RelayCommand]
    private Task SaveAndCompleteAsync() => TransportCommon.Guard(async () =>
    {
        // Same gate as saving.
        if (!CanEditTrip)
            return;
        // Nothing is completed when the save did not go through.
        if (await SaveCoreAsync(true) is not { } no)
            return;
        // A stock setting is passed with the status change.
        string error = await PelbeVanTransport.SetTripStatusAsync(no, "Completed", "", SettingsModel._PelbevanSet?.outofstock == true);
        // The save stands even when completing fails, so the editor still reloads.
        if (error.Length > 0)
        {
            TransportCommon.Error("Trip " + no + " is saved but not completed:\n" + error);
            await AfterWriteAsync(no);
            return;
        }
        TransportCommon.Saved("Trip " + no + " completed");
        await AfterWriteAsync(no);
    });


    /// <summary>
    /// Sets the trip back to Open, after a stock warning when material has already left.
    /// </summary>
    [RelayCommand]
    private Task ReopenTripAsync() => TransportCommon.Guard(async () =>
    {
        // Reopening needs the rights and a saved trip.
        if (!CanReopen || TripNo.Length == 0)
            return;
        // Only asked when stock moved, naming the location it returns to.
        if (StockMoved && !await TransportCommon.ConfirmAsync("Reopen trip " + TripNo + "? Its material goes back to " + (LoadLocation?.Name ?? "stock") + "."))
            return;
        // An empty return means the trip is open again.
        string error = await PelbeVanTransport.SetTripStatusAsync(TripNo, "Open");
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return;
        }
        await AfterWriteAsync(TripNo);
    });


    /// <summary>
    /// Cancels the saved trip with the typed reason after confirmation.
    /// </summary>
    [RelayCommand]
    private Task CancelTripAsync() => TransportCommon.Guard(async () =>
    {
        // Billed, settled or already cancelled trips cannot be cancelled.
        if (!CanCancel)
            return;
        // A reason is required and is saved with the status.
        if (string.IsNullOrWhiteSpace(CancelReason))
        {
            TransportCommon.Info("Type the reason for cancelling in the box next to the button.");
            return;
        }
        if (!await TransportCommon.ConfirmAsync("Cancel trip " + TripNo + "?"))
            return;
        // An empty return means the trip is cancelled.
        string error = await PelbeVanTransport.SetTripStatusAsync(TripNo, "Cancelled", CancelReason);
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return;
        }
        await AfterWriteAsync(TripNo);
    });


    /// <summary>
    /// Reloads the list, then re-reads the written trip into the editor.
    /// </summary>
    private async Task AfterWriteAsync(string no)
    {
        await LoadAsync(false);
        // A trip that cannot be read leaves the editor as it was.
        if (await PelbeVanTransport.GetTripAsync(no) is { } t)
            await LoadIntoEditorAsync(t);
    }


    /// <summary>
    /// Both ends of the date range reload at once.
    /// </summary>
    partial void OnDateFromChanged(DateTime value) { _ = LoadAsync(false); }

    partial void OnDateToChanged(DateTime value) { _ = LoadAsync(false); }


    /// <summary>
    /// Relights every chip, then reloads.
    /// </summary>
    partial void OnStatusFilterChanged(string value)
    {
        // Every chip state depends on StatusFilter.
        foreach (var n in new[] { nameof(FilterIsAll), nameof(FilterIsOpen), nameof(FilterIsUnbilled), nameof(FilterIsBilled), nameof(FilterIsCancelled) })
            OnPropertyChanged(n);
        _ = LoadAsync(false);
    }


    // Search box: reloads after a pause, on the register only.
    partial void OnSearchChanged(string value)
    {
        // The entry page has no register to filter.
        if (!IsEntryPage) _ = SearchAfterPauseAsync();
    }


    /// <summary>
    /// Skipped by LoadAsync's first fill, which writes the backing field.
    /// </summary>
    partial void OnVehicleFilterChanged(TransportVehicle value) { _ = LoadAsync(false); }


    /// <summary>
    /// The date decides which card and contracts apply.
    /// </summary>
    partial void OnTripDateChanged(DateTime value)
    {
        QueueRateCard();
        QueueHire();
    }


    /// <summary>
    /// The picker reads the customer back after the id changes.
    /// </summary>
    partial void OnCustomerIdChanged(string value)
    {
        OnPropertyChanged(nameof(TripCustomer));
        QueueRateCard();
        QueueHire();
    }


    /// <summary>
    /// The site can change which card applies.
    /// </summary>
    partial void OnProjectSiteChanged(string value) => QueueRateCard();


    // A vehicle pick pulls its trip defaults; driver, crew and meter readings are
    // only overwritten while they are still empty or auto-filled.
    partial void OnVehicleChanged(TransportVehicle value)
    {
        // Code writes and clearing the vehicle pull no defaults.
        if (_suspend || value == null) return;
        // Runs without being awaited; the vehicle check below drops stale defaults.
        TransportCommon.Guard(async () =>
        {
            // Service, billing, owner, driver and crew defaults for this vehicle.
            var defaults = await PelbeVanTransport.TripDefaultsAsync(value, "");
            // The last end reading is fetched only when the start is empty or was auto-filled;
            // this trip's own reading is excluded by its number.
            double? odo = StartOdo <= 0 || _odoAuto ? (double?)await PelbeVanTransport.LastEndOdoAsync(value.Id, TripNo, "") : null;
            // Hour-meter start follows the same rule.
            double? hmr = HmrStart <= 0 || _hmrAuto ? (double?)await PelbeVanTransport.LastEndHmrAsync(value.Id, TripNo, "") : null;
            // Another vehicle was picked during the fetches; its own run applies its defaults.
            if (!ReferenceEquals(Vehicle, value)) return;
            // Suspended so the field writes do not recalculate one by one.
            _suspend = true;
            try
            {
            // Service, billing and owner defaults always replace the current ones.
            ServiceUid = defaults.ServiceUid;
            ServiceName = defaults.ServiceName;
            BillingBasis = defaults.BillingBasis;
            BillingUnit = defaults.BillingUnit;
            Rate = defaults.Rate;
            TaxPct = defaults.TaxPct;
            TaxInclusive = defaults.TaxInclusive;
            Ownership = defaults.Ownership;
            OwnerSupplierId = defaults.OwnerSupplierId;
            OwnerBasis = defaults.OwnerBasis;
            OwnerUnit = defaults.OwnerUnit;
            OwnerRate = defaults.OwnerRate;
            MinQty = defaults.MinQty;
            MinAmount = defaults.MinAmount;
            OwnerMinQty = defaults.OwnerMinQty;
            OwnerMinAmount = defaults.OwnerMinAmount;
            // Cleared so the card lookup below treats any card it finds as new.
            RateCardId = 0;
            // The driver is replaced only when empty or still auto-filled.
            if (string.IsNullOrEmpty(DriverName) || _driverAuto)
            {
                DriverId = defaults.DriverId;
                DriverName = defaults.DriverName;
                _driverAuto = true;
            }
            // Crew is replaced only when empty or still auto-filled.
            if (CrewRows.Count == 0 || _crewAuto)
            {
                CrewRows.Clear();
                foreach (var member in defaults.Crew)
                    CrewRows.Add(TransportCrewRow.From(member, Drivers));
                _crewAuto = true;
            }
            // Computed quantities take over after a vehicle change.
            BillQtyManual = false;
            OwnerQtyManual = false;
            // An auto-filled reading is marked, so the next vehicle pick may replace it.
            if (odo.HasValue)
            {
                StartOdo = odo.Value;
                _odoAuto = true;
            }
            if (hmr.HasValue)
            {
                HmrStart = hmr.Value;
                _hmrAuto = true;
            }
            }
            finally
            {
            // Cleared even if a write throws.
            _suspend = false;
            }
            // Totals with the new defaults, before contracts and cards are looked up.
            Recalc();
            // Contracts follow the vehicle; one fitting contract may be picked automatically.
            await LoadHireContractsAsync();
            // The card lookup runs last. Under a contract it only refreshes the label.
            await ApplyRateCardAsync();
        });
    }


    partial void OnDriverIdChanged(string value)
    {
        // Code writes keep the auto flag.
        if (_suspend) return;
        // A typed id makes the driver the user's choice.
        _driverAuto = false;
        // A known driver's name is filled in; an unknown id leaves the name as typed.
        var driver = Drivers.FirstOrDefault(x => x.Id == value);
        if (driver != null) DriverName = driver.Name;
    }


    partial void OnDriverNameChanged(string value)
    {
        // Typing a name also counts as choosing the driver.
        if (!_suspend) _driverAuto = false;
    }


    /// <summary>
    /// Both places can change which card applies.
    /// </summary>
    partial void OnLoadingLocationChanged(string value) => QueueRateCard();

    partial void OnUnloadingLocationChanged(string value) => QueueRateCard();

    /// <summary>
    /// Site times feed site hours and charges, so they recalculate.
    /// </summary>
    partial void OnSiteArrivalTextChanged(string value) => Recalc();

    partial void OnSiteDepartureTextChanged(string value) => Recalc();

    /// <summary>
    /// Keeps the rate-source label in step with the card id.
    /// </summary>
    partial void OnRateCardIdChanged(long value) => UpdateRateSource();


    // A hire contract sets the billing basis and rate; a monthly rate is spread
    // over the days of the trip's month.
    partial void OnContractKeyChanged(string value)
    {
        // The text is rebuilt on every change, even a suspended one.
        UpdateHireText();
        // Rates change only through a user pick on an open, editable trip.
        if (_suspend || !IsEditorOpen || !CanEditTrip) return;
        // A listed contract sets basis and rate; key 0 or an unknown id goes back to card lookup.
        if (_hire.TryGetValue(ContractId, out TransportHireContract contract))
        {
            _suspend = true;
            // Suspended so basis and rate writes do not recalculate one at a time.
            switch (contract.RateBasis)
            {
                // Hourly contracts bill by the hour at the contract rate.
                case "Hour":
                    BillingBasis = "Hour";
                    Rate = contract.Rate;
                    break;
                // A day rate is charged once per trip.
                case "Day":
                    BillingBasis = "Trip";
                    Rate = contract.Rate;
                    break;
                // Any other basis is spread over the days of the trip's month; for example, 30000
                // in a 30-day month gives 1000.00 a trip.
                default:
                    BillingBasis = "Trip";
                    Rate = Math.Round(contract.Rate / DateTime.DaysInMonth(TripDate.Year, TripDate.Month), 2);
                    break;
            }
            // A contract has no unit, minimum or card.
            BillingUnit = "";
            MinQty = 0;
            MinAmount = 0;
            RateCardId = 0;
            BillQtyManual = false;
            _suspend = false;
            Recalc();
            return;
        }
        // Off contract, the rate card applies again.
        QueueRateCard();
    }


    partial void OnHmrStartChanged(double value)
    {
        // A typed start reading stops later vehicle picks from replacing it.
        if (!_suspend) _hmrAuto = false;
        Recalc();
    }


    partial void OnHmrEndChanged(double value) => Recalc();

    partial void OnIdleHoursChanged(double value) => Recalc();

    partial void OnBreakdownHoursChanged(double value) => Recalc();


    partial void OnOrderNoChanged(string value)
    {
        // Typing an order number syncs the picker unless the sync itself is running.
        if (!_syncingPicks) SyncPicksAsync();
    }


    partial void OnPodFileChanged(string value) => OnPropertyChanged(nameof(HasPodFile));

    partial void OnUnloadedQtyChanged(double value) => Recalc();

    partial void OnEwbNoChanged(string value) => Recalc();

    partial void OnEwbDateChanged(DateTime? value) => Recalc();


    partial void OnPermitNoChanged(string value)
    {
        // Same rule as the order number.
        if (!_syncingPicks) SyncPicksAsync();
    }


    partial void OnPickedRouteChanged(TransportRoute value)
    {
        // Only a user pick on an editable trip overwrites the places.
        if (value == null || _suspend || !CanEditTrip) return;
        LoadingLocation = value.From;
        UnloadingLocation = value.To;
    }


    /// <summary>
    /// A user picking an order from the drop-down.
    /// </summary>
    partial void OnPickedOrderChanged(TransportOrder value)
    {
        // Sync writes, code writes and cleared picks do nothing.
        if (_syncingPicks || _suspend || value == null) return;
        // On a read-only trip the picker is snapped back to the saved order.
        if (!CanEditTrip)
        {
            // Not awaited; the sync resets the pick to OrderNo.
            SyncPicksAsync();
            return;
        }
        // The "none" placeholder clears the order and its routes.
        if (value.Id == -1)
        {
            OrderNo = "";
            SetOrderRoutes(null);
            return;
        }
        // Re-picking the current order does nothing.
        if (value.OrderNo != OrderNo) ApplyOrderAsync(value);
    }


    partial void OnPickedPermitChanged(TransportPermit value)
    {
        if (_syncingPicks || _suspend || value == null) return;
        // The placeholder clears the permit; any other pick, including a missing-permit entry,
        // sets its number.
        PermitNo = value.Id == -1 ? "" : value.PermitNo;
    }


    partial void OnGrossKgChanged(double value)
    {
        // A value typed by the user marks gross as manual.
        if (!_weighPushing) GrossSource = "Manual";
        UpdateWeighText();
    }


    partial void OnTareKgChanged(double value)
    {
        // Typed tare is marked manual the same way.
        if (!_weighPushing) TareSource = "Manual";
        UpdateWeighText();
    }


    /// <summary>
    /// Either source changing can change WeighTyped.
    /// </summary>
    partial void OnGrossSourceChanged(string value) => OnPropertyChanged(nameof(WeighTyped));

    partial void OnTareSourceChanged(string value) => OnPropertyChanged(nameof(WeighTyped));

    partial void OnOriginCountryChanged(string value) => Recalc();

    partial void OnDestCountryChanged(string value) => Recalc();


    partial void OnStartOdoChanged(double value)
    {
        // A typed start reading stops auto-fill replacing it.
        if (!_suspend) _odoAuto = false;
        Recalc();
    }


    partial void OnEndOdoChanged(double value) => Recalc();

    partial void OnStartTimeTextChanged(string value) => Recalc();

    partial void OnEndTimeTextChanged(string value) => Recalc();


    /// <summary>
    /// A typed hours value marks hours as manual and recalculates with it.
    /// </summary>
    partial void OnWorkingHoursChanged(double value)
    {
        if (!_suspend)
        {
            // Suspended so HoursManual's own hook does not recalculate first.
            _suspend = true;
            HoursManual = true;
            _suspend = false;
            Recalc();
        }
    }


    partial void OnHoursManualChanged(bool value) => Recalc();

    partial void OnLoadsChanged(double value) => Recalc();

    partial void OnFreightModeChanged(string value) => Recalc();

    partial void OnLoadLocationChanged(TransportPick value) => OnPropertyChanged(nameof(StockText));


    /// <summary>
    /// A typed bill quantity marks it manual, the same way as hours.
    /// </summary>
    partial void OnBillQtyChanged(double value)
    {
        if (!_suspend)
        {
            _suspend = true;
            BillQtyManual = true;
            _suspend = false;
            Recalc();
        }
    }


    partial void OnBillQtyManualChanged(bool value) => Recalc();

    partial void OnRateChanged(double value) => Recalc();


    /// <summary>
    /// A typed owner quantity marks it manual.
    /// </summary>
    partial void OnOwnerQtyChanged(double value)
    {
        if (!_suspend)
        {
            _suspend = true;
            OwnerQtyManual = true;
            _suspend = false;
            Recalc();
        }
    }


    partial void OnOwnerQtyManualChanged(bool value) => Recalc();

    partial void OnOwnerRateChanged(double value) => Recalc();

    partial void OnMinQtyChanged(double value) => Recalc();

    partial void OnMinAmountChanged(double value) => Recalc();

    partial void OnOwnerMinQtyChanged(double value) => Recalc();

    partial void OnOwnerMinAmountChanged(double value) => Recalc();


    /// <summary>
    /// A picked row opens its preview.
    /// </summary>
    partial void OnSelectedRowChanged(TransportTrip value)
    {
        // Not awaited; PreviewTripAsync drops stale results itself.
        if (value != null) PreviewTripAsync(value);
    }

    /// <summary>
    /// "No order" entry heading the picker; its Id -1 tells it apart from real orders.
    /// </summary>
    private static readonly TransportOrder NoOrder = new() { Id = -1 };

    /// <summary>
    /// "No permit" entry, also with Id -1.
    /// </summary>
    private static readonly TransportPermit NoPermit = new() { Id = -1 };


    /// <summary>
    /// A missing date gives an empty string; otherwise it is formatted with the invariant culture.
    /// </summary>
    internal static string FormatDate(DateTime? d, string f = "dd-MM-yyyy")
    {
        if (!d.HasValue)
        {
            return "";
        }
        return d.Value.ToString(f, CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Number and money formatting are passed straight through to the shared helpers.
    /// </summary>
    internal static string FormatNumber(double v) => TransportCommon.Num(v);


    internal static string FormatMoney(double v) => TransportCommon.Money(v);


    /// <summary>Adds a preview section holding only the fields that have a value; an all-blank section is skipped.</summary>
    private void AddPreviewSection(string title, params (string Label, string Value)[] fields)
    {
        // Fields with a blank value are dropped.
        var shown = fields
            .Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => new PreviewField(f.Label, f.Value))
            .ToList();
        // A section with nothing left is not added.
        if (shown.Count > 0)
        {
            PreviewSections.Add(new PreviewSection(title, shown));
        }
    }


    /// <summary>
    /// One step point row: step label, time, map link and accuracy text.
    /// </summary>
    public sealed record StepPointRow(string Step, string When, string Url, string Accuracy);

    // add a material line (looked up by item, sold at the order rate when the order sells material)
    private async Task AddItemLineAsync(TransportPick item, TransportOrder? fromOrder)
    {
        // A null item, or a trip that cannot be edited, does nothing.
        if (item == null || !CanEditTrip) return;
        // An item whose facts cannot be found adds no line.
        var facts = await PelbeVanTransport.ItemFactsAsync(item.Id);
        if (facts == null) return;
        // Cached so the engine can convert this item.
        _facts[facts.Uid] = facts;
        // Lines are sold only when they come from an order that sells material.
        var selling = fromOrder?.SellMaterial ?? false;
        // The order's unit and load quantity are used when given, else the base unit and 1. A sold
        // line takes the order's material rate, falling back to the item's price.
        var line = new TransportTripItem
        {
            LineType = selling ? "Sell" : "Carry",
            ItemUid = facts.Uid, ItemName = facts.Name,
            Unit = fromOrder?.Unit.Length > 0 ? fromOrder.Unit : facts.BaseUnit,
            Qty = fromOrder?.LoadQty > 0 ? fromOrder.LoadQty : 1,
            Rate = selling ? (fromOrder.MaterialRate > 0 ? fromOrder.MaterialRate : facts.SellingPrice) : 0
        };
        // Default weight and volume are worked out from the line's quantity and the item's facts.
        var (wt, vol) = PelbeVanTransport.DefaultWeightVolume(line, facts, _s);
        line.WeightKg = wt; line.VolumeM3 = vol;
        // The line view model reports edits through LineChanged.
        Lines.Add(new TripLineVM(line, facts, _s, LineChanged));
        // Search is cleared once the line is in.
        ItemSearch = ""; ShowItemResults = false;
        // Totals include the new line.
        Recalc();
    }
}
