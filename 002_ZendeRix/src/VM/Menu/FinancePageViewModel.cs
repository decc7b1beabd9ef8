/*
 * Drives the Finance dashboard. It builds the Finance side-menu groupings and report lists from
 * runtime menu data, and fills two activity panels from MySQL: uncleared cheques and future-dated
 * journal vouchers. The constructor records the instance in a static field, starts a first load,
 * and makes sure a single static loop is running that reloads whichever instance is current every
 * 60 seconds. LoadAllAsync runs the cheque load and then the reminder load behind the
 * IsLoadingActivity flag, so overlapping triggers are dropped, not queued. Each loader reads a
 * count and a total first, then up to ten rows, and replaces its collection only after the rows
 * are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Menu
{
    // Finance Dashboard with activity panel (Cheques / Reminders)
    public partial class FinancePageViewModel : BasePageViewModel, IDisposable
    {
        /// <summary>
        /// Holds at most ten rows because of the LIMIT 10 in the list query, while
        /// UnclearedChequeCount and UnclearedChequeTotal cover every matching row; both collections
        /// are cleared and refilled on each load.
        /// </summary>
        public ObservableCollection<SingleChequeModel> UnclearedCheques { get; } = new();
        public ObservableCollection<ReminderItem> PaymentReminders { get; } = new();

        [ObservableProperty]
        private bool _isSidebarOpen;

        [ObservableProperty]
        private FinanceActivityKind _selectedActivity;

        /// <summary>
        /// The count fields also raise HasPendingFinanceStatus because that flag is computed from
        /// the two counts; the total fields do not affect it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPendingFinanceStatus))]
        private int _unclearedChequeCount;

        [ObservableProperty]
        private double _unclearedChequeTotal;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPendingFinanceStatus))]
        private int _pendingReminderCount;

        [ObservableProperty]
        private double _pendingReminderTotal;

        [ObservableProperty]
        private bool _isLoadingActivity;

        /// <summary>
        /// The load is fire-and-forget, so the constructor returns before any data arrives. Setting
        /// _currentInstance first makes the newest page the one the periodic loop refreshes; older
        /// instances stop being reloaded.
        /// </summary>
        public FinancePageViewModel()
        {
            _currentInstance = this;
            _ = LoadAllAsync();
            StartAutoReload();
        }

        /// <summary>
        /// Created per instance in StartAutoReload and cancelled in Dispose; its token is not
        /// passed to the reload loop, so what ends reloads for a disposed page is clearing
        /// _currentInstance.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Static reference to the current instance for the static background task
        /// </summary>
        private static FinancePageViewModel? _currentInstance;

        // Start the single background reload loop if it is not already running
        // (only ONE loop, even if many pages get opened afterwards)
        private static int _loopRunning;
        /// <summary>
        /// CompareExchange atomically swaps _loopRunning from 0 to 1 and returns the prior value,
        /// so only the caller that sees 0 starts the loop. Example: the first page sees 0 and
        /// starts it; a second page sees 1 and returns.
        /// </summary>
        private void StartAutoReload()
        {
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            if (System.Threading.Interlocked.CompareExchange(ref _loopRunning, 1, 0) != 0)
                return; // a loop is already running – reuse it
            _ = StartPeriodicReloadAsync();
        }

        // Class-level static loop: every 60 seconds reloads the current instance, if any.
        private static async Task StartPeriodicReloadAsync()
        {
            try
            {
                // Runs until an exception escapes; nothing in the shown code ends it otherwise.
                while (true)
                {
                    // Waiting first means the first periodic reload comes 60 seconds after start;
                    // the constructor has already done the initial load.
                    await Task.Delay(TimeSpan.FromSeconds(60));
                    // The static field is read on each tick, so a page opened later replaces the
                    // earlier one as the reload target.
                    if (FinancePageViewModel._currentInstance != null)
                    {
                        // If a load is already in progress, LoadAllAsync returns at once because
                        // of its IsLoadingActivity check.
                        await FinancePageViewModel._currentInstance.LoadAllAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Resetting the flag lets a later StartAutoReload start a new loop after this one
                // has ended.
                System.Threading.Interlocked.Exchange(ref _loopRunning, 0);
            }
        }

        /// <summary>
        /// Releases resources and detaches this instance from the reload loop
        /// </summary>
        public void Dispose()
        {
            UnsubscribeMenuStructureChanged();
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            // The instance is cleared only when it is the current one, so disposing an older page
            // does not stop reloads for a newer page.
            if (_currentInstance == this)
                _currentInstance = null;
        }

        /// <summary>
        /// The menu properties are computed afresh from runtime menu data on every read, so raising
        /// change notifications is enough to make bindings re-query them.
        /// </summary>
        protected override void OnRefreshMenuDisplay()
        {
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }

        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas
        {
            get
            {
                // If no side-menu entry has GoTo "Finance", or it has no Data, an empty sequence
                // is grouped instead.
                var menuData = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Finance");
                // Only non-report items go into the grouped menu; report items appear in
                // FavouriteReportMenus or ReportMenus.
                return MenuList.GroupWithFavouritesFirst<MenuDatas>(menuData?.Data?.Where(x => !x.IsReport)
                       ?? Enumerable.Empty<MenuDatas>(),
                       PelbevanPref._runtime.Menu.FavouriteMenuIds, HasFavouriteReports);
            }
        }

        public List<MenuDatas> FavouriteReportMenus
        {
            get
            {
                var menuData = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Finance");
                // Reports whose id is in FavouriteMenuIds, sorted by odr; ReportMenus takes the
                // complement, so each report item is in exactly one of the two lists.
                return menuData?.Data?
                      .Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                      .OrderBy(x => x.odr)
                      .ToList()
                    ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// Rebuilds the favourite list on every read.
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

        public List<MenuDatas> ReportMenus
        {
            get
            {
                var menuData = PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "Finance");
                // Same source and odr order as FavouriteReportMenus, keeping only reports that are
                // not favourites.
                return menuData?.Data?
                      .Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                      .OrderBy(x => x.odr)
                      .ToList()
                    ?? new List<MenuDatas>();
            }
        }

        public bool ShowReportMenu => ReportMenus != null && ReportMenus.Count > 0;

        public string Title => ZendeRixHelper.SwitchLanguage("Finance");
        public bool HasSidebar => true;

        /// <summary>
        /// Example: 0 uncleared cheques and 3 pending reminders gives true.
        /// </summary>
        public bool HasPendingFinanceStatus => UnclearedChequeCount > 0 || PendingReminderCount > 0;
        /// <summary>
        /// Based on the loaded collections of up to ten rows, not on the counts; it is raised by
        /// hand after each load.
        /// </summary>
        public bool HasPendingActivityItems => UnclearedCheques.Count > 0 || PaymentReminders.Count > 0;

        public bool ShowCheques => SelectedActivity == FinanceActivityKind.Cheques;
        public bool ShowReminders => SelectedActivity == FinanceActivityKind.Reminders;

        public string ActivityTitle => SelectedActivity == FinanceActivityKind.Reminders
            ? "Payment Reminders"
            : "Uncleared Cheques";

        public string ActivitySubtitle => SelectedActivity == FinanceActivityKind.Reminders
            ? "Future-dated journal entries"
            : "Cheques pending clear (Issued / Deposited)";

        /// <summary>
        /// Each read of the property creates a new command. Parsing ignores case, so "reminders"
        /// selects Reminders; an empty or unrecognised parameter leaves the selection unchanged.
        /// </summary>
        public ICommand SelectActivityCommand => new RelayCommand(p =>
        {
            var key = p?.ToString();
            if (string.IsNullOrEmpty(key)) return;
            if (Enum.TryParse<FinanceActivityKind>(key, true, out var kind))
            {
                SelectedActivity = kind;
            }
        });

        public ICommand ReloadActivityCommand => new RelayCommand((_) =>
        {
            _ = LoadAllAsync();
        });

        /// <summary>
        /// Opens the full report that matches the panel currently shown.
        /// </summary>
        public ICommand ShowMoreActivityCommand => new RelayCommand((_) =>
        {
            if (SelectedActivity == FinanceActivityKind.Reminders)
            {
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.Journalreport);
            }
            else
            {
                // Cheque report opens directly on the Uncleared tab
                ChequeReportVM.OpenWithUnclearedChequesOnce = true;
                // The flag is set before navigating so the cheque report can read it when it
                // opens.
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.ChequeReport);
            }
        });

        private async Task LoadAllAsync()
        {
            // IsLoadingActivity is set before the first await, so a second call made while a load
            // is running returns without loading.
            if (IsLoadingActivity) return;
            IsLoadingActivity = true;
            try
            {
                // Runs one after the other. Each loader catches its own exceptions, so a failed
                // cheque load still lets reminders load.
                await LoadUnclearedChequesAsync();
                await LoadPaymentRemindersAsync();
                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception)
            {
            }
            finally
            {
                IsLoadingActivity = false;
            }
        }

        /// <summary>
        /// Read-only cheque display: count/sum/list = ccc 'Cheque' WHERE
        /// moredetails->>'$.CheqStatus' IN ('Issued','Deposited').
        /// </summary>
        private async Task LoadUnclearedChequesAsync()
        {
            // Exceptions are swallowed here; on failure, values already assigned stay and the
            // earlier list is kept.
            try
            {
                // PelbevanRef is raw text ('' or 'Disable').
                string countSql =
                    "SELECT COUNT(*) FROM `acctransaction`\r\n" +
                    "WHERE `ccc`='Cheque'\r\n" +
                    "  AND JSON_VALID(`moredetails`)\r\n" +
                    "  AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')\r\n" +
                    "  AND COALESCE(`PelbevanRef`,'') <> 'Disable'" + PelbeVanBranchScope.And("`outlet_id`");
                // Uses the same filter as countSql, so the count and the total describe the same
                // rows; PelbeVanBranchScope.And appends its condition on outlet_id to both.
                string sumSql =
                    "SELECT COALESCE(SUM(`Amount`), 0) FROM `acctransaction`\r\n" +
                    "WHERE `ccc`='Cheque'\r\n" +
                    "  AND JSON_VALID(`moredetails`)\r\n" +
                    "  AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')\r\n" +
                    "  AND COALESCE(`PelbevanRef`,'') <> 'Disable'" + PelbeVanBranchScope.And("`outlet_id`");

                // The scalar comes back as a string and is converted by the helper.
                string countResult = await PelbeVanDb.MySQLStringAsync(countSql, "");
                UnclearedChequeCount = ZendeRixHelper.ConvertToInt(countResult);

                countResult = await PelbeVanDb.MySQLStringAsync(sumSql, "");
                UnclearedChequeTotal = ZendeRixHelper.ToDouble(countResult);

                // The account subquery is joined twice, once for the credit account name and once
                // for the debit account name.
                var accJoin = Msql.AllAccounts(true);
                // Lists the oldest cheques first by cheque date, falling back to entry date. Days
                // is today minus the cheque date: a cheque dated 5 days ago gives 5, a post-dated
                // one gives a negative number, and a null cheque date gives NULL, which is read as
                // 0 below.
                string listSql =
                    $"SELECT a.`perfix`, a.`entryno`, a.`date`, a.`chqdate`, a.`ref`, a.`Particular`, a.`Amount`,\r\n" +
                    $"    CASE WHEN a.`moredetails`->>'$.CheqStatus' IS NULL THEN '' ELSE a.`moredetails`->>'$.CheqStatus' END AS CheqStatus,\r\n" +
                    $"    a.`Type`,\r\n" +
                    $"    COALESCE(cr.`Name`, '') AS CrName,\r\n" +
                    $"    COALESCE(dr.`Name`, '') AS DrName,\r\n" +
                    $"    DATEDIFF(CURDATE(), a.`chqdate`) AS Days\r\n" +
                    $"FROM `acctransaction` a\r\n" +
                    $"LEFT OUTER JOIN ({accJoin}) cr ON a.`AccountCr` = cr.`id`\r\n" +
                    $"LEFT OUTER JOIN ({accJoin}) dr ON a.`AccountDr` = dr.`id`\r\n" +
                    $"WHERE a.`ccc`='Cheque'\r\n" +
                    $"  AND JSON_VALID(a.`moredetails`)\r\n" +
                    $"  AND a.`moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')\r\n" +
                    $"  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable'\r\n" +
                    $"  {PelbeVanBranchScope.And("a.`outlet_id`")}\r\n" +
                    $"ORDER BY COALESCE(a.`chqdate`, a.`date`) ASC\r\n" +
                    $"LIMIT 10";
                var list = new List<SingleChequeModel>();
                await foreach (var m in PelbeVanDb.MySQLStreamAsync(listSql, reader =>
                {
                    // Ordinals follow the SELECT column order, so both must change together.
                    string pre  = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    string txn  = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    DateTime? dtTxn  = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
                    DateTime? dtChq  = reader.IsDBNull(3) ? null : reader.GetDateTime(3);
                    string refNo = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    string narr  = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    double amt   = reader.IsDBNull(6) ? 0 : reader.GetDouble(6);
                    string status = reader.IsDBNull(7) ? "" : reader.GetString(7);
                    string type  = reader.IsDBNull(8) ? "" : reader.GetString(8);
                    string crNm  = reader.IsDBNull(9) ? "" : reader.GetString(9);
                    string drNm  = reader.IsDBNull(10) ? "" : reader.GetString(10);
                    int days     = reader.IsDBNull(11) ? 0 : reader.GetInt32(11);

                    // Case-insensitive match on four transaction types.
                    bool isReceiptLike = string.Equals(type, "Receipt", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(type, "Invoice", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(type, "Sales", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(type, "Order", StringComparison.OrdinalIgnoreCase);

                    // For receipt-like types the debit account is the bank and the credit account
                    // is the party; other types swap them. Example: Type "Payment" gives Bank =
                    // CrName and Beneficiary = DrName.
                    string bank = isReceiptLike ? drNm : crNm;
                    string party = isReceiptLike ? crNm : drNm;

                    // AfterStatusSaved reloads only the cheque panel and goes straight to
                    // LoadUnclearedChequesAsync, not through the IsLoadingActivity guard.
                    var model = new SingleChequeModel
                    {
                        SincAID = pre + txn,               // perfix + entryno
                        TxnPrefix = pre,
                        TxnEntryNo = txn,
                        EntryDate = dtTxn,
                        ChequeDate = dtChq,
                        Reference = refNo ?? string.Empty,
                        Narration = narr ?? string.Empty,
                        Bank = bank ?? string.Empty,
                        Beneficiary = party ?? string.Empty,
                        Amount = amt,
                        Days = days,
                        AfterStatusSaved = () => _ = LoadUnclearedChequesAsync()
                    };
                    // Set CheqStatus without saving
                    if (Enum.TryParse<ChequeStatus>(status, true, out var st))
                    {
                        // The stored status is applied without saving, so reading rows writes
                        // nothing back. A status that does not parse leaves the model's default.
                        model.SetCheqStatusWithoutSave(st);
                    }
                    return model;
                }))
                {
                    list.Add(m);
                }

                // The collection is cleared only after the stream has been read in full, so a
                // failure part way leaves the previous rows shown.
                UnclearedCheques.Clear();
                foreach (var m in list) UnclearedCheques.Add(m);

                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception)
            {
            }
        }

        private async Task LoadPaymentRemindersAsync()
        {
            try
            {
                // Counts distinct vouchers because one jvno spans several journal lines. A row is
                // kept when its Date is after today and either moredetails is not valid JSON or
                // its status is not 'disable', with a missing status treated as 'active'. Example:
                // {"status":"disable"} is excluded, plain text is kept.
                string countSql =
                    "SELECT COUNT(DISTINCT `jvno`) FROM `journal`\r\n" +
                    "WHERE `Date` > CURDATE()\r\n" +
                    "  AND (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.status','active') <> 'disable')" + PelbeVanBranchScope.And("`outlet_id`");
                // Sums Debit over every matching line, not per voucher.
                string aggSumSql =
                    "SELECT COALESCE(SUM(`Debit`), 0) FROM `journal`\r\n" +
                    "WHERE `Date` > CURDATE()\r\n" +
                    "  AND (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.status','active') <> 'disable')" + PelbeVanBranchScope.And("`outlet_id`");

                string result = await PelbeVanDb.MySQLStringAsync(countSql, "");
                PendingReminderCount = ZendeRixHelper.ConvertToInt(result);

                result = await PelbeVanDb.MySQLStringAsync(aggSumSql, "");
                PendingReminderTotal = ZendeRixHelper.ToDouble(result);

                // Groups lines per jvno. MAX over NULLIF picks a non-empty text value when any
                // line has one, and Amt is the voucher's debit total.
                string listSql =
                    "SELECT j.`jvno`, MAX(j.`Date`) AS `Date`,\r\n" +
                    "    COALESCE(MAX(NULLIF(j.`Particuler`, '')), '') AS Particuler,\r\n" +
                    "    COALESCE(MAX(NULLIF(j.`Narration`, '')), '') AS Narration,\r\n" +
                    "    COALESCE(MAX(NULLIF(j.`Memo`, '')), '') AS Memo,\r\n" +
                    "    COALESCE(SUM(j.`Debit`), 0) AS Amt,\r\n" +
                    // Party fallback: a.AccountName -> supplier.Supplier -> customer.Name -> ParticulerId
                    // (so supplier/customer-linked reminders still show a meaningful name)
                    "    COALESCE(MAX(a.`AccountName`), MAX(s.`Supplier`), MAX(c.`Name`), MAX(j.`ParticulerId`), '') AS PartyName\r\n" +
                    "FROM `journal` j\r\n" +
                    "LEFT JOIN `accounts` a ON a.`id` = j.`ParticulerId`\r\n" +
                    "LEFT JOIN `supplier` s ON s.`SupplierId` = j.`ParticulerId`\r\n" +
                    "LEFT JOIN `customer` c ON c.`id` = j.`ParticulerId`\r\n" +
                    "WHERE j.`Date` > CURDATE()\r\n" +
                    "  AND (NOT JSON_VALID(j.`moredetails`) OR COALESCE(j.`moredetails`->>'$.status','active') <> 'disable')" + PelbeVanBranchScope.And("j.`outlet_id`") + "\r\n" +
                    "GROUP BY j.`jvno`\r\n" +
                    "ORDER BY MAX(j.`Date`) ASC\r\n" +
                    "LIMIT 10";
                var list = new List<ReminderItem>();
                await foreach (var m in PelbeVanDb.MySQLStreamAsync(listSql, r =>
                {
                    // A null voucher number becomes "0".
                    var jvNo = r.IsDBNull(0) ? "0" : r.GetString(0);
                    var d = r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1);
                    var part = r.IsDBNull(2) ? "" : r.GetString(2);
                    var narr = r.IsDBNull(3) ? "" : r.GetString(3);
                    var memo = r.IsDBNull(4) ? "" : r.GetString(4);
                    var amt = r.IsDBNull(5) ? 0d : r.GetDouble(5);
                    var namefromjv = r.IsDBNull(6) ? "" : r.GetString(6);

                    // Whole days from today, never below 0. Example: a date three days ahead gives
                    // 3 and "in 3 days"; a missing date gives 0, which is labelled "today".
                    int daysLeft = d == DateTime.MinValue ? 0 : Math.Max(0, (d.Date - DateTime.Today).Days);
                    string daysLabel = daysLeft switch
                    {
                        0 => "today",
                        1 => "tomorrow",
                        _ => $"in {daysLeft} days"
                    };

                    // Party text is chosen in order: joined name, then memo, then narration, then
                    // particular.
                    string rawParty = !string.IsNullOrWhiteSpace(memo) ? memo :
                                       (!string.IsNullOrWhiteSpace(narr) ? narr : part);
                    string party = !string.IsNullOrWhiteSpace(namefromjv) ? namefromjv : rawParty;

                    // DateLabel uses the "dd MMM" pattern with the current culture and is empty
                    // when the date is missing.
                    return new ReminderItem
                    {
                        JvNo = jvNo,
                        Date = d,
                        DateLabel = d == DateTime.MinValue ? "" : d.ToString("dd MMM"),
                        DaysLeft = daysLeft,
                        DaysLabel = daysLabel,
                        Party = party ?? "",
                        Amount = amt
                    };
                }))
                {
                    list.Add(m);
                }

                PaymentReminders.Clear();
                foreach (var m in list) PaymentReminders.Add(m);

                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Generated hook called when SelectedActivity changes; it refreshes the properties that
        /// depend on the selection.
        /// </summary>
        partial void OnSelectedActivityChanged(FinanceActivityKind value)
        {
            OnPropertyChanged(nameof(ShowCheques));
            OnPropertyChanged(nameof(ShowReminders));
            OnPropertyChanged(nameof(ActivityTitle));
            OnPropertyChanged(nameof(ActivitySubtitle));
        }

        /// <summary>
        /// Display row for one future voucher. Its properties are init-only, so a reload builds new
        /// items instead of changing existing ones.
        /// </summary>
        public sealed class ReminderItem
        {
            public string JvNo { get; init; } = "";
            public DateTime Date { get; init; }
            public string DateLabel { get; init; } = "";
            public int DaysLeft { get; init; }
            public string DaysLabel { get; init; } = "";
            public string Party { get; init; } = "";
            public double Amount { get; init; }
        }
    }
}
