/*
 * Drives a staff attendance screen around one shared StaffAttList. Construction starts a
 * background load in a fixed order: the staff list, then the attendance rows for the current
 * DefaultDate through ReloadData, then the active shifts. After that, any empty status is filled
 * with "Present". Commands mark, select, navigate, save and sync biometric data against that
 * shared object. After changes they call RefreshStats, which raises change notices so the
 * per-status counts are recomputed from staffAttModels. ReloadData runs one call at a time behind
 * a single-slot semaphore and toggles isStaffLoading so the view can show a busy state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Hrm;

public class Staff_AttendenceVM : ObservableObject
{
    /// <summary>
    /// Created on first read by the ActiveShifts getter, so readers never see null.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<
        ZendeRix.Models.ShiftModel
    > _activeShifts;
    private bool _isStaffLoading;
    /// <summary>
    /// Shared state that every command and count reads; the overloaded constructor replaces it only
    /// with a non-null argument.
    /// </summary>
    public StaffAttList tempStaffAttendence { get; set; } = new ZendeRix.Models.StaffAttList();

    /// <summary>
    /// Initial and maximum count of 1 lets only one ReloadData body run at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _reloadLock = new System.Threading.SemaphoreSlim(
        1,
        1
    );
    /// <summary>
    /// Shown during biometric sync and restored to this value when the sync ends.
    /// </summary>
    private string _loadingText = "Loading...";

    private string _staffSearch = "";

    public Staff_AttendenceVM()
    {
        // initialize does not await its work, so the constructor returns before any data has
        // loaded.
        initialize();
    }

    public Staff_AttendenceVM(StaffAttList staffAtt)
    {
        // A null argument keeps the default empty list created by the field initializer.
        if (staffAtt != null)
        {
            tempStaffAttendence = staffAtt;
        }
        initialize();
    }

    [JsonIgnore]
    public System.Collections.ObjectModel.ObservableCollection<ZendeRix.Models.ShiftModel> ActiveShifts
    {
        // Stores an empty collection on first read without raising a change notice.
        get => _activeShifts ?? (_activeShifts = new System.Collections.ObjectModel.ObservableCollection<ZendeRix.Models.ShiftModel>());
        set
        {
            _activeShifts = value;
            OnPropertyChanged(nameof(ActiveShifts));
        }
    }

    public async System.Threading.Tasks.Task LoadActiveShifts()
    {
        try
        {
            ActiveShifts = await PelbevanHRMHelper2.LoadShifts(true);
        }
        catch
        {
            ActiveShifts = new System.Collections.ObjectModel.ObservableCollection<ZendeRix.Models.ShiftModel>();
        }
    }

    [JsonIgnore]
    public bool enableEssl => SettingsModel._PelbevanSet.essl_enable;

    public bool isStaffLoading
    {
        get => _isStaffLoading;
        set
        {
            // The equality guard skips redundant notices when the flag is set to its current
            // value.
            if (_isStaffLoading == value)
                return;
            _isStaffLoading = value;
            OnPropertyChanged(nameof(isStaffLoading));
        }
    }

    public string LoadingText
    {
        get => _loadingText;
        set
        {
            if (_loadingText == value)
                return;
            _loadingText = value;
            OnPropertyChanged(nameof(LoadingText));
        }
    }

    /// <summary>
    /// These counts are computed on each read and raise no notice themselves, so code that changes
    /// statuses must call RefreshStats. Status text must match exactly, e.g. "Half Day" with a
    /// space but "WorkFromHome" without.
    /// </summary>
    public int TotalCount => tempStaffAttendence?.staffAttModels?.Count ?? 0;

    public int PresentCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "Present")
        ?? 0;

    public int HalfDayCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "Half Day")
        ?? 0;

    public int WorkFromHomeCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "WorkFromHome")
        ?? 0;

    public int AbsentCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "Absent")
        ?? 0;

    public int OffDayCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "Off Day")
        ?? 0;

    public int PublicHolidayCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => x.Status == "Public Holiday")
        ?? 0;

    /// <summary>
    /// Null or empty statuses count here; at start-up SetDefaultStatuses turns these into
    /// "Present".
    /// </summary>
    public int NotMarkedCount =>
        tempStaffAttendence
            ?.staffAttModels
            ?.Count(x => string.IsNullOrEmpty(x.Status))
        ?? 0;

    public void RefreshStats()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(HalfDayCount));
        OnPropertyChanged(nameof(WorkFromHomeCount));
        OnPropertyChanged(nameof(AbsentCount));
        OnPropertyChanged(nameof(OffDayCount));
        OnPropertyChanged(nameof(PublicHolidayCount));
        OnPropertyChanged(nameof(NotMarkedCount));
    }

    public string StaffSearch
    {
        get => _staffSearch;
        set
        {
            // With no equality check, every keystroke re-raises FilteredStaffList so the filter is
            // reapplied.
            _staffSearch = value;
            OnPropertyChanged(nameof(StaffSearch));
            OnPropertyChanged(nameof(FilteredStaffList));
        }
    }

    [JsonIgnore]
    public IEnumerable<ZendeRix.Models.HrmModel.StaffDb> FilteredStaffList
    {
        get
        {
            // Matches FullName or Job case-insensitively, e.g. "dev" matches Job "Developer"; both
            // branches sort by FullName and return a lazy query re-evaluated on each enumeration.
            if (!string.IsNullOrWhiteSpace(StaffSearch))
            {
                return tempStaffAttendence.staffList.Where(x =>
                    x.FullName.Contains(StaffSearch, System.StringComparison.OrdinalIgnoreCase)
                    || x.Job.Contains(StaffSearch, System.StringComparison.OrdinalIgnoreCase)
                )
                    .OrderBy(x => x.FullName);
            }
            return tempStaffAttendence.staffList.OrderBy(x => x.FullName);
        }
    }

    /// <summary>
    /// Each command property builds a new command instance every time it is read.
    /// </summary>
    [JsonIgnore]
    public System.Windows.Input.ICommand FilterStaffBtn =>
        new ZendeRix.Models.RelayCommand(FilterStaffFn);

    [JsonIgnore]
    public IAsyncCommand SaveBtn =>
        new ZendeRix.Models.RelayCommandAsync(obj => SaveFn(obj), null);

    [JsonIgnore]
    public IAsyncCommand SyncBiometricBtn =>
        new ZendeRix.Models.RelayCommandAsync(obj => SyncBiometricFn(obj), null);

    [JsonIgnore]
    public System.Windows.Input.ICommand DateChangedBtn =>
        new ZendeRix.Models.RelayCommand(DatachangedFn);

    [JsonIgnore]
    public System.Windows.Input.ICommand ViewLogsBtn =>
        new ZendeRix.Models.RelayCommand<ZendeRix.Models.StaffAttModel>(ViewLogsFn);

    [JsonIgnore]
    public System.Windows.Input.ICommand CheckBoxBtn =>
        new ZendeRix.Models.RelayCommand<ZendeRix.Models.StaffLeavesModel>(CheckBoxFn);

    /// <summary>
    /// Day navigation only moves DefaultDate; reloading rows for the new date is not done here.
    /// </summary>
    [JsonIgnore]
    public System.Windows.Input.ICommand PrevDayCmd => new ZendeRix.Models.RelayCommand(
            _ => NavigateDay(-1)
        );

    [JsonIgnore]
    public System.Windows.Input.ICommand NextDayCmd => new ZendeRix.Models.RelayCommand(
            _ => NavigateDay(1)
        );

    /// <summary>
    /// Applies to every staff entry, not only those visible through the search filter.
    /// </summary>
    [JsonIgnore]
    public ICommand SelectAllCmd => new RelayCommand(_ => SetAllAttend(true));

    [JsonIgnore]
    public ICommand DeselectAllCmd => new RelayCommand(_ => SetAllAttend(false));

    [JsonIgnore]
    public ICommand MarkAllPresentCmd => new RelayCommand(_ => MarkAll("Present"));

    [JsonIgnore]
    public ICommand MarkAllHalfDayCmd => new RelayCommand(_ => MarkAll("Half Day"));

    [JsonIgnore]
    public ICommand MarkAllOffDayCmd => new RelayCommand(_ => MarkAll("Off Day"));

    [JsonIgnore]
    public ICommand MarkAllWFHCmd => new RelayCommand(_ => MarkAll("WorkFromHome"));

    [JsonIgnore]
    public ICommand MarkAllAbsentCmd => new RelayCommand(_ => MarkAll("Absent"));

    [JsonIgnore]
    public ICommand MarkAllPublicHolCmd => new RelayCommand(_ => MarkAll("Public Holiday"));

    private void CheckBoxFn(ZendeRix.Models.StaffLeavesModel obj)
    {
        // Does nothing when no single staff record is set.
        tempStaffAttendence?.StaffSingle?.CheckLeaveMode(obj);
    }

    private void ViewLogsFn(ZendeRix.Models.StaffAttModel obj)
    {
            if (obj != null)
            {
                // Turning logs on also expands the row, but turning them off leaves IsExpanded
                // unchanged.
                obj.viewLogs = !obj.viewLogs;
                if (obj.viewLogs)
                {
                    obj.IsExpanded = true; // Auto-expand to show logs
                }
            }
        }

    private void DatachangedFn(object obj)
    {
            // The returned task is not awaited; ReloadData reports its own errors.
            ReloadData();
        }

    private async Task SaveFn(object obj)
    {
            // Exceptions from saving are not caught here; counts refresh only after a successful
            // save.
            await tempStaffAttendence.SaveAttendence();
            RefreshStats();
        }

    private async Task SyncBiometricFn(object obj)
    {
            try
            {
            // The callback replaces LoadingText with each progress message from the sync.
            LoadingText = "Initializing sync...";
            isStaffLoading = true;
            await PelbevanHRMHelper2.CheckBiometricData(tempStaffAttendence, text => 
                {
                    LoadingText = text;
                });
            RefreshStats();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Alert(ex.Message, "Sync Biometric", ZendeRix.Constants.MessageType.Error);
        }
        finally
        {
            // Runs on success and failure alike so the busy overlay is always cleared.
            LoadingText = "Loading...";
            isStaffLoading = false;
        }
        }

    private void FilterStaffFn(object obj)
    {
            ReloadData();
        }

    private void NavigateDay(int days)
    {
        // E.g. days = -1 on a Monday gives the Sunday before.
        tempStaffAttendence.DefaultDate = tempStaffAttendence.DefaultDate.AddDays(days);
    }

    private void SetAllAttend(bool attend)
    {
        foreach (var s in tempStaffAttendence.staffList)
            s.Attend = attend;
        // Attend lives on the staff entries, so only the filtered list is re-announced.
        OnPropertyChanged(nameof(FilteredStaffList));
    }

    private void MarkAll(string status)
    {
        if (tempStaffAttendence?.staffAttModels == null)
            return;
        // Overwrites every row's status, including ones already set, then recounts.
        foreach (var att in tempStaffAttendence.staffAttModels)
            att.Status = status;
        RefreshStats();
    }

    /// <summary>
    /// The loads run in order, and SetDefaultStatuses runs on staffAttModels after they finish.
    /// </summary>
    public void initialize()
    {
            // Fire-and-forget; InitializeAsync catches its own exceptions.
            _ = InitializeAsync();
        }

    private async Task InitializeAsync()
    {
        try
        {
            // Passing true also runs ReloadData, so attendance rows exist before
            // SetDefaultStatuses walks them.
            await LoadEmployeeList(true);
            await LoadActiveShifts();
            SetDefaultStatuses();
            RefreshStats();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Alert(ex.Message, "Staff Attendance", ZendeRix.Constants.MessageType.Error);
        }
    }

    private void SetDefaultStatuses()
    {
        if (tempStaffAttendence?.staffAttModels == null)
            return;

        foreach (var att in tempStaffAttendence.staffAttModels)
        {
            // Only missing statuses are defaulted; explicit ones are kept.
            if (string.IsNullOrEmpty(att.Status))
            {
                att.Status = "Present";
            }
        }
    }

    public async Task LoadEmployeeList(bool reload)
    {
            await tempStaffAttendence.LoadStaffList();
            if (tempStaffAttendence.staffList != null)
            {
            // All is used as a loop: returning true from each call makes it visit every entry.
            // Prediction uses today's date, not DefaultDate.
            tempStaffAttendence.staffList.All(x =>
                {
                    x.PredictAttendEnable(DateTime.Today);
                    return true;
                });
            }
            if (reload)
                await ReloadData();
        }

    public async Task ReloadData()
    {
        // A reload already in progress makes this call wait for it to finish, then reload.
        await _reloadLock.WaitAsync();

        isStaffLoading = true;
        try
        {
            await PelbevanHRMHelper2.LoadAttendenceEmployee(tempStaffAttendence);
            
            if (tempStaffAttendence.staffAttModels != null)
            {
                // ToList copies the sorted order before Clear empties the source. Clearing and
                // re-adding keeps the same collection instance, so bound views stay attached.
                var sorted = tempStaffAttendence.staffAttModels
                    .OrderBy(x => x.StaffName).ToList();
                
                tempStaffAttendence.staffAttModels.Clear();
                foreach (var item in sorted)
                    tempStaffAttendence.staffAttModels.Add(item);
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Alert(ex.Message, "Staff Attendance", ZendeRix.Constants.MessageType.Error);
        }
        finally
            {
                // Releasing in finally keeps a failed load from blocking later reloads; the
                // notices below fire whether or not loading succeeded.
                _reloadLock.Release();
                isStaffLoading = false;
            OnPropertyChanged(nameof(FilteredStaffList));
            RefreshStats();
        }
    }
}
