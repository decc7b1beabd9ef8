/*
 * Plans route days over a date range: picking a row loads that day's orders and the load lines for
 * the chosen van, and Save, Mark done and Cancel write a status through
 * PelbeVanRouteSchedule.SaveAsync and then reload. LoadVanAsync asks for confirmation, takes a
 * stock-transfer number, posts the positive load lines with the van's MainLocationId, and then
 * records the day as "loaded" with that number. A separate unload panel, shown while IsUnloading
 * is true, lists one van's stock, checks the chosen quantities with CheckUnloadAsync and moves
 * them back. Three sequence counters let overlapping async loads drop stale results, so only the
 * latest call of each kind fills its collections.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Crm;

/// <summary>
/// Route day planning over a date range: the orders and load of each route day and the van assigned to it.
/// Loading a van posts the route's load as a stock transfer out of Main Stock; unloading moves van stock back.
/// </summary>
public partial class RouteScheduleVM : ObservableObject
{
    /// <summary>
    /// Rows holds the route days; SelectedOrders and LoadLines are refilled by LoadDetailsAsync for
    /// the selected day; Vans is filled once by the first LoadAsync, starting with a placeholder
    /// whose id is 0.
    /// </summary>
    public ObservableCollection<RouteScheduleRow> Rows { get; } = new();
    public ObservableCollection<RouteScheduleOrder> SelectedOrders { get; } = new();
    public ObservableCollection<RouteLoadLine> LoadLines { get; } = new();
    public ObservableCollection<VanChoice> Vans { get; } = new();

    [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
    /// <summary>
    /// The default range is a seven-day window starting today; changing either end reloads the
    /// rows.
    /// </summary>
    [ObservableProperty] private DateTime _dateTo = DateTime.Today.AddDays(6);
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanLoad), nameof(LoadHint))]
    private RouteScheduleRow? _selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanLoad), nameof(LoadHint))]
    private int _selectedVanId;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _summary = "";

    public RouteScheduleVM()
    {
        PelbeVanBranchScope.ReportSelectionChanged += OnOutletFilterChanged;
        // LoadAsync is not awaited, so the constructor returns before any rows arrive; LoadAsync
        // catches its own errors.
        LoadAsync();
    }

    private void OnOutletFilterChanged() => LoadAsync();

    partial void OnDateFromChanged(DateTime value) => LoadAsync();

    partial void OnDateToChanged(DateTime value) => LoadAsync();

    partial void OnSelectedChanged(RouteScheduleRow? value)
    {
        // Choosing a day closes the unload panel. Clearing the selection leaves the panel as it
        // is.
        if (value != null) IsUnloading = false;
        // This assignment can fire OnSelectedVanIdChanged, which starts a detail load of its own;
        // the full LoadDetailsAsync below bumps _detailSeq, so the result of that earlier call is
        // discarded.
        SelectedVanId = value?.VanId ?? 0;
        Note = value?.Note ?? "";
        LoadDetailsAsync();
    }

    partial void OnSelectedChanged(RouteScheduleRow? oldValue, RouteScheduleRow? newValue)
    {
        // ShowDay and ShowPickHint depend on HasSelection but are not listed in the attribute on
        // _selected, so they are raised here.
        OnPropertyChanged(nameof(ShowDay));
        OnPropertyChanged(nameof(ShowPickHint));
    }

    /// <summary>
    /// The load lines depend on the van, so they are always fetched again; orders are kept if they
    /// are already shown, otherwise they are fetched too.
    /// </summary>
    partial void OnSelectedVanIdChanged(int value) => LoadDetailsAsync(SelectedOrders.Count > 0);

    /// <summary>
    /// CanUnload includes !Busy, so it must be re-read whenever Busy flips.
    /// </summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanUnload));

    public bool HasSelection => Selected != null;

    /// <summary>Loading a van is only offered for a real route day that has not been loaded yet.</summary>
    public bool CanLoad => Selected is { IsNoRoute: false, Status: not ("loaded" or "done" or "cancelled") }
                           && SelectedVanId > 0 && LoadLines.Any(l => l.Load > 0);

    public string LoadHint
    {
        get
        {
            if (Selected == null) return "";
            // The checks run in order: no selection, then a no-route row, then a missing van, and
            // only after that the status.
            if (Selected.IsNoRoute) return "These customers have no route: give them one in the customer form.";
            if (SelectedVanId <= 0) return "Pick the van for this route day.";

            return Selected.Status switch
            {
                "loaded" => "Loaded by transfer " + Selected.TransferNo + ".",
                "done" => "Delivered.",
                _ => LoadLines.Count == 0
                    ? "No items on these orders."
                    : "Load quantities start at what the van is short of; change them before loading.",
            };
        }
    }

    private int _loadSeq;
    private int _detailSeq;

    public async Task LoadAsync()
    {
        // Each call takes a new number. Suppose calls 1 and 2 overlap and call 1's rows arrive
        // last: 1 != 2, so those rows are dropped and Rows keeps call 2's data.
        var seq = ++_loadSeq;
        Busy = true;
        try
        {
            // Only non-main branches are offered, after the "not assigned" entry with id 0.
            if (Vans.Count == 0)
            {
                Vans.Add(new VanChoice(0, "— Not assigned —"));
                foreach (var b in await PelbeVanBranches.ListAsync())
                    if (!b.IsMain) Vans.Add(new VanChoice(b.Id, b.Name));
            }

            // The refilled rows are new objects, so the previous day is found again by date and
            // route id. If it has left the range, the selection becomes null and the details are
            // cleared.
            var keep = Selected;
            var rows = await PelbeVanRouteSchedule.ListAsync(DateFrom, DateTo);
            if (seq != _loadSeq) return;

            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);

            // Example: three rows with 2, 4 and 1 orders give "3 route days · 7 orders · "
            // followed by the amount total with two decimals.
            Summary = $"{rows.Count} route days · {rows.Sum(r => r.Orders)} orders · {rows.Sum(r => r.Amount):0.00}";

            Selected = keep == null ? null : Rows.FirstOrDefault(r => r.Date == keep.Date && r.RouteId == keep.RouteId);
        }
        catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "RouteSchedule.Load"); }
        finally { if (seq == _loadSeq) Busy = false; }
    }

    private async Task LoadDetailsAsync(bool onlyLines = false)
    {
        var seq = ++_detailSeq;
        var row = Selected;
        if (row == null)
        {
            SelectedOrders.Clear();
            LoadLines.Clear();
            return;
        }

        // With onlyLines, orders stays null and SelectedOrders is left untouched below. The day's
        // date is passed as both ends of the range.
        var orders = onlyLines ? null : await PelbeVanRouteSchedule.OrdersAsync(row.Date, row.Date, "", row.RouteId);
        // No-route rows get no load lines, which keeps CanLoad false for them.
        var lines = row.IsNoRoute
            ? new List<RouteLoadLine>()
            : await PelbeVanRouteSchedule.LoadLinesAsync(row.Date, row.RouteId, SelectedVanId);
        if (seq != _detailSeq) return;

        if (orders != null)
        {
            SelectedOrders.Clear();
            foreach (var o in orders) SelectedOrders.Add(o);
        }

        LoadLines.Clear();
        foreach (var l in lines) LoadLines.Add(l);
        // CanLoad and LoadHint read LoadLines, and nothing else raises them when the collection
        // changes.
        OnPropertyChanged(nameof(CanLoad));
        OnPropertyChanged(nameof(LoadHint));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var r = Selected;
        if (r == null || r.IsNoRoute) return;
        // A finished status is kept and any other status becomes "planned". For example, saving a
        // "loaded" day with a new note leaves it "loaded".
        var keepDone = r.Status == "loaded" || r.Status == "done" || r.Status == "cancelled";
        var status = keepDone ? r.Status : "planned";
        if (await PelbeVanRouteSchedule.SaveAsync(r.Date, r.RouteId, SelectedVanId, status, Note))
            MessageBox2.GetService().ShowS("Route day saved", "", 2);
        // The rows reload whether or not the save succeeded.
        await LoadAsync();
    }

    /// <summary>
    /// Loads the chosen van: a stock transfer out of Main Stock for the day's total load,
    /// posted through the ordinary van transfer path.
    /// </summary>
    [RelayCommand]
    private async Task LoadVanAsync()
    {
        var r = Selected;
        if (r == null || r.IsNoRoute || SelectedVanId <= 0) return;
        var lines = LoadLines.Where(l => l.Load > 0).ToList();
        if (lines.Count == 0) return;

        var van = await PelbeVanBranches.GetAsync(SelectedVanId);
        if (van == null || van.MainLocationId <= 0)
        {
            await MessageBox2.GetService().ShowMD("This van has no stock location (Outlet Management).");
            return;
        }

        var mb = MessageBox2.GetService();
        // Any answer other than Yes stops here, before a document number is taken.
        if (await mb.ShowMD($"Transfer {lines.Count} items from Main Stock to {van.Name} for {r.DateText}?",
                "Load van", Constants.MessageBoxButton.YesNo) != Constants.MessageBoxResult.Yes)
            return;

        Busy = true;
        try
        {
            var docNo = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.stocktransfer, true);
            // Each line sends its Load quantity with its buying and selling prices; the reference
            // text is "Route <name> dd-MM-yyyy".
            var (ok, msg) = await PelbeVanVanStock.TransferAsync(docNo, "", van.MainLocationId.ToString(), r.Date,
                lines.Select(l => new PelbeVanVanStock.Line(l.ItemId, l.ItemName, l.Load, l.BuyingPrice, l.SellingPrice)).ToList(),
                1, $"Route {r.RouteName} {r.Date:dd-MM-yyyy}");
            // When the transfer fails, the day keeps its status and nothing is reloaded.
            if (!ok)
            {
                await mb.ShowMD(msg);
                return;
            }

            // Storing docNo with status "loaded" makes LoadHint show the transfer number and turns
            // CanLoad off after the reload.
            await PelbeVanRouteSchedule.SaveAsync(r.Date, r.RouteId, SelectedVanId, "loaded", Note, docNo);
            MessageBox2.GetService().ShowS("Van loaded — transfer " + docNo, "", 2);
            await LoadAsync();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task MarkDoneAsync()
    {
        var r = Selected;
        if (r == null || r.IsNoRoute) return;
        // This writes "done" whatever the current status is, including for days that were never
        // loaded.
        await PelbeVanRouteSchedule.SaveAsync(r.Date, r.RouteId, SelectedVanId, "done", Note);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CancelDayAsync()
    {
        var r = Selected;
        if (r == null || r.IsNoRoute) return;
        // This writes "cancelled" whatever the current status is, "loaded" included.
        await PelbeVanRouteSchedule.SaveAsync(r.Date, r.RouteId, SelectedVanId, "cancelled", Note);
        await LoadAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    public sealed record VanChoice(int Id, string Name);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDay), nameof(ShowPickHint))]
    private bool _isUnloading;

    /// <summary>
    /// When both ShowDay and ShowPickHint are false, the unload panel is the one showing.
    /// </summary>
    public bool ShowDay => HasSelection && !IsUnloading;
    public bool ShowPickHint => !HasSelection && !IsUnloading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUnload))]
    private int _unloadVanId;

    /// <summary>
    /// Changing the van always refetches its lines.
    /// </summary>
    partial void OnUnloadVanIdChanged(int value) => LoadUnloadLinesAsync();

    public ObservableCollection<VanChoice> UnloadVans { get; } = new();
    public ObservableCollection<VanUnloadLine> UnloadLines { get; } = new();

    [ObservableProperty] private string _unloadNote = "";
    [ObservableProperty] private string _unloadHint = "";

    /// <summary>
    /// A van must be picked, at least one line must have a positive Unload quantity, and no
    /// operation may be running.
    /// </summary>
    public bool CanUnload => UnloadVanId > 0 && UnloadLines.Any(l => l.Unload > 0) && !Busy;

    [RelayCommand]
    private async Task OpenUnloadAsync()
    {
        UnloadVans.Clear();
        var scope = PelbeVanBranchScope.Current;
        // The list is rebuilt on each open. It holds non-main branches that have a stock location;
        // when the scope is a single non-main outlet, only that outlet is kept, and a null or main
        // scope lists all such vans.
        foreach (var b in await PelbeVanBranches.ListAsync())
            if (!b.IsMain && b.MainLocationId > 0 && (scope == null || scope.IsMain || b.Id == scope.Id))
                UnloadVans.Add(new VanChoice(b.Id, b.Name));

        // The panel opens even with no vans so the hint can be seen.
        IsUnloading = true;
        if (UnloadVans.Count == 0)
        {
            UnloadLines.Clear();
            UnloadHint = "No van has a stock location of its own (Outlet Management).";
            return;
        }

        // The outlet in scope if it is a van; otherwise the selected route day's van, else the first van.
        var pick = scope is { IsMain: false } ? scope.Id : Selected?.VanId ?? 0;
        // Example: the scope is main and the selected day's VanId is 7, but van 7 is not in the
        // list, so the first van is used.
        var id = UnloadVans.Any(v => v.Id == pick) ? pick : UnloadVans[0].Id;
        // Assigning the same id would not fire OnUnloadVanIdChanged, so the lines are loaded
        // directly.
        if (UnloadVanId == id) await LoadUnloadLinesAsync();
        else UnloadVanId = id;
    }

    [RelayCommand] private void CloseUnload() => IsUnloading = false;

    [RelayCommand]
    private void UnloadAll()
    {
        // Every line is set to its full in-van quantity.
        foreach (var l in UnloadLines) l.Unload = l.InVan;
        OnPropertyChanged(nameof(CanUnload));
    }

    [RelayCommand]
    private void UnloadNone()
    {
        foreach (var l in UnloadLines) l.Unload = 0;
        OnPropertyChanged(nameof(CanUnload));
    }

    private int _unloadSeq;

    private async Task LoadUnloadLinesAsync()
    {
        // Works like _loadSeq: only the latest call replaces UnloadLines.
        var seq = ++_unloadSeq;
        var van = UnloadVanId > 0 ? await PelbeVanBranches.GetAsync(UnloadVanId) : null;
        var (lines, skipped) = van == null
            ? (new List<VanUnloadLine>(), 0)
            : await PelbeVanVanStock.UnloadLinesAsync(van);
        if (seq != _unloadSeq) return;

        // Handlers are detached before clearing, so lines that have been replaced stop raising
        // CanUnload.
        foreach (var l in UnloadLines) l.PropertyChanged -= OnUnloadLineChanged;
        UnloadLines.Clear();
        foreach (var l in lines)
        {
            l.PropertyChanged += OnUnloadLineChanged;
            UnloadLines.Add(l);
        }

        // Example: no lines and 2 skipped gives only the skipped note, which starts with a space.
        // No lines and none skipped gives "<van> is empty.".
        UnloadHint = van == null
            ? ""
            : lines.Count == 0 && skipped == 0
                ? van.Name + " is empty."
                : (lines.Count == 0 ? "" : "Everything starts to go back; lower a quantity to keep it in the van.")
                  + (skipped > 0
                      ? $" {skipped} variant lines are not listed: move them in Stock Transfer with the variant picked."
                      : "");
        OnPropertyChanged(nameof(CanUnload));
    }

    private void OnUnloadLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => OnPropertyChanged(nameof(CanUnload));

    [RelayCommand]
    private async Task UnloadVanAsync()
    {
        // The van is fetched again at command time rather than taken from the list.
        var van = UnloadVanId > 0 ? await PelbeVanBranches.GetAsync(UnloadVanId) : null;
        if (van == null) return;

        // Only positive quantities are sent, each keyed by item and batch.
        var moves = UnloadLines.Where(l => l.Unload > 0)
            .Select(l => new PelbeVanVanStock.UnloadQty(l.ItemId, l.BatchNo, l.Unload)).ToList();
        var (msg, lines) = await PelbeVanVanStock.CheckUnloadAsync(van, moves);
        // A non-empty message means the check refused the move; the lines are reloaded so the
        // quantities match the van's current stock.
        if (msg.Length > 0)
        {
            await MessageBox2.GetService().ShowMD(msg, "Unload van");
            await LoadUnloadLinesAsync();
            return;
        }

        var mb = MessageBox2.GetService();
        if (await mb.ShowMD($"Move {lines.Count} items from {van.Name} back to Main Stock?",
                "Unload van", Constants.MessageBoxButton.YesNo) != Constants.MessageBoxResult.Yes) return;

        Busy = true;
        try
        {
            var docNo = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.stocktransfer, true);
            // The transfer is dated today, not with the selected route day's date.
            var (ok, m2) = await PelbeVanVanStock.UnloadAsync(van, docNo, DateTime.Today, lines, UnloadNote);
            if (!ok)
            {
                await MessageBox2.GetService().ShowMD(m2, "Unload van");
                return;
            }

            mb.ShowS($"Unloaded to Main Stock — transfer {docNo} ({lines.Count} {(lines.Count == 1 ? "line" : "lines")})",
                "", 2);
            // The note is cleared only on success. The van's lines are reloaded, and the selected
            // day's load lines are recomputed because van stock changed.
            UnloadNote = "";
            await LoadUnloadLinesAsync();
            if (Selected != null) await LoadDetailsAsync(true);
        }
        finally { Busy = false; OnPropertyChanged(nameof(CanUnload)); }
    }
}
