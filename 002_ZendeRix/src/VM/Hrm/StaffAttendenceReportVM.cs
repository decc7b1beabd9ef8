using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using System.Text.Json.Serialization;
using ZendeRix.VM.Hrm;
using StaffAttReportList = ZendeRix.Models.StaffAttReportList;
using IAsyncCommand = ZendeRix.Models.IAsyncCommand;
using RelayCommandAsync = ZendeRix.Models.RelayCommandAsync;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Hrm;

/// <summary>
/// Calendar-grid attendance report view-model
/// </summary>
public class StaffAttendenceReportVM : Models.StaffAttReportList
{
    #region Date-group properties / commands

    /// <summary>
    /// Cached projection of the current filtered list grouped by calendar day,
    /// rebuilt by <see cref="RebuildDateGroups"/> whenever the underlying data or the
    /// status filter changes.
    /// </summary>
    public ObservableCollection<StaffAttendanceDateGroupVM> DateGroups { get; } = new();
    public ObservableCollection<ChartDateHeaderVM>          ChartDateHeaders { get; } = new();
    public ObservableCollection<ChartStaffRowVM>             ChartStaffRows   { get; } = new();

    public StaffAttendenceReportVM()
    {
        // The staff list loads in the background; the constructor returns before that load
        // finishes.
        _ = loading();
    }

    private async Task loading() => await SearchAtt.StaffListLoad();

    #endregion

    #region Report Stats

    /// <summary>
    /// These counts cover every loaded row and ignore FilterStatus. Status text must match exactly,
    /// with case.
    /// </summary>
    public int ReportTotal       => staffAttModels?.Count ?? 0;
    public int ReportPresent     => staffAttModels?.Count(x => x.Status == "Present") ?? 0;
    public int ReportHalfDay     => staffAttModels?.Count(x => x.Status == "Half Day") ?? 0;
    public int ReportWorkFromHome => staffAttModels?.Count(x => x.Status == "WorkFromHome") ?? 0;
    public int ReportAbsent      => staffAttModels?.Count(x => x.Status == "Absent") ?? 0;
    public int ReportPublicHol   => staffAttModels?.Count(x => x.Status == "Public Holiday") ?? 0;
    /// <summary>
    /// A null status and an empty status both count as not marked.
    /// </summary>
    public int ReportNotMarked   => staffAttModels?.Count(x => string.IsNullOrEmpty(x.Status)) ?? 0;

    #endregion

    #region Filter state

    /// <summary>
    /// Null or empty means no filter. The setter rebuilds both views even when the value is
    /// unchanged.
    /// </summary>
    private string _filterStatus;
    public string FilterStatus
    {
        get => _filterStatus;
        set
        {
            _filterStatus = value;
            OnPropertyChanged(nameof(FilterStatus));
            OnPropertyChanged(nameof(GroupedByDate));
            RebuildDateGroups();
            RebuildChartView();
        }
    }

    /// <summary>
    /// Returns the current attendance list narrowed by <see cref="FilterStatus"/>
    /// ("Not Marked" selects rows with an empty status), grouped by calendar day.
    /// </summary>
    private IEnumerable<System.Linq.IGrouping<DateTime, Models.StaffAttModel>> GetFilteredGroupedByDate()
    {
        var a = staffAttModels ?? Enumerable.Empty<Models.StaffAttModel>();
        if (!string.IsNullOrEmpty(FilterStatus)) {
            // "Not Marked" is not a stored status. It selects rows whose status is null or empty.
            a = FilterStatus == "Not Marked"
                ? a.Where(x => string.IsNullOrEmpty(x.Status))
                : a.Where(x => x.Status == FilterStatus);
        }
        // Group on the calendar day only, so punches at different times of the same day
        // land in one shared group.
        return a.OrderBy(x => x.Datefrm.Date).GroupBy(x => x.Datefrm.Date);
    }

    /// <summary>
    /// <see cref="FilterStatus"/>-narrowed attendance rows bucketed by calendar day.
    /// </summary>
    public IEnumerable<System.Linq.IGrouping<DateTime, Models.StaffAttModel>> GroupedByDate => GetFilteredGroupedByDate();

