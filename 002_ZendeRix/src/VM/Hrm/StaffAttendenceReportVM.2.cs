/*
 * Builds the staff attendance report from the records in staffAttModels: per-status counts, a
 * status filter, a table grouped by date, and a chart with one row per staff member and one cell
 * per day. Loading goes through PelbevanHRMHelper2.LoadAttendenceReport. RefreshReportStats then
 * raises change notifications for the counts and rebuilds DateGroups and the chart rows. Setting
 * FilterStatus also rebuilds both views, while the counters always count the whole unfiltered
 * list. Each delete command asks the user to confirm, runs a DELETE on staff_attendance, then
 * reloads and refreshes in that order, and EditClick copies records into a list and opens the
 * attendance tab.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using ZendeRix.VM.Hrm;
using System.Windows.Input;
using StaffAttReportList = ZendeRix.Models.StaffAttReportList;
using IAsyncCommand = ZendeRix.Models.IAsyncCommand;
using RelayCommandAsync = ZendeRix.Models.RelayCommandAsync;

namespace ZendeRix.VM.Hrm
{
    public class StaffAttendenceReportVM : StaffAttReportList
    {
        public StaffAttendenceReportVM() 
        {
            // Starts the staff list load and returns without waiting for it, so EmployeeList may
            // still be filling when the view first reads this object.
            loading();
        }

        private async Task loading()
        {
            await SearchAtt.StaffListLoad();
        }

        /// <summary>
        /// The counters read the full staffAttModels list and ignore FilterStatus, returning 0 when
        /// the list is null. Status text must match exactly: "Half Day" has a space but
        /// "WorkFromHome" has none.
        /// </summary>
        public int ReportTotal => staffAttModels?.Count ?? 0;
        public int ReportPresent => staffAttModels?.Count(x => x.Status == "Present") ?? 0;
        public int ReportHalfDay => staffAttModels?.Count(x => x.Status == "Half Day") ?? 0;
        public int ReportWorkFromHome => staffAttModels?.Count(x => x.Status == "WorkFromHome") ?? 0;
        public int ReportAbsent => staffAttModels?.Count(x => x.Status == "Absent") ?? 0;
        public int ReportPublicHol => staffAttModels?.Count(x => x.Status == "Public Holiday") ?? 0;
        /// <summary>
        /// A null or empty Status counts here and in no other counter, so a record with Status ""
        /// adds one to ReportTotal and one to ReportNotMarked.
        /// </summary>
        public int ReportNotMarked => staffAttModels?.Count(x => string.IsNullOrEmpty(x.Status)) ?? 0;

        private string _filterStatus;
        public string FilterStatus
        {
            get => _filterStatus;
            // The setter has no equality check, so assigning the current value again still
            // rebuilds the table groups and the chart. Null or empty means no filter.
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
        /// "Not Marked" selects records whose Status is null or empty, and any other value must
        /// equal Status exactly. Records are grouped by the calendar date of Datefrm in ascending
        /// order, so entries at 09:00 and 17:00 on one day share a group.
        /// </summary>
        private IEnumerable<IGrouping<DateTime, StaffAttModel>> GetFilteredGroupedByDate()
        {
            var data = staffAttModels ?? Enumerable.Empty<StaffAttModel>();
            if (!string.IsNullOrEmpty(FilterStatus))
            {
                data = FilterStatus == "Not Marked"
                    ? data.Where(x => string.IsNullOrEmpty(x.Status))
                    : data.Where(x => x.Status == FilterStatus);
            }
            return data.OrderBy(x => x.Datefrm.Date).GroupBy(x => x.Datefrm.Date);
        }

        /// <summary>
        /// The query runs again on every read, so raising PropertyChanged for this name makes
        /// bindings recompute the groups.
        /// </summary>
        public IEnumerable<IGrouping<DateTime, StaffAttModel>> GroupedByDate => GetFilteredGroupedByDate();

        // ---- Custom date-grouped structure for table ----
        public ObservableCollection<StaffAttendanceDateGroupVM> DateGroups { get; } = new();

        /// <summary>
        /// Old groups are disposed before the clear. Each new group receives its own list built
        /// with ToList rather than the lazy grouping.
        /// </summary>
        private void RebuildDateGroups()
        {
            foreach (var old in DateGroups)
                old.Dispose();
            DateGroups.Clear();
            foreach (var g in GetFilteredGroupedByDate())
            {
                var items = g.ToList();
                DateGroups.Add(new StaffAttendanceDateGroupVM(g.Key, items));
            }
            OnPropertyChanged(nameof(DateGroups));
        }

        // ---- Chart view (one row per staff × one cell per day) ----
        private bool _isChartView;

        public bool IsChartView
        {
            get => _isChartView;
            set
            {
                if (_isChartView == value) return;
                _isChartView = value;
                OnPropertyChanged(nameof(IsChartView));
            }
        }

        public ObservableCollection<ChartDateHeaderVM> ChartDateHeaders { get; } = new();
        public ObservableCollection<ChartStaffRowVM> ChartStaffRows { get; } = new();

        private void RebuildChartView()
        {
            ChartDateHeaders.Clear();
            ChartStaffRows.Clear();
            var daily = staffAttModels ?? new ObservableCollection<StaffAttModel>();

            // Date range: from search (From/To), otherwise from the loaded data
            DateTime minDate = DateTime.Today;
            DateTime maxDate = DateTime.Today;
            // A non-null SearchAtt sets the range from DateFrom and DateTo even if records fall
            // outside it. The loaded data sets the range only when SearchAtt is null. With
            // neither, the chart has one column for today.
            if (SearchAtt != null)
            {
                minDate = SearchAtt.DateFrom.Date;
                maxDate = SearchAtt.DateTo.Date;
            }
            else if (daily.Count > 0)
            {
                minDate = daily.Min(x => x.Datefrm.Date);
                maxDate = daily.Max(x => x.Datefrm.Date);
            }
            // Reversed search dates are swapped, so From on day 10 and To on day 5 give the range
            // day 5 to day 10, which is six headers.
            if (minDate > maxDate)
            {
                var t = minDate;
                minDate = maxDate;
                maxDate = t;
            }

            // Fill chart header with every day in the range
            for (var d = minDate; d <= maxDate; d = d.AddDays(1))
                ChartDateHeaders.Add(new ChartDateHeaderVM { Date = d });

            // Only staff with a non-empty id_staff_reg and WorkingX enabled can get a row. If
            // there are none, or SearchAtt is null, the method stops after the headers and
            // ChartStaffRows stays empty.
            var staffList = SearchAtt?.EmployeeList?.Where(x => !string.IsNullOrEmpty(x.id_staff_reg) && x.HRMmore?.WorkingX?.Enable == true).ToList();
            if (staffList == null || staffList.Count == 0) return;

            // The daily records are wrapped in a new StaffAttList on each rebuild and handed to
            // each staff member's calculation through the shared PelbevanPref field below.
            var reportData = new StaffAttList { DefaultAttendence = new ObservableCollection<StaffAttModel>(daily) };

            foreach (var staff in staffList.OrderBy(x => x.FirstName))
            {
                // An empty StaffId or "All" keeps every staff member. Any other value keeps only
                // the staff whose id_staff_reg matches it, ignoring case.
                if (!string.IsNullOrEmpty(SearchAtt?.StaffId) && SearchAtt.StaffId != "All" && !string.Equals(staff.id_staff_reg, SearchAtt.StaffId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The shared list, StartDate and EndDate are set before LeaveCalc, and
                // AttendanceDayMap is read only after it, so these steps must stay in this order.
                PelbevanPref._staffAttendenceList = reportData;
                staff.StartDate = minDate;
                staff.EndDate = maxDate;
                staff.LeaveCalc();

                // The filter label is mapped to the day-code spelling: "Half Day" to "HalfDay",
                // "Public Holiday" to "Holiday", "Not Marked" to "Unclassified". A staff member is
                // kept if any single day matches. "Absent" matches only codes outside the six
                // known ones, so a roster of only Weekend and Unclassified days is dropped under
                // that filter.
                if (!string.IsNullOrEmpty(FilterStatus))
                {
                    bool rosterMatch = false;
                    foreach (var kv in staff.AttendanceDayMap)
                    {
                        var code = kv.Value;
                        if (FilterStatus == "Present" && code == "Present") { rosterMatch = true; break; }
                        if (FilterStatus == "Half Day" && code == "HalfDay") { rosterMatch = true; break; }
                        if (FilterStatus == "WorkFromHome" && code == "WorkFromHome") { rosterMatch = true; break; }
                        if (FilterStatus == "Public Holiday" && code == "Holiday") { rosterMatch = true; break; }
                        if (FilterStatus == "Not Marked" && code == "Unclassified") { rosterMatch = true; break; }
                        if (FilterStatus == "Absent" && code != "Present" && code != "HalfDay" && code != "Holiday" && code != "Weekend" && code != "Unclassified" && code != "WorkFromHome")
                        {
                            rosterMatch = true;
                            break;
                        }
                    }
                    if (!rosterMatch) continue;
                }

                // Null id, name or job become empty strings so the row always has text to bind.
                var row = new ChartStaffRowVM { StaffId = staff.id_staff_reg ?? "", StaffName = staff.FirstName ?? "", Designation = staff.Job ?? "" };
                foreach (var h in ChartDateHeaders)
                {
                    string status = "";
                    double ot = 0;
                    // A day with no map entry keeps an empty status. Both "Unclassified" and
                    // unknown codes show as "Absent" in the cell, although the roster filter above
                    // treats "Unclassified" as Not Marked.
                    if (staff.AttendanceDayMap.TryGetValue(h.Date, out var code))
                    {
                        if (code == "Present") status = "Present";
                        else if (code == "HalfDay") status = "Half Day";
                        else if (code == "WorkFromHome") status = "WorkFromHome";
                        else if (code == "Holiday") status = "Public Holiday";
                        else if (code == "Weekend") status = "Weekend";
                        else if (code == "Unclassified") status = "Absent";
                        else
                            status = "Absent";
                    }
                    // A record matches when its StaffId equals either id_staff_reg or id, ignoring
                    // case, on the same calendar day, and the first match supplies the overtime.
                    // Its Status is used only when the map gave nothing and it says "Absent". For
                    // example, no map entry plus an Absent record with 2 overtime hours gives a
                    // cell of "Absent" and 2.
                    var att = daily.FirstOrDefault(x => (string.Equals(x.StaffId, staff.id_staff_reg, StringComparison.OrdinalIgnoreCase) || string.Equals(x.StaffId, staff.id, StringComparison.OrdinalIgnoreCase)) && x.Datefrm.Date == h.Date);
                    if (att != null)
                    {
                        ot = att.OvertimeHours;
                        if (string.IsNullOrEmpty(status) && att.Status == "Absent")
                            status = "Absent";
                    }
                    
                    row.Cells.Add(new ChartDayCellVM { Date = h.Date, Status = status ?? "", OvertimeHours = ot });
                }
                ChartStaffRows.Add(row);
            }
        }

        /// <summary>
        /// The counters and GroupedByDate are computed properties that raise no notifications of
        /// their own. Call this after staffAttModels changes so bindings, DateGroups and the chart
        /// pick up the new data.
        /// </summary>
        public void RefreshReportStats()
        {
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

        private bool _selectAllRows;
        public bool SelectAllRows
        {
            get => _selectAllRows;
            set
            {
                // Only rows that pass the current FilterStatus are changed, so rows hidden by the
                // filter keep their selection.
                if (_selectAllRows == value) return;
                _selectAllRows = value;
                foreach (var r in GetCurrentRows())
                    r.IsSelect = value;
                OnPropertyChanged(nameof(SelectAllRows));
            }
        }

        /// <summary>
        /// Applies the same status filter as GetFilteredGroupedByDate but without sorting or
        /// grouping, for selection and bulk delete.
        /// </summary>
        private IEnumerable<StaffAttModel> GetCurrentRows()
        {
            var data = staffAttModels ?? Enumerable.Empty<StaffAttModel>();
            if (!string.IsNullOrEmpty(FilterStatus))
            {
                data = FilterStatus == "Not Marked"
                    ? data.Where(x => string.IsNullOrEmpty(x.Status))
                    : data.Where(x => x.Status == FilterStatus);
            }
            return data;
        }

        [JsonIgnore]
        public IAsyncCommand? SearchBtn
        {
            get
            {
                // Each read of the property builds a new command. The search clears the filter and
                // selection first, which rebuilds the views on the old data, then loads the
                // report, then refreshes the counts and views.
                return new RelayCommandAsync(async _ =>
                {
                    FilterStatus = null;
                    SelectAllRows = false;
                    await PelbevanHRMHelper2.LoadAttendenceReport(this);
                    RefreshReportStats();
                });
            }
        }

        [JsonIgnore]
        public ICommand FilterCmd
        {
            get
            {
                return new RelayCommand<string>(s =>
                {
                    // Pressing the active status again clears the filter: with FilterStatus
                    // "Absent", passing "Absent" sets null, while passing "Present" switches to
                    // it. The selection is reset each time.
                    FilterStatus = FilterStatus == s ? null : s;
                    SelectAllRows = false;
                });
            }
        }

        [JsonIgnore]
        public ICommand EditBtn
        {
            get
            {
                return new RelayCommand<StaffAttList>(EditClick);
            }
        }

        [JsonIgnore]
        public ICommand DeleteBtn
        {
            get
            {
                return new RelayCommand<StaffAttList>(DeleteClick);
            }
        }

        [JsonIgnore]
        public ICommand DeleteSingleBtn
        {
            get
            {
                return new RelayCommand<StaffAttModel>(DeleteSingleClick);
            }
        }

        [JsonIgnore]
        public ICommand DeleteSelectedBtn
        {
            get
            {
                return new RelayCommand(DeleteSelectedClick);
            }
        }

        private async void DeleteSelectedClick(object obj)
        {
            try
            {
                // This takes the selected rows that FilterStatus shows, as select-all does; rows
                // hidden by FilterStatus are not deleted.
                var selectedRows = GetCurrentRows().Where(x => x.IsSelect).ToList();
                // With nothing selected the user gets a notice and no confirmation or query runs.
                if (selectedRows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("Select at least one attendance record.");
                    return;
                }

                var msg = await MessageBox2.GetService().ShowMD(
                    $"Are you sure you want to delete {selectedRows.Count} selected record(s)?",
                    "Delete Selected",
                    Constants.MessageBoxButton.YesNo,
                    Constants.MessageBoxImage.Question);
                if (msg != Constants.MessageBoxResult.Yes)
                    return;

                // Each selected row becomes one clause matching both idx and staff_id, with the
                // values passed through PelbeVanDb.MEs, and the clauses are joined with OR. Two
                // rows give "(…) OR (…)".
                var whereClauses = selectedRows.Select(x => $"(`idx` = '{PelbeVanDb.MEs(x.idx)}' AND `staff_id` = '{PelbeVanDb.MEs(x.StaffId ?? "")}')");
                var sql = $"DELETE FROM `staff_attendance` WHERE " + string.Join(" OR ", whereClauses);
                if (await PelbeVanDb.MySQLWorkAsync(sql))
                {
                    await MessageBox2.GetService().ShowMD("Selected records deleted successfully", "Delete Selected", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.Asterisk);
                }

                // The selection is cleared and the report reloaded whether or not the delete
                // reported success. Only the success message depends on the result.
                SelectAllRows = false;
                await PelbevanHRMHelper2.LoadAttendenceReport(this);
                RefreshReportStats();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }

        private async void DeleteSingleClick(StaffAttModel obj)
        {
            try
            {
                if (obj == null)
                    return;

                var msg = await MessageBox2.GetService().ShowMD(
                    "Are you sure you want to delete this record?",
                    "Delete Record",
                    Constants.MessageBoxButton.YesNo,
                    Constants.MessageBoxImage.Question);
                if (msg != Constants.MessageBoxResult.Yes)
                    return;

                // Matches the record on both idx and staff_id, with a null StaffId sent as an
                // empty string.
                var sql = $"DELETE FROM `staff_attendance` WHERE `idx` = '{PelbeVanDb.MEs(obj.idx)}' AND `staff_id` = '{PelbeVanDb.MEs(obj.StaffId ?? "")}'";
                if (await PelbeVanDb.MySQLWorkAsync(sql))
                {
                    await MessageBox2.GetService().ShowMD("Record Deleted Successfully", "Delete Record", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.Asterisk);
                }

                // Reloads even when MySQLWorkAsync returns false, so the list always reflects the
                // database after the attempt.
                await PelbevanHRMHelper2.LoadAttendenceReport(this);
                RefreshReportStats();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }

        /// <summary>
        /// Replaces obj.staffAttModels with shallow copies of AttendenceList, so edits to the
        /// copied fields do not touch the items in AttendenceList. The copies are made even when no
        /// EmployeeAttendance menu entry exists, in which case no tab opens.
        /// </summary>
        void EditClick(StaffAttList obj)
        {
            if (obj == null) return;

            obj.staffAttModels.Clear();
            foreach (var item in obj.AttendenceList)
            {
                obj.staffAttModels.Add(item.ShallowCopy());
            }
            
            if (PelbevanPref._runtime.Menu.Data.Any(x => x.Uri == Constants.MenuUri.EmployeeAttendance))
            {
                PelbeVanMainHelper2.GetService().OpenAttendaceTab(PelbevanPref._runtime.Menu.Data.First(x => x.Uri == Constants.MenuUri.EmployeeAttendance), obj);
            }
        }

        async void DeleteClick(StaffAttList obj)
        {
            try
            {
                // A null list or a No answer leaves everything unchanged. Only a Yes deletes
                // through DeleteAttendence and then reloads and refreshes, and any exception goes
                // to the Debug message.
                if (obj == null) return;
                if (await MessageBox2.GetService().ShowMD("Are you sure you want to delete this Record?", "Delete Attendance List", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    await DeleteAttendence(obj);
                    await PelbevanHRMHelper2.LoadAttendenceReport(this);
                    RefreshReportStats();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }
    }
}
