/*
 * Backs the transport expense screen: a journal of expense vouchers filtered by period, vehicle
 * and category; an entry form that saves either a bought expense or an issue from the own diesel
 * stock; a toll and fines register imported from statements; and an editor for the expense
 * categories. LoadAsync fills the fleet, the paid-from accounts (once per instance) and the
 * categories, then resets the form and loads the list. It runs at construction and again each time
 * PelbeVanBranchScope raises ReportSelectionChanged. Generated property-change hooks keep
 * everything in step: filter changes reload the list, a vehicle change reloads its trips and
 * driver, and litres or rate recompute the amount.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using System.IO;

namespace ZendeRix.VM.Transport;

public partial class TransportExpensesVM : ObservableObject
{
    [ObservableProperty] private TransportVehicle? _vehicleFilter;
    [ObservableProperty] private CategoryChoice? _categoryFilter;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Read straight from TransportCommon on each get; no change notification is raised for it
    /// here.
    /// </summary>
    public bool HasTax => TransportCommon.HasTax;

    public string TollTaxLabel => TransportCommon.TaxName + " %";

    // ---------------------------------------------------------------- lists
    public ObservableCollection<CategoryChoice> Categories { get; } = new();
    /// <summary>
    /// Unlike Categories, this list also holds hidden categories plus a leading "All categories"
    /// entry with an empty key, so old vouchers in a hidden category can still be filtered.
    /// </summary>
    public ObservableCollection<CategoryChoice> CategoryFilters { get; } = new();
    public ObservableCollection<TransportVehicle> Vehicles { get; } = new();
    /// <summary>
    /// Holds the same vehicles as Vehicles behind an "All vehicles" entry whose Id is empty; that
    /// empty Id is what the list query receives as its vehicle filter.
    /// </summary>
    public ObservableCollection<TransportVehicle> VehicleFilters { get; } = new();
    /// <summary>
    /// Mixes three kinds of pick, told apart by Extra: accounts from TransportCommon.PaidFromAsync,
    /// non-agent drivers tagged "Driver", and, when a diesel item is configured, the "__OWNSTOCK__"
    /// entry at index 0.
    /// </summary>
    public ObservableCollection<TransportPick> PaidFromAccounts { get; } = new();
    public ObservableCollection<TransportDriver> Drivers { get; } = new();
    /// <summary>
    /// Trips of the form's vehicle around the form's date; the first entry is always the empty-Id
    /// "No trip" pick.
    /// </summary>
    public ObservableCollection<TransportPick> VehicleTrips { get; } = new();
    public ObservableCollection<TransportExpenseRow> Rows { get; } = new();

    // ---------------------------------------------------------------- filters
    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private string _summary = "";

    // ---------------------------------------------------------------- the form
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormTitle))] private string _expId = "";
    [ObservableProperty] private DateTime _date = DateTime.Today;
    [ObservableProperty] private TransportVehicle? _vehicle;
    [ObservableProperty] private CategoryChoice? _category;
    [ObservableProperty] private double _litres;
    [ObservableProperty] private double _ratePerLitre;
    [ObservableProperty] private double _amount;
    [ObservableProperty] private double _taxPct;
    [ObservableProperty] private TransportPick? _paidFrom;
    // (§6) paying out of the own diesel stock: the card lists what is left in the bowser and
    // the amount is the cost issued, so the operator never types "25000 INR of diesel" when
    // the stock carries an average cost
    [ObservableProperty] private string _ownStockText = "";

    /// <summary>The own diesel stock was chosen: there is no fixed amount to type, it is
    /// worked out from the issues at the bowser's average cost.</summary>
    public bool IsOwnStock => PaidFrom?.Id == "__OWNSTOCK__";

    /// <summary>Bought somewhere: the amount is typed as on the supplier's bill.</summary>
    public bool IsBoughtOutside => !IsOwnStock;
    [ObservableProperty] private string _billNo = "";
    [ObservableProperty] private double _odometer;
    [ObservableProperty] private TransportPick? _trip;
    [ObservableProperty] private bool _recoverFromOwner;
    [ObservableProperty] private string _driverId = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _fullTank;
    [ObservableProperty] private double _hourMeter;

    /// <summary>
    /// Set to true before the first await in LoadAsync, so a second load started by a branch change
    /// while the first is still running does not add the paid-from accounts twice.
    /// </summary>
    private bool _mastersLoaded;
    /// <summary>
    /// Bumped by each LoadListAsync call; a call whose number is no longer current throws its
    /// results away.
    /// </summary>
    private int _seq;

    public TransportExpensesVM()
    {
        // Every report branch change runs a full reload, and the event handler is attached for the
        // life of this view model.
        PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
        _ = LoadAsync();
    }

    private void OnOutletChanged() => _ = LoadAsync();

    /// <summary>
    /// Only called when the own stock is picked; a failure is shown in the stock card text instead
    /// of as a dialog.
    /// </summary>
    private async Task LoadOwnStockAsync()
    {
        try
        {
            var litres = await PelbeVanTransportFuel.BowserLitresAsync(PelbeVanBranchScope.CurrentBranchId, "");
            OwnStockText = $"Issued from the diesel bowser ({litres:#,0.##} L in stock) at its average cost; the amount is worked out on save.";
        }
        catch (Exception ex)
        {
            OwnStockText = ex.Message;
        }
    }

    public string FormTitle => ExpId.Length == 0 ? "New expense" : "Edit expense " + ExpId;

    public bool TracksLitres => Category?.TracksLitres ?? false;

    public bool VehicleIsHired => Vehicle?.IsHired ?? false;

    /// <summary>
    /// True either for a vehicle billed by the hour or once any hour-meter reading is typed, so the
    /// hour field stays visible after a value was entered for a vehicle billed another way.
    /// </summary>
    public bool VehicleIsMachine => Vehicle?.BillingBasis == "Hour" || HourMeter > 0;

    /// <summary>
    /// The odometer moves to the lower part of the form only when the category does not track
    /// litres.
    /// </summary>
    public bool OdometerBelow => !TracksLitres;

    /// <summary>
    /// Order matters: the fleet, the paid-from accounts and the categories must be loaded before
    /// NewForm, which picks its defaults from those lists, and the list is loaded last. Any
    /// exception is reported through the debug message service and the rest of the load is skipped.
    /// </summary>
    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            await PelbeVanTransport.EnsureTablesAsync("");
            await LoadFleetAsync();
            if (!_mastersLoaded)
            {
                _mastersLoaded = true;
                foreach (var p in await TransportCommon.PaidFromAsync())
                    PaidFromAccounts.Add(p);
                foreach (var d in (await PelbeVanTransport.DriversAsync("")).Where(d => !d.IsAgent))
                    PaidFromAccounts.Add(new TransportPick(d.Id, d.Name + " (driver)", "Driver"));
                // The own stock is offered only when the settings name a diesel item; otherwise
                // the bowser option never appears and IsOwnStock can only be true while editing a
                // voucher that carries that Id.
                if ((await PelbeVanTransport.LoadSettingsAsync("")).DieselItemUid.Length > 0)
                    PaidFromAccounts.Insert(0, new TransportPick("__OWNSTOCK__", "Own diesel stock (bowser)", "Own stock"));
            }
            await LoadCategoriesAsync();
            NewForm();
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "TransportExpenses.Load");
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// The ids of the current filter and form vehicle are kept before the lists are refilled,
    /// because the fresh vehicle objects replace the old ones and the selections are restored by
    /// Id.
    /// </summary>
    private async Task LoadFleetAsync()
    {
        var vehicles = await PelbeVanTransport.ListVehiclesAsync(false, "");
        var drivers = await PelbeVanTransport.DriversAsync("");
        var filterId = VehicleFilter?.Id ?? "";
        var formVehicleId = Vehicle?.Id ?? "";
        var keepDriver = DriverId;
        Drivers.Clear();
        foreach (var d in drivers) Drivers.Add(d);
        Vehicles.Clear();
        foreach (var v in vehicles) Vehicles.Add(v);
        VehicleFilters.Clear();
        VehicleFilters.Add(new TransportVehicle { Id = "", VehicleNo = "All vehicles" });
        foreach (var v in vehicles) VehicleFilters.Add(v);
        // A filter vehicle that no longer exists falls back to "All vehicles" at index 0.
        VehicleFilter = VehicleFilters.FirstOrDefault(v => v.Id == filterId) ?? VehicleFilters[0];
        if (formVehicleId.Length > 0)
        {
            Vehicle = Vehicles.FirstOrDefault(v => v.Id == formVehicleId);
            // Setting Vehicle fires OnVehicleChanged, which may replace the driver; the driver
            // picked before the reload is put back, or the vehicle's own driver when none was
            // picked.
            DriverId = keepDriver.Length > 0 ? keepDriver : Vehicle?.DriverId ?? "";
        }
    }

    private async Task LoadListAsync()
    {
        // Example: a date change starts call 5, then a vehicle filter change starts call 6; when
        // call 5 finishes after call 6, the check below sees 5 != 6 and leaves call 6's rows in
        // place.
        var seq = ++_seq;
        var list = await PelbeVanTransportExpense.ListAsync(new PelbeVanTransportExpense.ExpenseFilter
        {
            From = DateFrom, To = DateTo,
            VehicleId = VehicleFilter?.Id ?? "", Category = CategoryFilter?.Key ?? "",
        }, "");
        // a later reload overtook this one: its rows are the current ones
        if (seq != _seq) return;
        Rows.Clear();
        foreach (var r in list) Rows.Add(r);
        // For example, three vouchers with amounts 1200, 800 and 500 and 40 L of fuel read as "3
        // voucher(s) · 2500 · 40 L" in TransportCommon's money and number formats; the litres part
        // is left out when no row has litres.
        Summary = $"{list.Count} voucher(s) · {TransportCommon.Money(list.Sum(r => r.Amount))}"
                  + (list.Any(r => r.Litres > 0) ? " · " + TransportCommon.Num(list.Sum(r => r.Litres)) + " L" : "");
    }

    private async Task LoadVehicleTripsAsync()
    {
        // The list is rebuilt from scratch each time; the "No trip" pick is added first so the
        // form always has something to select, even with no vehicle.
        VehicleTrips.Clear();
        VehicleTrips.Add(new TransportPick("", "— No trip —", ""));
        if (Vehicle == null)
        {
            Trip = VehicleTrips[0];
            return;
        }
        // The selected trip's Id is kept before the search so the same trip stays selected if it
        // is still in the new list.
        var keep = Trip?.Id;
        // Searches from 15 days before the voucher date to one day after, at most 50 trips; for a
        // voucher dated the 20th that is the 5th to the 21st. Cancelled trips are skipped below.
        var filter = new TripFilter
        {
            VehicleId = Vehicle.Id, From = Date.AddDays(-15), To = Date.AddDays(1), Limit = 50,
        };
        foreach (var t in await PelbeVanTransport.SearchTripsAsync(filter, ""))
        {
            if (t.Status != "Cancelled")
                VehicleTrips.Add(new TransportPick(t.TripNo, $"{t.TripNo} · {t.DateText} · {t.CustomerName}", ""));
        }
        Trip = VehicleTrips.FirstOrDefault(x => x.Id == keep) ?? VehicleTrips[0];
    }

    /// <summary>
    /// Reloads fleet and list only; categories and paid-from accounts stay as first loaded.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFleetAsync();
        await LoadListAsync();
    }

    [RelayCommand]
    private void NewExpense() => NewForm();

    /// <summary>
    /// Resets every form field; the own stock is never chosen as a default because the last
    /// fallback skips it. For the vehicle, a specific vehicle filter wins (null if it is not in
    /// Vehicles); otherwise the previous form vehicle, or else the first one, is kept.
    /// </summary>
    private void NewForm()
    {
        ExpId = "";
        Date = DateTime.Today;
        Category = Categories.FirstOrDefault();
        Litres = 0;
        RatePerLitre = 0;
        Amount = 0;
        TaxPct = 0;
        // Preference order: a "Cash / bank" account whose name contains "cash" in any case, then
        // any "Cash / bank" account, then the first pick that is not the own stock.
        PaidFrom = PaidFromAccounts.FirstOrDefault(a => a.Extra == "Cash / bank" && a.Name.Contains("cash", StringComparison.OrdinalIgnoreCase))
                   ?? PaidFromAccounts.FirstOrDefault(a => a.Extra == "Cash / bank")
                   ?? PaidFromAccounts.FirstOrDefault(a => a.Id != "__OWNSTOCK__");
        BillNo = "";
        Odometer = 0;
        DriverId = "";
        RecoverFromOwner = false;
        Notes = "";
        FullTank = false;
        HourMeter = 0;
        // If the vehicle below stays the same, OnVehicleChanged does not fire and the trips are
        // not reloaded, so this resets the trip to the current list's "No trip" entry.
        Trip = VehicleTrips.FirstOrDefault();
        var keep = Vehicle?.Id;
        var vf = VehicleFilter;
        Vehicle = vf?.Id is { Length: > 0 }
            ? Vehicles.FirstOrDefault(v => v.Id == vf.Id)
            : Vehicles.FirstOrDefault(v => v.Id == keep) ?? Vehicles.FirstOrDefault();
        // Set again after Vehicle because OnVehicleChanged only fills the driver in some cases; a
        // new form always starts with the vehicle's own driver.
        DriverId = Vehicle?.DriverId ?? "";
    }

    [RelayCommand]
    private void EditExpense(TransportExpenseRow r)
    {
        if (r == null) return;
        if (r.IsLocked)
        {
            TransportCommon.Info($"Expense {r.ExpId} was recovered in owner settlement {r.SettlementNo}: it can't be changed.");
            return;
        }
        ExpId = r.ExpId;
        Date = r.Date;
        Vehicle = Vehicles.FirstOrDefault(v => v.Id == r.VehicleId);
        // a hidden category is not in the form's list: it comes from the filter list instead
        Category = Categories.FirstOrDefault(c => c.Key == r.Category)
                   ?? CategoryFilters.FirstOrDefault(c => c.Key == r.Category);
        if (Category != null && !Categories.Contains(Category))
            Categories.Add(Category);
        Litres = r.Litres;
        // The rate is worked back from the stored amount and rounded; setting it fires
        // OnRatePerLitreChanged, which recomputes Amount from Litres. Example: 3000 over 33 L
        // gives 90.91, and 33 × 90.91 = 3000.03, so the stored amount is assigned on the next
        // line, after the rate, to replace the rounded product.
        RatePerLitre = r.Litres > 0 ? Math.Round(r.Amount / r.Litres, 2) : 0;
        Amount = r.Amount;
        TaxPct = r.TaxPct;
        // When the stored account is no longer in the list, a pick is built from the voucher's own
        // Id and name, so saving it again keeps the same account.
        PaidFrom = PaidFromAccounts.FirstOrDefault(a => a.Id == r.PaidFromId)
                   ?? new TransportPick(r.PaidFromId, r.PaidFromName, "");
        BillNo = r.BillNo;
        Odometer = r.Odometer;
        DriverId = r.DriverId;
        RecoverFromOwner = r.RecoverFromOwner;
        Notes = r.Notes;
        FullTank = r.FullTank;
        HourMeter = r.HourMeter;
        if (r.FromOwnStock)
            TransportCommon.Info("Expense " + r.ExpId + " was issued from the own diesel stock: to change it, remove it and issue again.");
        // The trip is chosen after the trips of the voucher's vehicle are reloaded; this runs
        // without waiting, so the form is usable at once.
        _ = SelectTripLaterAsync(r.TripNo);
    }

    private async Task SelectTripLaterAsync(string tripNo)
    {
        await LoadVehicleTripsAsync();
        Trip = VehicleTrips.FirstOrDefault(t => t.Id == tripNo) ?? VehicleTrips.FirstOrDefault();
    }

    [RelayCommand]
    private Task SaveExpenseAsync() => TransportCommon.Guard(async () =>
    {
        if (Vehicle == null) { TransportCommon.Info("Pick the vehicle."); return; }
        if (Category == null) { TransportCommon.Info("Pick the category."); return; }
        if (PaidFrom == null) { TransportCommon.Info("Pick what it was paid from."); return; }
        // Litres and the full-tank mark are sent as 0 and false when the category does not track
        // litres, so values left in those fields from another category are not saved.
        var input = new TransportExpenseInput
        {
            ExpId = ExpId, Date = Date, VehicleId = Vehicle.Id, TripNo = Trip?.Id ?? "",
            Category = Category.Key, Amount = Amount, TaxPct = TaxPct,
            PaidFromId = PaidFrom.Id, PaidFromName = PaidFrom.Name, BillNo = BillNo,
            Litres = TracksLitres ? Litres : 0, Odometer = Odometer, DriverId = DriverId,
            RecoverFromOwner = RecoverFromOwner, Notes = Notes,
            FullTank = TracksLitres && FullTank, HourMeter = HourMeter,
        };
        string saveError, savedId;
        // The own stock goes through the fuel issue call instead of the plain save; both return an
        // error text, empty on success, and the saved voucher Id.
        if (IsOwnStock)
            (saveError, savedId) = await PelbeVanTransportFuel.IssueAsync(
                input, TransportCommon.UserId, new DesktopTransportNumberSource(), 0, "");
        else
            (saveError, savedId) = await PelbeVanTransportExpense.SaveAsync(
                input, TransportCommon.UserId, new DesktopTransportNumberSource(), "");
        if (saveError.Length > 0) { TransportCommon.Error(saveError); return; }
        TransportCommon.Saved("Expense " + savedId + " saved");
        // On success the form is reset and the list reloaded so the new or changed voucher shows.
        NewForm();
        await LoadListAsync();
    });

    [RelayCommand]
    private Task RemoveExpenseAsync(TransportExpenseRow r) => TransportCommon.Guard(async () =>
    {
        if (r == null) return;
        if (!await TransportCommon.ConfirmAsync(
            $"Remove expense {r.ExpId} ({TransportCommon.Money(r.Amount)})? The voucher is disabled."))
            return;
        var saveError = await PelbeVanTransportExpense.DisableAsync(r.ExpId, "");
        if (saveError.Length > 0) { TransportCommon.Error(saveError); return; }
        if (ExpId == r.ExpId) NewForm();
        await LoadListAsync();
    });

    // ---------------------------------------------------------------- toll register (§33)
    [ObservableProperty] private bool _showTolls;
    public ObservableCollection<TollRowVM> Tolls { get; } = new();
    public ObservableCollection<TransportPick> TollAccountChoices { get; } = new();
    public List<string> TollSources { get; } = PelbeVanTransportTolls.Sources.ToList();
    [ObservableProperty] private string _tollSource = PelbeVanTransportTolls.Sources[0];
    /// <summary>Where LATER imports of this source are booked from (its own toll account):
    /// picking one saves it, so the import needs no account choice at all.</summary>
    [ObservableProperty] private TransportPick? _tollAccount;
    /// <summary>The tax on this source's entries, saved with the account above. The
    /// downloaded statement carries the toll alone and the tax can come in a separate line,
    /// so the operator can set it once here instead of typing it on every expense.</summary>
    [ObservableProperty] private double _tollTax;
    /// <summary>
    /// True while LoadTollSourceAsync fills TollAccount and TollTax from the settings, so their
    /// change hooks do not write the values straight back.
    /// </summary>
    private bool _tollLoading;
    [ObservableProperty] private string _tollSummary = "";

    /// <summary>The form and the journal share the screen: the overlay swaps to the toll
    /// list without losing what was being typed.</summary>
    public bool ShowExpenseList => !ShowTolls;
    /// <summary>
    /// The form hides for either panel, while the journal hides only for the toll register.
    /// </summary>
    public bool ShowExpenseForm => !ShowTolls && !ShowCategoryManager;

    [RelayCommand]
    private async Task ToggleTolls()
    {
        ShowTolls = !ShowTolls;
        if (!ShowTolls) return;
        TollAccountChoices.Clear();
        // the toll or the fine is PAID out of an account (or a fuel card): that is what is
        // picked, not a driver (a payment to the driver is the driver's ledger) and not
        // the diesel bowser (the cost of fuel is already booked when issued).
        foreach (var a in PaidFromAccounts.Where(a => a.Extra != "Driver" && a.Id != "__OWNSTOCK__"))
            TollAccountChoices.Add(a);
        await LoadTollSourceAsync();
        await LoadTollsAsync();
    }

    /// <summary>The source's own account and tax, shown when it is picked.</summary>
    private async Task LoadTollSourceAsync()
    {
        // The settings are read before the loading flag is set, so the flag only spans the two
        // assignments and not the await.
        var s = await PelbeVanTransport.LoadSettingsAsync();
        _tollLoading = true;
        // A source with a stored account that is not among the current choices shows no account;
        // because the loading flag is set, that empty pick is not saved back.
        TollAccount = s.TollAccounts.TryGetValue(TollSource, out var acc)
            ? TollAccountChoices.FirstOrDefault(a => a.Id == acc)
            : null;
        TollTax = s.TollTaxPct.TryGetValue(TollSource, out var t) ? t : 0;
        _tollLoading = false;
    }

    /// <summary>Changing either field files it against the source: every later import of
    /// that source uses them without asking. Clearing the account removes only the account,
    /// keeping the tax already set.</summary>
    private async Task SaveTollSourceAsync()
    {
        var s = await PelbeVanTransport.LoadSettingsAsync();
        if (TollAccount != null) s.TollAccounts[TollSource] = TollAccount.Id;
        else s.TollAccounts.Remove(TollSource);
        // The stored tax is held between 0 and 100: 120 is stored as 100 and -5 as 0.
        s.TollTaxPct[TollSource] = Math.Clamp(TollTax, 0, 100);
        var saveError = await PelbeVanTransport.SaveSettingsAsync(s);
        if (saveError.Length > 0) TransportCommon.Error(saveError);
    }

    private async Task LoadTollsAsync()
    {
        // the SAME period as the expense journal above: a register dated one month when
        // the list shows another is the clerk's "I posted last week, where did it go"
        var list = await PelbeVanTransportTolls.ListAsync(DateFrom, DateTo);
        Tolls.Clear();
        foreach (var d in list) Tolls.Add(new TollRowVM(d));
        var open = list.Count(t => t.IsOpen);
        // An entry counts as "to check" when it is open and carries a flag; posted entries are
        // counted separately.
        TollSummary = list.Count == 0
            ? "Nothing in this period. Import a statement (CSV) from the toll account or fines portal."
            : $"{list.Count} entries · {open} open ({TransportCommon.Money(list.Where(t => t.IsOpen).Sum(t => t.Amount))}) · "
              + $"{list.Count(t => t.Flag.Length > 0 && t.IsOpen)} to check · {list.Count(t => t.IsPosted)} posted";
    }

    [RelayCommand]
    private Task ImportTollStatement() => TransportCommon.Guard(async () =>
    {
        // The first item of the dialog result is the chosen path; an empty path or a file that
        // does not exist ends the import with no message.
        var r = await PelbeVanHelper2.GetService()
            .OpenOpenFileDialog("Statements|*.csv;*.txt|All files|*.*");
        var path = r.Item1!;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // The source is read once before the file is read, so the whole statement is imported
        // under the source picked when the import started.
        var source = TollSource;
        var (added, already, unknown, error) = await PelbeVanTransportTolls.ImportAsync(
            source, await File.ReadAllTextAsync(path));
        if (error.Length > 0) { TransportCommon.Error(error); return; }
        // For example "12 added, 3 already there, 1 with no vehicle of that plate."; the plate
        // part only appears when some rows matched no vehicle.
        TransportCommon.Info(
            $"{added} added, {already} already there"
            + (unknown > 0 ? $", {unknown} with no vehicle of that plate" : "") + ".");
        await LoadTollsAsync();
    });

    /// <summary>
    /// Runs the matching of open entries, then reloads the register so the new matches and flags
    /// show.
    /// </summary>
    [RelayCommand]
    private Task MatchTolls() => TransportCommon.Guard(async () =>
    {
        await PelbeVanTransportTolls.MatchOpenAsync("");
        await LoadTollsAsync();
    });

    /// <summary>Post one open entry to the journal.</summary>
    [RelayCommand]
    private Task PostToll(TollRowVM r) => TransportCommon.Guard(async () =>
    {
        if (r == null) return;
        // Both the register and the expense journal are reloaded after a successful post.
        var saveError = await PelbeVanTransportTolls.PostAsync(
            r.Toll.Id, TransportCommon.UserId, new DesktopTransportNumberSource());
        if (saveError.Length > 0) { TransportCommon.Error(saveError); return; }
        await LoadTollsAsync();
        await LoadListAsync();
    });

    /// <summary>Bulk post: only what the operator can be asked about ONE at a time is
    /// asked about — the company-bears entries that matched a plate — never ones carrying
    /// a flag (no vehicle, or a gap with a vehicle gone). One confirmation with the count
    /// and total, then the loop posts them all.</summary>
    [RelayCommand]
    private Task PostAllTolls() => TransportCommon.Guard(async () =>
    {
        // Filters on what the register already holds in memory, not on a fresh query: open entries
        // the company bears, matched to a vehicle and carrying no flag.
        var todo = Tolls.Where(d => d.Toll.IsOpen && d.Toll.Treatment == "Company"
            && d.Toll.VehicleId.Length > 0 && d.Toll.Flag.Length == 0).ToList();
        if (todo.Count == 0)
        {
            TransportCommon.Info("No matched open entry the company bears (flagged ones are left for you to check).");
            return;
        }
        if (!await TransportCommon.ConfirmAsync(
            $"Post {todo.Count} entries ({TransportCommon.Money(todo.Sum(e => e.Toll.Amount))}) as company cost?"))
            return;
        // A failed post does not stop the loop; each failure is collected with its time and
        // vehicle, and at most the first ten are shown once everything has been tried.
        var errors = new List<string>();
        foreach (var d in todo)
        {
            var saveError = await PelbeVanTransportTolls.PostAsync(
                d.Toll.Id, TransportCommon.UserId, new DesktopTransportNumberSource());
            if (saveError.Length > 0) errors.Add($"{d.Toll.TimeText} {d.Toll.VehicleText}: {saveError}");
        }
        await LoadTollsAsync();
        await LoadListAsync();
        if (errors.Count > 0) TransportCommon.Error(string.Join("\n", errors.Take(10)));
    });

    [RelayCommand]
    private Task UnpostToll(TollRowVM r) => TransportCommon.Guard(async () =>
    {
        if (r == null) return;
        // Reloads both lists after a successful unpost, the same as after posting.
        var saveError = await PelbeVanTransportTolls.UnpostAsync(r.Toll.Id);
        if (saveError.Length > 0) { TransportCommon.Error(saveError); return; }
        await LoadTollsAsync();
        await LoadListAsync();
    });

    [RelayCommand]
    private Task IgnoreToll(TollRowVM r) => TransportCommon.Guard(async () =>
    {
        if (r == null) return;
        // Only the register is reloaded after an ignore; the expense journal is left as it is.
        var saveError = await PelbeVanTransportTolls.IgnoreAsync(r.Toll.Id);
        if (saveError.Length > 0) { TransportCommon.Error(saveError); return; }
        await LoadTollsAsync();
    });

    // ---------------------------------------------------------------- §26-G3 custom categories
    [ObservableProperty] private bool _showCategoryManager;
    public ObservableCollection<CategoryRow> CategoryRows { get; } = new();
    /// <summary>Ledgers the rows can point at: the expense ledgers of the books.</summary>
    public ObservableCollection<TransportPick> ExpenseLedgers { get; } = new();
    [ObservableProperty] private string _newCategoryName = "";

    /// <summary>
    /// The form list gets only shown categories, while the filter list gets all of them, with
    /// hidden ones marked, behind the empty-key "All categories" entry. Both selections are
    /// restored by key.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        var s = await PelbeVanTransport.LoadSettingsAsync();
        var keepForm = Category?.Key ?? ""; var keepFilter = CategoryFilter?.Key ?? "";
        Categories.Clear();
        foreach (var c in s.ExpenseCategories.Where(c => !c.Hidden))
            Categories.Add(new CategoryChoice(c.Key, c.Name, c.TracksLitres));
        CategoryFilters.Clear();
        CategoryFilters.Add(new CategoryChoice("", "All categories", false));
        foreach (var c in s.ExpenseCategories)
            CategoryFilters.Add(new CategoryChoice(c.Key, c.Hidden ? c.Name + " (hidden)" : c.Name, c.TracksLitres));
        Category = Categories.FirstOrDefault(c => c.Key == keepForm) ?? Categories.FirstOrDefault();
        // The backing field is set directly, so the generated OnCategoryFilterChanged hook, which
        // would start a list reload, does not run; the change is announced by hand on the next
        // line and callers reload the list themselves.
        _categoryFilter = CategoryFilters.FirstOrDefault(c => c.Key == keepFilter) ?? CategoryFilters[0];
        OnPropertyChanged(nameof(CategoryFilter));
    }

    public bool CanManageCategories => !TransportCommon.Power.DenyVehicleEdit;

    [RelayCommand]
    private Task ManageCategories() => TransportCommon.Guard(async () =>
    {
        // Builds the editing rows from the saved categories; nothing is written until
        // SaveCategories.
        var s = await PelbeVanTransport.LoadSettingsAsync();
        ExpenseLedgers.Clear();
        // The empty Id stands for the category's own ledger.
        ExpenseLedgers.Add(new TransportPick("", "Own ledger (made on first use)", ""));
        foreach (var l in await PelbeVanTransport.ExpenseLedgersAsync())
            ExpenseLedgers.Add(l);
        CategoryRows.Clear();
        foreach (var c in s.ExpenseCategories)
        {
            // a ledger removed since it was saved must not vanish from the row: the
            // choice then lists it as the account it still names
            if (c.LedgerId.Length > 0 && ExpenseLedgers.All(l => l.Id != c.LedgerId))
                ExpenseLedgers.Add(new TransportPick(c.LedgerId, await PelbeVanBooks.LedgerNameAsync(c.LedgerId), ""));
            // Every row shares the same ledger collection, so a missing ledger added for one row
            // can be picked in any row.
            CategoryRows.Add(new CategoryRow
            {
                Ledgers = ExpenseLedgers, Key = c.Key, BuiltIn = c.BuiltIn, Name = c.Name,
                LedgerId = c.LedgerId, TracksLitres = c.TracksLitres, Shown = !c.Hidden,
            });
        }
        NewCategoryName = "";
        ShowCategoryManager = true;
    });

    [RelayCommand]
    private void AddCategory()
    {
        // A new row gets an empty key; its key is only made when the categories are saved.
        var name = (NewCategoryName ?? "").Trim();
        if (name.Length == 0) { TransportCommon.Info("Type the new category's name."); return; }
        // Names are compared trimmed and ignoring case, so "Tyres" and " tyres" count as the same
        // category.
        if (CategoryRows.Any(r => r.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        { TransportCommon.Info($"\"{name}\" is already a category."); return; }
        // the operator's own category starts shown, tracking litres if its name reads as fuel
        CategoryRows.Add(new CategoryRow
        {
            Ledgers = ExpenseLedgers, Key = "", Name = name, Shown = true,
            TracksLitres = FuelWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)),
        });
        NewCategoryName = "";
    }

    [RelayCommand]
    private Task RemoveCategory(CategoryRow row) => TransportCommon.Guard(async () =>
    {
        if (row == null) return;
        if (row.BuiltIn)
        { TransportCommon.Info("Built-in categories can be renamed or hidden, not removed."); return; }
        // A saved category is looked up on any outlet's expenses, disabled ones included, and one
        // hit is enough to refuse; a row added in this session has no key yet and is removed
        // without a query.
        if (row.Key.Length > 0
            && (await PelbeVanTransportExpense.ListAsync(new PelbeVanTransportExpense.ExpenseFilter
                { Category = row.Key, AnyOutlet = true, IncludeDisabled = true, Limit = 1 })).Count > 0)
        { TransportCommon.Info($"\"{row.Name}\" is on saved expenses: switch off Show to hide it instead."); return; }
        // Only the editing row goes here; the settings change when the categories are saved.
        CategoryRows.Remove(row);
    });

    [RelayCommand]
    private void CloseCategoryManager() => ShowCategoryManager = false;

    [RelayCommand]
    private Task SaveCategories() => TransportCommon.Guard(async () =>
    {
        if (!CanManageCategories)
        { TransportCommon.Info("You do not have permission to change transport settings."); return; }
        // The permission is checked again on save, not only through CanManageCategories in the
        // view.
        if (CategoryRows.Any(r => string.IsNullOrWhiteSpace(r.Name)))
        { TransportCommon.Info("Every category needs a name."); return; }
        var s = await PelbeVanTransport.LoadSettingsAsync();
        var defs = new List<TransportExpenseCategoryDef>();
        foreach (var r in CategoryRows)
        {
            s.ExpenseCategories = defs.ToList(); // NewCategoryKey must see the ones already in this save
            // Existing rows keep their key, so renaming a category does not change the key that
            // saved expenses carry; only rows without one get a new key.
            var key = r.Key.Length > 0 ? r.Key : s.NewCategoryKey(r.Name);
            defs.Add(new TransportExpenseCategoryDef
            {
                Key = key, Name = r.Name.Trim(), LedgerId = r.LedgerId ?? "",
                TracksLitres = r.TracksLitres, Hidden = !r.Shown,
            });
        }
        // The saved list follows the row order, and a row with Show off is stored as hidden.
        s.ExpenseCategories = defs;
        var error = await PelbeVanTransport.SaveSettingsAsync(s);
        if (error.Length > 0) { TransportCommon.Error(error); return; }
        TransportCommon.Saved("Categories saved");
        ShowCategoryManager = false;
        // The categories are reloaded first so the list reload that follows uses the restored
        // filter selection.
        await LoadCategoriesAsync();
        await LoadListAsync();
    });

    // ---------------------------------------------------------------- change hooks
    partial void OnDateFromChanged(DateTime value) => _ = LoadListAsync();

    partial void OnDateToChanged(DateTime value) => _ = LoadListAsync();

    partial void OnVehicleFilterChanged(TransportVehicle? value) => _ = LoadListAsync();

    partial void OnCategoryFilterChanged(CategoryChoice? value) => _ = LoadListAsync();

    partial void OnVehicleChanged(TransportVehicle? oldValue, TransportVehicle? newValue)
    {
        OnPropertyChanged(nameof(VehicleIsHired));
        OnPropertyChanged(nameof(VehicleIsMachine));
        // only a hired vehicle's cost can be recovered from its owner
        if (newValue?.IsHired != true) RecoverFromOwner = false;
        // the driver follows the vehicle unless one was picked by hand
        if (newValue != null && (string.IsNullOrEmpty(DriverId) || DriverId == oldValue?.DriverId))
            DriverId = newValue.DriverId;
        // Reloads the trips of the new vehicle without waiting; LoadVehicleTripsAsync keeps the
        // previous trip if it is in the new list.
        _ = LoadVehicleTripsAsync();
    }

    partial void OnCategoryChanged(CategoryChoice? value)
    {
        // TracksLitres and OdometerBelow are computed from Category, so their change is announced
        // here.
        OnPropertyChanged(nameof(TracksLitres));
        OnPropertyChanged(nameof(OdometerBelow));
    }

    partial void OnLitresChanged(double value)
    {
        // The amount follows litres only when a rate is typed: 40 L at 95.50 gives 3820.00. With
        // no rate the typed amount is left alone.
        if (TracksLitres && RatePerLitre > 0) Amount = Math.Round(value * RatePerLitre, 2);
    }

    partial void OnRatePerLitreChanged(double value)
    {
        // Same rounding as for litres, started from the rate side; a rate typed before any litres
        // leaves the amount unchanged.
        if (TracksLitres && Litres > 0) Amount = Math.Round(Litres * value, 2);
    }

    partial void OnPaidFromChanged(TransportPick? value)
    {
        OnPropertyChanged(nameof(IsOwnStock));
        OnPropertyChanged(nameof(IsBoughtOutside));
        // The bowser stock text is loaded only when the own stock is picked.
        if (IsOwnStock) _ = LoadOwnStockAsync();
    }

    partial void OnHourMeterChanged(double value) => OnPropertyChanged(nameof(VehicleIsMachine));

    partial void OnShowTollsChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowExpenseList));
        OnPropertyChanged(nameof(ShowExpenseForm));
    }

    partial void OnTollSourceChanged(string value) => _ = LoadTollSourceAsync();

    partial void OnTollAccountChanged(TransportPick? value)
    {
        // A change by the operator is saved at once against the selected source; changes made
        // while loading that source's settings are skipped.
        if (!_tollLoading) _ = SaveTollSourceAsync();
    }

    partial void OnTollTaxChanged(double value)
    {
        if (!_tollLoading) _ = SaveTollSourceAsync();
    }

    partial void OnShowCategoryManagerChanged(bool value) => OnPropertyChanged(nameof(ShowExpenseForm));

    /// <summary>
    /// Matched as lowercase substrings ignoring case by AddCategory.
    /// </summary>
    private static readonly string[] FuelWords = { "fuel", "diesel", "petrol", "cng", "lpg", "gas" };
}
