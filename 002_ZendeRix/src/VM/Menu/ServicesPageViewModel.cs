/*
 * View model for a services page that shows job card counts for a chosen date range, the five most
 * recent job cards, and the service menu split into non-report items, favourite reports and other
 * reports. The constructor registers itself in a static field, starts both loads without awaiting
 * them, and joins a single shared loop that reloads the registered instance every 30 seconds. The
 * date range commands set SelectedDateRange and reload the counts, and GetDateRange turns that
 * choice into bounds and titles. Dispose cancels this instance's token source and detaches it from
 * the loop if it is still the registered one.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Menu
{
    public partial class ServicesPageViewModel : BasePageViewModel, IDisposable
    {
        #region Fields
        /// <summary>
        /// Created for each instance in StartAutoReload and cancelled and disposed in Dispose.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;

        // Singleton-based background reload — prevents unbounded task chain accumulation
        private static ServicesPageViewModel? _currentInstance;
        /// <summary>
        /// Changed only through Interlocked calls, so instances created concurrently still agree on
        /// whether a loop exists.
        /// </summary>
        private static int _loopRunning; // 0 = not running, 1 = running

        /// <summary>
        /// Job card counts per stage for the current date range; TotalJobCardCount is their sum.
        /// </summary>
        [ObservableProperty] private int _estimateCount;
        [ObservableProperty] private int _orderCount;
        [ObservableProperty] private int _paymentCount;
        [ObservableProperty] private int _totalJobCardCount;

        [ObservableProperty] private DateRangeType _selectedDateRange;
        [ObservableProperty] private string _statusTitle = "Today's Jobcards";
        [ObservableProperty] private string _statusSubtitle = "";

        /// <summary>
        /// Recomputed by GetDateRange at the start of every count load; these initial values hold
        /// only until the first load runs.
        /// </summary>
        private DateTime _fromDate = DateTime.Today;
        private DateTime _toDate = DateTime.Today;

        /// <summary>
        /// Cleared and refilled in place rather than replaced, so views bound to this collection
        /// receive change notifications.
        /// </summary>
        public ObservableCollection<RecentJobCardItem> RecentJobCards { get; set; } = new();
        #endregion

        #region Constructor
        /// <summary>
        /// The instance is registered before the loop is started, so a loop that is already running
        /// picks it up on its next tick.
        /// </summary>
        public ServicesPageViewModel()
        {
            _currentInstance = this;
            _ = LoadJobCardStatusAsync();
            _ = LoadRecentJobCardsAsync();
            StartAutoReload();
        }
        #endregion

        #region Methods

        /// <summary>
        /// CompareExchange sets the flag to 1 only if it was 0 and returns the old value, so a
        /// nonzero result means another loop is already running. The token source is created before
        /// that check, so every instance has one for Dispose to cancel.
        /// </summary>
        private void StartAutoReload()
        {
            _cts = new System.Threading.CancellationTokenSource();

            // Only start one reload loop globally. If one is already running, it will
            // reference the latest instance via the static _currentInstance field,
            // so overlapping ServicesPageViewModel instances never accumulate loop chains.
            if (System.Threading.Interlocked.CompareExchange(ref _loopRunning, 1, 0) != 0)
                return;

            _ = PeriodicReloadAsync();
        }

        /// <summary>
        /// The delay comes before the first reload, so the first periodic refresh happens 30
        /// seconds after the loop starts; the constructor's own loads cover the state before that.
        /// </summary>
        private static async Task PeriodicReloadAsync()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30));

                    // Taken into a local so that a Dispose running during this tick cannot null
                    // the reference between the check and the calls.
                    var instance = _currentInstance;
                    if (instance == null) continue; // instance disposed but loop still alive — skip this tick

                    // Both loads run in parallel, and each catches its own exceptions, so a failed
                    // query does not end the loop.
                    await Task.WhenAll(
                        instance.LoadJobCardStatusAsync(),
                        instance.LoadRecentJobCardsAsync()
                    );
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Other exceptions are ignored
            }
            finally
            {
                // Clearing the flag when the loop exits lets a later StartAutoReload start a new
                // loop.
                System.Threading.Interlocked.Exchange(ref _loopRunning, 0);
            }
        }

        /// <summary>
        /// The static field is cleared only if it still points to this instance, so disposing an
        /// older view model does not detach a newer one from the reload loop.
        /// </summary>
        public void Dispose()
        {
            UnsubscribeMenuStructureChanged();

            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            if (ReferenceEquals(_currentInstance, this))
                _currentInstance = null;
        }

        // Override to just refresh MenuDatas properties
        protected override void OnRefreshMenuDisplay()
        {
            // These properties are computed on every read, so raising change notifications makes
            // bindings read them again from the runtime menu data.
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }
        #endregion
        #region Properties        

        /// <summary>
        /// Uses the side menu entry whose GoTo is "Service". If there is no such entry or it has no
        /// Data, an empty sequence is passed on. Report items are left out here because they are
        /// listed separately.
        /// </summary>
        public IEnumerable<IGrouping<string, MenuDatas>>? MenuDatas
        {
            get
            {
                var serviceMenu = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Service");
                var items = serviceMenu?.Data?.Where(x => !x.IsReport) ?? Enumerable.Empty<MenuDatas>();
                return MenuList.GroupWithFavouritesFirst(
                    items,
                    PelbevanPref._runtime.Menu.FavouriteMenuIds,
                    HasFavouriteReports);
            }
        }

        /// <summary>
        /// Report items from the service menu whose id appears in FavouriteMenuIds, ordered by odr.
        /// Returns an empty list when there is no service menu or data.
        /// </summary>
        public List<MenuDatas> FavouriteReportMenus
        {
            get
            {
                var serviceMenu = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Service");
                return serviceMenu?.Data?
                    .Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                    .OrderBy(x => x.odr)
                    .ToList() ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// Builds the favourite list again on each read.
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

        /// <summary>
        /// The opposite of FavouriteReportMenus: report items whose id is not a favourite. Each
        /// report item therefore appears in exactly one of the two lists.
        /// </summary>
        public List<MenuDatas> ReportMenus
        {
            get
            {
                var serviceMenu = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Service");
                return serviceMenu?.Data?
                    .Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                    .OrderBy(x => x.odr)
                    .ToList() ?? new List<MenuDatas>();
            }
        }

        public bool ShowReportMenu
        {
            get
            {
                return ReportMenus != null && ReportMenus.Count > 0;
            }
        }
        public string Title => ZendeRixHelper.SwitchLanguage("Services");
        /// <summary>
        /// Each getter read returns a new command. The four range commands reload only the counts,
        /// because the recent list does not depend on the date range.
        /// </summary>
        public ICommand SetTodayCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.Today; _ = LoadJobCardStatusAsync(); });
        public ICommand SetThisWeekCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisWeek; _ = LoadJobCardStatusAsync(); });
        public ICommand SetThisMonthCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisMonth; _ = LoadJobCardStatusAsync(); });
        public ICommand SetThisYearCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisYear; _ = LoadJobCardStatusAsync(); });
        /// <summary>
        /// Reloads both the counts and the recent list for the current range.
        /// </summary>
        public ICommand ReloadStatusCommand => new RelayCommand(_ => { _ = LoadJobCardStatusAsync(); _ = LoadRecentJobCardsAsync(); });
        public ICommand ViewMoreJobCardsCommand => new RelayCommand(_ => { PelbeVanMainHelper2.GetService().Navigate(MenuUri.JobCardReport); });

        #endregion

        /// <summary>
        /// Sets _toDate to today and _fromDate to the start of the selected period, with display
        /// texts. For this week on a Wednesday, (3 - 1 + 7) % 7 = 2, so the range starts two days
        /// earlier, on Monday. On a Sunday, (0 - 1 + 7) % 7 = 6, which goes back to the previous
        /// Monday.
        /// </summary>
        private void GetDateRange()
        {
            _toDate = DateTime.Today;

            switch (SelectedDateRange)
            {
                case DateRangeType.Today:
                    _fromDate = _toDate;
                    StatusTitle = "Today's Jobcards";
                    StatusSubtitle = _toDate.ToString("dd MMMM, yyyy");
                    break;
                case DateRangeType.ThisWeek:
                    int daysFromMonday = ((int)_toDate.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
                    _fromDate = _toDate.AddDays(-daysFromMonday);
                    StatusTitle = "This Week";
                    StatusSubtitle = $"{_fromDate:dd MMM} - {_toDate:dd MMM, yyyy}";
                    break;
                case DateRangeType.ThisMonth:
                    _fromDate = new DateTime(_toDate.Year, _toDate.Month, 1);
                    StatusTitle = "This Month";
                    StatusSubtitle = _fromDate.ToString("MMMM, yyyy");
                    break;
                case DateRangeType.ThisYear:
                    _fromDate = new DateTime(_toDate.Year, 1, 1);
                    StatusTitle = "This Year";
                    StatusSubtitle = _fromDate.ToString("yyyy");
                    break;
                // An unrecognised range uses today only and leaves the previous title and subtitle
                // unchanged.
                default:
                    _fromDate = _toDate;
                    break;
            }
        }

        public async Task LoadJobCardStatusAsync()
        {
            try
            {
                GetDateRange();
                // The bounds are inclusive, and BETWEEN compares the JSON date as text, so it
                // matches only dates stored in a form that sorts like yyyy-MM-dd.
                string fromDateStr = _fromDate.ToString("yyyy-MM-dd");
                string toDateStr = _toDate.ToString("yyyy-MM-dd");

                // The three queries differ only in the table value. Rows whose moredetails is not
                // valid JSON are skipped, and a missing disable key counts as 'false', so such
                // rows are still counted.
                string sqlEstimate = $"SELECT COUNT(*) FROM `jobcard` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.disable','false')='false' AND COALESCE(`moredetails`->>'$.table','')='estimate' AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{fromDateStr}' AND '{toDateStr}'{PelbeVanBranchScope.And("`outlet_id`")}";
                string sqlOrder = $"SELECT COUNT(*) FROM `jobcard` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.disable','false')='false' AND COALESCE(`moredetails`->>'$.table','')='orders' AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{fromDateStr}' AND '{toDateStr}'{PelbeVanBranchScope.And("`outlet_id`")}";
                string sqlPayment = $"SELECT COUNT(*) FROM `jobcard` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.disable','false')='false' AND COALESCE(`moredetails`->>'$.table','')='sales_items' AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{fromDateStr}' AND '{toDateStr}'{PelbeVanBranchScope.And("`outlet_id`")}";

                // The queries run one after another. Each text result is converted with
                // ConvertToInt before the next query starts.
                string result = await PelbeVanDb.MySQLStringAsync(sqlEstimate);
                EstimateCount = ZendeRixHelper.ConvertToInt(result);

                result = await PelbeVanDb.MySQLStringAsync(sqlOrder);
                OrderCount = ZendeRixHelper.ConvertToInt(result);

                result = await PelbeVanDb.MySQLStringAsync(sqlPayment);
                PaymentCount = ZendeRixHelper.ConvertToInt(result);

                // For example, 3 estimates, 2 orders and 5 payments give a total of 10. Any
                // exception in this method is swallowed, and counts already set before the failure
                // stay as they are.
                TotalJobCardCount = EstimateCount + OrderCount + PaymentCount;
            }
            catch (Exception)
            {
            }
        }

        public ICommand OpenJobCardPreviewCommand => new RelayCommand<RecentJobCardItem>(OpenJobCardPreview);

        private void OpenJobCardPreview(RecentJobCardItem? item)
        {
            if (item == null) return;

            // Uses JobNo when InvNo is empty. If both are empty, nothing opens.
            string invNo = !string.IsNullOrEmpty(item.InvNo) ? item.InvNo : item.JobNo;
            if (string.IsNullOrEmpty(invNo)) return;

            // `item.Stage` already holds the correct table name (orders / estimate / sales_items).
            PelbeVanHelper2.GetService().OpenInvPreview(
                invNo,
                "JobCard",
                item.Stage,
                true,
                true,
                true,
                false,
                false,
                false,
                null
            );
        }

        /// <summary>
        /// Loads the five newest non-disabled job cards regardless of the selected date range. They
        /// are ordered by the date text descending, and rows with the same date are ordered by id
        /// descending.
        /// </summary>
        public async Task LoadRecentJobCardsAsync()
        {
            try
            {
                string sql = $@"SELECT 
                    COALESCE(`moredetails`->>'$.jobNo','') AS 'JobNo',
                    COALESCE(`moredetails`->>'$.invNo','') AS 'InvNo',
                    COALESCE(`moredetails`->>'$.cusName','') AS 'Customer',
                    COALESCE(`moredetails`->>'$.date','') AS 'Date',
                    COALESCE(`moredetails`->>'$.table','') AS 'Stage',
                    COALESCE(`moredetails`->>'$.status','') AS 'Status'
                FROM `jobcard` 
                WHERE JSON_VALID(`moredetails`) 
                    AND COALESCE(`moredetails`->>'$.disable','false')='false'
                    {PelbeVanBranchScope.And("`outlet_id`")}
                ORDER BY COALESCE(`moredetails`->>'$.date','') DESC, `id` DESC
                LIMIT {5}";

                // The list is cleared before streaming starts, and rows appear as they arrive. If
                // the query fails partway, the rows already added stay in the list.
                RecentJobCards.Clear();

                // Each column maps DBNull or a null string to "", so every field of an item is a
                // non-null string.
                await foreach (var item in PelbeVanDb.MySQLStreamAsync(sql, r => new RecentJobCardItem
                {
                    JobNo = r["JobNo"] is DBNull ? "" : r["JobNo"].ToString() ?? "",
                    InvNo = r["InvNo"] is DBNull ? "" : r["InvNo"].ToString() ?? "",
                    Customer = r["Customer"] is DBNull ? "" : r["Customer"].ToString() ?? "",
                    Date = r["Date"] is DBNull ? "" : r["Date"].ToString() ?? "",
                    Stage = r["Stage"] is DBNull ? "" : r["Stage"].ToString() ?? "",
                    Status = r["Status"] is DBNull ? "" : r["Status"].ToString() ?? ""
                }))
                {
                    RecentJobCards.Add(item);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// StageLabel maps the stored table names to display labels; any other stage value is shown
        /// as it is.
        /// </summary>
        public class RecentJobCardItem
        {
            public string JobNo { get; set; } = "";
            public string InvNo { get; set; } = "";
            public string Customer { get; set; } = "";
            public string Date { get; set; } = "";
            public string Stage { get; set; } = "";
            public string Status { get; set; } = "";
            public string StageLabel
            {
                get
                {
                    return Stage switch
                    {
                        "estimate" => "Estimate",
                        "orders" => "Order",
                        "sales_items" => "Invoiced",
                        _ => Stage
                    };
                }
            }
        }
    }
}
