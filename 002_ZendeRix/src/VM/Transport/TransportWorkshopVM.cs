/*
 * Workshop screen state: loads vehicles, due service plans, job cards and tyres from
 * PelbeVanTransportMaintenance and changes them through relay commands. OpenAsync, started by the
 * constructor and by Refresh, fills the vehicle and paid-from lists, reloads the due list and job
 * cards, then either blanks the job form or re-binds its vehicle. The job card lives in observable
 * fields that FormJob packs into a TransportJob for save and close. The _loadingJob flag mutes
 * vehicle-change side effects while a form is filled in code, and _planSeq with _pendingTicks keep
 * the ticked plans right when lookups overlap. The tyre list loads only when its tab is shown and
 * after each tyre action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Workshop: planned-service list, job cards and the tyre list.
/// </summary>
public partial class TransportWorkshopVM : ObservableObject
{
    /// <summary>
    /// Picks the tab; ShowJobs is derived from it, so OnShowTyresChanged must raise ShowJobs by
    /// hand.
    /// </summary>
    [ObservableProperty] bool _showTyres;
    public bool ShowJobs => !ShowTyres;
    public ObservableCollection<TransportVehicle> Vehicles { get; } = new();

    // ---- Planned service ---------------------------------------------------
    public ObservableCollection<TransportServicePlan> Due { get; } = new();
    public ObservableCollection<TransportJob> Jobs { get; } = new();
    [ObservableProperty] string _dueSummary = "";
    [ObservableProperty] TransportVehicle _planVehicle;
    [ObservableProperty] string _planTask = "";
    [ObservableProperty] double _planKm, _planHours, _planDays;
    [ObservableProperty] DateTime? _planLastDate;
    [ObservableProperty] double _planLastOdo, _planLastHmr;

    public TransportWorkshopVM()
    {
        // The load is not awaited, so the constructor returns before any list is filled.
        _ = OpenAsync();
    }

    partial void OnShowTyresChanged(bool value) => OnPropertyChanged(nameof(ShowJobs));

    [RelayCommand]
    private Task RefreshAsync() => OpenAsync();

    [RelayCommand]
    private void ShowJobsTab() => ShowTyres = false;

    [RelayCommand]
    private async Task ShowTyresTabAsync()
    {
        ShowTyres = true;
        await LoadTyresAsync();
    }

    /// <summary>First paint + the refresh button: the due list and the job cards.</summary>
    public async Task OpenAsync()
    {
        await TransportCommon.Guard(async () =>
        {
            // Remembered by Id before the vehicle list is refilled, because the refilled list
            // holds new objects and the old selection would no longer match any of them.
            var selectedVehicle = JobVehicle?.Id;
            Vehicles.Clear();
            foreach (var v in await PelbeVanTransport.ListVehiclesAsync())
                Vehicles.Add(v);
            // Filled only while empty, so later refreshes keep the same objects that
            // JobOutsidePaidFrom points at.
            if (PaidFromAccounts.Count == 0)
                foreach (var p in await TransportCommon.PaidFromAsync())
                    PaidFromAccounts.Add(p);

            await LoadAsync();
            // An unsaved form is blanked; a saved one keeps its data and only gets its vehicle
            // re-bound, which also refreshes its plan list with the current ticks kept.
            if (JobId == 0)
                NewJobForm();
            else
                JobVehicle = Vehicles.FirstOrDefault(v => v.Id == selectedVehicle);
        });
    }

    private async Task LoadAsync()
    {
        // Sorting on booleans in descending order puts true first: an overdue plan comes before a
        // due one, and both come before the rest, each group by VehicleNo.
        var plans = await PelbeVanTransportMaintenance.DueAsync();
        Due.Clear();
        // Overdue first, then what is coming up; within those by vehicle.
        foreach (var p in plans.OrderByDescending(p => p.IsOverdue).ThenByDescending(p => p.IsDue)
                               .ThenBy(p => p.VehicleNo))
            Due.Add(p);
        // Due soon excludes overdue plans, so with 2 overdue, 3 due but not overdue and 10 in all
        // it reads "2 overdue · 3 due soon · 10 planned".
        DueSummary = plans.Count == 0
            ? "No service plans yet: add one below (e.g. engine oil every 10,000 km)."
            : $"{plans.Count(p => p.IsOverdue)} overdue · {plans.Count(p => p.IsDue && !p.IsOverdue)} due soon · {plans.Count} planned";

        Jobs.Clear();
        foreach (var j in await PelbeVanTransportMaintenance.JobsAsync())
            Jobs.Add(j);
    }

    [RelayCommand]
    private Task AddPlanAsync()
        => TransportCommon.Guard(async () =>
        {
            // A missing vehicle goes out as an empty id and is left to SavePlanAsync to reject;
            // any non-empty string it returns is an error. Days are rounded to whole days, so 7.6
            // becomes 8.
            var error = await PelbeVanTransportMaintenance.SavePlanAsync(new TransportServicePlan
            {
                VehicleId = PlanVehicle?.Id ?? "",
                Task = PlanTask,
                EveryDistance = PlanKm,
                EveryHours = PlanHours,
                EveryDays = (int)System.Math.Round(PlanDays),
                LastDate = PlanLastDate,
                LastOdo = PlanLastOdo,
                LastHmr = PlanLastHmr
            });
            // On error the form keeps its values so they can be corrected.
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            // PlanVehicle is left set, so several plans can be entered for one vehicle in a row.
            PlanTask = "";
            PlanKm = PlanHours = PlanDays = 0;
            PlanLastDate = null;
            PlanLastOdo = PlanLastHmr = 0;
            await LoadAsync();
            // The job card's plan list is reloaded too, since its vehicle may be the one that just
            // gained or lost a plan.
            await LoadJobPlansAsync();
        });

    [RelayCommand]
    private Task RemovePlanAsync(TransportServicePlan p)
        => TransportCommon.Guard(async () =>
        {
            // Nothing happens with no plan or when the user declines.
            if (p == null || !await TransportCommon.ConfirmAsync(
                   $"Stop planning \"{p.Task}\" for {p.VehicleNo}?"))
                return;
            await PelbeVanTransportMaintenance.RemovePlanAsync(p.Id);
            await LoadAsync();
            await LoadJobPlansAsync();
        });

    /// <summary>Start a job card for a due plan: the vehicle, and the plan ticked.</summary>
    [RelayCommand]
    private async Task StartJobForAsync(TransportServicePlan p)
    {
        if (p == null) return;
        // NewJobForm clears the form; setting JobVehicle next, with _loadingJob false, starts a
        // reading lookup and an untick plan lookup.
        NewJobForm();
        JobVehicle = Vehicles.FirstOrDefault(v => v.Id == p.VehicleId);
        // This later call raises _planSeq, so the earlier plan lookup is dropped and this plan
        // ends up ticked.
        await LoadJobPlansAsync(new[] { p.Id });
        JobComplaint = p.Task + " service";
    }

    // ---- Job card ----------------------------------------------------------
    [ObservableProperty] long _jobId;               // 0 = new
    /// <summary>
    /// JobId 7 gives "JOB-0007"; 12345 gives "JOB-12345".
    /// </summary>
    public string JobTitle => JobId > 0 ? $"JOB-{JobId:0000}" : "New job card";
    [ObservableProperty] bool _jobOpen = true;
    /// <summary>
    /// Only a saved, closed job can be reopened; any open form, even an unsaved one, can be closed,
    /// since closing saves first.
    /// </summary>
    public bool CanReopenJob => JobId > 0 && !JobOpen;
    public bool CanCloseJob => JobOpen;

    /// <summary>
    /// The three derived properties have no backing field, so each change must be raised here.
    /// </summary>
    partial void OnJobIdChanged(long value)
    {
        OnPropertyChanged(nameof(JobTitle));
        OnPropertyChanged(nameof(CanReopenJob));
        OnPropertyChanged(nameof(CanCloseJob));
    }

    partial void OnJobOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(CanReopenJob));
        OnPropertyChanged(nameof(CanCloseJob));
    }

    [ObservableProperty] TransportVehicle _jobVehicle;
    [ObservableProperty] DateTime _jobDateIn = DateTime.Today;
    /// <summary>
    /// Kept as text and parsed back in FormJob.
    /// </summary>
    [ObservableProperty] string _jobTimeIn = DateTime.Now.ToString("HH:mm");
    [ObservableProperty] double _jobOdo, _jobHmr;
    [ObservableProperty] string _jobComplaint = "";
    [ObservableProperty] string _jobWorkDone = "";

    /// <summary>The service plans ticked on this job (what this work covered).</summary>
    public ObservableCollection<JobPlanChoice> JobPlans { get; } = new();

    /// <summary>Spare parts on the job: parts leave stock when the job is closed.</summary>
    public ObservableCollection<JobPartRow> JobParts { get; } = new();

    /// <summary>Stock search results for "add a part".</summary>
    public ObservableCollection<TransportPick> ItemHits { get; } = new();

    /// <summary>Bank/cash/card accounts an outside bill can be paid from.</summary>
    public ObservableCollection<TransportPick> PaidFromAccounts { get; } = new();

    /// <summary>
    /// Outside work: the amount, the account it is paid from and the bill number.
    /// </summary>
    [ObservableProperty] double _jobOutside;
    [ObservableProperty] TransportPick _jobOutsidePaidFrom;
    [ObservableProperty] string _jobOutsideBill = "";
    [ObservableProperty] string _jobStatusText = "";
    [ObservableProperty] string _partSearch = "";

    /// <summary>
    /// True while NewJobForm or EditJobAsync set fields in code, so OnJobVehicleChanged neither
    /// fetches readings nor reloads plans.
    /// </summary>
    private bool _loadingJob;
    /// <summary>
    /// Each LoadJobPlansAsync call takes the next number; only the call still holding the latest
    /// number applies its result.
    /// </summary>
    private int _planSeq;                           // stale lookups lose
    /// <summary>
    /// Ticks asked for by a call that a newer call overtook before building rows, carried into that
    /// newer call.
    /// </summary>
    private HashSet<long> _pendingTicks;            // ticks wanted once the row list exists

    partial void OnJobVehicleChanged(TransportVehicle value)
    {
        // With no vehicle there is nothing to look up.
        if (value == null || _loadingJob) return;   // EditJob ticks its own plans
        // The last reading becomes the default (only while the corresponding
        // box is still empty, so a reading already keyed in by hand is not
        // clobbered); the plan list follows the vehicle.
        _ = Task.Run(async () =>
        {
            // Runs without being awaited; a value already above zero is kept.
            var (odo, hmr) = await PelbeVanTransportMaintenance.ReadingsAsync(value.Id);
            if (JobOdo <= 0) JobOdo = odo;
            if (JobHmr <= 0) JobHmr = hmr;
        });
        // Called with no ticks, so the current ticks are carried over.
        _ = LoadJobPlansAsync();
    }

    /// <summary>The service plans for the job's vehicle, the given (or kept) ones ticked.</summary>
    private async Task LoadJobPlansAsync(IEnumerable<long> ticked = null)
    {
        var seq = ++_planSeq;
        // With no ticks given, the plans ticked now are the ones kept.
        var want = new HashSet<long>(ticked ??
            JobPlans.Where(p => p.IsChecked).Select(p => p.Plan.Id));
        // Ticks from an overtaken call are merged in so they are not lost.
        if (_pendingTicks != null)
            want.UnionWith(_pendingTicks);
        // Explicit ticks stay pending until some call gets to build the rows.
        if (ticked != null)
            _pendingTicks = new HashSet<long>(ticked);
        // No vehicle yields an empty list, which clears the rows.
        var plans = JobVehicle == null
            ? new List<TransportServicePlan>()
            : await PelbeVanTransportMaintenance.DueAsync(JobVehicle.Id, false);
        // A newer call has started since; its result wins.
        if (seq != _planSeq) return;
        // The rows are built now, so pending ticks are used up.
        _pendingTicks = null;
        JobPlans.Clear();
        foreach (var p in plans)
            JobPlans.Add(new JobPlanChoice(p, want.Contains(p.Id)));
    }

    private void NewJobForm()
    {
        // Set first so the field changes below fire no lookups.
        _loadingJob = true;
        JobId = 0;
        JobOpen = true;
        JobVehicle = null;
        JobDateIn = DateTime.Today;
        JobTimeIn = DateTime.Now.ToString("HH:mm");
        JobOdo = JobHmr = 0;
        JobComplaint = "";
        JobWorkDone = "";
        JobOutside = 0;
        JobOutsidePaidFrom = null;
        JobOutsideBill = "";
        JobStatusText = "";
        JobParts.Clear();
        JobPlans.Clear();
        ItemHits.Clear();
        PartSearch = "";
        _loadingJob = false;
    }

    [RelayCommand]
    private void NewJob() => NewJobForm();

    [RelayCommand]
    private async Task EditJobAsync(TransportJob j)
    {
        if (j == null) return;
        _loadingJob = true;
        JobId = j.Id;
        JobOpen = j.IsOpen;
        // Set while _loadingJob is true, so the job's saved readings are not overwritten by the
        // vehicle's last readings.
        JobVehicle = Vehicles.FirstOrDefault(v => v.Id == j.VehicleId);
        JobDateIn = j.DateIn.Date;
        JobTimeIn = j.DateIn.ToString("HH:mm");
        JobOdo = j.Odo;
        JobHmr = j.Hmr;
        JobComplaint = j.Complaint;
        JobWorkDone = j.WorkDone;
        JobOutside = j.OutsideAmount;
        JobOutsidePaidFrom = PaidFromAccounts.FirstOrDefault(a => a.Id == j.OutsidePaidFromId);
        JobOutsideBill = j.OutsideBillNo;
        // A closed job also shows its parts amount and voucher, plus the outside-work voucher when
        // it has one.
        JobStatusText = j.StatusText + (j.IsOpen ? ""
            : $" · parts {TransportCommon.Money(j.PartsAmount)} (voucher {j.PartsExpId})"
              + (j.OutsideExpId.Length > 0 ? " · outside work voucher " + j.OutsideExpId : ""));
        JobParts.Clear();
        // New row objects are made, so edits on the form do not touch the job's own part list.
        foreach (var p in j.Parts)
            JobParts.Add(new JobPartRow { ItemUid = p.ItemUid, ItemName = p.ItemName,
                                          Unit = p.Unit, Qty = p.Qty });
        _loadingJob = false;
        // Plans load after the flag is cleared, with the job's saved plan ids ticked.
        await LoadJobPlansAsync(j.PlanIds);
    }

    /// <summary>
    /// The part picker reports a stock pick: add it (or add one to its row).
    /// </summary>
    public Models.ItemsModel.ItemsMain PartToAdd
    {
        // Always null, so the picker bound to it falls back to empty after each pick.
        get => null;
        set
        {
            var item = TransportCommon.ToPick(value);
            if (item != null) AddPart(item);
            // Raised even when nothing was added, so the picker reads null back and can pick the
            // same item again.
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void AddPart(TransportPick item)
    {
        // A closed job's parts cannot change. Picking the same item twice gives one row with Qty
        // 2.
        if (item == null || !JobOpen) return;
        var existing = JobParts.FirstOrDefault(p => p.ItemUid == item.Id);
        if (existing != null) existing.Qty++;
        else JobParts.Add(new JobPartRow { ItemUid = item.Id, ItemName = item.Name,
                                           Unit = item.Extra, Qty = 1 });
    }

    [RelayCommand]
    private void RemovePart(JobPartRow r)
    {
        // Removal is likewise only allowed on an open job.
        if (r != null && JobOpen)
            JobParts.Remove(r);
    }

    private TransportJob FormJob()
    {
        // "14:30" gives the date at 14:30; text that does not parse leaves it at midnight.
        var when = JobDateIn.Date;
        if (TimeSpan.TryParse(JobTimeIn, out var ts))
            when = when.Add(ts);
        // Only ticked plans go in, and parts are turned into job parts through ToPart.
        return new TransportJob
        {
            Id = JobId,
            VehicleId = JobVehicle?.Id ?? "",
            DateIn = when,
            Odo = JobOdo,
            Hmr = JobHmr,
            Complaint = JobComplaint,
            WorkDone = JobWorkDone,
            PlanIds = JobPlans.Where(p => p.IsChecked).Select(p => p.Plan.Id).ToList(),
            Parts = JobParts.Select(p => p.ToPart()).ToList(),
            OutsideAmount = JobOutside,
            OutsidePaidFromId = JobOutsidePaidFrom?.Id ?? "",
            OutsideBillNo = JobOutsideBill
        };
    }

    [RelayCommand]
    private Task SaveJobAsync()
        => TransportCommon.Guard(async () =>
        {
            // A closed job can only change after ReopenJob.
            if (!JobOpen)
            {
                TransportCommon.Info("The job is closed: reopen it to change it.");
                return;
            }
            var j = FormJob();
            var error = await PelbeVanTransportMaintenance.SaveJobAsync(j);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            TransportCommon.Saved(j.JobNo + " saved");
            // JobId is read back from j after the save, so a new card takes whatever id the save
            // put on j.
            JobId = j.Id;
            await LoadAsync();
        });

    [RelayCommand]
    private Task CloseJobAsync()
        => TransportCommon.Guard(async () =>
        {
            // Save the form first, then close what was saved.
            var j = FormJob();
            // A failed save stops the close before anything is asked.
            var error = await PelbeVanTransportMaintenance.SaveJobAsync(j);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            JobId = j.Id;
            // Declining leaves the job saved but still open.
            if (!await TransportCommon.ConfirmAsync(
                   $"Close {j.JobNo} now? Parts come out of stock and the vouchers are posted on {JobVehicle?.VehicleNo}."))
                return;
            // The out-of-stock setting counts as false when no settings are loaded.
            error = await PelbeVanTransportMaintenance.CloseJobAsync(
                j.Id, DateTime.Now, TransportCommon.UserId, new DesktopTransportNumberSource(),
                Models.SettingsModel._PelbevanSet?.outofstock ?? false);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            TransportCommon.Saved(j.JobNo + " closed");
            await LoadAsync();
            // The closed job is reloaded into the form so JobOpen and the voucher text show its
            // new state.
            var closed = await PelbeVanTransportMaintenance.GetJobAsync(j.Id);
            if (closed != null) await EditJobAsync(closed);
        });

    [RelayCommand]
    private Task ReopenJobAsync()
        => TransportCommon.Guard(async () =>
        {
            // Only a saved job that is closed can be reopened.
            if (JobId == 0 || JobOpen) return;
            if (!await TransportCommon.ConfirmAsync(
                   "Reopen the job? Its vouchers are removed and the parts go back into stock."))
                return;
            var error = await PelbeVanTransportMaintenance.ReopenJobAsync(JobId);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            await LoadAsync();
            var reopened = await PelbeVanTransportMaintenance.GetJobAsync(JobId);
            // Reloaded so the form shows the job open again.
            if (reopened != null) await EditJobAsync(reopened);
        });

    // ---- Tyres -------------------------------------------------------------
    public ObservableCollection<TransportTyre> Tyres { get; } = new();

    [ObservableProperty] string _tyreSerial = "";
    [ObservableProperty] string _tyreBrand = "";
    [ObservableProperty] string _tyreSize = "";
    [ObservableProperty] double _tyreCost;
    [ObservableProperty] DateTime _tyreBought = DateTime.Today;
    [ObservableProperty] TransportVehicle _fitVehicle;
    [ObservableProperty] string _fitPosition = "";
    [ObservableProperty] double _fitOdo;
    [ObservableProperty] double _retreadCost;
    [ObservableProperty] string _tyreSummary = "";

    /// <summary>
    /// Counts go by the exact status strings; any other status is in no count.
    /// </summary>
    private async Task LoadTyresAsync()
    {
        var tyres = await PelbeVanTransportMaintenance.TyresAsync();
        Tyres.Clear();
        foreach (var t in tyres)
            Tyres.Add(t);
        TyreSummary = $"{tyres.Count(t => t.Status == "Fitted")} fitted · "
                    + $"{tyres.Count(t => t.Status == "Store")} in store · "
                    + $"{tyres.Count(t => t.Status == "Scrapped")} scrapped";
    }

    [RelayCommand]
    private Task AddTyreAsync()
        => TransportCommon.Guard(async () =>
        {
            var error = await PelbeVanTransportMaintenance.SaveTyreAsync(new TransportTyre
            {
                SerialNo = TyreSerial,
                Brand = TyreBrand,
                Size = TyreSize,
                Cost = TyreCost,
                BoughtDate = TyreBought
            });
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            // Brand, size and date stay, so a batch of like tyres can be entered quickly.
            TyreSerial = "";
            TyreCost = 0;
            await LoadTyresAsync();
        });

    [RelayCommand]
    private Task FitTyreAsync(TransportTyre t)
        => TransportCommon.Guard(async () =>
        {
            if (t == null) return;
            // No vehicle goes out as an empty id; FitTyreAsync reports it as an error.
            var error = await PelbeVanTransportMaintenance.FitTyreAsync(
                t.Id, FitVehicle?.Id ?? "", FitPosition, FitOdo, DateTime.Today);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            await LoadTyresAsync();
        });

    [RelayCommand]
    private Task RemoveTyreAsync(TransportTyre t) => TakeOffAsync(t, false);

    [RelayCommand]
    private Task ScrapTyreAsync(TransportTyre t) => TakeOffAsync(t, true);

    /// <summary>
    /// Shared by remove and scrap; only scrap asks for confirmation. FitOdo serves as the odometer
    /// at removal.
    /// </summary>
    private Task TakeOffAsync(TransportTyre t, bool scrap)
        => TransportCommon.Guard(async () =>
        {
            if (t == null) return;
            if (scrap && !await TransportCommon.ConfirmAsync("Scrap tyre " + t.SerialNo + "?"))
                return;
            var error = await PelbeVanTransportMaintenance.RemoveTyreAsync(
                t.Id, FitOdo, DateTime.Today, scrap);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            await LoadTyresAsync();
        });

    [RelayCommand]
    private Task RetreadTyreAsync(TransportTyre t)
        => TransportCommon.Guard(async () =>
        {
            if (t == null) return;
            // RetreadCost is taken as keyed and not cleared afterwards.
            var error = await PelbeVanTransportMaintenance.RetreadTyreAsync(t.Id, RetreadCost, DateTime.Today);
            if (error.Length > 0) { TransportCommon.Error(error); return; }
            await LoadTyresAsync();
        });
}
