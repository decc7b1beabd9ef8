using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Transport
{
    public partial class TransportTripsVM : ObservableObject, ITransportLive
    {
        // ---------------------------------------------------------------- the list

        private TransportSettings _s = new();

        [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-30);
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;
        [ObservableProperty] private string _statusFilter = "";     // "", Open, Unbilled, Billed, Cancelled
        [ObservableProperty] private string _search = "";
        [ObservableProperty] private string _summary = "";
        [ObservableProperty] private string _warning = "";

        public ObservableCollection<TransportTrip> Rows { get; } = [];
        public ObservableCollection<TransportVehicle> Vehicles { get; } = [];
        public ObservableCollection<TransportVehicle> VehicleFilters { get; } = [];
        public ObservableCollection<TransportDriver> Drivers { get; } = [];
        public ObservableCollection<TransportPick> LoadLocations { get; } = [];
        public List<string> FreightModes { get; } = [.. ZendeRix.cs.FreightMode.All];

        public TransportTripsVM()
        {
            // The branch-change event is static, so this instance stays subscribed after the
            // screen closes. The constructor also starts the first load without waiting for it.
            PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
            _ = LoadAsync();
        }

        /// <summary>
        /// The entry page neither subscribes to branch changes nor loads here. StartEntryAsync does
        /// the loading.
        /// </summary>
        protected TransportTripsVM(bool entryPage)
        {
            IsEntryPage = entryPage;
        }

        public bool IsEntryPage { get; }

        protected async Task StartEntryAsync(string? tripNo, ZendeRix.cs.TransportOrder? order)
        {
            await LoadAsync();
            // A trip number wins over an order. The stub carries only TripNo, and OpenTripAsync
            // takes the rest from it.
            if (!string.IsNullOrEmpty(tripNo)) await OpenTripAsync(new TransportTrip { TripNo = tripNo });
            else if (order != null) await TripForOrderAsync(order);
            else await NewTripAsync();
        }

        private static void GoTo(MenuUri uri, object? vm = null)
        {
            if (vm == null)
            {
                PelbeVanMainHelper2.GetService().Navigate(uri);
                return;
            }
            PelbeVanMainHelper2.GetService().Navigate(uri, vm);
        }

        private void OnOutletChanged() => _ = LoadAsync();

        public string SiteLabel => _s.TripSiteRule switch
        {
            "ToSave" => "Site (required)",
            "ToComplete" => "Site (required to complete)",
            _ => "Site"
        };
        public string DistanceUnit => _s.DistanceUnit;
        public string WeightUnit => _s.WeightUnit;
        public string VolumeUnit => _s.VolumeUnit;

        /// <summary>Chip labels carry the tile counts.</summary>
        [ObservableProperty] private string _chipAll = "All";
        [ObservableProperty] private string _chipOpen = "Open";
        [ObservableProperty] private string _chipUnbilled = "Completed · unbilled";
        [ObservableProperty] private string _chipBilled = "Billed";
        [ObservableProperty] private string _chipCancelled = "Cancelled";

        /// <summary>Filter-as-you-type: the search runs once typing pauses.</summary>
        private async Task SearchAfterPauseAsync()
        {
            // Each keystroke bumps the counter, and only the last one still matches after the
            // pause. Keys at 0, 200 and 300 ms give a single search at 750 ms.
            int seq = ++_searchSeq;
            await Task.Delay(450);
            if (seq == _searchSeq) await TransportCommon.Guard(() => LoadAsync());
        }
        public bool ShowLoadMore => HasMore;

        [RelayCommand] private void GoToOrders() => GoTo(MenuUri.TransportOrders);
        [RelayCommand] private void GoToPermits() => GoTo(MenuUri.TransportPermits);

        /// <summary>Which chip is lit. A bool per chip.</summary>
        public bool FilterIsAll => StatusFilter == "";
        public bool FilterIsOpen => StatusFilter == "Open";
        public bool FilterIsUnbilled => StatusFilter == "Unbilled";
        public bool FilterIsBilled => StatusFilter == "Billed";
        public bool FilterIsCancelled => StatusFilter == "Cancelled";

        public async Task LoadAsync(bool more = false)
        {
            // A reload cancels the one in flight. Two calls that both grab 101 rows would double the list.
            int seq = ++_loadSeq;
            Busy = true;
            try
            {
                if (!more)
                {
                    // Settings are re-read only on a full reload, so Load more keeps the units and
                    // labels it started with.
                    _s = await PelbeVanTransport.LoadSettingsAsync();
                    OnPropertyChanged(nameof(DistanceUnit));
                    OnPropertyChanged(nameof(WeightUnit));
                    OnPropertyChanged(nameof(VolumeUnit));
                    OnPropertyChanged(nameof(SiteLabel));
                    if (!_mastersLoaded)
                    {
                        // The flag is set before the awaits, so a second load that starts
                        // meanwhile does not add the masters twice.
                        _mastersLoaded = true;
                        var vehicles = await PelbeVanTransport.ListVehiclesAsync(false);
                        foreach (var v in vehicles) Vehicles.Add(v);
                        // The first entry has an empty Id, which the search reads as no vehicle
                        // filter.
                        VehicleFilters.Add(new TransportVehicle { Id = "", VehicleNo = "All vehicles" });
                        foreach (var v in vehicles) VehicleFilters.Add(v);
                        _vehicleFilter = VehicleFilters[0];
                        OnPropertyChanged(nameof(VehicleFilter));
                        foreach (var d in await PelbeVanTransport.DriversAsync()) Drivers.Add(d);
                        foreach (var l in await PelbeVanTransport.LoadLocationsAsync()) LoadLocations.Add(l);
                    }
                    // The entry page needs only settings and masters. The finally block still
                    // clears Busy.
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
                // Rows are cleared only on a fresh load. Load more appends from Offset =
                // Rows.Count.
                if (!more) Rows.Clear();
                // With Page = 100, a reply of 101 rows sets HasMore and shows 100. A reply of 100
                // or fewer ends paging.
                HasMore = page.Count > Page;
                foreach (var r in page.Take(Page)) Rows.Add(r);
                if (!more)
                {
                    // Counts cover the date range only. Status, vehicle and search do not narrow
                    // the chip numbers.
                    var counts = await PelbeVanTransport.TripCountsAsync(DateFrom, DateTo);
                    ChipAll = $"All {counts["All"]}";
                    ChipOpen = $"Open {counts["Open"]}";
                    ChipUnbilled = $"Completed · unbilled {counts["Unbilled"]}";
                    ChipBilled = $"Billed {counts["Billed"]}";
                    ChipCancelled = $"Cancelled {counts["Cancelled"]}";
                    // The warning is built only on a full reload and lists at most ten trips.
                    var doubles = await PelbeVanTransport.DoubleBilledTripsAsync();
                    Warning = doubles.Count == 0 ? "" :
                        "On more than one live invoice: " + string.Join(", ", doubles.Take(10)) +
                        ". Disable the extra invoice.";
                }
                // Totals cover only the rows loaded so far, and "+" marks that more exist.
                // Cancelled trips count toward distance and hours but not money.
                Summary = $"Showing {Rows.Count}{(HasMore ? "+" : "")} · " +
                    $"{TransportCommon.Num(Rows.Sum(r => r.Distance))} {_s.DistanceUnit} · " +
                    $"{TransportCommon.Num(Rows.Sum(r => r.WorkingHours))} hrs · " +
                    $"{TransportCommon.Money(Rows.Where(r => r.Status != "Cancelled").Sum(r => r.TotalValue))}";
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "TransportTrips.Load"); }
            finally { if (seq == _loadSeq) Busy = false; }
        }

        [RelayCommand] private Task RefreshAsync() => LoadAsync();
        [RelayCommand] private Task LoadMoreAsync() => LoadAsync(more: true);
        /// <summary>
        /// A null parameter selects the All chip.
        /// </summary>
        [RelayCommand] private void Filter(string? status) => StatusFilter = status ?? "";

        [RelayCommand]
        private void AddCrew()
        {
            // Adding or removing a row by hand clears _crewAuto.
            _crewAuto = false;
            CrewRows.Add(new TransportCrewRow(Drivers));
        }

        [RelayCommand]
        private void RemoveCrew(TransportCrewRow? row)
        {
            if (row == null) return;
            _crewAuto = false;
            CrewRows.Remove(row);
        }

        // ------------------------------------------------------------- the entry window

        [ObservableProperty, NotifyPropertyChangedFor(nameof(EditorTitle))] private string _tripNo = "";
        [ObservableProperty] private string _nextNumber = "";
        [ObservableProperty] private string _status = "Open";
        [ObservableProperty] private string _billedInvoice = "";
        [ObservableProperty] private string _settlementNo = "";

        [ObservableProperty] private DateTime _tripDate = DateTime.Today;
        [ObservableProperty] private string _customerId = "", _customerName = "";
        [ObservableProperty] private string _projectSite = "";
        [ObservableProperty] private string _driverId = "", _driverName = "";
        [ObservableProperty] private string _loadingLocation = "", _unloadingLocation = "";

        public ObservableCollection<TripChargeRow> Charges { get; } = [];
        public ObservableCollection<TransportCrewRow> CrewRows { get; } = [];
        public ObservableCollection<TransportChargeTypeDef> ChargeTypes { get; } = [];

        [ObservableProperty] private string _customerSearch = "";
        [ObservableProperty] private string _itemSearch = "";

        public CustomerModel? TripCustomer
        {
            get => TransportCommon.ToCustomer(CustomerId, CustomerName);
            set
            {
                // Picking the customer already set does nothing.
                if ((value?.id ?? "") == CustomerId) return;
                // _suspend stops QueueRateCard and QueueHire from firing once per field while
                // name, search text and id change together.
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
            // Rate lookups run only while the editor is open, the trip can be edited and no batch
            // update is under way.
            if (!_suspend && IsEditorOpen && CanEditTrip) _ = ApplyRateCardAsync();
        }
        private async Task ApplyRateCardAsync()
        {
            // A newer lookup bumps the counter, so an older reply that arrives late changes
            // nothing.
            int seq = ++_rateSeq;
            try
            {
                var t = ToTrip();
                // With a hire contract set, the card fields and charge lines are left as they are.
                if (t.ContractId > 0) { UpdateRateSource(); return; }   // a hire contract bills the trip, not a rate card
                var card = await PelbeVanTransportRates.FindAsync(t);
                // When the card found is the one already applied, it is only cached for
                // CurrentCardAsync.
                if (seq == _rateSeq && card != null && card.Id == RateCardId)
                    _lastCard = card;
                // The fields are rewritten only when a different card is found. Edits made against
                // the same card survive.
                if (seq != _rateSeq || card == null || card.Id == RateCardId) { UpdateRateSource(); return; }

                // Suspended so the batch of field writes does not queue yet another lookup.
                _suspend = true;
                BillingBasis = card.Basis;
                BillingUnit = card.Unit;
                Rate = card.Rate;
                MinQty = card.MinQty;
                MinAmount = card.MinAmount;
                // A new card also resets a quantity entered by hand.
                BillQtyManual = false;
                RateCardId = card.Id;
                _suspend = false;
                _lastCard = card;
                foreach (var row in Charges)
                {
                    // Types match ignoring case. Lines whose type is missing from settings keep
                    // their values.
                    var type = _s.ChargeTypes.FirstOrDefault(c =>
                        string.Equals(c.Key, row.Charge.Type, StringComparison.OrdinalIgnoreCase));
                    if (type != null) row.Retake(PelbeVanTransportRates.ChargeFor(type, card));
                }
                UpdateRateSource();
                Recalc();
            }
            catch { _suspend = false; }
        }

        /// <summary>
        /// A key that is not a number, such as the default "0", gives 0, which means no contract.
        /// </summary>
        public long ContractId => long.TryParse(ContractKey, out var id) ? id : 0;

        public bool ShowHire =>
            HireContracts.Count > 1 || ContractId > 0 || HmrStart > 0 || HmrEnd > 0 || BillingBasis == "Hour";

        private void UpdateHireText()
        {
            HireText = _hire.TryGetValue(ContractId, out var contract)
                ? contract.RateText + ". Billed monthly from Trip Billing ▸ Hire contracts, not one trip at a time."
                : HireContracts.Count > 1
                    ? "This customer has a hire contract for this machine: pick it to bill the log through the contract."
                    : "";
            // ShowHire depends on contracts, readings and basis, so it is raised again here.
            OnPropertyChanged(nameof(ShowHire));
        }

        private void QueueHire()
        {
            if (!_suspend && IsEditorOpen) _ = LoadHireContractsAsync();
        }

        private void FillChargeTypes()
        {
            ChargeTypes.Clear();
            foreach (var t in _s.ChargeTypes.Where(c => !c.Hidden)) ChargeTypes.Add(t);
            // An existing selection is kept. It is set only when empty.
            ChargeType ??= ChargeTypes.FirstOrDefault();
        }

        [RelayCommand]
        private async Task AddChargeAsync()
        {
            // The list is filled on first use. Hidden types are left out.
            if (ChargeTypes.Count == 0) FillChargeTypes();
            var type = ChargeType ?? ChargeTypes.FirstOrDefault();
            if (type == null) { TransportCommon.Info("Add charge types in Transport settings first."); return; }
            // With no card, the new line takes the charge type's own values.
            var card = await CurrentCardAsync();
            Charges.Add(new TripChargeRow(PelbeVanTransport.NewCharge(PelbeVanTransportRates.ChargeFor(type, card)),
                Recalc));
            Recalc();
        }

        /// <summary>The card a trip's lines already came from.</summary>
        private async Task<TransportRateCard?> CurrentCardAsync()
        {
            // No card id means the lines were not taken from a card.
            if (RateCardId <= 0) return null;
            // The card is fetched again only when the cached one is for a different id. A failed
            // fetch gives null.
            if (_lastCard?.Id != RateCardId)
                try { _lastCard = await PelbeVanTransportRates.GetAsync(RateCardId); }
                catch { return null; }
            // The cache is returned only when it matches RateCardId.
            return _lastCard?.Id == RateCardId ? _lastCard : null;
        }

        [RelayCommand]
        private void RemoveCharge(TripChargeRow? row)
        {
            if (row == null) return;
            Charges.Remove(row);
            Recalc();
        }

        [ObservableProperty] private string _siteArrivalText = "", _siteDepartureText = "";
        [ObservableProperty] private string _chargesText = "";
        [ObservableProperty] private string _rateSourceText = "";

        // -------------------------------- the hire contract
        public ObservableCollection<TransportPick> HireContracts { get; } = [];
        [ObservableProperty] private string _contractKey = "0";
        [ObservableProperty] private string _linkedTrip = "";
        [ObservableProperty] private string _orderNo = "";
        [ObservableProperty] private string _hireText = "";
        private readonly Dictionary<long, TransportHireContract> _hire = [];

        [ObservableProperty] private string _podBy = "", _podFile = "";
        [ObservableProperty] private string _shortageText = "";
        [ObservableProperty] private string _driverPin = "";
        [ObservableProperty] private string _driverLinkText = "";

        public DriverLinkOptions LinkOptions { get; } = new();

        public ObservableCollection<TripAdvance> Advances { get; } = [];
        public ObservableCollection<TransportPick> PaidFromAccounts { get; } = [];
        [ObservableProperty] private string _advanceKind = "Driver";
        [ObservableProperty] private string _advanceMode = "Cash";

        [ObservableProperty] private string _driverSheetText = "";
        [ObservableProperty] private string _ewbNo = "", _ewbVehicle = "";
        [ObservableProperty] private string _bayanNo = "", _permitNo = "";
        [ObservableProperty] private string _ewbText = "";
        public ObservableCollection<TransportRoute> OrderRoutes { get; } = [];

        public ObservableCollection<ZendeRix.cs.TransportOrder> OpenOrders { get; } = [];
        public ObservableCollection<TransportPermit> OpenPermits { get; } = [];
        private List<ZendeRix.cs.TransportOrder> _openOrders = [];
        private List<TransportPermit> _openPermits = [];

        [ObservableProperty] private string _grossSource = "Manual", _tareSource = "Manual";
        [ObservableProperty] private string _grossPhoto = "", _tarePhoto = "";
        [ObservableProperty] private string _weighReason = "";

        [ObservableProperty] private string _weighText = "";
        [ObservableProperty] private string _originCountry = "", _destCountry = "";

        public ObservableCollection<StepPointRow> StepPoints { get; } = [];
        public ObservableCollection<StepPointRow> PreviewPoints { get; } = [];
        [ObservableProperty] private string _startTimeText = "", _endTimeText = "";
        [ObservableProperty] private double _loads = 1;
        [ObservableProperty] private string _freightMode = "Separate";
        [ObservableProperty] private string _serviceUid = "", _serviceName = "";

        [ObservableProperty] private string _billingBasis = "Trip", _billingUnit = "";
        [ObservableProperty] private string _ownership = "Own";
        [ObservableProperty] private string _ownerSupplierId = "";
        [ObservableProperty] private string _ownerBasis = "Trip", _ownerUnit = "";
        [ObservableProperty] private string _minimumNote = "", _ownerMinimumNote = "";
        [ObservableProperty] private string _notes = "";
        [ObservableProperty] private string _cancelReason = "";
        [ObservableProperty] private string _totalsText = "";
        [ObservableProperty] private string _readingsText = "";
        [ObservableProperty] private string _hint = "";
        public ObservableCollection<TripLineVM> Lines { get; } = [];
        private string _gstText = "";

        private readonly Dictionary<string, bool> _registered = [];
        private Dictionary<string, TransportItemFacts> _facts = [];

        private string _loadedVehicleNo = "";
        private string _driverStamp = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLiveNotice))] private string _liveNotice = "";

        public ObservableCollection<PreviewSection> PreviewSections { get; } = [];
        [ObservableProperty] private string _previewTotal = "";
    }
}
