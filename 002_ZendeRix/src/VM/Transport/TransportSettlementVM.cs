/*
 * Drives the owner-settlement screen. LoadAsync reads the settings into _s, fills the owner list
 * and the settlements book, and then picks an owner. Choosing an owner loads his TDS card and the
 * trips and expenses he can be settled for. Each tick, GST change or TDS edit runs Totals, which
 * works out gross, deductions, GST and net, and then starts the TDS and advance lookups without
 * waiting for them. Every asynchronous load takes a number from its own counter (_eSeq, _tdsSeq,
 * _advSeq, _selSeq) and writes its result only if no later call has started, so a slow, outdated
 * answer never overwrites a newer one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Owner settlement: pick an owner and a period, tick the delivered trips and the
/// deductible expenses, and the amount payable out is worked out for you.
/// </summary>
public partial class TransportSettlementVM : ObservableObject
{
    /// <summary>
    /// Settings snapshot read by TdsOn, BasisUnit, RequirePodForSettlement and the owner TDS cards;
    /// it is replaced by LoadAsync and after a TDS card is saved successfully.
    /// </summary>
    private TransportSettings _s = new();

    public ObservableCollection<TransportPick> Owners { get; } = new();
    public ObservableCollection<SettleTripRow> TripRows { get; } = new();
    public ObservableCollection<SettleExpenseRow> ExpenseRows { get; } = new();
    public ObservableCollection<OwnerSettlement> Settlements { get; } = new();

    [ObservableProperty] private TransportPick? _owner;
    /// <summary>
    /// The settlement period defaults to the first of the current month through today.
    /// </summary>
    [ObservableProperty] private DateTime _periodFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _periodTo = DateTime.Today;
    [ObservableProperty] private DateTime _settleDate = DateTime.Today;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// The settlements book defaults to the last three months.
    /// </summary>
    [ObservableProperty] private DateTime _listFrom = DateTime.Today.AddMonths(-3);
    [ObservableProperty] private DateTime _listTo = DateTime.Today;
    [ObservableProperty] private string _nextNumber = "";
    [ObservableProperty] private string _listSummary = "";

    /// <summary>
    /// Gross, Deductions and Net are results, not inputs: Totals sets them and RefreshTdsAsync sets
    /// Net again, always rounded to two decimals.
    /// </summary>
    [ObservableProperty] private double _gross;
    [ObservableProperty] private double _deductions;
    [ObservableProperty] private double _net;

    // ---- GST payable to the owner ------------------------------------------
    /// <summary>How GST is handled on the owner's pay: none, reverse charge (we pay) or full charge by the owner.</summary>
    public List<TransportPick> OwnerGstChoices { get; } = new()
    {
        new("", "No GST (unregistered owner, or exempt)", ""),
        new("RCM5", "Reverse charge: we pay 5% (owner acts as a GTA)", ""),
        new("FCM", "Owner's bill carries GST", ""),
    };
    /// <summary>
    /// Holds a key of OwnerGstChoices; the empty key means no GST.
    /// </summary>
    [ObservableProperty] private string _ownerGstMode = "";
    /// <summary>
    /// Read only in FCM mode; RCM5 always uses 5.
    /// </summary>
    [ObservableProperty] private double _ownerGstPct = 18;
    [ObservableProperty] private double _gstAmount;
    [ObservableProperty] private string _gstNote = "";

    public bool IsIndia => PelbevanPref._govRules?.TaxCountryIndia ?? false;
    public bool OwnerChargesGst => OwnerGstMode == "FCM";
    /// <summary>
    /// Outside India the mode is ignored and the choice is always NoGst. For example, FCM with
    /// OwnerGstPct 12 gives ("FCM", 12), and RCM5 gives ("RCM5", 5) whatever the percentage.
    /// </summary>
    ZendeRix.cs.OwnerGstChoice GstChoice => IsIndia
        ? OwnerGstMode == "RCM5" ? new ZendeRix.cs.OwnerGstChoice("RCM5", 5)
          : OwnerGstMode == "FCM" ? new ZendeRix.cs.OwnerGstChoice("FCM", OwnerGstPct)
          : ZendeRix.cs.OwnerGstChoice.NoGst
        : ZendeRix.cs.OwnerGstChoice.NoGst;

    // ---- TDS (s.194C / 194-I group) ----------------------------------------
    [ObservableProperty] private string _ownerPan = "";
    [ObservableProperty] private string _ownerKind = "Individual";
    [ObservableProperty] private bool _ownerSmallTransporter;
    [ObservableProperty] private double _tdsAmount;
    [ObservableProperty] private string _tdsNote = "";
    /// <summary>
    /// Set while LoadOwnerTds fills the three TDS fields, so their change handlers skip Totals and
    /// a single Totals runs at the end instead of three.
    /// </summary>
    bool _tdsLoading;

    public bool TdsOn => IsIndia && _s.DeductTdsOnOwners;
    public string[] OwnerKinds => OwnerTdsProfile.Kinds;
    public string SmallTransporterLabel =>
        "10 or fewer goods carriages: declaration given for " + PelbeVanTransportInvoice.FinancialYear(SettleDate);

    // ---- owner advances recovery -------------------------------------------
    [ObservableProperty] private double _ownerAdvances;
    /// <summary>
    /// Leftovers below 0.005 from rounding count as no advance.
    /// </summary>
    public bool HasOwnerAdvances => OwnerAdvances > 0.005;
    int _advSeq, _tdsSeq;

    /// <summary>The owner's TDS details, shown against him: the card is per owner.</summary>
    void LoadOwnerTds()
    {
        // With no owner, or no saved card, p is null and the fields fall back to an empty PAN,
        // Individual, and no small-transporter declaration.
        var p = Owner == null ? null : _s.OwnerTds.GetValueOrDefault(Owner.Id);
        _tdsLoading = true;
        OwnerPan = p?.Pan ?? "";
        OwnerKind = p?.Kind ?? "Individual";
        // The declaration is stored per financial year, so the tick depends on the year that
        // SettleDate falls in.
        OwnerSmallTransporter = p?.SmallTransporterYears.Contains(
            PelbeVanTransportInvoice.FinancialYear(SettleDate)) ?? false;
        _tdsLoading = false;
        Totals();
    }

    [RelayCommand]
    async Task SaveOwnerTds()
        => await TransportCommon.Guard(async () => { await PersistOwnerTdsAsync(true); });

    /// <summary>
    /// Writes the owner's TDS card from the screen.
    /// </summary>
    async Task<bool> PersistOwnerTdsAsync(bool announce)
    {
        if (Owner == null) return false;
        // The PAN is trimmed and upper-cased before the check; an empty PAN passes and is saved as
        // empty.
        var pan = (OwnerPan ?? "").Trim().ToUpperInvariant();
        var p = new OwnerTdsProfile { Pan = pan };
        if (pan.Length > 0 && !p.HasPan)
        {
            TransportCommon.Info("A PAN is 5 letters, 4 digits and a letter (e.g. ABCDE1234F).");
            return false;
        }
        // Settings are read afresh and only this owner's card is changed in them, rather than
        // writing back the screen's copy.
        var s = await PelbeVanTransport.LoadSettingsAsync();
        var prof = s.OwnerTds.GetValueOrDefault(Owner.Id) ?? new OwnerTdsProfile();
        prof.Pan = pan;
        prof.Kind = OwnerKind;
        var fy = PelbeVanTransportInvoice.FinancialYear(SettleDate);
        // Removing the year before adding it keeps at most one copy and clears it when the box is
        // unticked; declarations for other years stay as they are.
        prof.SmallTransporterYears.Remove(fy);
        if (OwnerSmallTransporter) prof.SmallTransporterYears.Add(fy);
        s.OwnerTds[Owner.Id] = prof;
        var err = await PelbeVanTransport.SaveSettingsAsync(s);
        if (err.Length > 0) { TransportCommon.Error(err); return false; }
        // The screen's settings copy is replaced only once the save has succeeded.
        _s = s;
        if (announce) TransportCommon.Saved("TDS details of " + Owner.Name + " saved");
        Totals();
        return true;
    }

    private async Task RefreshAdvancesAsync()
    {
        // Each call takes a new number; the result is applied only if no later call started while
        // the lookup was running.
        var seq = ++_advSeq;
        if (Owner == null) { OwnerAdvances = 0; return; }
        // Advances are looked up against the trip numbers that are ticked right now.
        var ids = TripRows.Where(r => r.IsSelected).Select(r => r.Trip.TripNo).ToArray();
        var a = await PelbeVanTransportAdvances.OpenOwnerAdvancesAsync(Owner.Id, ids);
        if (seq == _advSeq) OwnerAdvances = a;
    }

    private async Task RefreshTdsAsync(double gross)
    {
        var seq = ++_tdsSeq;
        // TDS is zero when it is switched off, when no owner is chosen, or when gross is zero or
        // negative.
        if (!TdsOn || Owner == null || gross <= 0) { TdsAmount = 0; TdsNote = ""; return; }

        // What is on screen, not the saved card: the breakdown is read as the dues are
        // keyed, which is how the operator has to see it before making the entry.
        var s = new TransportSettings { DeductTdsOnOwners = true };
        var prof = new OwnerTdsProfile { Pan = (OwnerPan ?? "").Trim(), Kind = OwnerKind };
        if (OwnerSmallTransporter)
            prof.SmallTransporterYears.Add(PelbeVanTransportInvoice.FinancialYear(SettleDate));
        s.OwnerTds[Owner.Id] = prof;

        // The temporary settings built above are passed, not _s, so unsaved edits are reflected.
        var r = await PelbeVanTransportSettlement.TdsForAsync(Owner.Id, SettleDate, gross, s);
        if (seq != _tdsSeq) return;
        TdsAmount = r.Amount;
        TdsNote = r.Note;
        // Totals set Net before TDS was known, so Net is rebuilt here with the same GST rule and
        // TDS taken off. Gross 10000, deductions 1500, FCM GST 1800 and TDS 100 give 8500 + 1800 −
        // 100 = 10200.
        var baseNet = Math.Round(Gross - Deductions, 2);
        Net = Math.Round(baseNet
            + (GstChoice.Mode == "FCM" && baseNet > 0 ? GstAmount : 0) - r.Amount, 2);
        // CanPost depends on Net, which has just changed.
        OnPropertyChanged(nameof(CanPost));
    }

    void Totals()
    {
        // Gross is, for each ticked trip, the owner's amount plus his share of the trip charges.
        Gross = Math.Round(TripRows.Where(r => r.IsSelected).Sum(r => r.Trip.OwnerAmount + r.ChargeShare), 2);
        // Deductions are the ticked expenses plus the shortage amounts of the ticked trips.
        Deductions = Math.Round(ExpenseRows.Where(r => r.IsSelected).Sum(r => r.Expense.Amount)
            + TripRows.Where(r => r.IsSelected).Sum(r => r.ShortageAmount), 2);
        var gst = GstChoice;
        // GST is worked on Gross, not on net: a gross of 10000 under RCM5 gives 500.
        GstAmount = gst.Mode == "" ? 0 : Math.Round(Gross * gst.Pct / 100, 2);
        GstNote = gst.Mode == "RCM5"
            ? $"We pay {TransportCommon.Money(GstAmount)} GST under reverse charge and take the credit; the owner's net is unchanged."
            : gst.Mode == "FCM"
                ? $"The owner's bill adds {TransportCommon.Money(GstAmount)} GST ({gst.Pct:0.##}%), taken as input credit."
                : "";
        // Reverse charge leaves net unchanged; the owner's GST is added only under FCM and only
        // when net is positive. Until RefreshTdsAsync finishes, this Net does not include TDS.
        Net = Math.Round(Gross - Deductions, 2);
        if (gst.Mode == "FCM" && Net > 0) Net = Math.Round(Net + GstAmount, 2);
        // Neither refresh is awaited; each writes its result later if it is still the latest.
        if (TdsOn) _ = RefreshTdsAsync(Gross); else { TdsAmount = 0; TdsNote = ""; }
        _ = RefreshAdvancesAsync();
        OnPropertyChanged(nameof(HasTrips));
        OnPropertyChanged(nameof(CanPost));
        // The first matching reason wins: no ticked trips, then ticked trips waiting for proof of
        // delivery, then a net that is not positive. An empty hint matches CanPost apart from the
        // permission check.
        PostHint = !TripRows.Any(r => r.IsSelected) ? (TripRows.Count == 0 ? "No trips to settle for this owner in the period." : "Tick the trips to settle.")
            : TripRows.Any(r => r.IsSelected && r.PodBlocked) ? "Some ticked trips have no proof of delivery yet: record it on the trip, or untick them."
            : Net <= 0 ? "The deductions are as large as the owner's pay: untick some deductions."
            : "";
    }

    [ObservableProperty] private string _postHint = "";

    public bool CanSettle => !TransportCommon.Power.DenySettlement;

    public bool HasTrips => TripRows.Count > 0;

    public bool CanPost => CanSettle && TripRows.Any(r => r.IsSelected) && !TripRows.Any(r => r.IsSelected && r.PodBlocked) && Net > 0;

    public TransportSettlementVM()
    {
        // Changing the branch selection reloads the whole screen.
        PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
        // Not awaited; LoadAsync catches its own exceptions and clears Busy.
        LoadAsync();
    }

    private void OnOutletChanged() => _ = LoadAsync();

    public async Task LoadAsync()
    {
        Busy = true;
        try
        {
            _s = await PelbeVanTransport.LoadSettingsAsync();
            OnPropertyChanged(nameof(TdsOn));
            // Keeps the earlier owner, matched by Id, if he is still listed, otherwise takes the
            // first owner; assigning Owner runs OnOwnerChanged, which loads the TDS card and the
            // eligible rows.
            var keep = Owner?.Id;
            Owners.Clear();
            foreach (var o in await PelbeVanTransportSettlement.OwnersAsync()) Owners.Add(o);
            Owner = Owners.FirstOrDefault(o => o.Id == keep) ?? Owners.FirstOrDefault();
            NextNumber = await PelbeVanTransport.PreviewNumberAsync("transportsettle", "TST", TransportCommon.SettlementBranch);
            await LoadListAsync();
        }
        catch (Exception e) { MessageBox2.GetService().Debug(e.Message, "TransportSettlement.Load"); }
        finally { Busy = false; }
    }

    private async Task LoadEligibleAsync()
    {
        // The counter is checked after both queries and again inside the loop, because each row
        // awaits its own trip read.
        var seq = ++_eSeq;
        if (Owner == null) { TripRows.Clear(); ExpenseRows.Clear(); Totals(); return; }
        var trips = await PelbeVanTransportSettlement.EligibleTripsAsync(Owner.Id, PeriodFrom, PeriodTo);
        var exps = await PelbeVanTransportSettlement.RecoverableExpensesAsync(Owner.Id, PeriodFrom, PeriodTo);
        if (seq != _eSeq) return;                 // a later load has the screen
        TripRows.Clear();
        foreach (var t in trips)
        {
            // The quantity text reads like "10 t × 250", with the minimum-pay or minimum-quantity
            // note added when one of them was applied.
            var row = new SettleTripRow(t, $"{TransportCommon.Num(t.OwnerQty)} {_s.BasisUnit(t.OwnerBasis, t.OwnerUnit)} × {TransportCommon.Num(t.OwnerRate)}"
                + (t.OwnerMinPayApplied ? " · minimum pay" : t.OwnerMinQtyApplied ? $" · minimum (ran {TransportCommon.Num(t.OwnerMeasuredQty)})" : ""), Totals);
            // If the trip cannot be read, shortage and charges stay at zero and the row is not
            // held back for proof of delivery.
            var trip = await PelbeVanTransport.GetTripAsync(t.TripNo);
            if (trip != null)
            {
                var sh = PelbeVanTransportPapers.ShortageOf(trip, _s);
                row.ShortageAmount = sh.Amount;
                if (sh.Short > 0) row.QtyText += " · " + sh.Text;
                // Per-trip charges the owner bills as well, deducted as pass-through out of his
                // pay like any other recovery.
                row.ChargeShare = Math.Round(trip.Charges.Sum(c => c.OwnerShare), 2);
                if (row.ChargeShare > 0) row.QtyText += " · + " + TransportCommon.Money(row.ChargeShare) + " charges";
                // A trip is held back only when the settings require proof of delivery and it has
                // none.
                row.PodBlocked = _s.RequirePodForSettlement && !trip.PodReceived;
                if (row.PodBlocked) row.QtyText += " · POD pending";
            }
            if (seq != _eSeq) return;             // superseded while the rows were being built
            TripRows.Add(row);
        }
        ExpenseRows.Clear();
        // Each expense row is told whether any trips were loaded, and Totals is handed to every
        // row as its callback.
        foreach (var x in exps) ExpenseRows.Add(new SettleExpenseRow(x, hasTrips: TripRows.Count > 0, Totals));
        Totals();
    }

    #region Settlements book
    [ObservableProperty] private OwnerSettlement? _selected;
    [ObservableProperty] private string _cancelReason = "";
    [ObservableProperty] private string _selectedWarning = "";
    public ObservableCollection<OwnerSettlementLine> SelectedLines { get; } = new();
    int _selSeq;

    public bool HasSelection => Selected != null;
    public bool CanCancelSelected => Selected is { IsCancelled: false } && CanSettle;

    /// <summary>
    /// The lines are reloaded and the permission flags refreshed whenever the book selection
    /// changes.
    /// </summary>
    partial void OnSelectedChanged(OwnerSettlement? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanCancelSelected));
        _ = ShowSelectedAsync(value);
    }

    async Task ShowSelectedAsync(OwnerSettlement? s)
    {
        // The lines and the warning are cleared first, so the panel never shows another
        // settlement's details while the new one loads.
        var seq = ++_selSeq;
        SelectedLines.Clear();
        SelectedWarning = "";
        if (s == null) return;
        // Reload in full: the row on hand here is the one from the list, which never had
        // its lines read.
        var full = await PelbeVanTransportSettlement.GetAsync(s.SettlementNo);
        if (full == null || seq != _selSeq) return;
        foreach (var l in full.Lines) SelectedLines.Add(l);
        // The text returned here is shown as the selected settlement's warning.
        var mismatch = await PelbeVanTransportSettlement.JournalMismatchAsync(full);
        if (seq == _selSeq) SelectedWarning = mismatch;
    }

    [RelayCommand]
    async Task CancelSettlement() => await TransportCommon.Guard(async () =>
    {
        // The checks are repeated here because the command can run whatever state the buttons
        // show.
        if (Selected is not { IsCancelled: false }) return;
        if (!CanSettle) { TransportCommon.Info("You do not have permission to cancel owner settlements."); return; }
        if (string.IsNullOrWhiteSpace(CancelReason)) { TransportCommon.Info("Type the reason for cancelling first."); return; }
        if (!await TransportCommon.ConfirmAsync($"Cancel settlement {Selected.SettlementNo}? Its journal is removed and its trips can be settled again.")) return;
        var err = await PelbeVanTransportSettlement.CancelAsync(Selected.SettlementNo, CancelReason);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        CancelReason = "";
        // The book is reloaded and then the eligible rows, since the cancelled settlement's trips
        // can be settled again; if LoadAsync already started an eligible load, this later call
        // supersedes it through _eSeq.
        await LoadAsync();
        await LoadEligibleAsync();
    });
    #endregion

    #region Listing
    /// <summary>
    /// Only the book follows the list window; the settlement period drives the eligible rows.
    /// </summary>
    partial void OnListFromChanged(DateTime value) => _ = LoadListAsync();
    partial void OnListToChanged(DateTime value) => _ = LoadListAsync();

    partial void OnPeriodFromChanged(DateTime value) => _ = LoadEligibleAsync();
    partial void OnPeriodToChanged(DateTime value) => _ = LoadEligibleAsync();

    partial void OnOwnerChanged(TransportPick? value) { LoadOwnerTds(); _ = LoadEligibleAsync(); }

    /// <summary>
    /// The label and the card both depend on the financial year of SettleDate; reloading the card
    /// replaces any unsaved TDS edits on screen.
    /// </summary>
    partial void OnSettleDateChanged(DateTime value)
    {
        OnPropertyChanged(nameof(SmallTransporterLabel));
        LoadOwnerTds();
    }

    partial void OnOwnerGstModeChanged(string value) { OnPropertyChanged(nameof(OwnerChargesGst)); Totals(); }
    partial void OnOwnerGstPctChanged(double value) => Totals();

    /// <summary>
    /// These edits change the TDS preview straight away, but not while LoadOwnerTds is filling the
    /// fields.
    /// </summary>
    partial void OnOwnerPanChanged(string value) { if (!_tdsLoading) Totals(); }
    partial void OnOwnerKindChanged(string value) { if (!_tdsLoading) Totals(); }
    partial void OnOwnerSmallTransporterChanged(bool value) { if (!_tdsLoading) Totals(); }

    partial void OnOwnerAdvancesChanged(double value) => OnPropertyChanged(nameof(HasOwnerAdvances));

    async Task LoadListAsync()
    {
        // The book lists cancelled settlements too, but the summary counts and sums only those
        // that are not cancelled.
        var all = await PelbeVanTransportSettlement.ListAsync(ListFrom, ListTo);
        Settlements.Clear();
        foreach (var s in all) Settlements.Add(s);
        var live = all.Where(s => !s.IsCancelled).ToList();
        ListSummary = $"{live.Count} settlement(s) · net {TransportCommon.Money(live.Sum(s => s.Net))} · paid {TransportCommon.Money(live.Sum(s => s.Paid))} · due {TransportCommon.Money(live.Sum(s => s.Due))}";
    }
    #endregion

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>
    /// Sequence counter for LoadEligibleAsync.
    /// </summary>
    private int _eSeq;

    #region Post
    [RelayCommand]
    private Task PostSettlement() => TransportCommon.Guard(async () =>
    {
        if (!CanSettle) { TransportCommon.Info("You do not have permission to post owner settlements."); return; }
        if (Owner == null) return;
        var trips = TripRows.Where(r => r.IsSelected).Select(r => r.Trip.TripNo).ToList();
        var exps = ExpenseRows.Where(r => r.IsSelected).Select(r => r.Expense.ExpId).ToList();
        if (trips.Count == 0) { TransportCommon.Info("Tick the trips to settle."); return; }
        // The TDS card is saved silently before posting, and a failed save stops the post; the TDS
        // lookup is then awaited so the confirmation shows a net that includes the current TDS.
        if (TdsOn && !await PersistOwnerTdsAsync(false)) return;
        if (TdsOn) await RefreshTdsAsync(Gross);
        if (!await TransportCommon.ConfirmAsync($"Post a settlement of {TransportCommon.Money(Net)} payable to {Owner.Name} for {trips.Count} trip(s)?")) return;
        // Only the ticked trip and expense ids, the dates, the GST choice and the numbering source
        // are passed; none of the amounts shown on screen are.
        var (err, no) = await PelbeVanTransportSettlement.PostAsync(Owner.Id, SettleDate, PeriodFrom, PeriodTo,
            trips, exps, Notes, await TransportCommon.UserAsync(), TransportCommon.SettlementBranch, new DesktopTransportNumberSource(),
            GstChoice);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        TransportCommon.Saved("Settlement " + no + " posted");
        Notes = "";
        // Reloads the owners, the next number and the book, then the eligible rows, so the posted
        // trips drop out.
        await LoadAsync();
        await LoadEligibleAsync();
    });
    #endregion

    [RelayCommand]
    void Pay(OwnerSettlement s)
    {
        // Cancelled settlements are ignored, and a due of 0.005 or less counts as fully paid.
        if (s == null || s.IsCancelled) return;
        if (s.Due <= 0.005) { TransportCommon.Info(s.SettlementNo + " is paid."); return; }
        // Opens a payment entry for the settlement's owner; the book is reloaded as soon as this
        // call returns.
        PelbeVanFinanceHelper2.GetService().OpenReceipt("", "", "Payment", s.OwnerId);
        _ = LoadListAsync();
    }
}
