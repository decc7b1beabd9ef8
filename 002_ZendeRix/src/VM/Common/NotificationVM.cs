/*
 * Backs the notification popup: it loads grouped notifications for the signed-in user into Data,
 * keeps an unread count for the badge, and handles opening, marking read and deleting rows. Each
 * load takes a generation number from a shared counter. ApplyAsync and the IsLoading reset act
 * only while that number is still the latest, so an older load cannot overwrite a newer one, and
 * Dispose cancels loads the same way. Data and _unread change under _dataLock, and the count
 * bindings are raised after the lock is released. A separate set of commands opens reports, and
 * private SQL methods build summary models (job cards, stock, expiry, leads, ageing, complaints,
 * staff documents), which AddData can turn into groups.
 */
using ZendeRix.VM.Crm;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Common
{
    public partial class NotificationVM : ObservableObject, IDisposable, INotificationHost
    {
        /// <summary>
        /// Backing field for the generated FlyoutOpen property. The toggle command flips it, and
        /// opening an item, a group or the full log clears it.
        /// </summary>
        [ObservableProperty]
        private bool _flyoutOpen;

        /// <summary>
        /// Set true when a load starts. Only the latest load sets it back to false, so a superseded
        /// load never hides the spinner of a newer one.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>Popup filter: true = unread only, false = all.</summary>
        [ObservableProperty]
        private bool _showUnreadOnly;

        /// <summary>
        /// Each read of this property builds a new RelayCommand. The handler only flips the popup
        /// state and never navigates.
        /// </summary>
        public ICommand OpenNotification => new RelayCommand((_) =>
        {
            // open as popup — don't navigate away
            FlyoutOpen = !FlyoutOpen;
        });

        public ICommand ReloadCommand => new RelayCommand((a) =>
        {
            // The load runs fire-and-forget. Errors inside its try block are swallowed there, so
            // the discarded task is not observed.
            _ = LoadNotifications();
        });

        public ICommand MarkAllReadCommand => new RelayCommand((a) =>
        {
            // Called without a group, so every group is marked read locally and on the server.
            _ = MarkAllReadAsync();
        });

        /// <summary>Jump to the full activity-log page.</summary>
        public ICommand ViewAllCommand => new RelayCommand((_) =>
        {
            // Closes the popup before raising the event, so the popup is already shut when
            // subscribers navigate. The event is raised only if something is subscribed.
            FlyoutOpen = false;
            ViewAllRequested?.Invoke(this, EventArgs.Empty);
        });

        /// <summary>
        /// The generated setter calls OnShowUnreadOnlyChanged only when the value actually changes.
        /// Choosing the filter that is already active therefore does not reload.
        /// </summary>
        public ICommand ShowAllCommand => new RelayCommand((_) => { ShowUnreadOnly = false; });
        public ICommand ShowUnreadCommand => new RelayCommand((_) => { ShowUnreadOnly = true; });

        /// <summary>MainWindow subscribes to navigate to the log page.</summary>
        public event EventHandler ViewAllRequested;

        // ====================================================================
        // State
        // ====================================================================
        /// <summary>Thread-safe notification data</summary>
        public ObservableCollection<NotificationGroupVM> Data { get; } = new();
        /// <summary>
        /// Guards every change to Data and _unread. The collection is also read under this lock in
        /// IsEmpty and CountChange.
        /// </summary>
        private readonly object _dataLock = new object();
        /// <summary>
        /// Unread total behind the badge. Each apply sets it from the feed, and local mark-read and
        /// delete actions decrease it without waiting for a reload.
        /// </summary>
        private int _unread;

        // A newer load supersedes an in-flight one.
        private int _loadGeneration;

        /// <summary>Badge text: blank when nothing unread, >99 capped.</summary>
        public string TotalCount
        {
            // Examples: 0 or a negative value gives "", 5 gives "5", and 150 gives "99+". The
            // invariant culture keeps the digits free of locale formatting.
            get {
                if (_unread <= 0) return string.Empty;
                return _unread > 99
                    ? "99+"
                    : _unread.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Read without the lock. Its change notification comes from RaiseCounts after each
        /// mutation.
        /// </summary>
        public int UnreadCount => _unread;
        public bool HasUnread => _unread > 0;

        /// <summary>Thread-safe check for empty state.</summary>
        public bool IsEmpty
        {
            get
            {
                // The count is read under the lock so it does not race with the Clear-and-refill
                // in ApplyAsync.
                lock (_dataLock) return Data.Count == 0;
            }
        }

        /// <summary>
        /// Fetches in up to two passes: the cached feed is applied at once, then the feed is
        /// fetched and applied again if the refresh task reports a change and this load is still
        /// the newest.
        /// </summary>
        public async Task LoadNotifications()
        {
            // A signed-out session returns before the generation counter or IsLoading is touched.
            if (!PelbevanPref._runtime.IsLoggedIn) { return; }

            // Each call gets a unique generation. For example, load A gets 5 and load B gets 6;
            // when A reaches ApplyAsync it sees 6, not 5, and drops its result.
            int myGen = Interlocked.Increment(ref _loadGeneration);
            IsLoading = true;

            try
            {
                // The same menu set is passed to both fetches, so the cached and the fresh feed
                // are filtered alike.
                var allowed = NotificationSession.AllowedMenus;

                // Stale-while-revalidate: draw the cached board first so the
                // panel opens instantly; `refresh` finishes the live ledger
                // off-thread and the board is redrawn once it lands.
                var (feed, refresh) = await PelbeVanNotifications.GetFeedAsync(
                    NotificationSession.UserId, "", allowed, ShowUnreadOnly);

                // The first apply draws the cached groups. If a newer load has started by now, it
                // does nothing.
                await ApplyAsync(feed, myGen, allowed);

                // A second pass needs all three conditions: a refresh task exists, it resolves to
                // true, and no newer load has started. With a null refresh task there is only one
                // pass.
                if (refresh != null && await refresh && myGen == Volatile.Read(ref _loadGeneration))
                {
                    // Board changed — redraw once against the fresh ledger.
                    var fresh = await PelbeVanNotifications.LoadFeedAsync(
                        NotificationSession.UserId, "", allowed, ShowUnreadOnly);

                    // Uses the same generation. ApplyAsync checks it again under the lock, because
                    // another load may have begun during the second fetch.
                    await ApplyAsync(fresh, myGen, allowed);
                }
            }
            catch
            {
                // Silently ignore errors – don't crash the notification panel
            }
            finally
            {
                // Only the newest load clears the spinner. After Dispose raises the counter, an
                // in-flight load leaves IsLoading as it was.
                if (myGen == Volatile.Read(ref _loadGeneration))
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Thread-safe update of Data collection. Replaces the groups with the
        /// loaded feed unless a newer load has superseded this one.
        /// </summary>
        private async Task ApplyAsync(NotificationFeed feed, int myGen, IReadOnlyCollection<int> allowed)
        {
            // The unread total comes from the feed itself, not from counting the items in the
            // groups.
            int unread = feed.Unread;

            // The generation check and the rebuild run inside one lock, so no other locked
            // mutation can interleave between them.
            lock (_dataLock)
            {
                // Ignore if superseded
                if (myGen != Volatile.Read(ref _loadGeneration))
                    return;

                // Records which group types were expanded, using ordinal comparison, so the user's
                // open headings survive the rebuild.
                var expanded = Data
                    .Where(g => g.IsExpanded)
                    .Select(g => g.Type)
                    .ToHashSet(StringComparer.Ordinal);

                // True whenever Data was empty before this apply. That includes a previous apply
                // that received no groups.
                bool firstLoad = Data.Count == 0;

                // Every apply creates new group view models. A caller still holding a group from
                // before the reload will not find it by reference in Data.
                Data.Clear();
                foreach (var group in feed.Groups)
                {
                    // On a first load, Data.Count is zero only while the first group is being
                    // added. For example, groups A and B arriving on a first load leave A expanded
                    // and B collapsed, while later loads keep only the previously expanded types
                    // open.
                    Data.Add(new NotificationGroupVM(this, group)
                    {
                        IsExpanded = expanded.Contains(group.Type)
                            || (firstLoad && Data.Count == 0),
                    });
                }

                // Assigned inside the lock so the badge value changes together with the groups.
                _unread = unread;
            }

            // Raise UI-bound props after lock is released
            RaiseCounts();
            // Everything above runs synchronously. This await only keeps the method's Task
            // signature.
            await Task.CompletedTask;
        }

        /// <summary>Raise badge bindings.</summary>
        internal void RaiseCounts()
        {
            // All four badge and empty-state bindings are raised together, because every caller
            // may have changed both Data and _unread.
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>Open the notification's target — activity-style: clicking
        /// a row is how it gets marked read.</summary>
        public async Task OpenAsync(NotificationItemVM item)
        {
            // Closes the popup before awaiting the server call, so the popup disappears at once.
            FlyoutOpen = false;

            // Marking read comes first. If the server call throws, the exception reaches the
            // caller and Open is not reached.
            await MarkReadAsync(item);

            NotificationClick.Open(item.ClickAction, item.ClickMenu, item.ClickArgs);
        }

        /// <summary>Mark one notification read (activity-log style).</summary>
        public async Task MarkReadAsync(NotificationItemVM item)
        {
            // Rows that are already read, and rows with an id of zero or below, are left
            // untouched. This includes the negative ids that AddData assigns, so those rows are
            // never flagged read or sent to the server.
            if (item.IsRead || item.Id <= 0) { return; }

            // The item is flagged before the lock is taken. The group's own count and the badge
            // are then adjusted together under the lock.
            item.IsRead = true;
            lock (_dataLock)
            {
                // Finds the owning group with a linear scan over each group's items. If no group
                // holds the item, only _unread changes.
                Data.FirstOrDefault(g => g.Items.Contains(item))?.ItemRead();
                // Clamped so that a stale badge never goes below zero.
                if (_unread > 0) { _unread--; }
            }
            RaiseCounts();

            // Runs after the local update, which is not rolled back if the call fails. The
            // exception then propagates to the caller.
            await PelbeVanNotifications.MarkReadAsync(
                NotificationSession.UserId, new[] { item.Id }, "");
        }

        /// <summary>Open a type group's destination (its heading link), closing
        /// the popup — the group twin of <see cref="OpenAsync"/>.</summary>
        internal void OpenGroup(NotificationGroupVM group)
        {
            // Closes the popup, then opens the group's target with the group's own click action,
            // menu and arguments.
            FlyoutOpen = false;
            NotificationClick.Open(group.ClickAction, group.ClickMenu, group.ClickArgs);
        }

        /// <summary>Delete one notification. Optimistic: the row and badge drop
        /// at once, then the server row is removed; a failed delete comes back
        /// from the next refresh.</summary>
        public async Task DeleteAsync(NotificationItemVM item)
        {
            // Ids of zero or below are ignored, so AddData's summary rows cannot be deleted here.
            if (item.Id <= 0) { return; }

            lock (_dataLock)
            {
                // The group lookup, the removal and the badge decrement share one lock, so the
                // visible rows and the count stay in step.
                var group = Data.FirstOrDefault(g => g.Items.Contains(item));
                if (group != null)
                {
                    group.Remove(item);
                    // A group left with no items is removed, so the popup shows no empty heading.
                    if (group.Count <= 0) { Data.Remove(group); }
                }
                // Only an unread row lowers the badge, and the badge is clamped at zero.
                if (!item.IsRead && _unread > 0) { _unread--; }
            }
            RaiseCounts();

            // Server removal happens after the local removal. If it fails, the row comes back with
            // the next load rather than through any rollback here.
            await PelbeVanNotifications.DeleteAsync(
                NotificationSession.UserId, new[] { item.Id }, "");
        }

        /// <summary>Mark one group's items read, or everything when <paramref name="group"/> is null.</summary>
        internal async Task MarkAllReadAsync(NotificationGroupVM group = null)
        {
            // Matches groups by reference. Passing null selects every group.
            lock (_dataLock)
            {
                foreach (var g in Data)
                {
                    if (group == null || ReferenceEquals(g, group))
                    {
                        // The group's unread count is read before SetAllRead runs on its items.
                        _unread -= g.Unread;
                        g.SetAllRead();
                    }
                }
                // With no group, the badge is forced to 0. With one group, a negative result is
                // clamped: for example, _unread 3 minus a group Unread of 5 gives -2, which
                // becomes 0.
                if (group == null || _unread < 0) { _unread = Math.Max(0, group == null ? 0 : _unread); }
            }
            RaiseCounts();

            // A null type is sent when no group was given, matching the all-groups case above.
            await PelbeVanNotifications.MarkAllReadAsync(
                NotificationSession.UserId, group?.Type, "");

            // When filtering unread-only, marked-read rows should vanish.
            if (ShowUnreadOnly) { LoadNotifications(); }
        }

        /// <summary>Called when show-unread-only changes – reload immediately.</summary>
        partial void OnShowUnreadOnlyChanged(bool value)
        {
            // Each filter change starts a new load with the new ShowUnreadOnly value. The new
            // generation supersedes any load already running.
            LoadNotifications();
        }

        /// <summary>
        /// Raising the generation turns any running load's ApplyAsync and IsLoading reset into
        /// no-ops. The groups are then cleared under the lock.
        /// </summary>
        public void Dispose()
        {
            // Invalidate any in-flight load
            Interlocked.Increment(ref _loadGeneration);

            // Clear loaded data
            lock (_dataLock)
            {
                Data.Clear();
            }
        }
    

        /// <summary>
        /// JsonIgnore keeps this and the following commands out of JSON serialization. Each one
        /// opens a report through the service returned by GetService.
        /// </summary>
        [JsonIgnore]
        public ICommand OpenDetailCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().ComplaintsReportFun(true); }, null); } }

        [JsonIgnore]
        public ICommand OpenDetailStaffCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().EmployeeListFun(true); }, null); } }

        [JsonIgnore]
        public ICommand OrderremindCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().OpenJobcardReport(true); }, null); } }

        /// <summary>
        /// A NofityMainModel argument with mode "Ageing Pay" opens the report with "pay", and any
        /// other mode opens it with "recieve", both with true. Any other argument opens it with
        /// "pay" and false.
        /// </summary>
        [JsonIgnore]
        public ICommand NotifyAgeingDetailsCommand { get { return new RelayCommand((o) => { if (o is NofityMainModel data) { var i = data.mode == "Ageing Pay" ? ("pay") : ("recieve"); PelbeVanMainHelper2.GetService().OpenAgeingReport(i, true); } else PelbeVanMainHelper2.GetService().OpenAgeingReport("pay", false); }, null); } }

        [JsonIgnore]
        public ICommand NotifyExpireCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().OpenExpiryTab(true); }, null); } }

        /// <summary>
        /// Delegates to NotifyLeadsClick, which prepares the report's search before opening it.
        /// </summary>
        [JsonIgnore]
        public ICommand NotifyLeadsCommand { get { return new RelayCommand(NotifyLeadsClick, null); } }

        [JsonIgnore]
        public ICommand NotifyReorderCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().OpenReorderReport(true); }, null); } }

        [JsonIgnore]
        public ICommand NotifyStockCommand { get { return new RelayCommand((o) => { PelbeVanMainHelper2.GetService().OpenStockTab(true); }, null); } }


        
        /// <summary>
        /// Builds a leads report searched on "Reminder Date", from the start date
        /// GetReportStartDate returns for today up to today, and set to load as soon as it is
        /// initialised. Any exception while building or opening the report is swallowed.
        /// </summary>
        void NotifyLeadsClick(object obj)
        {
            try
            {
                var vm = new LeadsReportVM();
                vm.ReportSearch.DateFormat = "Reminder Date";
                vm.ReportSearch.DateFrm = (ZendeRixHelper.GetReportStartDate(DateTime.Today));
                vm.ReportSearch.DateTo = DateTime.Today;
                vm.AutoLoadOnInit = true;
                PelbeVanMainHelper2.GetService().OpenLeadsReport(vm);
            }
            catch { }
        }


        /// <summary>
        /// Does the same toggle as OpenNotification.
        /// </summary>
        private void OnOpenNotificationClicked(object? obj)
        {
            FlyoutOpen = !FlyoutOpen;
        }


        /// <summary>
        /// Lists up to 25 job cards whose moredetails date equals today, then counts all matches
        /// for the headline. Returns null when there are none.
        /// </summary>
        private async Task<NofityMainModel?> GetJobCardNotificationsAsync()
        {
            // The json_valid guards turn rows with invalid JSON into nulls. A null fails the
            // equality with today's date, so those rows are left out.
            string q = "select `Num`, COALESCE(`SubHead`,'') AS 'SubHead', `RemDate` AS 'Name' from " +
                "(SELECT `id` as 'Num', (case when json_valid(`moredetails`) then `moredetails`->>'$.cusName' else null end) as 'SubHead', " +
                "(case when json_valid(`moredetails`) then `moredetails`->>'$.date' else null end) as 'RemDate' from jobcard " +
                "where (case when json_valid(`moredetails`) then `moredetails`->>'$.date' else null end) = " +
                "date_format(now(),'%Y-%m-%d'))s  LIMIT 25;";

            var items = new List<NofitySingleModel>();
            // Each streamed row is mapped and collected. Missing text columns become "".
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                SubHead = r["SubHead"]?.ToString() ?? "",
                Name = r["Name"]?.ToString() ?? ""
            }))
                items.Add(item);

            // A summary is built only when at least one row came back, so no empty summary is
            // produced.
            if (items.Count > 0)
            {
                // The count query has no LIMIT, so Num can exceed the rows listed. For example, 40
                // matches give 25 listed rows, Num 40 and the text "40 Reminder Orders".
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT count(numb) FROM (SELECT (case when json_valid(`moredetails`) then `moredetails`->>'$.jobNo' else null end) as 'numb'" +
                    ",(case when json_valid(`moredetails`) then `moredetails`->>'$.cusName' else null end) as 'SubHead',(case when json_valid(`moredetails`) then " +
                    "`moredetails`->>'$.JobCardMd.jobcardtype' else null end) as 'Name', (case when json_valid(`moredetails`) then `moredetails`->>'$.date' else null end) as 'RemDate' from jobcard " +
                    "where (case when json_valid(`moredetails`) then `moredetails`->>'$.date' else null end) = date_format(now(),'%Y-%m-%d'))x ", "", false));
                return new NofityMainModel
                {
                    mode = "Jobcard",
                    Name = "Jobcard Orders",
                    Num = count,
                    SubHead = $"{count} Reminder Orders",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Items with a reorder level above zero whose stock forecast is at or below that level.
        /// The lowest forecast comes first, up to 25 rows.
        /// </summary>
        private async Task<NofityMainModel?> GetReorderNotificationsAsync()
        {
            string q = "SELECT s.`uid`, i.`Name`, s.`stock_forecast` AS 'Num'," +
                " CONCAT ('Reorder Level : ',i.`ReorderLevel`) AS 'SubHead' FROM `stock_available` s" +
                " left join `items` i on i.`UID` = s.`uid`" +
                " where i.`ReorderLevel`>= s.`stock_forecast` AND i.`ReorderLevel` > 0 group by s.uid" +
                " order by s.`stock_forecast` ASC "+
                "  LIMIT 25";

            var items = new List<NofitySingleModel>();
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {   
                Name = r["Name"]?.ToString() ?? "",
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Counts distinct uids, matching the GROUP BY in the list query.
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                       "SELECT COUNT(distinct(s.`uid`)) FROM `stock_available` s" +
                    " left join `items` i on i.`UID` = s.`uid`" +
                    " where i.`ReorderLevel`>=s.`stock_forecast` AND i.`ReorderLevel` > 0", "", false));
                return new NofityMainModel
                {
                    mode = "Reorder",
                    Name = "Reorder level",
                    Num = count,
                    SubHead = $"{count} items are below reorder level.",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Items with a forecast of zero or less, excluding those whose porc is 'service'. The
        /// lowest forecast comes first, up to 25 rows.
        /// </summary>
        private async Task<NofityMainModel?> GetStockNotificationsAsync()
        {
            string q = "SELECT s.`uid`, i.`Name`, s.`stock_forecast` AS 'Num', i.`Supplier` AS 'SubHead' " +
                " FROM `stock_available` s" +
                " left join `items` i on i.`UID` = s.`uid`" +
                " where s.`stock_forecast`<=0 and i.porc !='service' group by s.uid" +
                " order by s.`stock_forecast` ASC LIMIT 25";

            var items = new List<NofitySingleModel>();
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Name = r["Name"]?.ToString() ?? "",
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Applies the same filter as the list query but without its limit, counting
                // distinct uids.
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                     "SELECT COUNT(distinct(s.`uid`)) FROM `stock_available` s" +
                    " left join `items` i on i.`UID` = s.`uid`" +
                    " where s.`stock_forecast`<=0 and i.porc !='service' "
                    , "", false));
                return new NofityMainModel
                {
                    mode = "Stock",
                    Name = "Out of Stock",
                    Num = count,
                    SubHead = $"{count} items are out of stock.",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        private async Task<NofityMainModel?> GetExpiryNotificationsAsync()
        {
            PelbeVanItemHelper.StockQuery(false, "", "", "");
            // Joins batched item rows with inventory rows that have no batch, subtracts stock out
            // from stock in, and keeps rows with positive stock, a usable expiry date and a Days
            // value below 1. Days is the expiry date minus today, so an expiry yesterday (-1) or
            // today (0) is kept and one tomorrow (1) is not.
            string baseSql = "SELECT UID,`Name`,`NameAli`,`Batchno`,`code`,`SellingPrice`,`company`, `Brand`, `Mfg Date`," +
                " `ExpDate` as 'SubHead', (iQty - sQty) as 'Stock', `Days` as numb FROM(select x.*, iQty, sQty" +
                " from ( SELECT items.UID,items.Name,items.NameAli,b.Batchno,items.code, items.SellingPrice, items.company, items.Brand," +
                " DATE_FORMAT(iv.mfg, '%Y-%m-%d') AS 'Mfg Date', DATE_FORMAT( iv.exp, '%Y-%m-%d') AS 'ExpDate',COALESCE(DATEDIFF( iv.exp, CURDATE()), 0) AS Days" +
                " FROM items LEFT JOIN (SELECT * FROM inventory) iv ON items.UID = iv.uid LEFT JOIN (SELECT * FROM batches)b " +
                "ON items.UID = b.uid GROUP BY b.Batchno, items.UID   UNION ALL " +
                "SELECT  i.uid, i.Itemname,'',NULL AS Batchno,'',  i.ItemSellingPrice,  '', '', DATE_FORMAT(i.mfg, '%Y-%m-%d') AS 'Mfg Date', " +
                "DATE_FORMAT(i.exp, '%Y-%m-%d') AS 'ExpDate',COALESCE(DATEDIFF(i.exp, CURDATE()), 0) AS Days" +
                " FROM inventory i LEFT JOIN batches b ON i.uid = b.uid" +
                " WHERE b.Batchno IS NULL )x " +
                "left join ( SELECT `uid`, COALESCE(`stock_in`,0) AS 'iQty', COALESCE(`stock_out`,0) AS 'sQty' FROM stock_available)y on y.uid = x.UID " +
                " )z where " +
                " `ExpDate` NOT IN ('0000-00-00','0001-01-01','2000-00-00') AND COALESCE(`ExpDate`,'') != '' and (iQty - sQty) > 0 and uid!='' " +
                "and Days<1 group by UID,batchno order by UID";

            // The list is capped at 30 rows, unlike the 25 used by the other queries.
            string q = "SELECT `UID`,`Name`,`numb` as 'Num', `SubHead` from(" + baseSql + ")h limit 30";

            var items = new List<NofitySingleModel>();
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Name = r["Name"]?.ToString() ?? "",
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Counts every row of the same base query, so Num covers all expired stock rows,
                // not just the 30 listed.
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM(SELECT `UID`,`Name`,`numb` as 'Num', `SubHead` from(" +
                    baseSql + ")h) t", "", false));
                return new NofityMainModel
                {
                    mode = "Expire",
                    Name = "Expired Products",
                    Num = count,
                    SubHead = $"{count} items expired.",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Today's lead reminders. COALESCE yields the literal text 'null' when a JSON field is
        /// missing.
        /// </summary>
        private async Task<NofityMainModel?> GetLeadNotificationsAsync()
        {
            string q = "SELECT coalesce((case when json_valid(moredetails) then moredetails->>'$.Mobile' else null end),'null') as 'Name', coalesce((case when json_valid(moredetails) then moredetails->>'$.CompanyName' else null end),'null') as 'SubHead', " +
"coalesce((case when json_valid(moredetails) then moredetails->>'$.FullName' else null end),'null') as 'Name' FROM leads " +
"where str_to_date(moredetails->>'$.RemDate','%Y-%m-%d') = current_date() order by (case when json_valid(moredetails) then moredetails->>'$.RemDate' else null end) ASC"
+ " LIMIT 25 ";

            var items = new List<NofitySingleModel>();
            // Only Name and SubHead are mapped, so each item's Num keeps its default value.
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Name = r["Name"]?.ToString() ?? "",
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Counts today's leads with a non-null Mobile value. COUNT skips rows where that
                // expression is null.
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT((case when json_valid(moredetails) then moredetails->>'$.Mobile' else null end)) FROM leads " +
"where str_to_date(moredetails->>'$.RemDate','%Y-%m-%d') = current_date()" , "", false));
                return new NofityMainModel
                {
                    mode = "Leads",
                    Name = "Reminder Leads",
                    Num = count,
                    SubHead = $"{count} Reminder Lead",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Receivable ageing: one balance per invoice, kept only when it is above zero and more
        /// than 29 days old.
        /// </summary>
        private async Task<NofityMainModel?> GetReceivableNotificationsAsync()
        {
            // Sales debits are GTotal plus shipment and roundoff minus advance. Returns are
            // credited against PrevInvno or the invoice's own number, and payments come from
            // acctransaction. For example, a 1000 debit with a 400 payment gives Num 600, listed
            // as "45 days" if the invoice is 45 days old.
            string sql = @"WITH InvoiceBase AS ( SELECT s.InvoiceNo, s.Date, s.invoicetype, s.Cosid, s.CosName,s.Billstatus,s.GTotal
        , DATEDIFF(CURDATE(), s.Date) AS Days,
        COALESCE(n.MoreDetails->>'$.Shipmentx.ShipmentCharge', 0) AS ShipmentCharge, COALESCE(n.MoreDetails->>'$.Orderx.AdvanceAmount', 0) AS AdvanceAmount,
        COALESCE(n.MoreDetails->>'$.Shipmentx.roundoff', 0) AS Roundoff,
        COALESCE(n.MoreDetails->>'$.Orderx.PrevInvno', s.InvoiceNo) AS RefInvoiceNo
    FROM
        sales_items s
        LEFT JOIN moredetails n ON n.RefNo = s.InvoiceNo  AND n.`Table` = 'sales_items'
    WHERE s.Billstatus != 'Disable' AND s.Cosid != '' AND s.Date <= CURDATE() ),  Ledger AS (
    SELECT InvoiceNo, Cosid, CosName, Days, ROUND(SUM(GTotal + ShipmentCharge + Roundoff - AdvanceAmount), 0) AS Debit,
        0 AS Credit FROM InvoiceBase WHERE invoicetype != 'Return' GROUP BY InvoiceNo
    UNION ALL SELECT RefInvoiceNo AS InvoiceNo,Cosid, CosName, Days, 0 AS Debit,    ROUND(SUM(GTotal * -1 + ShipmentCharge + Roundoff - AdvanceAmount), 0) AS Credit FROM InvoiceBase WHERE invoicetype = 'Return' GROUP BY RefInvoiceNo
    UNION ALL SELECT a.Reference AS InvoiceNo,s.Cosid, s.CosName, DATEDIFF(CURDATE(), s.Date) AS Days,
        0 AS Debit, SUM(a.Amount) AS Credit FROM acctransaction a JOIN InvoiceBase s ON s.InvoiceNo = a.Reference
    WHERE  s.Billstatus != 'Disable' AND Cosid != '' AND `PelbevanRef` IN ('Invoice','CreditInvoice') GROUP BY a.Reference
    ) SELECT ROUND(SUM(Debit - Credit)) AS Num, CosName AS Name, CONCAT(MAX(Days), ' days') AS SubHead
    FROM Ledger GROUP BY InvoiceNo,  CosName HAVING Num > 0 AND MAX(Days) > 29";

            // The oldest balances come first. The unlimited sql is reused below for the count.
            string q = sql + " ORDER BY MAX(Days) DESC LIMIT 25; ";

            var items = new List<NofitySingleModel>();
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                Name = r["Name"]?.ToString() ?? "",
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Counts every qualifying invoice, not just the 25 listed.
                double count = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT count(`Num`) FROM ( " + sql + ") x; ", "", false));
                return new NofityMainModel
                {
                    mode = "Ageing Data",
                    Name = "Receivable Amount",
                    Num = count,
                    SubHead = $"{count} Receivable Amount",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Payable ageing over purchase bills: a balance above zero that is more than 29 days old,
        /// with the oldest first.
        /// </summary>
        private async Task<NofityMainModel?> GetPayableNotificationsAsync()
        {
            // The debit is InvTotal when it is non-zero; otherwise it is computed from the parts.
            // For example, TotalPrice 1000, Shipment 50, Discount 20 and TCS 'true' with TCSAmt 10
            // give 1040, less any TDSAmt when TDS is 'true' or '1'.
            string sql = @"WITH InventoryBase AS (SELECT s.InvId, s.BillNo AS InvoiceNo, s.Date, s.SupplierId AS Cosid,
         s.Supplier AS CosName,DATEDIFF(CURDATE(), s.Date) AS Days, s.TotalPrice,COALESCE(m.moredetails->>'$.Shipment', 0) AS Shipment,
         COALESCE(m.moredetails->>'$.Additional', 0) AS Additional,COALESCE(m.moredetails->>'$.Roundoff', 0) AS Roundoff,
         COALESCE(m.moredetails->>'$.Discound', 0) AS Discount,COALESCE(m.moredetails->>'$.Total', 0) AS InvTotal,COALESCE(m.moredetails->>'$.TCS', 'false') AS TCS,
         COALESCE(m.moredetails->>'$.TCSAmt', 0) AS TCSAmt,COALESCE(m.moredetails->>'$.TDS', 'false') AS TDS,COALESCE(m.moredetails->>'$.TDSAmt', 0) AS TDSAmt
    FROM inventory s LEFT JOIN moredetails m ON m.RefNo = s.InvId WHERE  s.Date <= CURDATE()  AND s.SupplierId != '' ),
    Ledger AS( SELECT  InvId,InvoiceNo,Cosid,  CosName, Days,ROUND(SUM(
              IF(InvTotal != 0, InvTotal,  TotalPrice + Shipment + Additional + Roundoff - Discount + IF(TCS IN ('true', '1'), TCSAmt, 0) - IF(TDS IN ('true', '1'), TDSAmt, 0))), 0) AS Debit, 0 AS Credit
    FROM InventoryBase GROUP BY InvId UNION ALL SELECT s.InvId, s.InvoiceNo, s.Cosid,s.CosName,s.Days,0 AS Debit, SUM(COALESCE(a.Amount, 0)) AS Credit
    FROM InventoryBase s LEFT JOIN acctransaction a ON a.Reference = s.InvId  AND a.PelbevanRef = 'inventory'  AND a.Type = 'Purchase' GROUP BY s.InvId
    UNION ALL SELECT  s.InvId,  s.InvoiceNo, s.Cosid, s.CosName,s.Days,0 AS Debit, SUM(a.Amount) AS Credit FROM acctransaction a JOIN InventoryBase s ON s.InvId = a.Reference
    WHERE a.`PelbevanRef` IN ('Inventory','CreditPurchase') GROUP BY s.InvId) SELECT  ROUND(SUM(Debit - Credit), 0) AS Num,CosName AS Name,CONCAT(MAX(Days), ' days') AS SubHead
    FROM Ledger GROUP BY InvId, CosName HAVING  Num > 0 AND MAX(Days) > 29";

            string q = sql + " ORDER BY MAX(Days) DESC LIMIT 25; ";

            var items = new List<NofitySingleModel>();
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                Name = r["Name"]?.ToString() ?? "",
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // The count passes through ConvertToInt before being stored in the double Num.
                double count = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    "SELECT count(`Num`) FROM ( " + sql + ") x; ", "", false));
                return new NofityMainModel
                {
                    mode = "Ageing Pay",
                    Name = "Payable Amount",
                    Num = count,
                    SubHead = $"{count} Payable Amount",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Complaints whose reminder date is today, with the customer's name and mobile number
        /// looked up through the cusid stored in the JSON.
        /// </summary>
        private async Task<NofityMainModel?> GetComplaintNotificationsAsync()
        {
            // RemDate is stored day-month-year. It is parsed with %d-%m-%Y and reformatted as
            // %Y-%m-%d so that it can be compared with current_date().
            string q = "SELECT (CASE WHEN JSON_VALID(c.moredetails) THEN c.moredetails->>'$.idx' ELSE null END) AS 'numb',cc.`Name` AS 'Name', cc.MobNo AS 'SubHead'," +
            "(CASE WHEN JSON_VALID(c.moredetails) THEN DATE_FORMAT(STR_TO_DATE(c.moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d') ELSE null END) AS 'RemDate' " +
            "FROM complaints c" +
            " LEFT OUTER JOIN customer cc ON cc.id = (CASE WHEN JSON_VALID(c.moredetails) THEN c.moredetails->>'$.cusid' ELSE null END)" +
            " WHERE (CASE WHEN JSON_VALID(c.moredetails) THEN DATE_FORMAT(STR_TO_DATE(c.moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d') ELSE null END) =" +
            " current_date() order by (CASE WHEN JSON_VALID(c.moredetails) THEN c.moredetails->>'$.idx' ELSE null END) ASC LIMIT 25;";


            var items = new List<NofitySingleModel>();
            // The idx value is kept as text in numb, and Num stays at its default.
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                numb = r["numb"]?.ToString() ?? "",
                Name = r["Name"]?.ToString() ?? "",
                SubHead = r["SubHead"]?.ToString() ?? ""
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // COUNT returns a single row, so the trailing LIMIT 25 does not cap the total.
                double count = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    "SELECT count((CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.idx' ELSE null END)) AS 'numb' FROM complaints" +
                    " WHERE (CASE WHEN JSON_VALID(moredetails) THEN DATE_FORMAT(STR_TO_DATE(moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d') ELSE null END) = " +
                    "current_date() order by (CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.idx' ELSE null END) ASC LIMIT 25;", "", false));
                return new NofityMainModel
                {
                    mode = "Complaints",
                    Name = "Complaints",
                    Num = count,
                    SubHead = $"{count} Complaints",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }


        /// <summary>
        /// Expands each staff member's docs array into rows, parses ExpireDate as month/day/year
        /// with a 12-hour time, and keeps documents due in under 15 days. Expiry in 10 days (10) or
        /// 3 days ago (-3) is kept; expiry in 20 days is not.
        /// </summary>
        private async Task<NofityMainModel?> GetStaffExpiryNotificationsAsync()
        {
            string q = "SELECT `Num`, `Name`, `Amt` FROM(SELECT *, DATEDIFF(`date`, CURDATE()) AS 'Amt' FROM( " +
                "SELECT idstaff_register as 'Num', fname_staff as 'Name', `cid`, " +
                "DATE_FORMAT(STR_TO_DATE(j.`ExpireDate`, '%c/%e/%Y %h:%i:%s %p'), '%Y-%m-%d') as 'date' FROM staff_register, " +
                "json_table(case when json_valid(moredetails) then moredetails->>'$.docs' else null end, '$[*]' " +
                "columns(`cid` varchar(20) path '$.CustId', `ExpireDate` varchar(25) path '$.ExpireDate')) j WHERE ExpireDate != '')x)y WHERE " +
                "Amt < 15 LIMIT 25";

            var items = new List<NofitySingleModel>();
            // Num carries the staff id and Amt the days left until expiry.
            await foreach (var item in PelbeVanDb.MySQLStreamAsync<NofitySingleModel>(q, r => new NofitySingleModel
            {
                Num = ZendeRixHelper.ToDouble(r["Num"]?.ToString()),
                Name = r["Name"]?.ToString() ?? "",
                Amt = ZendeRixHelper.ToDouble(r["Amt"]?.ToString())
            }))
                items.Add(item);

            if (items.Count > 0)
            {
                // Counts document rows, so a staff member with two qualifying documents is counted
                // twice.
                double count = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(idstaff_register) FROM(SELECT *, DATEDIFF(`date`, CURDATE()) AS 'numb' FROM( " +
                    "SELECT idstaff_register, DATE_FORMAT(STR_TO_DATE(j.`ExpireDate`, '%c/%e/%Y %h:%i:%s %p'), '%Y-%m-%d') as 'date' FROM staff_register, " +
                    "json_table(case when json_valid(moredetails) then moredetails->>'$.docs' else null end, '$[*]' columns( `ExpireDate` varchar(25) path '$.ExpireDate')) j WHERE ExpireDate != '')x)y WHERE " +
                    "numb < 15;", "", false));
                return new NofityMainModel
                {
                    mode = "Staff Expire",
                    Name = "Staff Expire",
                    Num = count,
                    SubHead = $"{count} Staff Expire",
                    Data = new ObservableCollection<NofitySingleModel>(items)
                };
            }
            return null;
        }

        
        /// <summary>
        /// Turns a summary model into a NotificationGroup and appends it to the existing groups
        /// without replacing them. A null model is ignored.
        /// </summary>
        public void AddData(NofityMainModel _Data)
        {
            if (_Data == null) return;
            // The summary becomes one group of its own kind, one unread item per line.
            var items = (_Data.Data ?? new ObservableCollection<NofitySingleModel>())
                .Select((d, i) => new NotificationItem(-(i + 1), _Data.mode ?? "", _Data.Name ?? "", d.Name ?? "", d.SubHead ?? "",
                    d.Amt, null, "info", "", 0, null, DateTime.Now, false))
                .ToList();
            // The group count is the larger of the listed items and the truncated Num. For
            // example, Num 40 with 25 items gives 40, and Num 0 with 3 items gives 3.
            var group = new NotificationGroup(_Data.mode ?? "", _Data.Name ?? "", Math.Max(items.Count, (int)_Data.Num), items.Count, "", 0, null, items);
            lock (_dataLock)
            {
                // _unread is not changed here, and TotalCount is the only property raised.
                Data.Add(new NotificationGroupVM(this, group));
                OnPropertyChanged(nameof(TotalCount));
            }
        }


        public void ClearData()
        {
            lock (_dataLock)
            {
                // Iterates over a snapshot copy and disposes each group before the collection is
                // cleared.
                foreach (var item in Data.ToList()) item.Dispose();
                Data.Clear();
                OnPropertyChanged(nameof(TotalCount));
            }
        }


        /// <summary>
        /// Sums Num across all groups under the lock, using badge-style formatting: empty or zero
        /// gives "", and over 99 gives "99+". For example, 12 plus 40 gives "52". The double is
        /// formatted with the current culture.
        /// </summary>
        public string CountChange()
        {
            lock (_dataLock)
            {
                if (Data.Count == 0) return string.Empty;
                double count = Data.Sum(x => x.Num);
                if (count > 99) return "99+";
                if (count == 0) return string.Empty;
                return count.ToString();
            }
        }
}
}