    /// <summary>
    /// Projects <see cref="GroupedByDate"/> into <see cref="DateGroups"/> wrapped in
    /// <see cref="StaffAttendanceDateGroupVM"/>.
    /// </summary>
    private void RebuildDateGroups()
    {
        // Each old group is disposed before the collection drops it.
        foreach (var g in DateGroups) g.Dispose();
        DateGroups.Clear();
        foreach (var group in GetFilteredGroupedByDate())
            DateGroups.Add(new StaffAttendanceDateGroupVM(group.Key, group.ToList()));
        OnPropertyChanged(nameof(DateGroups));
    }

    #endregion

    #region Chart view

    private bool _isChartView;

    public bool IsChartView {
        get => _isChartView;
        set {
            // Switching views does not rebuild the chart. RebuildChartView runs only from
            // FilterStatus and RefreshReportStats.
            if (_isChartView == value) return;
            _isChartView = value;
            OnPropertyChanged(nameof(IsChartView));
        }
    }

    private void RebuildChartView()
    {
        ChartDateHeaders.Clear();
        ChartStaffRows.Clear();

        var rows = staffAttModels ?? new ObservableCollection<Models.StaffAttModel>();

        // Date header range: the selected From/To range, otherwise the
        // minimum/maximum dates of the loaded rows.
        var dateFrom = DateTime.Today;
        var dateTo   = DateTime.Today;
        // When SearchAtt is set, its range always wins. The minimum and maximum of the rows are
        // used only when SearchAtt is null.
        if (SearchAtt != null) {
            dateFrom = SearchAtt.DateFrom.Date;
            dateTo   = SearchAtt.DateTo.Date;
        } else if (rows.Count > 0) {
            dateFrom = rows.Min(x => x.Datefrm.Date);
            dateTo   = rows.Max(x => x.Datefrm.Date);
        }

        // A reversed From/To range is swapped, so the header range is never empty.
        if (dateFrom > dateTo)
        {
            var swap = dateFrom;
            dateFrom = dateTo;
            dateTo   = swap;
        }

        // Both ends are included, so 1 to 3 June gives three headers and equal dates give one.
        for (var d = dateFrom; d <= dateTo; d = d.AddDays(1))
            ChartDateHeaders.Add(new ChartDateHeaderVM { Date = d });

        // Matrix rows are one per employee with a staff id and working hours enabled.
        var populationStaff = SearchAtt?.EmployeeList?
            .Where(x => !string.IsNullOrEmpty(x.id_staff_reg)
                        && (x.HRMmore?.WorkingX?.Enable ?? false))
            .ToList();
        // Returning here leaves the headers without per-date stats and raises no change
        // notification for the chart totals or title.
        if (populationStaff == null || populationStaff.Count == 0) return;

        // LeaveCalc() reads its attendance from PelbevanPref._staffAttendenceList.
        var prefHelpers = new Models.StaffAttList {
            DefaultAttendence = new ObservableCollection<Models.StaffAttModel>(rows)
        };

        foreach (var staff in populationStaff.OrderBy(x => x.FirstName))
        {
            // An explicit staff selection (other than 'All') shows only that staff member's row.
            if (!string.IsNullOrEmpty(SearchAtt?.StaffId) &&
                SearchAtt.StaffId != "All" &&
                !string.Equals(staff.id_staff_reg, SearchAtt.StaffId, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // This is set before every LeaveCalc call, so each call sees this report's rows.
            Models.Sealed.PelbevanPref._staffAttendenceList = prefHelpers;

            // Cells look up AttendanceDayMap by header date. A date missing from the map leaves
            // that cell's status and code empty.
            staff.StartDate = dateFrom;
            staff.EndDate = dateTo;
            staff.LeaveCalc();

            // When a status filter is active this row is dropped entirely if it doesn't
            // contain at least one day matching that status.
            if (!string.IsNullOrEmpty(FilterStatus))
            {
                var hasMatch = false;
                foreach (var kv in staff.AttendanceDayMap) {
                    var cellCode = kv.Value;
                    // Filter labels differ from map codes: "Half Day" is HalfDay, "Public Holiday"
                    // is Holiday, "Not Marked" is Unclassified.
                    if (FilterStatus == "Present" && (cellCode == "Present" || cellCode == "Processed")) { hasMatch = true; break; }
                    if (FilterStatus == "Half Day" && cellCode == "HalfDay") { hasMatch = true; break; }
                    if (FilterStatus == "WorkFromHome" && cellCode == "WorkFromHome") { hasMatch = true; break; }
                    if (FilterStatus == "Public Holiday" && cellCode == "Holiday") { hasMatch = true; break; }
                    if (FilterStatus == "Not Marked" && cellCode == "Unclassified") { hasMatch = true; break; }
                    // 'Absent' covers real leave codes too.
                    if (FilterStatus == "Absent" && cellCode != "Present" && cellCode != "HalfDay"
                        && cellCode != "Holiday" && cellCode != "Weekend" && cellCode != "Unclassified"
                        && cellCode != "WorkFromHome" && cellCode != "Processed") { hasMatch = true; break; }
                }
                if (!hasMatch) continue;
            }

            var staffRow = new ChartStaffRowVM {
                StaffId     = staff.id_staff_reg ?? "",
                StaffName   = staff.FirstName ?? "",
                Designation  = staff.Job ?? ""
            };

            foreach (var h in ChartDateHeaders)
            {
                // Per-staff/per-date status comes from the staff member's AttendanceDayMap.
                var status = "";
                // When TryGetValue fails, aggregateState stays null. The code switch below then
                // leaves the code empty.
                if (staff.AttendanceDayMap.TryGetValue(h.Date, out var aggregateState))
                {
                    if (aggregateState == "Present" || aggregateState == "Processed") {
                        status = "Present";
                    } else if (aggregateState == "HalfDay") {
                        status = "Half Day";
                    } else if (aggregateState == "WorkFromHome") {
                        status = "WorkFromHome";
                    } else if (aggregateState == "Holiday") {
                        status = "Public Holiday";
                    } else if (aggregateState == "Weekend") {
                        status = "Weekend";
                    } else if (aggregateState == "Unclassified") {
                        status = "Absent";
                    } else {
                        // Any other state (leave modes etc.) shows as absent.
                        status = "Absent";
                    }
                }

                // Only the first row for this staff member and day is used. A row matches on
                // either id_staff_reg or id. Overtime and late minutes from later rows for that
                // day are not read.
                var punch = rows.FirstOrDefault(x =>
                    (string.Equals(x.StaffId, staff.id_staff_reg, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(x.StaffId, staff.id, StringComparison.OrdinalIgnoreCase))
                    && x.Datefrm.Date == h.Date);

                var ot = 0d;
                if (punch != null)
                {
                    ot = punch.OvertimeHours;

                    // The status is still empty here only when the date was missing from the day
                    // map.
                    if (string.IsNullOrEmpty(status) && punch.Status == "Absent")
                        status = "Absent";

                    staffRow.LateMinutes += punch.LateMinutes;

                }

                // Code letter used for totals and pill colour.
                var code = "";
                var leaveMode = "";
                if (aggregateState != null)
                {
                    switch (aggregateState)
                    {
                        case "Present":
                        // "Processed" gets the same P code as Present, so it counts toward
                        // PresentTotal and the rates.
                        case "Processed":
                            code = "P"; break;
                        case "HalfDay":
                            code = "HD"; break;
                        case "WorkFromHome":
                            code = "WFH"; break;
                        case "Holiday":
                            // Public Holiday only. Weekend gets its own Code='WO' below.
                            code = "H"; break;
                        case "Weekend":
                            code = "WO"; break;
                        case "Unclassified":
                            // Neither present nor leave on record: a real absence for a past
                            // date, but nothing worth printing for a future one.
                            code = h.Date >= DateTime.Today ? "" : "A";
                            break;
                        default:
                            // Raw leave-mode names ("Annual Leave"/"Medical Leave", ...) render as the
                            // generic leave pill; the specific mode stays in this cell's LeaveMode.
                            if (aggregateState.Equals("Loss of Pay", StringComparison.OrdinalIgnoreCase)
                                || aggregateState.Equals("Not Informed", StringComparison.OrdinalIgnoreCase))
                                code = "A";
                            else
                            {
                                // Every other state counts toward LeaveTotal, except Loss of Pay
                                // and Not Informed, which count as absent.
                                code = "L";
                                leaveMode = aggregateState;
                            }
                            break;
                    }
                
                }

                staffRow.Cells.Add(new ChartDayCellVM {
                    Date         = h.Date,
                    Status       = status ?? "",
                    OvertimeHours = ot,
                    Code         = code,
                    LeaveMode    = leaveMode
                });
            }

            // Work from home counts as present in the totals and in both rates.
            staffRow.PresentTotal = staffRow.Cells.Count(c => c.Code == "P" || c.Code == "WFH");
            staffRow.AbsentTotal  = staffRow.Cells.Count(c => c.Code == "A");
            staffRow.LeaveTotal   = staffRow.Cells.Count(c => c.Code == "L");
            staffRow.HalfDayTotal = staffRow.Cells.Count(c => c.Code == "HD");
            // Hours are summed, then converted, e.g. 1.25 h + 0.5 h = 1.75 h → 105 minutes.
            staffRow.OtMinutes    = (int)Math.Round(staffRow.Cells.Sum(c => c.OvertimeHours) * 60);

            // Cells with an empty code still count as working days here, unlike the per-date
            // columns. Example: 20 cells with 2 WO and 1 H give 17 days. With 12 P, 2 WFH and 2
            // HD, (14 + 2×0.5)×100/17 = 88.2 → 88.
            var days = staffRow.Cells.Count(c => c.Code != "WO" && c.Code != "H");
            // Math.Round rounds halves to even, so a rate of 62.5 shows as 62.
            staffRow.RatePct = days > 0
                ? Math.Round(((staffRow.PresentTotal + staffRow.HalfDayTotal * 0.5) * 100.0) / days)
                : 0;

            ChartStaffRows.Add(staffRow);
        }

        // Per-date stats and totals for every staff member, broadcast
        // across each header's own column.
        for (int i = 0; i < ChartDateHeaders.Count; i++)
        {
            // Every row gets one cell per header, in header order. So Cells[i] is header i's date.
            var cellsAtI = ChartStaffRows.Where(r => i < r.Cells.Count).Select(r => r.Cells[i]).ToList();
            var daysAtI  = cellsAtI.Where(c => c.Code != "WO" && c.Code != "H" && !string.IsNullOrEmpty(c.Code)).ToList();

            var headerCol = ChartDateHeaders[i];
            // A column with no staff rows is never marked off.
            headerCol.IsOff          = cellsAtI.Count > 0 && cellsAtI.All(c => c.Code == "WO" || c.Code == "H");
            headerCol.HasData        = daysAtI.Count > 0;
            // Example: 3 P, 1 HD and 1 A in a column give (3 + 0.5)×100/5 = 70.
            headerCol.PresentPct = daysAtI.Count > 0
                ? Math.Round(daysAtI.Sum(c => c.Code == "P" || c.Code == "WFH" ? 1.0 : (c.Code == "HD" ? 0.5 : 0)) * 100.0 / daysAtI.Count)
                : 0;
        }

        // The header properties above were set in place, so re-add the headers
        // to let bound views pick up the new values.
        var chartHeadersSnapshot = ChartDateHeaders.ToList();
        ChartDateHeaders.Clear();
        foreach (var h in chartHeadersSnapshot) ChartDateHeaders.Add(h);

        OnPropertyChanged(nameof(ChartTotalStaff));
        OnPropertyChanged(nameof(ChartTeamAverage));
        OnPropertyChanged(nameof(ChartTitle));
    }

    public int ChartTotalStaff => ChartStaffRows.Count;

    /// <summary>Average attendance rate across the currently listed staff.</summary>
    public string ChartTeamAverage => ChartStaffRows.Count > 0 ? $"{ChartStaffRows.Average(r => r.RatePct):0}%" : "0%";

    /// <summary>Period title for the matrix header, taken from the selected From/To range.</summary>
    public string ChartTitle
    {
        get
        {
            if (SearchAtt == null) return "Daily Attendance Distribution";
            var from = SearchAtt.DateFrom.Date;
            var to   = SearchAtt.DateTo.Date;
            // A range inside one month shows as the month name. Otherwise both dates are shown.
            // Both use the current culture.
            var range = from.Year == to.Year && from.Month == to.Month
                ? from.ToString("MMMM yyyy")
                : $"{from:dd MMM yyyy} – {to:dd MMM yyyy}";
            return $"Daily Attendance Distribution — {range}";
        }
    }

    #endregion

    /// <summary>
    /// Public refresh point: raises change notifications for the report data and stats
    /// and rebuilds the date-group and chart views.
    /// </summary>
    public void RefreshReportStats()
    {
        // Notifications go out first, then both views are rebuilt from the current staffAttModels.
        OnPropertyChanged(nameof(staffAttModels));
        OnPropertyChanged(nameof(GroupedByDate));
        OnPropertyChanged(nameof(ReportTotal));
        OnPropertyChanged(nameof(ReportPresent));
        OnPropertyChanged(nameof(ReportHalfDay));
        OnPropertyChanged(nameof(ReportWorkFromHome));
        OnPropertyChanged(nameof(ReportAbsent));
        OnPropertyChanged(nameof(ReportPublicHol));
        OnPropertyChanged(nameof(ReportNotMarked));
        RebuildDateGroups();
        RebuildChartView();
    }

    #region Bulk selection / delete

    private bool _selectAllRows;

    /// <summary>
    /// Header-checkbox binding target. Setting it pushes the value straight down onto
    /// every row currently displayed (i.e. the active status filter, if any).
    /// </summary>
    public bool SelectAllRows
    {
        get => _selectAllRows;
        set
        {
            // Setting the same value does nothing. If it is already false, rows keep their own
            // checks.
            if (_selectAllRows == value) return;
            _selectAllRows = value;
            // Only rows passing the current filter are changed. Hidden rows keep their IsSelect
            // value.
            foreach (var row in GetCurrentRows())
                row.IsSelect = value;
            OnPropertyChanged(nameof(SelectAllRows));
        }
    }

    /// <summary>
    /// This filter must stay the same as the one in GetFilteredGroupedByDate. Otherwise check-all
    /// and the list would cover different rows.
    /// </summary>
    private IEnumerable<Models.StaffAttModel> GetCurrentRows()
    {
        var rows = staffAttModels ?? Enumerable.Empty<Models.StaffAttModel>();
        if (!string.IsNullOrEmpty(FilterStatus))
            rows = FilterStatus == "Not Marked"
                ? rows.Where(x => string.IsNullOrEmpty(x.Status))
                : rows.Where(x => x.Status == FilterStatus);
        return rows;
    }

    /// <summary>
    /// Clears the filter and selection, reloads the attendance report and refreshes the views.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Models.IAsyncCommand SearchBtn => new Models.RelayCommandAsync(async _ => {
        // Clearing the filter rebuilds the views on the old data. The reload and refresh after it
        // rebuild them again on the new data.
        FilterStatus = null;
        SelectAllRows = false;
        await ZendeRix.cs.PelbevanHRMHelper2.LoadAttendenceReport(this);
        RefreshReportStats();
    });

    /// <summary>
    /// Sets <see cref="FilterStatus"/> to the given status; passing the current
    /// status again clears it back to the unfiltered report.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Input.ICommand FilterCmd => new Models.RelayCommand<string>(s => {
        // Choosing the active status again clears the filter.
        FilterStatus = FilterStatus == s ? null : s;
        SelectAllRows = false; // row set just changed out from under the header's check-all marker.
    });

    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand EditBtn => new Models.RelayCommand<Models.StaffAttList>(EditClick);

    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand DeleteBtn => new Models.RelayCommand<Models.StaffAttList>(DeleteClick);

    /// <summary>Per-row Delete control binds here; rows are matched by
    /// <see cref="Models.StaffAttModel.idx"/> and staff id.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand DeleteSingleBtn => new Models.RelayCommand<Models.StaffAttModel>(DeleteSingleClick);

    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand DeleteSelectedBtn => new Models.RelayCommand(DeleteSelectedClick, (Func<object, bool>?)null);

    /// <summary>
    /// Header-toolbar "Delete" button: removes every row shown under the current filter whose
    /// <see cref="Models.StaffAttModel.IsSelect"/> is checked in a single DELETE keyed on idx and staff id.
    /// </summary>
    private async void DeleteSelectedClick(object? obj)
    {
        try
        {
            // Selection is read from the rows the current filter shows, as check-all sets it. A row
            // checked before a filter change and now hidden is not deleted.
            var selectedRows = GetCurrentRows().Where(x => x.IsSelect).ToList();
            if (selectedRows.Count == 0) {
                MessageBox2.GetService().ShowN("Select at least one attendance record.", "", 2);
                return;
            }

            var confirm = await MessageBox2.GetService().ShowMD(
                $"Are you sure you want to delete {selectedRows.Count} selected record(s)?",
                "Delete Selected", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
            if (confirm != Constants.MessageBoxResult.Yes) return;

            // Each selected row adds one OR term that must match both idx and staff_id. So a row
            // is removed only when both keys match.
            var keysetDisjuncts = selectedRows.Select(x => $"(`idx` = '{PelbeVanDb.MEs(x.idx)}' AND `staff_id` = '{PelbeVanDb.MEs(x.StaffId ?? "")}')");
            var delQuery = "DELETE FROM `staff_attendance` WHERE " + string.Join(" OR ", keysetDisjuncts);
            // The report is reloaded whether or not the delete reports success. Only the success
            // message depends on the result.
            if (await PelbeVanDb.MySQLWorkAsync(delQuery))
                await MessageBox2.GetService().ShowMD("Selected records deleted successfully", "Delete Selected",
                    Constants.MessageBoxButton.OK, Constants.MessageBoxImage.Asterisk);

            SelectAllRows = false;
            await ZendeRix.cs.PelbevanHRMHelper2.LoadAttendenceReport(this);
            RefreshReportStats();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "");
        }
    }

    private async void DeleteSingleClick(Models.StaffAttModel? obj)
    {
        try
        {
            if (obj == null) return;

            var res = await MessageBox2.GetService()
                .ShowMD("Are you sure you want to delete this record?", "Delete Record", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
            if (res == Constants.MessageBoxResult.Yes) {
                var query = $"DELETE FROM `staff_attendance` WHERE `idx` = '{PelbeVanDb.MEs(obj.idx)}' AND `staff_id` = '{PelbeVanDb.MEs(obj.StaffId ?? "")}'";
                if (await PelbeVanDb.MySQLWorkAsync(query))
                    await MessageBox2.GetService().ShowMD("Record Deleted Successfully", "Delete Record",
                        Constants.MessageBoxButton.OK, Constants.MessageBoxImage.Asterisk);

                // The report is reloaded after every confirmed delete, whether it succeeded or
                // not.
                await ZendeRix.cs.PelbevanHRMHelper2.LoadAttendenceReport(this);
                RefreshReportStats();
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "");
        }
    }

    /// <summary>
    /// Copies the record's attendance rows and opens it on the employee attendance tab.
    /// </summary>
    private void EditClick(Models.StaffAttList? obj)
    {
        if (obj == null) return;

        // staffAttModels is emptied and rebuilt from AttendenceList before the tab opens. This
        // happens even when no tab opens below.
        obj.staffAttModels.Clear();
        using (var enumerator = obj.AttendenceList.GetEnumerator())
        {
            while (enumerator.MoveNext())
                obj.staffAttModels.Add(enumerator.Current.ShallowCopy());
        }

        // Without an EmployeeAttendance menu entry, nothing opens. The null-forgiving accesses
        // assume runtime, Menu and Data are set.
        if (!Models.Sealed.PelbevanPref._runtime!.Menu!.Data!.Any(x => x.Uri == Constants.MenuUri.EmployeeAttendance)) return;

        var attn = Models.Sealed.PelbevanPref._runtime!.Menu!.Data!
            .First(x => x.Uri == Constants.MenuUri.EmployeeAttendance);
        PelbeVanMainHelper2.GetService().OpenAttendaceTab(attn, obj);
    }

    /// <summary>
    /// Prompts for confirmation, then deletes the attendance record and reloads the report.
    /// </summary>
    private async void DeleteClick(Models.StaffAttList? obj)
    {
        try
        {
            if (obj == null) return;

            var res = await MessageBox2
                .GetService().ShowMD("Are you sure you want to delete this Record?", "Delete Attendance List", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
            if (res == Constants.MessageBoxResult.Yes) {
                await DeleteAttendence(obj);
                await ZendeRix.cs.PelbevanHRMHelper2.LoadAttendenceReport(this);
                RefreshReportStats();
            }
        }  
        catch (Exception ex) {
            MessageBox2.GetService().Debug(ex.Message, "");
        }
    }

    #endregion




}
