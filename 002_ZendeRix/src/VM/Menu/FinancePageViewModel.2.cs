/*
 * Loads and periodically refreshes the Finance homepage activity feed. That feed has two parts:
 * cheques whose status is Issued or Deposited, and journal vouchers dated after today, each with a
 * count, a total and up to ten rows. The constructor records itself in a static field, starts a
 * load, and tries to start a static loop; only one such loop runs at a time, and every 60 seconds
 * it reloads whichever instance is current. LoadAllAsync runs the cheque loader and then the
 * reminder loader, and an IsLoadingActivity guard makes overlapping calls return early. The menu
 * properties split the runtime "Finance" side-menu entry into non-report items, favourite reports
 * and remaining reports.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System.Windows.Input;

namespace ZendeRix.VM.Menu
{
    /// <summary>
    /// Page ViewModel for the Finance homepage (Dashboard Design A2 · Activity Feed).
    /// Activity Feed = uncleared cheques (Issued/Deposited) + future-dated payment reminders.
    /// </summary>
    public partial class FinancePageViewModel : BasePageViewModel, IDisposable
    {
        // ── Reminder row ────────────────────────────────────────────────────
        public sealed class ReminderItem
        {
            /// <summary>
            /// Set to "0" when the grouped row's jvno is NULL.
            /// </summary>
            public string JvNo { get; init; } = "";
            /// <summary>
            /// DateTime.MinValue when the row's date is NULL; DateLabel is then empty and DaysLeft
            /// 0.
            /// </summary>
            public DateTime Date { get; init; }
            public string DateLabel { get; init; } = "";   // "25 Jun"
            /// <summary>
            /// Clamped to zero or more, so a date that has already passed still reads "today".
            /// </summary>
            public int DaysLeft { get; init; }
            public string DaysLabel { get; init; } = "";   // "tomorrow" / "in 5 days"
            public string Party { get; init; } = "";
            public double Amount { get; init; }
        }

        // ── State ───────────────────────────────────────────────────────────
        [ObservableProperty] private bool _isSidebarOpen;
        /// <summary>
        /// Set by SelectActivityCommand; its change hook refreshes ShowCheques, ShowReminders and
        /// both activity titles.
        /// </summary>
        [ObservableProperty] private FinanceActivityKind _selectedActivity;

        // Home-panel status figures (footer + activity).
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingFinanceStatus))]
        private int _unclearedChequeCount;
        [ObservableProperty] private double _unclearedChequeTotal;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingFinanceStatus))]
        private int _pendingReminderCount;
        /// <summary>
        /// Sums Debit over every future journal line, not only the ten voucher groups listed.
        /// </summary>
        [ObservableProperty] private double _pendingReminderTotal;
        /// <summary>
        /// Reentrancy flag for LoadAllAsync; stays true for the whole cheque-then-reminder run.
        /// </summary>
        [ObservableProperty] private bool _isLoadingActivity;

        /// <summary>
        /// Cleared and refilled after each successful cheque load, holding at most ten rows because
        /// of the query LIMIT.
        /// </summary>
        public ObservableCollection<SingleChequeModel> UnclearedCheques { get; } = new();
        /// <summary>
        /// Cleared and refilled after each successful reminder load, at most ten vouchers.
        /// </summary>
        public ObservableCollection<ReminderItem> PaymentReminders { get; } = new();

        /// <summary>Captured at load so the periodic timer can run the new instance's queries.</summary>
        private static FinancePageViewModel? _currentInstance;
        /// <summary>
        /// Created anew on each StartAutoReload; Dispose cancels and disposes it and then sets it
        /// to null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// A 0/1 flag shared by all instances, so only one periodic loop exists across page
        /// instances.
        /// </summary>
        private static int _loopRunning;

        public FinancePageViewModel()
        {
            // Assigned before the loop is started, so an already running loop switches to this
            // page on its next tick.
            _currentInstance = this;
            // Fire-and-forget; LoadAllAsync swallows its own exceptions, so the discarded task
            // does not fault.
            _ = LoadAllAsync();
            StartAutoReload();
        }

        private void StartAutoReload()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // CompareExchange stores 1 only when the flag is 0 and returns the old value; a
            // nonzero result means a loop already runs and will pick up this instance through
            // _currentInstance.
            if (Interlocked.CompareExchange(ref _loopRunning, 1, 0) != 0)
                return;
            _ = StartPeriodicReloadAsync();
        }

        private static async Task StartPeriodicReloadAsync()
        {
            try
            {
                // Waits 60 seconds, then reloads the current instance; while no instance is set
                // (for example after Dispose), it keeps waiting instead of exiting.
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(60));
                    var inst = _currentInstance;
                    if (inst is null) continue;
                    await inst.LoadAllAsync();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Resetting the flag lets a later StartAutoReload start a fresh loop if this one
                // ever ends.
                Interlocked.Exchange(ref _loopRunning, 0);
            }
        }

        public void Dispose()
        {
            UnsubscribeMenuStructureChanged();
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            // Cleared only if this is still the current instance, so disposing an older page does
            // not detach a newer one from the timer.
            if (ReferenceEquals(_currentInstance, this))
                _currentInstance = null;
        }


        /// <summary>
        /// The menu properties are computed on each read, so raising these notifications makes
        /// bindings re-query the runtime menu.
        /// </summary>
        protected override void OnRefreshMenuDisplay()
        {
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }

        /// <summary>
        /// Non-report items of the "Finance" entry, grouped with favourites first; a missing entry
        /// or null Data yields an empty sequence instead of null.
        /// </summary>
        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas =>
            (PelbevanPref._runtime.Menu.sideMenuDatas
                .FirstOrDefault(x => x.GoTo == "Finance")?.Data?
                .Where(x => x.IsReport == false)
            ?? Enumerable.Empty<MenuDatas>())
            .GroupWithFavouritesFirst(PelbevanPref._runtime.Menu.FavouriteMenuIds, HasFavouriteReports);
        /// <summary>
        /// Favourite report items ordered by odr; returns an empty list when there is no Finance
        /// entry.
        /// </summary>
        public List<MenuDatas> FavouriteReportMenus => PelbevanPref._runtime.Menu.sideMenuDatas
            .FirstOrDefault(x => x.GoTo == "Finance")?.Data?
            .Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
            .OrderBy(x => x.odr)
            .ToList() ?? new List<MenuDatas>();
        /// <summary>
        /// Rebuilds FavouriteReportMenus on every read.
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;
        /// <summary>
        /// Complement of FavouriteReportMenus: reports not in FavouriteMenuIds, so each report item
        /// lands in exactly one of the two lists.
        /// </summary>
        public List<MenuDatas> ReportMenus => PelbevanPref._runtime.Menu.sideMenuDatas
            .FirstOrDefault(x => x.GoTo == "Finance")?.Data?
            .Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
            .OrderBy(x => x.odr)
            .ToList() ?? new List<MenuDatas>();
        public bool ShowReportMenu => ReportMenus != null && ReportMenus.Count > 0;
        public string Title => "Finance".SwitchLanguage();  //lang
        public bool HasSidebar => true;
        /// <summary>
        /// Based on the database counts, while HasPendingActivityItems below reflects only the
        /// loaded collections.
        /// </summary>
        public bool HasPendingFinanceStatus => UnclearedChequeCount > 0 || PendingReminderCount > 0;
        /// <summary>
        /// Not raised automatically when the collections change; the loaders raise it explicitly
        /// after refilling.
        /// </summary>
        public bool HasPendingActivityItems => UnclearedCheques.Count > 0 || PaymentReminders.Count > 0;
        public bool ShowCheques => SelectedActivity == FinanceActivityKind.Cheques;
        public bool ShowReminders => SelectedActivity == FinanceActivityKind.Reminders;
        public string ActivityTitle =>
            SelectedActivity == FinanceActivityKind.Reminders ? "Payment Reminders" : "Uncleared Cheques";
        public string ActivitySubtitle =>
            SelectedActivity == FinanceActivityKind.Reminders
                ? "Future-dated journal entries"
                : "Cheques pending clear (Issued / Deposited)";
        /// <summary>
        /// The parameter text is parsed case-insensitively into FinanceActivityKind, so "reminders"
        /// selects Reminders; null, empty or unknown text leaves the selection unchanged.
        /// </summary>
        public ICommand SelectActivityCommand => new RelayCommand(p =>
        {
            var name = p?.ToString();
            if (string.IsNullOrEmpty(name)) return;
            if (Enum.TryParse<FinanceActivityKind>(name, ignoreCase: true, out var kind))
                SelectedActivity = kind;
        });
        /// <summary>
        /// Each read of these command properties builds a new RelayCommand instance.
        /// </summary>
        public ICommand ReloadActivityCommand => new RelayCommand(a => _ = LoadAllAsync());

        /// <summary>"Show more" footer: cheques → ChequeReport with the Uncleared/Pending
        /// filter preselected; reminders → Journal Report.</summary>
        public ICommand ShowMoreActivityCommand => new RelayCommand(_ =>
        {
            if (SelectedActivity == FinanceActivityKind.Reminders)
            {
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.Journalreport);
                return;
            }
            // The static flag is set before Navigate is called for the cheque report.
            ChequeReportVM.OpenWithUnclearedChequesOnce = true;
            PelbeVanMainHelper2.GetService().Navigate(MenuUri.ChequeReport);
        });

        /// <summary>
        /// CommunityToolkit calls this generated partial hook after SelectedActivity changes; it
        /// forwards notifications to the properties derived from it.
        /// </summary>
        partial void OnSelectedActivityChanged(FinanceActivityKind value)
        {
            OnPropertyChanged(nameof(ShowCheques));
            OnPropertyChanged(nameof(ShowReminders));
            OnPropertyChanged(nameof(ActivityTitle));
            OnPropertyChanged(nameof(ActivitySubtitle));
        }

        // ── Loaders ─────────────────────────────────────────────────────────
        private async Task LoadAllAsync()
        {
            // If the timer fires while a manual reload is running, the second call returns at once
            // instead of loading twice.
            if (IsLoadingActivity) return;
            IsLoadingActivity = true;
            try
            {
                // The two loaders run one after the other; each catches its own errors, so a
                // failed cheque load still lets reminders load.
                await LoadUnclearedChequesAsync();
                await LoadPaymentRemindersAsync();
                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception) { }
            finally
            {
                // Runs even on failure, so the guard never stays stuck at true.
                IsLoadingActivity = false;
            }
        }

        /// <summary>
        /// Uncleared cheques = Issued/Deposited cheques across the whole database
        /// (not just this financial year — a pending cheque is pending regardless of date).
        /// </summary>
        private async Task LoadUnclearedChequesAsync()
        {
            try
            {
                // A row counts when ccc is 'Cheque', moredetails is valid JSON with CheqStatus
                // Issued or Deposited, and PelbevanRef is not 'Disable'; a NULL PelbevanRef is
                // coalesced to '' and therefore kept.
                UnclearedChequeCount = (await "SELECT COUNT(*) FROM `acctransaction`\r\nWHERE `ccc`='Cheque'\r\n  AND JSON_VALID(`moredetails`)\r\n  AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')\r\n  AND COALESCE(`PelbevanRef`,'') <> 'Disable'".MySQLStringAsync()).ConvertToInt();
                UnclearedChequeTotal = (await "SELECT COALESCE(SUM(`Amount`), 0) FROM `acctransaction`\r\nWHERE `ccc`='Cheque'\r\n  AND JSON_VALID(`moredetails`)\r\n  AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')\r\n  AND COALESCE(`PelbevanRef`,'') <> 'Disable'".MySQLStringAsync()).ToDouble();

                // The same accounts subquery is inlined twice, aliased cr and dr, to resolve the
                // credit and debit account names.
                var accountsSql = Msql.AllAccounts(true);
                // Days is today minus the cheque date (negative when future-dated, NULL when there
                // is no cheque date); rows are ordered by cheque date, falling back to entry date,
                // oldest first, capped at ten.
                var sql = $@"SELECT a.`perfix`, a.`entryno`, a.`date`, a.`chqdate`, a.`ref`, a.`Particular`, a.`Amount`,
    CASE WHEN a.`moredetails`->>'$.CheqStatus' IS NULL THEN '' ELSE a.`moredetails`->>'$.CheqStatus' END AS CheqStatus,
    a.`Type`,
    COALESCE(cr.`Name`, '') AS CrName,
    COALESCE(dr.`Name`, '') AS DrName,
    DATEDIFF(CURDATE(), a.`chqdate`) AS Days
FROM `acctransaction` a
LEFT OUTER JOIN ({accountsSql}) cr ON a.`AccountCr` = cr.`id`
LEFT OUTER JOIN ({accountsSql}) dr ON a.`AccountDr` = dr.`id`
WHERE a.`ccc`='Cheque'
  AND JSON_VALID(a.`moredetails`)
  AND a.`moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')
  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable'
ORDER BY COALESCE(a.`chqdate`, a.`date`) ASC
LIMIT 10";

                // Rows are buffered first, so the bound collection is replaced only after
                // streaming completes; an error part way through leaves the previous items
                // showing.
                var list = new List<SingleChequeModel>();
                await foreach (var m in sql.MySQLStreamAsync(r =>
                {
                    // Columns are read by ordinal in SELECT order; NULLs become "", 0, or a null
                    // date.
                    var prefix = r.IsDBNull(0) ? "" : r.GetString(0);
                    var entryNo = r.IsDBNull(1) ? "" : r.GetString(1);
                    var date = !r.IsDBNull(2) ? r.GetDateTime(2) : (DateTime?)null;
                    var chqDate = !r.IsDBNull(3) ? r.GetDateTime(3) : (DateTime?)null;
                    var reference = r.IsDBNull(4) ? "" : r.GetString(4);
                    var narration = r.IsDBNull(5) ? "" : r.GetString(5);
                    var amount = r.IsDBNull(6) ? 0.0 : r.GetDouble(6);
                    var status = r.IsDBNull(7) ? "" : r.GetString(7);
                    var type = r.IsDBNull(8) ? "" : r.GetString(8);
                    var crName = r.IsDBNull(9) ? "" : r.GetString(9);
                    var drName = r.IsDBNull(10) ? "" : r.GetString(10);
                    var days = r.IsDBNull(11) ? 0 : r.GetInt32(11);

                    // For Receipt, Invoice, Sales or Order types (any case), the debit account is
                    // the bank and the credit account the beneficiary; any other type, such as
                    // "Payment", swaps them, giving bank = crName.
                    var isSales = string.Equals(type, "Receipt", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type, "Invoice", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type, "Sales", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type, "Order", StringComparison.OrdinalIgnoreCase);
                    var bank = isSales ? drName : crName;
                    var beneficiary = isSales ? crName : drName;

                    // AfterStatusSaved reloads only the cheque half of the feed, not the
                    // reminders.
                    var model = new SingleChequeModel
                    {
                        SincAID = prefix + entryNo,
                        TxnPrefix = prefix,
                        TxnEntryNo = entryNo,
                        EntryDate = date,
                        ChequeDate = chqDate,
                        Reference = reference ?? string.Empty,
                        Narration = narration ?? string.Empty,
                        Bank = bank ?? string.Empty,
                        Beneficiary = beneficiary ?? string.Empty,
                        Amount = amount,
                        Days = days,
                        AfterStatusSaved = () => _ = LoadUnclearedChequesAsync()
                    };
                    // A status text that does not parse to ChequeStatus leaves the model's status
                    // as it was.
                    if (Enum.TryParse<ChequeStatus>(status, true, out var st))
                        model.SetCheqStatusWithoutSave(st);
                    return model;
                }))
                {
                    list.Add(m);
                }

                // The collection is replaced by clear-and-refill.
                UnclearedCheques.Clear();
                foreach (var m in list) UnclearedCheques.Add(m);
                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception) { }
        }

        /// <summary>Payment reminders = future-dated journal entries, nearest first.</summary>
        private async Task LoadPaymentRemindersAsync()
        {
            try
            {
                // COUNT(DISTINCT jvno) counts a multi-line voucher once. Lines are kept when
                // moredetails is not valid JSON, or when its status (defaulting to 'active') is
                // not 'disable'.
                PendingReminderCount = (await "SELECT COUNT(DISTINCT `jvno`) FROM `journal`\r\nWHERE `Date` > CURDATE()\r\n  AND (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.status','active') <> 'disable')".MySQLStringAsync()).ConvertToInt();
                PendingReminderTotal = (await "SELECT COALESCE(SUM(`Debit`), 0) FROM `journal`\r\nWHERE `Date` > CURDATE()\r\n  AND (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.status','active') <> 'disable')".MySQLStringAsync()).ToDouble();

                // Rows are grouped per voucher. MAX(NULLIF(x,'')) picks a non-empty text value.
                // The party falls back from account name to supplier, then customer, then the raw
                // ParticulerId. Results are nearest date first, capped at ten.
                const string sql = @"SELECT j.`jvno`, MAX(j.`Date`) AS `Date`,
    COALESCE(MAX(NULLIF(j.`Particuler`, '')), '') AS Particuler,
    COALESCE(MAX(NULLIF(j.`Narration`, '')), '') AS Narration,
    COALESCE(MAX(NULLIF(j.`Memo`, '')), '') AS Memo,
    COALESCE(SUM(j.`Debit`), 0) AS Amt,
    COALESCE(MAX(a.`AccountName`), MAX(s.`Supplier`), MAX(c.`Name`), MAX(j.`ParticulerId`), '') AS PartyName
FROM `journal` j
LEFT JOIN `accounts` a ON a.`id` = j.`ParticulerId`
LEFT JOIN `supplier` s ON s.`SupplierId` = j.`ParticulerId`
LEFT JOIN `customer` c ON c.`id` = j.`ParticulerId`
WHERE j.`Date` > CURDATE()
  AND (NOT JSON_VALID(j.`moredetails`) OR COALESCE(j.`moredetails`->>'$.status','active') <> 'disable')
GROUP BY j.`jvno`
ORDER BY MAX(j.`Date`) ASC
LIMIT 10";

                var list = new List<ReminderItem>();
                await foreach (var m in sql.MySQLStreamAsync(r =>
                {
                    var jvNo = r.IsDBNull(0) ? "0" : r.GetString(0);
                    var date = r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1);
                    var particuler = r.IsDBNull(2) ? "" : r.GetString(2);
                    var narration = r.IsDBNull(3) ? "" : r.GetString(3);
                    var memo = r.IsDBNull(4) ? "" : r.GetString(4);
                    var amt = r.IsDBNull(5) ? 0.0 : r.GetDouble(5);
                    var party = r.IsDBNull(6) ? "" : r.GetString(6);

                    // Whole days from today to the date's date part, floored at 0. For example, a
                    // date three days ahead gives 3 and "in 3 days", and 1 gives "tomorrow".
                    var daysLeft = date == DateTime.MinValue ? 0 : Math.Max(0, (date.Date - DateTime.Today).Days);
                    var daysLabel = daysLeft switch { 0 => "today", 1 => "tomorrow", _ => $"in {daysLeft} days" };

                    // Memo is preferred over Narration, then Particuler; the title serves only as
                    // the party fallback when no name resolved.
                    var title = !string.IsNullOrWhiteSpace(memo) ? memo : !string.IsNullOrWhiteSpace(narration) ? narration : particuler;
                    var displayParty = !string.IsNullOrWhiteSpace(party) ? party : title;

                    return new ReminderItem
                    {
                        JvNo = jvNo,
                        Date = date,
                        DateLabel = date == DateTime.MinValue ? "" : date.ToString("dd MMM"),
                        DaysLeft = daysLeft,
                        DaysLabel = daysLabel,
                        Party = displayParty ?? "",
                        Amount = amt
                    };
                }))
                {
                    list.Add(m);
                }

                // Same clear-and-refill as the cheque list, followed by a HasPendingActivityItems
                // notification.
                PaymentReminders.Clear();
                foreach (var m in list) PaymentReminders.Add(m);
                OnPropertyChanged(nameof(HasPendingActivityItems));
            }
            catch (Exception) { }
        }
    }
}
