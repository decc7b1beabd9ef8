/*
 * Backs the HRM landing page. It exposes the HRM side-menu entries, split into regular items,
 * favourite reports and other reports, and a staff and daily-task overview. LoadOverviewAsync
 * reads staff counts and up to 200 workflow records into _allRawTasks. ApplyDateRangeAndFilter
 * then narrows those records to the chosen date window and sets the status counters, and
 * ApplyFilter copies the tasks that match the toggled status into PendingTasks. Changing
 * DateRangeFilter or ActiveFilter reruns that chain on the tasks already in memory, while adding
 * or opening a task reloads them from the database.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;

namespace ZendeRix.VM.Menu
{
	/// <summary>
	/// ViewModel for the HRM page.
	/// </summary>
	public class HrmPageViewModel : BasePageViewModel
	{
		protected override void OnRefreshMenuDisplay()
		{
            // The menu properties have no backing fields and are recomputed from the shared
            // runtime menu on every read, so raising these notifications is the only way bound
            // views re-read them.
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
            OnPropertyChanged(nameof(HasDailyTaskAccess));
            OnPropertyChanged(nameof(ShowDailyTasksCard));
        }

		/// <summary>
		/// Yields no groups when there is no side-menu entry with GoTo "HRM" or it has no Data;
		/// report items are excluded here because they appear in the two report lists.
		/// </summary>
		public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas =>
       (PelbevanPref._runtime.Menu.sideMenuDatas
           .FirstOrDefault(x => x.GoTo == "HRM")?
           .Data?
           .Where(x => x.IsReport == false)
           ?? Enumerable.Empty<MenuDatas>())
           .GroupWithFavouritesFirst(PelbevanPref._runtime.Menu.FavouriteMenuIds, HasFavouriteReports);

		/// <summary>
		/// Together with ReportMenus this splits the HRM report items by membership in
		/// FavouriteMenuIds, so each report lands in exactly one of the two lists, each ordered by
		/// odr.
		/// </summary>
		public List<MenuDatas> FavouriteReportMenus =>
			PelbevanPref._runtime.Menu.sideMenuDatas
				.FirstOrDefault(x => x.GoTo == "HRM")?
				.Data?
				.Where(x => x.IsReport == true &&
							PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
				.OrderBy(x => x.odr)
				.ToList()
			?? new List<MenuDatas>();

		public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

		public List<MenuDatas> ReportMenus =>
	PelbevanPref._runtime.Menu.sideMenuDatas
		.FirstOrDefault(x => x.GoTo == "HRM")?
		.Data?
		.Where(x => x.IsReport == true &&
					!PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
		.OrderBy(x => x.odr)
		.ToList()
	?? new List<MenuDatas>();


		public bool ShowReportMenu => ReportMenus != null && ReportMenus.Count > 0;
		public string Title => ZendeRixHelper.SwitchLanguage("HRM");

		/// <summary>Whether this branch has the Daily Tasks feature.</summary>
		public bool HasDailyTaskAccess =>
			PelbevanPref._runtime.Menu?.Data?.Any(x => x.Uri == Constants.MenuUri.EmployeeWorkflow) == true;

		// ── Stat counters ────────────────────────────────────────────────
		private int _totalStaff;
		public int TotalStaff
		{
			get => _totalStaff;
			set
			{
				// The equality guard keeps an unchanged value from raising notifications; each
				// counter also raises HasOverviewData because that flag is derived from it.
				if (_totalStaff == value) return;
				_totalStaff = value; OnPropertyChanged(nameof(TotalStaff)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

		private int _activeStaff;
		public int ActiveStaff
		{
			get => _activeStaff;
			set
			{
				if (_activeStaff == value) return;
				_activeStaff = value; OnPropertyChanged(nameof(ActiveStaff)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

		private int _tasksTodayCount;
		public int TasksTodayCount
		{
			get => _tasksTodayCount;
			set { if (_tasksTodayCount == value) return; _tasksTodayCount = value; OnPropertyChanged(nameof(TasksTodayCount)); }
		}

		private int _tasksOverdueCount;
		public int TasksOverdueCount
		{
			get => _tasksOverdueCount;
			set
			{
				if (_tasksOverdueCount == value) return;
				_tasksOverdueCount = value; OnPropertyChanged(nameof(TasksOverdueCount)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

		private int _tasksStartedCount;
		public int TasksStartedCount
		{
			get => _tasksStartedCount;
			set
			{
				if (_tasksStartedCount == value) return;
				_tasksStartedCount = value; OnPropertyChanged(nameof(TasksStartedCount)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

		private int _tasksFinishedCount;
		public int TasksFinishedCount
		{
			get => _tasksFinishedCount;
			set
			{
				if (_tasksFinishedCount == value) return;
				_tasksFinishedCount = value; OnPropertyChanged(nameof(TasksFinishedCount)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

		private int _tasksPendingCount;
		public int TasksPendingCount
		{
			get => _tasksPendingCount;
			set
			{
				if (_tasksPendingCount == value) return;
				_tasksPendingCount = value; OnPropertyChanged(nameof(TasksPendingCount)); OnPropertyChanged(nameof(HasOverviewData));
			}
		}

        /// <summary>
        /// ActiveStaff and TasksTodayCount are not part of this test, so the overview counts as
        /// empty only when total staff and all four status counters are zero.
        /// </summary>
        public bool HasOverviewData =>
            TotalStaff > 0 || TasksOverdueCount > 0 || TasksStartedCount > 0 || TasksFinishedCount > 0 || TasksPendingCount > 0;

        // ── Date range filter ──────────────────────────────────────────
        private string _dateRangeFilter = "Today";
        public string DateRangeFilter
        {
            get => _dateRangeFilter;
            set
            {
                if (_dateRangeFilter == value) return;
                _dateRangeFilter = value;
                OnPropertyChanged(nameof(DateRangeFilter));
                OnPropertyChanged(nameof(DateRangeLabel));
                OnPropertyChanged(nameof(IsDateRangeToday));
                OnPropertyChanged(nameof(IsDateRangeWeek));
                OnPropertyChanged(nameof(IsDateRangeMonth));
                OnPropertyChanged(nameof(IsDateRangeYear));
                // Recomputes the window from the tasks already loaded, with no database query;
                // because of the guard above, choosing the range that is already active does
                // nothing.
                ApplyDateRangeAndFilter();
            }
        }
        /// <summary>
        /// Unknown filter values fall back to "This Week", matching the Week branch that
        /// GetDateWindow uses as its default.
        /// </summary>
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

        public ICommand SetDateRangeTodayCommand => new RelayCommand(_ => DateRangeFilter = "Today");
        public ICommand SetDateRangeWeekCommand => new RelayCommand(_ => DateRangeFilter = "Week");
        public ICommand SetDateRangeMonthCommand => new RelayCommand(_ => DateRangeFilter = "Month");
        public ICommand SetDateRangeYearCommand => new RelayCommand(_ => DateRangeFilter = "Year");

        private bool _isDateRangePopupOpen;
        public bool IsDateRangePopupOpen { get => _isDateRangePopupOpen; set { if (_isDateRangePopupOpen == value) return; _isDateRangePopupOpen = value; OnPropertyChanged(nameof(IsDateRangePopupOpen)); } }
        public ICommand ToggleDateRangePopupCommand => new RelayCommand(_ => IsDateRangePopupOpen = !IsDateRangePopupOpen);

        /// <summary>
        /// Returns an inclusive window whose end is one tick before the next period starts. For
        /// example, "Today" runs from midnight to 23:59:59.9999999 of the same day.
        /// </summary>
        private (DateTime from, DateTime to) GetDateWindow()
        {
            var today = DateTime.Today;
            switch (_dateRangeFilter)
            {
                case "Today": return (today, today.AddDays(1).AddTicks(-1));
                case "Month":
                    {
                        var first = new DateTime(today.Year, today.Month, 1);
                        return (first, first.AddMonths(1).AddTicks(-1));
                    }
                case "Year":
                    {
                        var first = new DateTime(today.Year, 1, 1);
                        return (first, first.AddYears(1).AddTicks(-1));
                    }
                case "Week":
                default:
                    {
                        // The week starts on Sunday because DayOfWeek counts Sunday as 0. On a
                        // Wednesday (3) this gives today minus 3 days, and nextSun is today plus 4
                        // days, so the window ends one tick before the following Sunday, on
                        // Saturday night.
                        var sun = today.AddDays(-(int)today.DayOfWeek);
                        var nextSun = today.AddDays(7 - (int)today.DayOfWeek);
                        return (sun, nextSun.AddTicks(-1));
                    }
            }
        }

        // ── Task filter toggle ──
        private string _activeFilter = "";
        public string ActiveFilter
        {
            get => _activeFilter;
            set
            {
                // Acts as a toggle: assigning the value that is already active clears it to "",
                // which shows all tasks. For example, pressing Pending twice goes "Pending" then
                // "". There is no early return, so every assignment re-raises the label
                // notifications and refilters.
                _activeFilter = _activeFilter == value ? "" : value;
                OnPropertyChanged(nameof(ActiveFilter));
                OnPropertyChanged(nameof(FilterLabelPending));
                OnPropertyChanged(nameof(FilterLabelStarted));
                OnPropertyChanged(nameof(FilterLabelFinished));
                OnPropertyChanged(nameof(FilterLabelOverdue));
                ApplyFilter();
            }
        }
        /// <summary>
        /// Each label returns the text "Bold" only for the status currently selected in
        /// ActiveFilter, and "Normal" otherwise.
        /// </summary>
        public string FilterLabelPending => _activeFilter == "Pending" ? "Bold" : "Normal";
        public string FilterLabelStarted => _activeFilter == "Started" ? "Bold" : "Normal";
        public string FilterLabelFinished => _activeFilter == "Finished" ? "Bold" : "Normal";
        public string FilterLabelOverdue => _activeFilter == "Overdue" ? "Bold" : "Normal";

        public ICommand FilterPendingCommand => new RelayCommand(_ => ActiveFilter = "Pending");
        public ICommand FilterStartedCommand => new RelayCommand(_ => ActiveFilter = "Started");
        public ICommand FilterFinishedCommand => new RelayCommand(_ => ActiveFilter = "Finished");
        public ICommand FilterOverdueCommand => new RelayCommand(_ => ActiveFilter = "Overdue");

        private void ApplyDateRangeAndFilter()
        {
            // The comparisons below use from.Date and to.Date, so for "Week" a task dated on
            // Saturday is inside the window and one dated on the next Sunday is not.
            var (from, to) = GetDateWindow();
            _allOpenTasks = _allRawTasks.Where(x =>
            {
                // A default date_work counts as no start date, and time parts are dropped so only
                // calendar days are compared.
                var start = x.date_work == default ? null : (DateTime?)(x.date_work.Date);
                var end = x.DeadlineDateTime == null ? null : (DateTime?)(x.DeadlineDateTime.Value.Date);
                // Tasks with neither a start date nor a deadline are always kept. A dated task is
                // kept when either its start date or its deadline falls inside the window.
                if (start == null && end == null) return true;
                if (start != null && start >= from.Date && start <= to.Date) return true;
                if (end != null && end >= from.Date && end <= to.Date) return true;
                return false;
            }).ToList();

            // The counters are taken from the date-filtered list before the status filter is
            // applied, so they keep showing every status while one status is selected.
            TasksPendingCount = _allOpenTasks.Count(x => x.IsPendingMode);
            TasksStartedCount = _allOpenTasks.Count(x => x.IsStartedMode);
            TasksFinishedCount = _allOpenTasks.Count(x => x.IsFinishedMode);
            TasksOverdueCount = _allOpenTasks.Count(x => x.IsOverdueMode);

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Any value other than the four status names, including the cleared "", shows every
            // task in the date window.
            var filtered = _activeFilter switch
            {
                "Pending" => _allOpenTasks.Where(x => x.IsPendingMode),
                "Started" => _allOpenTasks.Where(x => x.IsStartedMode),
                "Finished" => _allOpenTasks.Where(x => x.IsFinishedMode),
                "Overdue" => _allOpenTasks.Where(x => x.IsOverdueMode),
                _ => _allOpenTasks.AsEnumerable()
            };
            // The existing collection is cleared and refilled in place rather than replaced, so
            // bindings to PendingTasks keep the same instance.
            PendingTasks.Clear();
            foreach (var task in filtered) PendingTasks.Add(task);
            OnPropertyChanged(nameof(HasPendingTasks));
            OnPropertyChanged(nameof(ShowDailyTasksCard));
        }
        /// <summary>
        /// PendingTasks is the visible list, _allRawTasks holds the loaded records sorted and
        /// capped, and _allOpenTasks holds the subset inside the current date window.
        /// </summary>
        public ObservableCollection<Staff_workflow> PendingTasks { get; } = new ObservableCollection<Staff_workflow>();
        private List<Staff_workflow> _allRawTasks = new List<Staff_workflow>();
        private List<Staff_workflow> _allOpenTasks = new List<Staff_workflow>();
        public bool HasPendingTasks => PendingTasks.Count > 0;
        /// <summary>Show tasks card ONLY when branch has the feature AND tasks exist.</summary>
        public bool ShowDailyTasksCard => HasDailyTaskAccess && HasPendingTasks;

        // ── Commands ──────────────────────────────────────────────────
        public ICommand AddTaskCommand => new RelayCommandAsync(async _ =>
        {
            try
            {
                var vm = new Hrm.WorkFlowAddVM();
                PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);
                // Resets the range to Today before reloading. If the range was already Today, the
                // setter does nothing and only the reload below refreshes the list.
                DateRangeFilter = "Today";
                await LoadOverviewAsync();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        });

        public ICommand RefreshOverviewCommand => new RelayCommandAsync(async _ =>
        {
            await LoadOverviewAsync();
        });

        public ICommand OpenTaskCommand => new RelayCommand<Staff_workflow>(OpenTask);

        private void OpenTask(Staff_workflow? obj)
        {
            try
            {
                if (obj == null) return;
                // Converts the task into the edit form's view model by a JSON round trip, so only
                // properties whose JSON names match are carried over.
                var json = JsonConvert.SerializeObject(obj);
                var vm = JsonConvert.DeserializeObject<ZendeRix.VM.Hrm.WorkFlowAddVM>(json);
                if (vm == null) return;

                vm.isEditing = true;

                if (!string.IsNullOrWhiteSpace(vm.task_status))
                {
                    // Maps a stored status idx to its wrk_status text. When the status list is
                    // missing or has no matching idx, task_status is left as it was.
                    var statusList = Hrm.WorkFlowAddVM._workflowStatus?.staff;
                    if (statusList != null)
                    {
                        var match = statusList.FirstOrDefault(s => s.idx == vm.task_status);
                        if (match != null)
                        {
                            vm.task_status = match.wrk_status;
                        }
                    }
                }

                PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);
                LoadOverviewAsync();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        // ── SQL: load stats and tasks ──────────────────────────────────
        private bool _isLoading = false;

        public async Task LoadOverviewAsync()
        {
            // Guards against overlapping loads: a call made while a load is running returns at
            // once without loading. The finally block clears the flag even when a query throws.
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                // 1. Load staff counts
                var totalTask = PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM staff_register", "");
                var activeTask = PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM staff_register " +
                    "WHERE COALESCE(moredetails->>'$.status','Active') " +
                    "NOT IN ('Inactive','Terminated','Resigned')", "");

                // 2. Load recent tasks
                var tasksTask = LoadRecentTasksAsync();

                // The three reads run at the same time. A failure in either count query makes
                // WhenAll throw out of this method, while LoadRecentTasksAsync catches its own
                // errors.
                await Task.WhenAll(totalTask, activeTask, tasksTask);

                try
                {
                    int.TryParse(totalTask.Result, out int total);
                    TotalStaff = total;
                    int.TryParse(activeTask.Result, out int active);
                    // A count that fails to parse becomes 0. When the active count is 0,
                    // ActiveStaff falls back to the total, so with a total of 42 and an unreadable
                    // active count it shows 42.
                    ActiveStaff = active == 0 ? total : active;
                }
                catch { /* ignore */ }

                // 3. Store raw tasks — filtering by date range and status is done by ApplyDateRangeAndFilter
                _allRawTasks = tasksTask.Result
                    .OrderByDescending(x => (x.date_work == default ? DateTime.MinValue : x.date_work.Date) + (x.DateWorkTime?.TimeOfDay ?? TimeSpan.Zero))
                    .Take(200)
                    .ToList();

                // By this point _allRawTasks holds at most 200 tasks ordered by work date plus
                // DateWorkTime's time of day, newest first. Tasks without a work date sort last
                // because they use DateTime.MinValue.
                ApplyDateRangeAndFilter();
            }
            finally
            {
                _isLoading = false;
            }
        }

        private async Task<List<Staff_workflow>> LoadRecentTasksAsync()
        {
            // Takes the 200 rows with the highest id, skipping rows whose moredetails is not valid
            // JSON.
            const string sql = @"SELECT moredetails FROM staff_workflow
                           WHERE JSON_VALID(moredetails)
                           ORDER BY id DESC LIMIT 200";

            var all = new List<Staff_workflow>();
            try
            {
                // A NULL column or a result of null from TryDeserialize becomes an empty
                // Staff_workflow, so the row still adds an entry to the list.
                await foreach (var item in PelbeVanDb.MySQLStreamAsync(sql, r =>
                    ZendeRixHelper.TryDeserialize<Staff_workflow>(
                        r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails"))
                    ?? new Staff_workflow(), ""))
                {
                    if (item != null) all.Add(item);
                }
            }
            catch { /* ignore */ }
            // If streaming throws, the exception is swallowed and the tasks read before the
            // failure are returned, possibly none.
            return all;
        }

        // ── Countdown tick for the listed tasks ──
        public void TickCountdown()
        {
            // Only tasks in the visible, filtered list are asked to raise their countdown; tasks
            // hidden by the date window or status filter are not.
            foreach (var t in PendingTasks)
                t.RaiseCountdown();
        }
    }
}
