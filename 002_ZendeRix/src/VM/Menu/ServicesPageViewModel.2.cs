/*
 * Backs the services page: it counts job cards by stage for a chosen date range, lists the five
 * newest job cards, and exposes the service side menu split into regular items, favourite reports
 * and other reports. The constructor registers the instance as current, starts both loads without
 * awaiting them, and starts one shared 30-second loop that reloads whichever instance is current.
 * Date range commands set SelectedDateRange and reload the counts. GetDateRange turns that
 * selection into _fromDate, _toDate and the header text before any query is built. Dispose
 * unsubscribes from menu changes, releases its token source and detaches the static instance only
 * if it is still this one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ZendeRix.cs;
using ZendeRix.Interface;
using ZendeRix.Constants;
using ZendeRix.Local.Ms;
using ZendeRix.Model;
using ZendeRix.Models;
using ZendeRix.Repositories.Interface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ZendeRix.cs.MyDataGridHelper;

namespace ZendeRix.VM.Menu
{
    public partial class ServicesPageViewModel : BasePageViewModel, IDisposable
    {
        /// <summary>
        /// Created in StartAutoReload, then cancelled and released in Dispose; each instance owns
        /// its own.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// The most recently constructed page. The static loop reads it on every tick, so reloads
        /// always go to the newest page, not to the instance that started the loop.
        /// </summary>
        private static ServicesPageViewModel? _currentInstance;
        /// <summary>
        /// Changed only through Interlocked, so at most one reload loop exists across all instances
        /// at any time.
        /// </summary>
        private static int _loopRunning;  // 0 = not running, 1 = running

        /// <summary>
        /// The toolkit source generator turns each of these fields into a public property that
        /// raises change notifications; the counts are set by LoadJobCardStatusAsync.
        /// </summary>
        [ObservableProperty] private int _estimateCount;
        [ObservableProperty] private int _orderCount;
        [ObservableProperty] private int _paymentCount;
        [ObservableProperty] private int _totalJobCardCount;
        [ObservableProperty] private DateRangeType _selectedDateRange;
        /// <summary>
        /// The default matches the Today case of GetDateRange, so the header reads correctly before
        /// the first load finishes.
        /// </summary>
        [ObservableProperty] private string _statusTitle = "Today's Jobcards";
        [ObservableProperty] private string _statusSubtitle = "";

        /// <summary>
        /// Inclusive date range for the count queries; GetDateRange overwrites both at the start of
        /// every count load.
        /// </summary>
        private DateTime _fromDate = DateTime.Today;
        private DateTime _toDate = DateTime.Today;

        /// <summary>
        /// Cleared and refilled by LoadRecentJobCardsAsync on every load.
        /// </summary>
        public ObservableCollection<RecentJobCardItem> RecentJobCards { get; set; } = new();

        public ServicesPageViewModel()
        {
            // Set before the loads and the loop start, so the loop's first tick already sees this
            // instance.
            _currentInstance = this;
            // Fire-and-forget: both load methods catch every exception themselves, so the
            // discarded tasks do not surface errors.
            _ = LoadJobCardStatusAsync();
            _ = LoadRecentJobCardsAsync();
            StartAutoReload();
        }

        // ============================================================
        // 🔹 AUTO RELOAD EVERY 30 SECONDS
        // ============================================================
        private void StartAutoReload()
        {
            // The token source is created before the running check, so this instance still has one
            // to cancel and dispose even when another instance's loop is already active.
            _cts = new CancellationTokenSource();

            // If a loop is already running, don't start another
            if (Interlocked.CompareExchange(ref _loopRunning, 1, 0) != 0)
            {
                // CompareExchange sets the flag to 1 only if it was 0. A nonzero result means a
                // loop is already running, and it will reach this instance through
                // _currentInstance.
                return; // loop already running
            }

            _ = PeriodicReloadAsync(); // run loop once
        }

        /// <summary>
        /// Waits 30 seconds before the first reload, so it does not repeat the constructor's loads
        /// at once. The loop has no exit condition and ends only if an exception propagates; the
        /// finally block then clears the flag so a later StartAutoReload can start a new loop.
        /// </summary>
        private static async Task PeriodicReloadAsync()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30));

                    // The static field is read once into a local, so a Dispose that sets it to
                    // null between the check and the calls cannot cause a null dereference.
                    var vm = _currentInstance;
                    if (vm != null)
                    {
                        // Queue both operations in parallel
                        await Task.WhenAll(
                            vm.LoadJobCardStatusAsync(),
                            vm.LoadRecentJobCardsAsync()
                        );
                    }
                }
            }
            catch (Exception)
            {
                // ignore cancellation/errors
            }
            finally
            {
                // Resets the flag whatever ended the loop; without this, no page could ever start
                // reloading again.
                Interlocked.Exchange(ref _loopRunning, 0);
            }
        }

        public void Dispose()
        {
            // Unsubscribes first, so menu changes stop raising notifications on a page that is
            // being torn down.
            UnsubscribeMenuStructureChanged();
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            // The identity check stops an older page that is disposed after a newer one was built
            // from detaching the newer page from the loop.
            if (_currentInstance == this)
                _currentInstance = null;
        }

        // ================================================================
        // 🔹 MENU FROM DB - SERVICE MENU SECTION
        // ================================================================
        protected override void OnRefreshMenuDisplay()
        {
            // These properties are computed from PelbevanPref state on every read. Raising change
            // notifications makes the bindings read them again after the menu changes.
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }

        /// <summary>
        /// Takes the side menu entry whose GoTo is "Service" and keeps its non-report items, or an
        /// empty sequence when the entry or its data is missing. Grouping with favourites first is
        /// left to MenuList.GroupWithFavouritesFirst, which also receives HasFavouriteReports.
        /// </summary>
        public IEnumerable<IGrouping<string, MenuDatas>>? MenuDatas
        {
            get
            {
                var items = PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "Service")?
                    .Data?.Where(x => !x.IsReport) ?? Enumerable.Empty<MenuDatas>();
                return MenuList.GroupWithFavouritesFirst(items, PelbevanPref._runtime.Menu.FavouriteMenuIds, HasFavouriteReports);
            }
        }

        /// <summary>
        /// Favourite reports shown at top of Reports section (collapsible, expanded by default)
        /// </summary>
        public List<MenuDatas> FavouriteReportMenus =>
            PelbevanPref._runtime.Menu.sideMenuDatas
                .FirstOrDefault(x => x.GoTo == "Service")?
                .Data?.Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                .OrderBy(x => x.odr).ToList() ?? new List<MenuDatas>();

        /// <summary>Whether to show a Favourites section in Reports</summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

        /// <summary>Reports NOT favourited — main Reports section (non-collapsible)</summary>
        public List<MenuDatas> ReportMenus =>
            PelbevanPref._runtime.Menu.sideMenuDatas
                .FirstOrDefault(x => x.GoTo == "Service")?
                .Data?.Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                .OrderBy(x => x.odr).ToList() ?? new List<MenuDatas>();

        /// <summary>
        /// Show Report section only if there are any reports
        /// </summary>
        public bool ShowReportMenu => ReportMenus != null && ReportMenus.Count > 0;

        /// <summary>
        /// Translated through SwitchLanguage on every read, not cached.
        /// </summary>
        public string Title => "Services".SwitchLanguage();

        // ============================================================
        // 🔹 DATE RANGE COMMANDS
        // ============================================================
        public ICommand SetTodayCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.Today; _ = LoadJobCardStatusAsync(); });
        /// <summary>
        /// Each date range command property builds a new RelayCommand on every read. These commands
        /// reload only the counts, because the recent list does not depend on the date range.
        /// </summary>
        public ICommand SetThisWeekCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisWeek; _ = LoadJobCardStatusAsync(); });
        public ICommand SetThisMonthCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisMonth; _ = LoadJobCardStatusAsync(); });
        public ICommand SetThisYearCommand => new RelayCommand(_ => { SelectedDateRange = DateRangeType.ThisYear; _ = LoadJobCardStatusAsync(); });
        /// <summary>
        /// Manual reload refreshes both the counts and the recent list, the same pair the timer
        /// reloads.
        /// </summary>
        public ICommand ReloadStatusCommand => new RelayCommand(_ => 
        { 
            _ = LoadJobCardStatusAsync();
            _ = LoadRecentJobCardsAsync();
        });

        /// <summary>
        /// GetService is asserted non-null; if it returns null, the command throws.
        /// </summary>
        public ICommand ViewMoreJobCardsCommand => new RelayCommand(_ =>
        {
            // Navigate to the full job card report page
            PelbeVanMainHelper2.GetService()!.Navigate(MenuUri.JobCardReport);
        });

        // ============================================================
        // 🔹 DATE RANGE EVALUATION
        // ============================================================
        private void GetDateRange()
        {
            // The end of the range is always today, so each range runs from its start up to today,
            // not to the end of the week, month or year.
            _toDate = DateTime.Today;

            switch (SelectedDateRange)
            {
                case DateRangeType.Today:
                    _fromDate = _toDate;
                    StatusTitle = "Today's Jobcards";
                    StatusSubtitle = $"{_toDate:dd MMMM, yyyy}";
                    break;

                case DateRangeType.ThisWeek:
                    // Weeks start on Monday. DayOfWeek counts Sunday as 0, so Sunday gives
                    // (0-1+7)%7 = 6 and goes back six days to Monday, and Wednesday gives
                    // (3-1+7)%7 = 2.
                    int diff = ((int)_toDate.DayOfWeek - 1 + 7) % 7;
                    _fromDate = _toDate.AddDays(-diff);
                    StatusTitle = "This Week";
                    StatusSubtitle = $"{_fromDate:dd MMM} - {_toDate:dd MMM, yyyy}";
                    break;

                case DateRangeType.ThisMonth:
                    // The first day of the current month, so on the 17th the range covers the 1st
                    // through the 17th.
                    _fromDate = new DateTime(_toDate.Year, _toDate.Month, 1);
                    StatusTitle = "This Month";
                    StatusSubtitle = $"{_fromDate:MMMM, yyyy}";
                    break;

                case DateRangeType.ThisYear:
                    _fromDate = new DateTime(_toDate.Year, 1, 1);
                    StatusTitle = "This Year";
                    StatusSubtitle = $"{_fromDate:yyyy}";
                    break;

                default:
                    // Falls back to a single day but leaves StatusTitle and StatusSubtitle as the
                    // previous selection set them.
                    _fromDate = _toDate;
                    break;
            }
        }

        // ============================================================
        // 🔹 LOAD JOB CARD COUNTS
        // ============================================================
        public async Task LoadJobCardStatusAsync()
        {
            try
            {
                // Must run before the date strings are formatted, because it sets both ends of the
                // range.
                GetDateRange();

                // The yyyy-MM-dd format lets the text BETWEEN on the JSON date compare in calendar
                // order, provided the stored dates use the same format.
                string from = _fromDate.ToString("yyyy-MM-dd");
                string to = _toDate.ToString("yyyy-MM-dd");

                // Estimate count (table = 'estimate')
                string estimateSql =
                    $@"SELECT COUNT(*) FROM `jobcard` 
                   WHERE JSON_VALID(`moredetails`)
                     AND COALESCE(`moredetails`->>'$.disable','false')='false'
                     AND COALESCE(`moredetails`->>'$.table','')='estimate'
                     AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{from}' AND '{to}'";

                // Order count (table = 'orders')
                string orderSql =
                    $@"SELECT COUNT(*) FROM `jobcard` 
                   WHERE JSON_VALID(`moredetails`)
                     AND COALESCE(`moredetails`->>'$.disable','false')='false'
                     AND COALESCE(`moredetails`->>'$.table','')='orders'
                     AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{from}' AND '{to}'";

                // Payment count (table = 'sales_items')
                string paymentSql =
                    $@"SELECT COUNT(*) FROM `jobcard` 
                   WHERE JSON_VALID(`moredetails`)
                     AND COALESCE(`moredetails`->>'$.disable','false')='false'
                     AND COALESCE(`moredetails`->>'$.table','')='sales_items'
                     AND COALESCE(`moredetails`->>'$.date','') BETWEEN '{from}' AND '{to}'";

                // The three count queries run one after another, and ConvertToInt turns each
                // returned string into a number.
                var result = await PelbeVanDb.MySQLStringAsync(estimateSql, "", false);
                EstimateCount = result.ConvertToInt();

                // If a later query throws, the counts already assigned keep their new values,
                // while the later counts and the total keep their old ones.
                result = await PelbeVanDb.MySQLStringAsync(orderSql, "", false);
                OrderCount = result.ConvertToInt();

                // The total covers only these three stages, so job cards whose table value is
                // anything else are not counted.
                result = await PelbeVanDb.MySQLStringAsync(paymentSql, "", false);
                PaymentCount = result.ConvertToInt();

                // Total job cards count
                TotalJobCardCount = EstimateCount + OrderCount + PaymentCount;
            }
            catch (Exception)
            {
            }
        }

        // ============================================================
        // 🔹 RECENT JOB CARDS PUSH DOWN LIST MVVM
        // ============================================================
        public class RecentJobCardItem
        {
            /// <summary>
            /// Every field defaults to an empty string, so bindings never receive null.
            /// </summary>
            public string JobNo { get; set; } = "";
            public string InvNo { get; set; } = "";
            public string Customer { get; set; } = "";
            public string Date { get; set; } = "";
            public string Stage { get; set; } = "";
            /// <summary>
            /// Stage holds the raw table value from the query; StageLabel maps the three known
            /// values to display text and passes any other value through unchanged.
            /// </summary>
            public string Status { get; set; } = "";

            // Display string for Stage
            public string StageLabel => Stage switch
            {
                "estimate" => "Estimate",
                "orders" => "Order",
                "sales_items" => "Invoiced",
                _ => Stage
            };
        }

        // ============================================================
        // 🔹 OPEN JOB CARD PREVIEW - jobcard from estimate/order/invoice
        // ============================================================
        public ICommand OpenJobCardPreviewCommand => new RelayCommand<RecentJobCardItem>(OpenJobCardPreview);
        
        // jobcard from estimate/order/invoice
        private void OpenJobCardPreview(RecentJobCardItem item)
        {
            // The command parameter can be null when a binding passes nothing.
            if (item == null) return;
            
            // Determine lookup key - prefer InvNo, fallback to JobNo
            string lookupKey = !string.IsNullOrEmpty(item.InvNo) ? item.InvNo : item.JobNo;
            // With both numbers empty there is nothing to look up, so no preview opens.
            if (string.IsNullOrEmpty(lookupKey)) return;
            
            string stage = item.Stage; // 'estimate', 'orders', or 'sales_items'
            
            // The raw stage is passed as is_estimate, and the preview uses it to decide which
            // document the lookup key refers to.
            PelbeVanHelper2.GetService()!.OpenInvPreview(
                inputStr: lookupKey,
                type: "JobCard",  // Use JobCard type to load from jobcard table
                is_estimate: stage,  // 'estimate', 'orders', or 'sales_items'
                view: true,
                InvRecall: true,
                directInput: true,  // Skip JobNo input popup
                notSalesAndPurchase: false,
                editJobcardInvToggle: false,
                sendToDelivery: false,
                documentsTable: null
            );
        }

        /// <summary>
        /// Newest first by the JSON date text, with id as the tiebreak when dates are equal; the
        /// LIMIT caps the list at five rows.
        /// </summary>
        public async Task LoadRecentJobCardsAsync()
        {
            try
            {
                // Fetch recent jobcards from jobcard table ordered by date (newest first)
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
                ORDER BY COALESCE(`moredetails`->>'$.date','') DESC, `id` DESC
                LIMIT {5}";

                // Cleared before the query runs, so the list empties at once and stays empty or
                // partial if the stream throws.
                RecentJobCards.Clear();

                await foreach (var item in PelbeVanDb.MySQLStreamAsync(sql, r =>
                {
                    // Each column is checked for DBNull, and ToString's null result is turned into
                    // an empty string, so every property ends up non-null.
                    var i = new RecentJobCardItem
                    {
                        JobNo = r["JobNo"] is DBNull ? "" : r["JobNo"].ToString() ?? "",
                        InvNo = r["InvNo"] is DBNull ? "" : r["InvNo"].ToString() ?? "",
                        Customer = r["Customer"] is DBNull ? "" : r["Customer"].ToString() ?? "",
                        Date = r["Date"] is DBNull ? "" : r["Date"].ToString() ?? "",
                        Stage = r["Stage"] is DBNull ? "" : r["Stage"].ToString() ?? "",
                        Status = r["Status"] is DBNull ? "" : r["Status"].ToString() ?? ""
                    };
                    return i;
                }))
                {
                    // Rows are added one by one as they stream in, so the bound list grows while
                    // the query is still reading.
                    RecentJobCards.Add(item);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
