/*
 * Backs the transport orders screen. On construction it loads settings, units, vehicles and
 * permits, then fills a grid of orders filtered by search text and a status chip, and fills an
 * editable form from the selected order. Grid loads are numbered so only the newest read applies,
 * and job-tab reads are dropped if the selection moved meanwhile. A change of Selected either
 * refills the whole form or, during LiveRefreshAsync for the order being edited, updates only
 * route progress and the job tab. Job commands act on the saved Selected order and the picked
 * JobVehicle, and most of them reload the job tab after their service call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

// Orders: the running quantity contracts, their routes, and the vehicles on
// each order's job.
public partial class TransportOrdersVM : ObservableObject, ITransportLive
{
    /// <summary>
    /// The startup task. ShowOrderAsync awaits it so that it cannot pick an order before settings
    /// and the first grid load are in place.
    /// </summary>
    private readonly Task _started;
    /// <summary>
    /// Holds defaults until StartAsync replaces it. SiteLabel and the unit list read from it.
    /// </summary>
    private TransportSettings _s = new();

    public TransportOrdersVM()
    {
        // Started from the constructor without awaiting. It is kept in _started so that later
        // callers can wait for the initial load.
        _started = StartAsync();
    }

    // Opens one order by id: waits for the first load, then shows all orders
    // so the requested one is in the grid whatever its status.
    public async Task ShowOrderAsync(long id)
    {
        await _started;
        // If the filter was not already All, OnFilterChanged starts a reload. That reload is not
        // awaited, so the load below is what guarantees Orders is filled before the lookup.
        Filter = "All";
        await LoadAsync();
        // If the id is not in the grid, Selected becomes null and OnSelectedChanged leaves the
        // form as it was.
        Selected = Orders.FirstOrDefault(o => o.Id == id);
    }

    /// <summary>
    /// _s is not observable, so StartAsync raises this label by hand once the settings arrive.
    /// </summary>
    public string SiteLabel => _s.OrderSiteRequired ? "Site (required)" : "Site";

    // ---- Grid ----

    public ObservableCollection<TransportOrder> Orders { get; } = [];
    /// <summary>
    /// Filled once at startup. AddUnitAsync hands it to TransportCommon.AddUnitAsync together with
    /// the settings.
    /// </summary>
    public ObservableCollection<string> Units { get; } = [];
    /// <summary>
    /// Every vehicle, so a job row's VehicleId can be turned into the vehicle shown in the Vehicle
    /// box.
    /// </summary>
    public ObservableCollection<TransportVehicle> AllVehicles { get; } = [];

    /// <summary>
    /// Order matters. Settings come first because UnitNamesAsync takes _s. Permits load before the
    /// picker sync. The grid loads last so it can either select a row or start a blank new order.
    /// </summary>
    private async Task StartAsync()
    {
        await TransportCommon.Guard(async () =>
        {
            _s = await PelbeVanTransport.LoadSettingsAsync();
            OnPropertyChanged(nameof(SiteLabel));
            foreach (var u in await PelbeVanTransport.UnitNamesAsync(_s))
                Units.Add(u);
            foreach (var v in await PelbeVanTransport.ListVehiclesAsync())
                AllVehicles.Add(v);
            _permitList = await PelbeVanTransportPermits.ListAsync();
            // PermitNo is still empty here, so this only fills Permits with the blank entry and
            // the table rows.
            await SyncPermitPickAsync();
            await LoadAsync();
            // With no orders at all the form opens as a new order. Otherwise a Selected already
            // set (for example by ShowOrderAsync) is kept, and the first row is used only when
            // nothing is selected.
            if (Orders.Count == 0) NewOrder();
            else Selected ??= Orders[0];
        });
    }

    [RelayCommand]
    private Task AddUnitAsync() => TransportCommon.Guard(() => TransportCommon.AddUnitAsync(Units, _s));

    // ---- Permit ----

    public ObservableCollection<TransportPermit> Permits { get; } = [];
    /// <summary>
    /// A snapshot of the permit table taken at startup. Nothing in this class reads the table
    /// again.
    /// </summary>
    private List<TransportPermit> _permitList = [];

    // The blank entry at the top of the permit list; picking it clears PermitNo.
    private static readonly TransportPermit NoPermit = new() { Id = -1 };

    /// <summary>
    /// The picker side of PermitNo. OnPickedPermitChanged copies a pick into PermitNo, and
    /// SyncPermitPickAsync sets the pick back from the number.
    /// </summary>
    [ObservableProperty] private TransportPermit? _pickedPermit;

    /// <summary>
    /// Set while SyncPermitPickAsync rewrites Permits and PickedPermit. The change handlers check
    /// it, so they neither write back into PermitNo nor start another sync.
    /// </summary>
    private bool _syncingPermit;

    // The picker never hands back a number that is not in it: the order's own
    // reference may not be a row in the table, so it is put in the list for
    // picking.
    private async Task SyncPermitPickAsync()
    {
        // Example: PermitNo " ab12 " with a table row "AB12" trims to "ab12", matches
        // case-insensitively, inserts nothing, and picks that table row.
        var pno = (PermitNo ?? "").Trim();
        var list = new List<TransportPermit> { NoPermit };
        list.AddRange(_permitList);
        // The extra entry goes in at index 1, so the blank entry stays first. If GetAsync returns
        // null, a placeholder with Id -2 carries the typed number.
        if (pno.Length > 0 && !list.Any(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase)))
            list.Insert(1, await PelbeVanTransportPermits.GetAsync(pno) ?? new TransportPermit { Id = -2, PermitNo = pno, PermitType = "" });
        // PermitNo may have changed during the await. That edit started its own sync, so this
        // older one stops without touching the list.
        if ((PermitNo ?? "").Trim() != pno) return;

        _syncingPermit = true;
        try
        {
            // The bound list is rebuilt only when its contents differ, so the picker is not
            // cleared on every keystroke. The comparison uses TransportPermit's own equality.
            if (!Permits.SequenceEqual(list))
            {
                Permits.Clear();
                foreach (var p in list) Permits.Add(p);
            }
            // An empty number picks null, not the blank entry. OnPickedPermitChanged ignores null,
            // so this does not write back.
            PickedPermit = pno.Length == 0
                ? null
                : Permits.FirstOrDefault(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase));
        }
        finally { _syncingPermit = false; }
    }

    /// <summary>
    /// Values used are Active, Closed and All. LoadAsync treats any value other than All or Closed
    /// as showing active orders.
    /// </summary>
    [ObservableProperty] private string _filter = "Active";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";
    /// <summary>
    /// The chip captions are rewritten by every LoadAsync with counts, for example "Running 3".
    /// </summary>
    [ObservableProperty] private string _activeChip = "Running";
    [ObservableProperty] private string _closedChip = "Closed";
    [ObservableProperty] private string _allChip = "All";

    // The grid's filter chips, bound straight to the buttons.
    public bool FilterIsActive => Filter == "Active";
    public bool FilterIsClosed => Filter == "Closed";
    public bool FilterIsAll => Filter == "All";

    /// <summary>
    /// A filter change reads every order again from the store; it does not just refilter the
    /// current rows.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        foreach (var n in new[] { nameof(FilterIsActive), nameof(FilterIsClosed), nameof(FilterIsAll) })
            OnPropertyChanged(n);
        // The task is discarded. The _seq check inside LoadAsync throws away any result that a
        // later load has overtaken.
        _ = LoadAsync();
    }

    /// <summary>
    /// Each keystroke starts a load. Only the last one started applies its result.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private void SetFilter(string f) => Filter = string.IsNullOrEmpty(f) ? "Active" : f;

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    // Last load wins: a read that finishes after a newer one was started is dropped.
    private int _seq;

    private async Task LoadAsync()
    {
        // Example: typing "a" then "ab" quickly starts calls numbered 1 and 2. If the first read
        // returns after the second began, 1 is not equal to _seq (2), so it returns and only the
        // "ab" results are shown.
        int seq = ++_seq;
        var all = await PelbeVanTransportOrders.ListAsync(true);
        if (seq != _seq) return;
        // Search is matched as one substring against order number, customer, site, every route's
        // From and To, material and permit number joined by spaces.
        var q = (Search ?? "").Trim();
        // The chips count what the search finds; they do not count the filter itself.
        var shown = all.Where(o => q.Length == 0 ||
                                   ($"{o.OrderNo} {o.CustomerName} {o.Site} "
                                   + $"{string.Join(" ", o.Routes.Select(r => r.From + " " + r.To))} "
                                   + $"{o.MaterialName} {o.PermitNo}").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Example: search finds 5 orders, 3 active and 2 closed. With Filter Closed, rows holds
        // the 2 closed ones, and the chips read Running 3, Closed 2, All 5.
        var rows = shown.Where(o => Filter == "All" || (Filter == "Closed" ? !o.IsActive : o.IsActive)).ToList();
        ActiveChip = $"Running {shown.Count(o => o.IsActive)}";
        ClosedChip = $"Closed {shown.Count(o => !o.IsActive)}";
        AllChip = $"All {shown.Count}";

        // The id is captured before Orders is cleared. Unsaved orders have id 0, which means there
        // is nothing to keep.
        long keep = Selected?.Id ?? 0;
        Orders.Clear();
        foreach (var o in rows) Orders.Add(o);
        // The summary counts all running orders in the store, ignoring both search and filter.
        var running = all.Where(o => o.IsActive).ToList();
        Summary = $"{running.Count} running · {running.Sum(o => o.TodayLeft)} load(s) still to run today";
        // Assigning the fresh row object runs OnSelectedChanged. If the order has dropped out of
        // the rows, the old object stays selected.
        if (keep > 0) Selected = Orders.FirstOrDefault(o => o.Id == keep) ?? Selected;
    }

    // ---- Selected order ----

    [ObservableProperty] private TransportOrder? _selected;

    // The id the form was filled from; a live refresh of that same order only
    // updates progress and the job tab, so what is being typed stays.
    private long _formId;

    /// <summary>
    /// Fills the form from the picked order. The same order picked again during a live refresh
    /// takes a shorter path that leaves typed values alone.
    /// </summary>
    partial void OnSelectedChanged(TransportOrder? value)
    {
        // Null comes from NewOrder or a cleared grid. The form is left untouched.
        if (value == null) return;
        if (_live && !IsNew && value.Id == _formId)
        {
            // Progress is matched to rows by position. Rows beyond the shorter of the two lists
            // keep their old text.
            for (int i = 0; i < RouteRows.Count && i < value.Routes.Count; i++)
                RouteRows[i].Progress = value.Routes[i].ProgressText;
            int keepRoute = JobRouteIndex;
            JobRoutes.Clear();
            foreach (var r in value.Routes) JobRoutes.Add(r);
            // Example: a kept index of 2 with 3 routes stays 2. If the order now has only 2 routes
            // it drops to 0, and with no routes it becomes -1.
            JobRouteIndex = JobRoutes.Count == 0 ? -1 : keepRoute < JobRoutes.Count ? keepRoute : 0;
            RaiseForm();
            _ = LoadJobAsync();
            return;
        }
        _formId = value.Id;
        IsNew = false;
        Customer = new TransportPick(value.CustomerId, value.CustomerName, "");
        Site = value.Site;
        // SetRoutes rewires the row handlers and may overwrite PlannedLoads with the route sum.
        // PlannedLoads is then set again below from the stored order.
        SetRoutes(value.Routes.Select(r => new OrderRouteRow { From = r.From, To = r.To, Planned = r.Planned, Progress = r.ProgressText }));
        // An empty MaterialUid means the order has no material, so the pick is cleared.
        Material = value.MaterialUid.Length > 0 ? new TransportPick(value.MaterialUid, value.MaterialName, "") : null;
        SellMaterial = value.SellMaterial;
        MaterialRate = value.MaterialRate;
        Qty = value.Qty;
        Unit = TransportCommon.KeepIn(Units, value.Unit);
        LoadsPerDay = value.LoadsPerDay;
        PlannedLoads = value.PlannedLoads;
        LoadQty = value.LoadQty;
        // Through OnPermitNoChanged this also syncs the permit picker to the order's number.
        PermitNo = value.PermitNo;
        StartDate = value.StartDate;
        EndDate = value.EndDate;
        Notes = value.Notes;
        // Weekdays is a seven-character mask starting on Monday, where '1' means the day runs. Any
        // other length falls back to Monday to Saturday. Example: "1010100" gives Mon, Wed and
        // Fri.
        var days = value.Weekdays.Length == 7 ? value.Weekdays : "1111110";
        Mon = days[0] == '1';
        Tue = days[1] == '1';
        Wed = days[2] == '1';
        Thu = days[3] == '1';
        Fri = days[4] == '1';
        Sat = days[5] == '1';
        Sun = days[6] == '1';
        // The job tab's quantity per load starts from the order's own load quantity.
        JobLoadQty = value.LoadQty;
        int routeIndex = JobRouteIndex;
        JobRoutes.Clear();
        foreach (var r in value.Routes) JobRoutes.Add(r);
        // The route pick survives only when the same order is picked again, such as the fresh row
        // after a reload. A different order starts at route 0.
        JobRouteIndex = JobRoutes.Count == 0 ? -1 : value.Id == _routesOf && routeIndex < JobRoutes.Count ? routeIndex : 0;
        _routesOf = value.Id;
        RaiseForm();
        _ = LoadJobAsync();
    }

    public bool IsSaved => !IsNew;
    public string FormTitle => IsNew ? "New order" : Selected?.OrderNo ?? "";
    public string StatusText => IsNew ? "New" : Selected?.Status ?? "";
    /// <summary>
    /// Close is offered only for a saved running order. Reopen (below) is offered only for a saved
    /// closed one.
    /// </summary>
    public bool CanClose => !IsNew && (Selected?.IsActive ?? false);
    public bool CanReopen => !IsNew && Selected != null && !Selected.IsActive;

    // When route planned numbers are entered, the day's total follows them, so
    // the separate Planned-loads box is not editable.
    public bool PlannedFromRoutes => RouteRows.Any(r => r.Planned > 0);
    public bool PlannedLoadsEditable => !PlannedFromRoutes;

    // A one-route order hides the route list.
    public bool HasManyRouteRows => RouteRows.Count > 1;

    // Orders with several routes get the route picker on the job tools.
    public bool ShowJobRoutes => Selected?.HasManyRoutes ?? false;

    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private TransportPick? _customer;
    /// <summary>
    /// Presents the customer pick as a CustomerModel for the customer picker.
    /// </summary>
    public CustomerModel CustomerModel
    {
        get => TransportCommon.ToCustomer(Customer?.Id, Customer?.Name);
        // Ids are compared so that a picker handing back the same customer does not replace the
        // pick or raise changes.
        set { if ((value?.id ?? "") != (Customer?.Id ?? "")) Customer = TransportCommon.ToPick(value); }
    }
    public string CustomerId => Customer?.Id ?? "";
    public string CustomerName => Customer?.Name ?? "";
    [ObservableProperty] private string _site = "";
    [ObservableProperty] private TransportPick? _material;
    public ItemsMain? MaterialModel
    {
        get => TransportCommon.ToItem(Material?.Id, Material?.Name);
        // Same id check as CustomerModel, comparing the item's UID with the current pick.
        set { if ((value?.UID ?? "") != (Material?.Id ?? "")) Material = TransportCommon.ToPick(value); }
    }
    public bool HasFormMaterial => Material != null;

    partial void OnIsNewChanged(bool value) => RaiseForm();

    /// <summary>
    /// These getters read Customer, so their change notifications are raised here.
    /// </summary>
    partial void OnCustomerChanged(TransportPick? value)
    {
        OnPropertyChanged(nameof(CustomerModel));
        OnPropertyChanged(nameof(CustomerId));
        OnPropertyChanged(nameof(CustomerName));
    }

    partial void OnMaterialChanged(TransportPick? value)
    {
        OnPropertyChanged(nameof(MaterialModel));
        OnPropertyChanged(nameof(HasFormMaterial));
    }

    [ObservableProperty] private bool _sellMaterial;
    [ObservableProperty] private double _materialRate;
    [ObservableProperty] private double _qty;
    [ObservableProperty] private string _unit = "MT";
    [ObservableProperty] private double _loadsPerDay;
    [ObservableProperty] private double _plannedLoads;
    [ObservableProperty] private double _loadQty;
    [ObservableProperty] private string _permitNo = "";
    partial void OnPermitNoChanged(string value)
    {
        // Edits by the user re-sync the picker. Edits made by the sync itself are skipped.
        if (!_syncingPermit) _ = SyncPermitPickAsync();
    }
    partial void OnPickedPermitChanged(TransportPermit? value)
    {
        if (_syncingPermit || value == null) return;
        // The blank entry clears the number. Any other pick, the Id -2 placeholder included,
        // copies its number across.
        PermitNo = value.Id == -1 ? "" : value.PermitNo;
    }
    [ObservableProperty] private DateTime _startDate = DateTime.Today;
    [ObservableProperty] private DateTime? _endDate;
    /// <summary>
    /// These defaults match the Monday-to-Saturday fallback used when an order's mask is malformed.
    /// </summary>
    [ObservableProperty] private bool _mon = true, _tue = true, _wed = true, _thu = true, _fri = true, _sat = true, _sun;
    [ObservableProperty] private string _notes = "";

    // ---- Routes ----

    public ObservableCollection<OrderRouteRow> RouteRows { get; } = [];

    // Always at least one (blank) row, so the primary From/To boxes have something to bind to.
    private void SetRoutes(IEnumerable<OrderRouteRow> rows)
    {
        // Old rows are unsubscribed first, so rows that are removed stop recomputing PlannedLoads.
        foreach (var r in RouteRows) r.PropertyChanged -= OnRouteRowChanged;
        RouteRows.Clear();
        foreach (var r in rows)
        {
            r.PropertyChanged += OnRouteRowChanged;
            RouteRows.Add(r);
        }
        if (RouteRows.Count == 0)
        {
            var blank = new OrderRouteRow();
            blank.PropertyChanged += OnRouteRowChanged;
            RouteRows.Add(blank);
        }
        RaiseRoutes();
    }

    /// <summary>
    /// Only Planned affects the totals; From and To edits need no recompute.
    /// </summary>
    private void OnRouteRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OrderRouteRow.Planned)) RaiseRoutes();
    }

    private void RaiseRoutes()
    {
        if (PlannedFromRoutes)
            PlannedLoads = RouteRows.Sum(r => Math.Round(Math.Max(0, r.Planned)));
        OnPropertyChanged(nameof(PlannedFromRoutes));
        OnPropertyChanged(nameof(PlannedLoadsEditable));
        OnPropertyChanged(nameof(HasManyRouteRows));
    }

    [RelayCommand]
    private void AddRoute()
    {
        var last = RouteRows.LastOrDefault();
        // The new row starts where the last one began (same From). To and Planned start blank.
        var row = new OrderRouteRow { From = last?.From ?? "" };
        row.PropertyChanged += OnRouteRowChanged;
        RouteRows.Add(row);
        RaiseRoutes();
    }

    [RelayCommand]
    private void RemoveRoute(OrderRouteRow r)
    {
        if (r == null) return;
        // The last row is blanked, not removed, keeping the one-row rule from SetRoutes. Setting
        // Planned to 0 recomputes totals through the row handler.
        if (RouteRows.Count == 1)
        {
            r.From = "";
            r.To = "";
            r.Planned = 0;
            return;
        }
        r.PropertyChanged -= OnRouteRowChanged;
        RouteRows.Remove(r);
        RaiseRoutes();
    }

    // A live refresh reloads the grid; OnSelectedChanged then keeps the form
    // as it is and only follows route progress and the job tab.
    private bool _live;

    public async Task LiveRefreshAsync(string tripNo)
    {
        // The flag is up only while this grid reload runs. The finally clears it even if the load
        // throws, so later selections refill the form normally.
        _live = true;
        try { await LoadAsync(); }
        finally { _live = false; }
    }

    /// <summary>
    /// Raises every derived property that depends on IsNew, Selected or the job state.
    /// </summary>
    private void RaiseForm()
    {
        foreach (var n in new[] { nameof(IsSaved), nameof(FormTitle), nameof(StatusText), nameof(CanClose),
                                  nameof(CanReopen), nameof(JobQtyLabel), nameof(HasMaterial), nameof(ShowJobTools),
                                  nameof(ShowJobRoutes) })
            OnPropertyChanged(n);
    }

    // ---- Commands ----

    [RelayCommand]
    private void NewOrder()
    {
        // Selected is cleared first. OnSelectedChanged returns on null, so the lines below alone
        // reset the form.
        Selected = null;
        IsNew = true;
        Customer = null;
        Site = "";
        // Leaves one blank route row and recomputes the route-derived flags.
        SetRoutes([]);
        JobRoutes.Clear();
        Material = null;
        SellMaterial = false;
        MaterialRate = 0;
        Qty = 0;
        Unit = "MT";
        LoadsPerDay = 0;
        PlannedLoads = 0;
        LoadQty = 0;
        PermitNo = "";
        StartDate = DateTime.Today;
        EndDate = null;
        Notes = "";
        Mon = Tue = Wed = Thu = Fri = Sat = true;
        Sun = false;
        JobVehicles.Clear();
        Trips.Clear();
        JobVehicle = null;
        JobPin = "";
        JobLinksText = "";
        RaiseForm();
    }

    [RelayCommand]
    private Task SaveOrderAsync() => TransportCommon.Guard(async () =>
    {
        // A customer is the only field required before sending; everything else goes as typed.
        if (Customer == null) { TransportCommon.Info("Find and pick the customer."); return; }
        var o = new TransportOrder
        {
            Id = IsNew ? 0 : Selected?.Id ?? 0,
            Status = IsNew ? "Active" : Selected?.Status ?? "Active",
            CustomerId = Customer.Id,
            CustomerName = Customer.Name,
            Site = Site,
            Routes = RouteRows.Select(r => new TransportRoute
            {
                From = r.From ?? "",
                To = r.To ?? "",
                Planned = Math.Max(0, Math.Round(r.Planned)),
            }).ToList(),
            MaterialUid = Material?.Id ?? "",
            MaterialName = Material?.Name ?? "",
            SellMaterial = SellMaterial && Material != null,
            MaterialRate = MaterialRate,
            Qty = Qty,
            Unit = Unit ?? "",
            LoadsPerDay = LoadsPerDay,
            PlannedLoads = PlannedLoads,
            LoadQty = LoadQty,
            PermitNo = (PermitNo ?? "").Trim(),
            StartDate = StartDate,
            EndDate = EndDate,
            Notes = Notes ?? "",
            Weekdays = new string(new[] { Mon, Tue, Wed, Thu, Fri, Sat, Sun }.Select(b => b ? '1' : '0').ToArray()),
        };
        var err = await PelbeVanTransportOrders.SaveAsync(o);
        // An empty string from SaveAsync means success; any other text is shown as the error.
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        TransportCommon.Saved($"Order {o.OrderNo} saved");
        // A saved order would be hidden under the Closed chip, so the filter switches. That switch
        // reloads through OnFilterChanged; under any other filter the reload happens here.
        if (Filter == "Closed") Filter = "Active";
        else await LoadAsync();
        Selected = Orders.FirstOrDefault(x => x.Id == o.Id);
    });

    [RelayCommand]
    private Task CloseOrderAsync() => SetStatusAsync("Closed");

    [RelayCommand]
    private Task ReopenOrderAsync() => SetStatusAsync("Active");

    private Task SetStatusAsync(string status) => TransportCommon.Guard(async () =>
    {
        var o = Selected;
        if (o == null) return;
        // Only closing asks first. Reopening goes straight to the status change.
        if (status == "Closed" && !await TransportCommon.ConfirmAsync(
                $"Close order {o.OrderNo}? {o.DoneText} · {o.RemainingText}. Its drivers' job links stop."))
            return;
        var err = await PelbeVanTransportOrders.SetStatusAsync(o.Id, status);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        // The filter moves to All so the order stays in the grid whichever status it now has.
        Filter = "All";
        await LoadAsync();
        Selected = Orders.FirstOrDefault(x => x.Id == o.Id);
    });

    [RelayCommand]
    private void NewTripForOrder()
    {
        var o = Selected;
        // Trips can be started from here only for a running order.
        if (o == null || !o.IsActive)
        {
            TransportCommon.Info("Pick a running order first.");
            return;
        }
        PelbeVanMainHelper2.GetService().Navigate(ZendeRix.Constants.MenuUri.TransportNewTrip, new TransportNewTripVM(o));
    }

    [RelayCommand]
    private void OpenTrip(TransportTripBrief t)
    {
        if (t == null) return;
        // Opens an existing trip by its number on the same new-trip page.
        PelbeVanMainHelper2.GetService().Navigate(ZendeRix.Constants.MenuUri.TransportNewTrip, new TransportNewTripVM(t.TripNo));
    }

    // ---- Jobs tab ----
    // The vehicles on this order's job today, the trips already made from it,
    // and each vehicle's driver link and PIN.

    [ObservableProperty] private TransportVehicle? _assignVehicle;

    public ObservableCollection<TransportJobVehicle> JobVehicles { get; } = [];

    // Trips already made from this order.
    public ObservableCollection<TransportTripBrief> Trips { get; } = [];

    [ObservableProperty] private TransportJobVehicle? _selectedJobVehicle;

    // Picking a job vehicle puts its vehicle in the Vehicle box, so the PIN and
    // the link tools work on that vehicle.
    partial void OnSelectedJobVehicleChanged(TransportJobVehicle? value)
    {
        // The vehicle is looked up by id in AllVehicles. If it is missing, JobVehicle becomes
        // null.
        if (value != null) JobVehicle = AllVehicles.FirstOrDefault(v => v.Id == value.VehicleId);
    }

    [ObservableProperty] private TransportVehicle? _jobVehicle;

    partial void OnJobVehicleChanged(TransportVehicle? value)
    {
        OnPropertyChanged(nameof(HasJobVehicle));
        OnPropertyChanged(nameof(ShowJobTools));
        OnPropertyChanged(nameof(JobVehicleTitle));
        // Shows the PIN stored on this vehicle's job row. A vehicle not on the job gets an empty
        // PIN.
        JobPin = JobVehicles.FirstOrDefault(v => v.VehicleId == value?.Id)?.Pin ?? "";
    }

    [ObservableProperty] private DateTime _jobDate = DateTime.Today;
    [ObservableProperty] private double _jobLoads = 1;
    [ObservableProperty] private double _jobLoadQty;
    [ObservableProperty] private string _jobPin = "";
    [ObservableProperty] private string _jobLinksText = "";

    // Which route the next loads are made on; -1 = none picked.
    public ObservableCollection<TransportRoute> JobRoutes { get; } = [];
    [ObservableProperty] private int _jobRouteIndex = -1;

    public DriverLinkOptions LinkOptions { get; } = new();

    /// <summary>
    /// The order whose routes JobRoutes currently holds. OnSelectedChanged uses it to keep the
    /// route pick across a reload of the same order.
    /// </summary>
    private long _routesOf;

    public bool HasJobVehicle => JobVehicle != null;
    /// <summary>
    /// Job tools appear only for a saved running order with a vehicle picked.
    /// </summary>
    public bool ShowJobTools => HasJobVehicle && CanClose;
    public string JobVehicleTitle => JobVehicle != null ? JobVehicle.VehicleNo ?? "" : "Pick a vehicle on the job";
    /// <summary>
    /// Example: unit "MT" gives "Each load (MT)", and an empty unit gives "Each load (qty)".
    /// </summary>
    public string JobQtyLabel => Selected != null
        ? "Each load (" + (Selected.Unit.Length > 0 ? Selected.Unit : "qty") + ")"
        : "Each load";
    public bool HasMaterial => Selected is { MaterialUid.Length: > 0 };

    private async Task LoadJobAsync()
    {
        var o = Selected;
        if (o == null) return;
        // Reads today's vehicles on the job and the trips made from this order.
        var vehicles = await PelbeVanTransportJobs.VehiclesAsync(o.Id, DateTime.Today);
        var trips = await PelbeVanTransportOrders.TripsAsync("order", o.OrderNo, 30);
        if (!ReferenceEquals(o, Selected)) return; // an older click's read, arrived late
        // The current vehicle's id is kept so it stays picked after the rows are rebuilt.
        // Otherwise the first row is picked.
        string keep = JobVehicle?.Id ?? "";
        JobVehicles.Clear();
        foreach (var v in vehicles) JobVehicles.Add(v);
        Trips.Clear();
        foreach (var t in trips) Trips.Add(t);
        JobLinksText = vehicles.Count == 0 ? "No vehicles on this job yet: assign one above." : "";
        await LinkOptions.RefreshAsync();
        SelectedJobVehicle = JobVehicles.FirstOrDefault(v => v.VehicleId == keep) ?? JobVehicles.FirstOrDefault();
        // A null SelectedJobVehicle does not reach JobVehicle through its handler, so it is
        // cleared here.
        if (SelectedJobVehicle == null) JobVehicle = null;
    }

    // After loads: the trips and remaining numbers moved.
    private async Task ReloadAsync()
    {
        // If the reload yields a new row object, setting Selected runs OnSelectedChanged, which
        // reloads the job tab. Otherwise the job tab is reloaded directly, so it loads once either
        // way.
        long id = Selected?.Id ?? 0;
        await LoadAsync();
        var row = Orders.FirstOrDefault(x => x.Id == id);
        if (row != null && !ReferenceEquals(row, Selected)) Selected = row;
        else await LoadJobAsync();
    }

    /// <summary>
    /// The shared precondition for the vehicle job commands. It shows the reason and returns false
    /// when either the saved order or the vehicle is missing.
    /// </summary>
    private bool JobReady()
    {
        if (IsNew || Selected == null) { TransportCommon.Info("Save the order first."); return false; }
        if (JobVehicle == null) { TransportCommon.Info("Pick a vehicle on the job."); return false; }
        return true;
    }

    [RelayCommand]
    private Task AssignAsync() => TransportCommon.Guard(async () =>
    {
        if (IsNew || Selected == null) { TransportCommon.Info("Save the order first."); return; }
        if (AssignVehicle == null) { TransportCommon.Info("Pick the vehicle to put on the job."); return; }
        var err = await PelbeVanTransportJobs.AssignAsync(Selected.Id, AssignVehicle.Id);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        // The id is kept before AssignVehicle is cleared, so the new job row can be selected after
        // the reload.
        string keep = AssignVehicle.Id;
        AssignVehicle = null;
        await LoadJobAsync();
        SelectedJobVehicle = JobVehicles.FirstOrDefault(v => v.VehicleId == keep);
    });

    [RelayCommand]
    private Task UnassignAsync(TransportJobVehicle? v) => TransportCommon.Guard(async () =>
    {
        if (v == null || Selected == null) return;
        if (!await TransportCommon.ConfirmAsync(
                $"Take {v.VehicleNo} off {Selected.OrderNo}? Its trips stay on the order; its driver's job link stops."))
            return;
        var err = await PelbeVanTransportJobs.UnassignAsync(Selected.Id, v.VehicleId);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        await LoadJobAsync();
    });

    // Makes the trips, one per load.
    [RelayCommand]
    private Task AddJobLoadsAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        // Math.Round rounds halves to even: 2.5 gives 2, and 0.4 gives 0, which is refused below.
        int n = (int)Math.Round(JobLoads);
        if (n < 1) { TransportCommon.Info("Enter how many loads were done."); return; }
        // A route must be picked only when the order has several routes.
        if (ShowJobRoutes && JobRouteIndex < 0)
        {
            TransportCommon.Info("Pick the route the loads ran on.");
            return;
        }
        string routeTxt = ShowJobRoutes ? ", " + JobRoutes[JobRouteIndex].Text : "";

        // Over capacity only asks: confirmed loads still go in.
        string over = await PelbeVanTransportJobs.LoadOverCapacityAsync(
            Selected!.Id, JobVehicle!.Id, JobLoadQty, Math.Max(0, JobRouteIndex));
        if (over.Length > 0 && !await TransportCommon.ConfirmAsync("⚠ " + over + "\n\nAdd the loads anyway?"))
            return;
        if (!await TransportCommon.ConfirmAsync(
                $"Make {n} trip(s) for {Selected!.OrderNo} on {JobVehicle!.VehicleNo}, {JobDate:dd-MM-yyyy}{routeTxt}, one per load?"))
            return;
        var (made, done, err) = await PelbeVanTransportJobs.AddLoadsAsync(Selected!.Id, JobVehicle!.Id, JobDate, n, JobLoadQty,
            await TransportCommon.UserAsync(), TransportCommon.TripBranch, Math.Max(0, JobRouteIndex));
        // The reload runs before any message, so the grid and trips show whatever was made, even
        // when only part of it went through.
        await ReloadAsync();
        if (made == 0) { TransportCommon.Error(err); return; }
        // Trips already made stand when the rest failed: the message says how far it got.
        if (err.Length > 0) TransportCommon.Error($"{made} trip(s) made, {done} completed.\n{err}");
        else TransportCommon.Saved($"{made} trip(s) made and completed");
        // The load count resets only after at least one trip was made.
        JobLoads = 1;
    });

    // The PIN is set and cleared per vehicle on the job.

    [RelayCommand]
    private Task SaveJobPinAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        // The PIN is sent exactly as typed; the message below trims it, and an empty PIN means the
        // link opens without one.
        var err = await PelbeVanTransportJobs.SetPinAsync(Selected!.Id, JobVehicle!.Id, JobPin);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        await LoadJobAsync();
        TransportCommon.Saved(JobPin.Trim().Length > 0
            ? $"PIN {JobPin.Trim()} set for {JobVehicle!.VehicleNo}. Tell the driver: it is not sent with the link."
            : $"{JobVehicle!.VehicleNo}'s link opens without a PIN");
    });

    [RelayCommand]
    private Task RandomJobPinAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        // Fills in a new PIN, then saves it through the same command as a typed PIN.
        JobPin = PelbeVanTransportDriver.RandomPin();
        await SaveJobPinAsync();
    });

    [RelayCommand]
    private Task SendJobLinkAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        // On failure the service may still return a link, which is shown so it can be sent another
        // way.
        var (err, link) = await PelbeVanTransportJobs.SendAsync(Selected!.Id, JobVehicle!.Id);
        await LoadJobAsync();
        if (err.Length > 0)
        {
            TransportCommon.Error(err + (link.Length > 0 ? "\n\nThe link (to send another way):\n" + link : ""));
            return;
        }
        TransportCommon.Saved("Job link sent to the driver"
                              + (JobPin.Length > 0 ? ". Tell them the PIN (" + JobPin + "): it is not sent with the link." : ""));
    });

    [RelayCommand]
    private Task CopyJobLinkAsync() => CopyJobLinkCoreAsync();

    [RelayCommand]
    private Task CopyLocalJobLinkAsync() => CopyJobLinkCoreAsync(false);

    [RelayCommand]
    private Task CopyPublicJobLinkAsync() => CopyJobLinkCoreAsync(true);

    // No choice given copies the preferred link of the pair.
    private Task CopyJobLinkCoreAsync(bool? publicLink = null) => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        var (pair, err) = await PelbeVanTransportJobs.LinkPairAsync(Selected!.Id, JobVehicle!.Id, false);
        await LinkOptions.RefreshAsync();
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        string link = publicLink.HasValue
            ? (publicLink.Value ? pair.Public : pair.Local)
            : pair.Preferred;
        if (link.Length == 0)
        {
            // GetValueOrDefault treats null as local, so an empty preferred link shows LocalText.
            TransportCommon.Error(publicLink.GetValueOrDefault() ? LinkOptions.PublicText : LinkOptions.LocalText);
            return;
        }
        PelbeVanHelper2.GetService().CopyToClipboard(link);
        await LoadJobAsync();
        string label = publicLink.HasValue ? (publicLink.Value ? "Public job link" : "Local job link") : "Job link";
        TransportCommon.Saved($"{label} copied" + (JobPin.Length > 0 ? " (PIN " + JobPin + ")" : ""));
    });

    [RelayCommand]
    private Task NewJobLinkAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        if (!await TransportCommon.ConfirmAsync(
                $"Make a new link for {JobVehicle!.VehicleNo} on {Selected!.OrderNo}? The link sent before stops working."))
            return;
        // This is the confirmed replacement path: the returned link is copied, and the message
        // says the old one no longer opens the job.
        var (link, _, err) = await PelbeVanTransportJobs.LinkAsync(Selected!.Id, JobVehicle!.Id, true);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        PelbeVanHelper2.GetService().CopyToClipboard(link);
        await LoadJobAsync();
        TransportCommon.Saved("New job link copied. The old link no longer opens the job.");
    });

    [RelayCommand]
    private Task StopJobLinkAsync() => TransportCommon.Guard(async () =>
    {
        if (!JobReady()) return;
        if (!await TransportCommon.ConfirmAsync(
                $"Stop {JobVehicle!.VehicleNo}'s link for {Selected!.OrderNo}? It stops opening the job at once."))
            return;
        // Runs only after the confirmation. An empty result means the link was stopped.
        var err = await PelbeVanTransportJobs.StopAsync(Selected!.Id, JobVehicle!.Id);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        await LoadJobAsync();
        TransportCommon.Saved("Job link stopped");
    });
}
