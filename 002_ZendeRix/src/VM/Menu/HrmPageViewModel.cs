/*
 * Backs the HRM page: it builds the HRM side-menu and report lists from the runtime menu settings,
 * shows staff counts, and drives a Daily Tasks card of workflow tasks. LoadOverviewAsync runs two
 * staff-count queries alongside LoadRecentTasksAsync, sorts and caps the returned tasks into
 * _allRawTasks, then calls ApplyDateRangeAndFilter. That method narrows the snapshot to the window
 * from GetDateWindow into _allOpenTasks, updates the status counts, and calls ApplyFilter, which
 * refills PendingTasks for the selected status pill. Changing DateRangeFilter reruns that whole
 * chain, while changing ActiveFilter reruns only ApplyFilter, so both work from the cached
 * snapshot without querying again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Hrm;

namespace ZendeRix.VM.Menu
{
    /// <summary>
    /// Page view model whose menu properties are recomputed on every read from
    /// PelbevanPref._runtime.Menu, while task data is cached in fields and refreshed only by
    /// LoadOverviewAsync.
    /// </summary>
    public class HrmPageViewModel : BasePageViewModel
    {
        // ── Overview stats ────────────────────────────────────────────────────────
        private int _totalStaff;
        private int _activeStaff;
        private int _tasksTodayCount;
        private int _tasksOverdueCount;
        private int _tasksStartedCount;
        private int _tasksFinishedCount;
        private int _tasksPendingCount;

        // ── Pending tasks ─────────────────────────────────────────────────────────
        public ObservableCollection<Staff_workflow> PendingTasks { get; } = new();

        // ── Refresh ───────────────────────────────────────────────────────────────
        protected override void OnRefreshMenuDisplay()
        {
            // The menu properties have no backing fields, so raising change notifications is
            // enough for bindings to read the current menu and favourites again.
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
            OnPropertyChanged(nameof(HasDailyTaskAccess));
            OnPropertyChanged(nameof(ShowDailyTasksCard));
        }

        // ── Menu helpers ──────────────────────────────────────────────────────────
        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas =>
            MenuList.GroupWithFavouritesFirst(
                PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "HRM")
                    ?.Data?.Where(x => x.IsReport == false)
                 ?? Enumerable.Empty<MenuDatas>(),
                PelbevanPref._runtime.Menu.FavouriteMenuIds,
                HasFavouriteReports);

        /// <summary>
        /// Takes the HRM side-menu entry's report items whose id is in FavouriteMenuIds, ordered by
        /// odr; with no HRM entry or no data the result is an empty list, never null.
        /// </summary>
        public List<MenuDatas> FavouriteReportMenus =>
            PelbevanPref._runtime.Menu.sideMenuDatas
                .FirstOrDefault(x => x.GoTo == "HRM")?.Data
                ?.Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                .OrderBy(x => x.odr)
                .ToList() ?? new List<MenuDatas>();

        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

        /// <summary>
        /// Complement of FavouriteReportMenus: the HRM report items not marked favourite, also
        /// ordered by odr, so each report item lands in exactly one of the two lists.
        /// </summary>
        public List<MenuDatas> ReportMenus =>
            PelbevanPref._runtime.Menu.sideMenuDatas
                .FirstOrDefault(x => x.GoTo == "HRM")?.Data
                ?.Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                .OrderBy(x => x.odr)
                .ToList() ?? new List<MenuDatas>();

        /// <summary>
        /// Visible only when at least one non-favourite report remains; since ReportMenus never
        /// returns null, the pattern reduces to a count check.
        /// </summary>
        public bool ShowReportMenu => ReportMenus is { Count: > 0 };

        public string Title => ZendeRixHelper.SwitchLanguage("HRM");

        /// <summary>
        /// True only when the runtime menu data holds an item whose Uri equals the employee
        /// workflow constant; a null menu or null data yields false through the == true comparison.
        /// </summary>
        public bool HasDailyTaskAccess =>
            PelbevanPref._runtime.Menu?.Data?.Any(x =>
                x.Uri == ZendeRix.Constants.MenuUri.EmployeeWorkflow) == true;

        // ── Overview stat properties ──────────────────────────────────────────────
        public int TotalStaff
        {
            get => _totalStaff;
            // The equality guard skips notifications when a reload produces the same number;
            // HasOverviewData is raised too because it is derived from these counts.
            set { if (_totalStaff == value) return; _totalStaff = value; OnPropertyChanged(nameof(TotalStaff)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        public int ActiveStaff
        {
            get => _activeStaff;
            set { if (_activeStaff == value) return; _activeStaff = value; OnPropertyChanged(nameof(ActiveStaff)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        public int TasksTodayCount
        {
            get => _tasksTodayCount;
            set { if (_tasksTodayCount == value) return; _tasksTodayCount = value; OnPropertyChanged(nameof(TasksTodayCount)); }
        }

        public int TasksOverdueCount
        {
            get => _tasksOverdueCount;
            set { if (_tasksOverdueCount == value) return; _tasksOverdueCount = value; OnPropertyChanged(nameof(TasksOverdueCount)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        public int TasksStartedCount
        {
            get => _tasksStartedCount;
            set { if (_tasksStartedCount == value) return; _tasksStartedCount = value; OnPropertyChanged(nameof(TasksStartedCount)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        public int TasksFinishedCount
        {
            get => _tasksFinishedCount;
            set { if (_tasksFinishedCount == value) return; _tasksFinishedCount = value; OnPropertyChanged(nameof(TasksFinishedCount)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        public int TasksPendingCount
        {
            get => _tasksPendingCount;
            set { if (_tasksPendingCount == value) return; _tasksPendingCount = value; OnPropertyChanged(nameof(TasksPendingCount)); OnPropertyChanged(nameof(HasOverviewData)); }
        }

        /// <summary>
        /// True when any of the total, overdue, started, finished or pending counts is positive;
        /// ActiveStaff and TasksTodayCount do not take part.
        /// </summary>
        public bool HasOverviewData =>
            TotalStaff > 0 || TasksOverdueCount > 0 || TasksStartedCount > 0 || TasksFinishedCount > 0 || TasksPendingCount > 0;

        // ── Date-range filter (Today / Week / Month / Year) ───────────────────────
        private string _dateRangeFilter = "Today";

        /// <summary>
        /// The date range currently applied to the Daily Tasks card.
        /// Expressed as the window [from, to] (inclusive on both ends).
        /// Default to today.
        /// </summary>
        public string DateRangeFilter
        {
            get => _dateRangeFilter;
            set
            {
                // Any string is accepted; a value other than the four names shows "This Week",
                // uses the week window in GetDateWindow, and leaves all four IsDateRange flags
                // false.
                if (_dateRangeFilter == value) return;
                _dateRangeFilter = value;
                OnPropertyChanged(nameof(DateRangeFilter));
                OnPropertyChanged(nameof(DateRangeLabel));
                OnPropertyChanged(nameof(IsDateRangeToday));
                OnPropertyChanged(nameof(IsDateRangeWeek));
                OnPropertyChanged(nameof(IsDateRangeMonth));
                OnPropertyChanged(nameof(IsDateRangeYear));
                ApplyDateRangeAndFilter();
            }
        }

        // Pill label
        public string DateRangeLabel => _dateRangeFilter switch
        {
            "Today" => "Today",
            "Week" => "This Week",
            "Month" => "This Month",
            "Year" => "This Year",
            _ => "This Week"
        };
        public bool IsDateRangeToday => _dateRangeFilter == "Today";
        public bool IsDateRangeWeek => _dateRangeFilter == "Week";
        public bool IsDateRangeMonth => _dateRangeFilter == "Month";
        public bool IsDateRangeYear => _dateRangeFilter == "Year";

        /// <summary>
        /// Each command assigns a fixed range name; choosing the current range again is ignored by
        /// the setter's equality guard, so these do not toggle the way the status pills do.
        /// </summary>
        public ICommand SetDateRangeTodayCommand => new RelayCommand(_ => DateRangeFilter = "Today");
        public ICommand SetDateRangeWeekCommand => new RelayCommand(_ => DateRangeFilter = "Week");
        public ICommand SetDateRangeMonthCommand => new RelayCommand(_ => DateRangeFilter = "Month");
        public ICommand SetDateRangeYearCommand => new RelayCommand(_ => DateRangeFilter = "Year");

        // Popup open/closed
        private bool _isDateRangePopupOpen;
        public bool IsDateRangePopupOpen
        {
            get => _isDateRangePopupOpen;
            set { if (_isDateRangePopupOpen == value) return; _isDateRangePopupOpen = value; OnPropertyChanged(nameof(IsDateRangePopupOpen)); }
        }
        public ICommand ToggleDateRangePopupCommand => new RelayCommand(_ => IsDateRangePopupOpen = !IsDateRangePopupOpen);

        // Compute the [from, to] window for the current filter
        private (DateTime from, DateTime to) GetDateWindow()
        {
            // Example: if today is a Wednesday (DayOfWeek 3), the week runs from today minus 3
            // days (Sunday 00:00) to today plus 4 days minus one tick (Saturday 23:59:59.9999999);
            // in February the month window runs from 1 February to the last tick of its final day.
            // Each end stops one tick before the next period begins.
            var today = DateTime.Today;
            return _dateRangeFilter switch
            {
                "Today" => (today, today.AddDays(1).AddTicks(-1)),
                "Month" => (new DateTime(today.Year, today.Month, 1),
                               new DateTime(today.Year, today.Month, 1).AddMonths(1).AddTicks(-1)),
                "Year" => (new DateTime(today.Year, 1, 1),
                               new DateTime(today.Year + 1, 1, 1).AddTicks(-1)),
                _ => // Week — Sunday to Saturday
          (today.AddDays(-(int)today.DayOfWeek),
             today.AddDays(7 - (int)today.DayOfWeek).AddTicks(-1))
            };
        }

        /// <summary>
        /// Raw task list (all statuses, from DB). Filtered by date-range first, then by status pill.
        /// </summary>
        private List<Staff_workflow> _allRawTasks = new();

        /// <summary>
        /// Tasks within the current date-range window (all task statuses).
        /// </summary>
        private List<Staff_workflow> _allOpenTasks = new();

        /// <summary>Re-applies the date-range filter and counts, then re-renders the list.</summary>
        private void ApplyDateRangeAndFilter()
        {
            // Only the date parts of from and to are compared below, so the tick-level ends just
            // mark the first and last day included.
            var (from, to) = GetDateWindow();

            // Date-range window: DateWork (day) OR Deadline (date+time) falls inside [from, to] (date compare)
            _allOpenTasks = _allRawTasks
                .Where(x =>
                {
                    // A date_work equal to DateTime's default is treated as missing rather than as
                    // a real date.
                    var dateWork = x.date_work == default ? (DateTime?)null : x.date_work.Date;
                    var deadlineDate = x.DeadlineDateTime?.Date;
                    // A task with neither a work date nor a deadline passes every window, so
                    // undated tasks stay visible whichever range is chosen.
                    if (dateWork == null && deadlineDate == null) return true;
                    if (dateWork != null && dateWork >= from.Date && dateWork <= to.Date) return true;
                    // Either date falling in range is enough; under "Today", a task worked last
                    // week whose deadline is today is kept.
                    if (deadlineDate != null && deadlineDate >= from.Date && deadlineDate <= to.Date) return true;
                    return false;
                })
                .ToList();

            // Count cards use the same semantics as the status pills.
            TasksPendingCount = _allOpenTasks.Count(x => x.IsPendingMode);
            TasksStartedCount = _allOpenTasks.Count(x => x.IsStartedMode);
            TasksFinishedCount = _allOpenTasks.Count(x => x.IsFinishedMode);
            TasksOverdueCount = _allOpenTasks.Count(x => x.IsOverdueMode);

            // The counts above cover the whole window regardless of the selected pill, so picking
            // a pill changes the list but not the numbers.
            ApplyFilter();
        }

        // ── Status filter (Pending / Started / Finished / Overdue) ────────────────
        private string _activeFilter = "";
        public string ActiveFilter
        {
            get => _activeFilter;
            set
            {
                // Acts as a toggle: setting "Pending" while "Pending" is active stores "" and
                // shows every task in the window, while setting a different name switches straight
                // to it.
                _activeFilter = _activeFilter == value ? "" : value;
                OnPropertyChanged(nameof(ActiveFilter));
                OnPropertyChanged(nameof(FilterLabelPending));
                OnPropertyChanged(nameof(FilterLabelStarted));
                OnPropertyChanged(nameof(FilterLabelFinished));
                OnPropertyChanged(nameof(FilterLabelOverdue));
                ApplyFilter();
            }
        }

        // Button text weight  — bold when active, normal otherwise
        public string FilterLabelPending => _activeFilter == "Pending" ? "Bold" : "Normal";
        public string FilterLabelStarted => _activeFilter == "Started" ? "Bold" : "Normal";
        public string FilterLabelFinished => _activeFilter == "Finished" ? "Bold" : "Normal";
        public string FilterLabelOverdue => _activeFilter == "Overdue" ? "Bold" : "Normal";

        // Command handlers; selecting the active pill again clears the filter.
        public ICommand FilterPendingCommand => new RelayCommand(_ => ActiveFilter = "Pending");
        public ICommand FilterStartedCommand => new RelayCommand(_ => ActiveFilter = "Started");
        public ICommand FilterFinishedCommand => new RelayCommand(_ => ActiveFilter = "Finished");
        public ICommand FilterOverdueCommand => new RelayCommand(_ => ActiveFilter = "Overdue");

        // Re-apply the current pill to the latest date-range snapshot
        private void ApplyFilter()
        {
            // An empty or unrecognised filter falls through to the full date-window list.
            var filtered = _activeFilter switch
            {
                "Pending" => _allOpenTasks.Where(x => x.IsPendingMode),
                "Started" => _allOpenTasks.Where(x => x.IsStartedMode),
                "Finished" => _allOpenTasks.Where(x => x.IsFinishedMode),
                "Overdue" => _allOpenTasks.Where(x => x.IsOverdueMode),
                _ => _allOpenTasks.AsEnumerable()
            };

            // PendingTasks is a get-only collection, so it is cleared and refilled in place; views
            // bound to it receive a reset followed by one add per task.
            PendingTasks.Clear();
            foreach (var t in filtered)
                PendingTasks.Add(t);

            // Both properties are computed from PendingTasks.Count, so they are raised only after
            // the refill is complete.
            OnPropertyChanged(nameof(HasPendingTasks));
            OnPropertyChanged(nameof(ShowDailyTasksCard));
        }

        // ── Daily Tasks card visibility ───────────────────────────────────────────
        public bool HasPendingTasks => PendingTasks.Count > 0;
        /// <summary>
        /// The card needs both menu access to the employee workflow and at least one task left
        /// after the date and status filters.
        /// </summary>
        public bool ShowDailyTasksCard => HasDailyTaskAccess && HasPendingTasks;

        // ── Commands ──────────────────────────────────────────────────────────────
        public ICommand AddTaskCommand => new RelayCommandAsync(async _ =>
        {
            try
            {
                var vm = new WorkFlowAddVM();
                PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);
                // Setting the range to Today reapplies the filter to the cached snapshot, but only
                // if Today was not already selected; the reload then replaces the snapshot and
                // applies the filter again.
                DateRangeFilter = "Today"; // refresh today's window after adding
                // If a load is already running, LoadOverviewAsync returns at once, so this await
                // can finish before fresh data arrives.
                await LoadOverviewAsync();
            }
            catch (System.Exception e)
            {
                // Errors from opening the add form or from reloading are shown in a message box
                // instead of leaving the command.
                MessageBox2.GetService().ShowE(e.Message);
            }
        });

        /// <summary>
        /// Reloads counts and tasks on demand; a call made while a load is already running returns
        /// without doing anything.
        /// </summary>
        public ICommand RefreshOverviewCommand => new RelayCommandAsync(async _ =>
        {
            await LoadOverviewAsync();
        });

        // ── Open a task for editing ───────────────────────────────────────────────
        public ICommand OpenTaskCommand => new RelayCommand<Staff_workflow>(OpenTask);

        /// <summary>
        /// Builds an edit form from the clicked task by serializing it to JSON and reading it back
        /// as a WorkFlowAddVM, so only properties whose JSON names match carry over, and the form
        /// edits a new object rather than the listed task.
        /// </summary>
        private void OpenTask(Staff_workflow obj)
        {
            try
            {
                if (obj == null) return;
                var json = JsonConvert.SerializeObject(obj);
                var vm = JsonConvert.DeserializeObject<WorkFlowAddVM>(json);
                if (vm == null) return;
                
                vm.isEditing = true;

                // Prefill status name for display
                if (!string.IsNullOrWhiteSpace(vm.task_status))
                {
                    // task_status holds a status idx on the task; it is replaced by the matching
                    // wrk_status name for display, and left unchanged when the status list is
                    // missing or no idx matches.
                    var matchedStatus = WorkFlowAddVM._workflowStatus?.staff?
                        .FirstOrDefault(s => s.idx == vm.task_status);
                    if (matchedStatus != null) vm.task_status = matchedStatus.wrk_status;
                }

                PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);
                
                // The returned task is discarded, so OpenTask returns without waiting for the
                // reload, and the catch below does not see errors raised after the reload's first
                // await.
                _ = LoadOverviewAsync();         // refresh stats etc. after returning
            }
            catch (System.Exception e)
            {
                MessageBox2.GetService().ShowE(e.Message);
            }
        }

        // ── Data loading ──────────────────────────────────────────────────────────
        private bool _isLoading;

        /// <summary>
        /// Guarded by _isLoading so overlapping calls do nothing rather than running the queries
        /// twice; the flag is reset in finally even when a query throws.
        /// </summary>
        public async System.Threading.Tasks.Task LoadOverviewAsync()
        {
            if (_isLoading) return;
            _isLoading = true;
            try
            {
                // Stats: scoped to the master outlet.
                var totalTask = PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM staff_register WHERE " + PelbeVanBranchScope.MasterCond("staff", "`outlet_id`"));
                // Counts staff whose moredetails status is not Inactive, Terminated or Resigned,
                // reading a missing status as Active. MasterAnd is concatenated after this
                // existing condition, while MasterCond above forms the whole WHERE clause.
                var activeTask = PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM staff_register WHERE " +
                    "COALESCE(moredetails->>'$.status','Active') NOT IN ('Inactive','Terminated','Resigned')" + PelbeVanBranchScope.MasterAnd("staff", "`outlet_id`"));

                // Recent tasks loaded; sorting and status filtering are applied client-side.
                var tasksTask = LoadRecentTasksAsync();

                // The three requests run together; if a count query fails, its exception comes out
                // of this await and the rest of the load is skipped.
                await System.Threading.Tasks.Task.WhenAll(totalTask, activeTask, tasksTask);

                try
                {
                    // A result that does not parse as an integer leaves the count at 0.
                    int.TryParse(totalTask.Result, out var t);
                    TotalStaff = t;
                    int.TryParse(activeTask.Result, out var a);
                    // When the active count comes back 0, the total is shown instead: a total of
                    // 12 with 0 active displays 12 active.
                    ActiveStaff = a == 0 ? t : a;
                }
                catch { }

                // Cache the latest snapshot across ALL statuses (no SQL filtering)
                _allRawTasks = tasksTask.Result
                    .OrderByDescending(x => (x.date_work == default ? System.DateTime.MinValue : x.date_work.Date)
                        + (x.DateWorkTime?.TimeOfDay ?? System.TimeSpan.Zero))
                    .Take(200)
                    .ToList();

                // With _allRawTasks now sorted newest first by work date plus DateWorkTime's time
                // of day (rows without date_work sort last as MinValue) and capped at 200, this
                // rebuilds the window list, the counts and PendingTasks.
                ApplyDateRangeAndFilter();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Loads the most recent workflow rows and deserializes each JSON document
        /// into a Staff_workflow object. Rows that fail to deserialize yield an empty object.
        /// </summary>
        private async System.Threading.Tasks.Task<List<Staff_workflow>> LoadRecentTasksAsync()
        {
            // The database picks the 200 highest ids that hold valid JSON; the client then
            // re-sorts them by work date, so the order shown is not the id order.
            const string seeSql =
                "SELECT moredetails FROM staff_workflow\r\n" +
                "                           WHERE JSON_VALID(moredetails)\r\n" +
                "                           ORDER BY id DESC LIMIT 200";

            var all = new List<Staff_workflow>();
            try
            {
                // Each row's moredetails is deserialized, with a NULL column passed as null; a
                // null result is replaced by an empty Staff_workflow, so every row read yields an
                // object.
                await foreach (var obj in PelbeVanDb.MySQLStreamAsync<Staff_workflow>(seeSql,
                    reader => ZendeRixHelper.TryDeserialize<Staff_workflow>(
                        reader.IsDBNull(reader.GetOrdinal("moredetails")) ? null : reader.GetString("moredetails"))
                    ?? new Staff_workflow()))
                {
                    if (obj != null) all.Add(obj);
                }
            }
            catch
            {
                // ignore load errors; empty list is shown
            }
            // Rows read before an error remain in the list, so a failed stream can return a
            // partial result rather than an empty one.
            return all;
        }

        /// <summary>
        /// Raises the countdown notification for every listed
        /// task so the live countdown label refreshes without a new SQL round-trip.
        /// </summary>
        public void TickCountdown()
        {
            // Only the tasks currently shown after both filters get the notification; tasks
            // filtered out of PendingTasks are not touched.
            foreach (var task in PendingTasks)
                task.RaiseCountdown();
        }
    }
}
