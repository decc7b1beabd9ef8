/*
 * Backs a cheque report screen: it builds a MySQL query from the chosen type, bank, cheque status,
 * cost centre and date range, streams the rows into ChequeReportList and keeps a running total. A
 * static one-shot flag lets the next constructed instance run a dashboard search instead, which
 * lists every issued or deposited cheque with no type, bank or date filter and then falls back to
 * normal receive mode. Column visibility flags are loaded from ChequeColumnVisibilityService and
 * written back on every change. Deleting a row marks its transaction 'Disable' and re-runs the
 * search.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Finance
{
    public partial class ChequeReportVM : ObservableObject
    {
        [ObservableProperty]
        private bool _isColumnSettingsOpen;
            
        public ObservableCollection<SingleChequeModel> ChequeReportList { get; set; } = new ObservableCollection<SingleChequeModel>();
        /// <summary>
        /// Read once by the constructor and reset straight away, so only the next instance created
        /// after it is set opens in dashboard mode.
        /// </summary>
        public static bool OpenWithUnclearedChequesOnce { get; set; }
        [ObservableProperty]
        private bool _isUnclearedDashboardMode;

        [ObservableProperty]
        private bool _isDateVisible = true;

        [ObservableProperty]
        private bool _isIdRefVisible = true;

        [ObservableProperty]
        private bool _isPayeeVisible = true;

        [ObservableProperty]
        private bool _isBankVisible = true;

        [ObservableProperty]
        private bool _isAmountVisible = true;

        [ObservableProperty]
        private bool _isNarrationVisible = true;

        [ObservableProperty]
        private bool _isStatusVisible = true;
        /// <summary>
        /// Filter choices: "All" first, then the ChequeStatus names in their declaration order.
        /// </summary>
        public ObservableCollection<string> AllCheqStatusList { get; set; } = new ObservableCollection<string>(new[] { "All" }.Concat(System.Enum.GetNames(typeof(ChequeStatus))));

        [ObservableProperty]
        private ObservableCollection<AllAccounts> _selectedAccounts = new ObservableCollection<AllAccounts>();
        /// <summary>
        /// Read once when the instance is built, so a later change to the cost centre rule is not
        /// picked up by this view model.
        /// </summary>
        [ObservableProperty]
        private bool _cosVis =PelbevanPref._orgRules.costCenter ? true : false;
        /// <summary>
        /// Used with ToDate in an inclusive BETWEEN on the entry date, formatted as yyyy-MM-dd;
        /// ignored by dashboard searches.
        /// </summary>
        [ObservableProperty]
        private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);

        [ObservableProperty]
        private DateTime _toDate = DateTime.Now;

        [ObservableProperty]
        private string _costCenter;

        /// <summary>
        /// Expected values are "pay" or "recieve", compared lower-cased; it picks both the SQL type
        /// filter and which account column is treated as the bank.
        /// </summary>
        [ObservableProperty]
        private string _type = string.Empty;

        [ObservableProperty]
        private string _cheqStatus;

        [ObservableProperty]
        private string _head1 = string.Empty;

        [ObservableProperty]
        private string _head2 = string.Empty;

        private string _chequeBank;

        /// <summary>
        /// Neither load task is awaited, so cost centres and accounts keep loading after the
        /// constructor returns while the first search is already running.
        /// </summary>
        public ChequeReportVM()
        {
            LoadCostcenterAsync();
            LoadAllAccountsAsync();
            CheqStatus = "All";
            // The flag is copied and cleared before searching, so a second instance opened later
            // starts in normal mode.
            bool cameFromDashboardOpenClick = OpenWithUnclearedChequesOnce;
            IsUnclearedDashboardMode = cameFromDashboardOpenClick;
            OpenWithUnclearedChequesOnce = false;

            Type = cameFromDashboardOpenClick ? "all" : "recieve";
            SearchClick(cameFromDashboardOpenClick);
            LoadColumnSettings();
        }
        /// <summary>
        /// Writes the backing fields directly rather than the generated properties, so no change
        /// handler runs: nothing is saved back and no PropertyChanged is raised for these flags.
        /// </summary>
        private void LoadColumnSettings()
        {
            var settings = ChequeColumnVisibilityService.Load();

            _isDateVisible = settings.IsDateVisible;
            _isIdRefVisible = settings.IsIdRefVisible;
            _isPayeeVisible = settings.IsPayeeVisible;
            _isBankVisible = settings.IsBankVisible;
            _isAmountVisible = settings.IsAmountVisible;
            _isNarrationVisible = settings.IsNarrationVisible;
            _isStatusVisible = settings.IsStatusVisible;
        }

        /// <summary>
        /// Saves all seven flags together, so any single toggle persists the full current set.
        /// </summary>
        private void SaveColumnSettings()
        {
            var settings = new ChequeColumnVisibilitySettings
            {
                IsDateVisible = IsDateVisible,
                IsIdRefVisible = IsIdRefVisible,
                IsPayeeVisible = IsPayeeVisible,
                IsBankVisible = IsBankVisible,
                IsAmountVisible = IsAmountVisible,
                IsNarrationVisible = IsNarrationVisible,
                IsStatusVisible = IsStatusVisible
            };

            ChequeColumnVisibilityService.Save(settings);
        }

        partial void OnIsDateVisibleChanged(bool value)
        {
            SaveColumnSettings();
        }

        partial void OnIsIdRefVisibleChanged(bool value)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Payee and bank columns share the two header slots, so their visibility feeds
        /// IsHead1Visible and IsHead2Visible as well.
        /// </summary>
        partial void OnIsPayeeVisibleChanged(bool value)
        {
            SaveColumnSettings();
            OnPropertyChanged(nameof(IsHead1Visible));
            OnPropertyChanged(nameof(IsHead2Visible));
        }

        partial void OnIsBankVisibleChanged(bool value)
        {
            SaveColumnSettings();
            OnPropertyChanged(nameof(IsHead1Visible));
            OnPropertyChanged(nameof(IsHead2Visible));
        }

        partial void OnIsAmountVisibleChanged(bool value)
        {
            SaveColumnSettings();
        }

        partial void OnIsNarrationVisibleChanged(bool value)
        {
            SaveColumnSettings();
        }

        partial void OnIsStatusVisibleChanged(bool value)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Switching between pay and receive swaps which column sits in each header slot, so both
        /// slot visibilities are re-raised.
        /// </summary>
        partial void OnTypeChanged(string value)
        {
            OnPropertyChanged(nameof(IsHead1Visible));
            OnPropertyChanged(nameof(IsHead2Visible));
        }

        [JsonIgnore]
        public ICommand OpenColumnSettingsCommand =>
            new RelayCommand((_) =>
            {
                IsColumnSettingsOpen = !IsColumnSettingsOpen;
            });
        /// <summary>
        /// After the shared cost centre list loads, CostCentreList is re-raised and the filter is
        /// reset to "All".
        /// </summary>
        async Task LoadCostcenterAsync()
        {
            await PelbevanPref._CostCentreList.LoadCostCentre();

            OnPropertyChanged(nameof(CostCentreList));
            CostCenter = "All";
        }

        /// <summary>
        /// Builds a new list on each read with a synthetic "All" entry in front of the loaded cost
        /// centres.
        /// </summary>
        public IEnumerable<Costcentre> CostCentreList =>
            new List<Costcentre>() { new Costcentre() { CostCent = "All", idx = "All"} }.Concat(PelbevanPref._CostCentreList.Data).ToList();

        /// <summary>
        /// Refills the bank choices with an "All" entry followed by accounts whose SubGroupID is
        /// "21", then resets the bank filter to "All".
        /// </summary>
        async Task LoadAllAccountsAsync()
        {
            await AccountsModel._allAccList.LoadAllAccounts();

            SelectedAccounts.Clear();
            SelectedAccounts.Add(new AllAccounts()
            {
                Name = "All",
                id = "All"
            });

            foreach (AllAccounts acc in AccountsModel._allAccList._usersList.Where(x => x.SubGroupID == "21"))
            {
                SelectedAccounts.Add(acc);
            }

            ChequeBank1 = "All";
        }

        public string ChequeBank1
        {
            get => _chequeBank;
            set
            {
                if (_chequeBank == value)
                {
                    return;
                }

                _chequeBank = value;
                OnPropertyChanged(nameof(ChequeBank1));
            }
        }
        /// <summary>
        /// For "pay" the first slot shows the bank, otherwise the payee; e.g. with Type "pay" and
        /// IsBankVisible false, the first slot is hidden even when payee is visible.
        /// </summary>
        public bool IsHead1Visible => Type.ToLower() == "pay" ? IsBankVisible : IsPayeeVisible;

        public bool IsHead2Visible => Type.ToLower() == "pay" ? IsPayeeVisible : IsBankVisible;
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);
        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<SingleChequeModel>(DeleteClick);

        private SingleChequeModel _selectedChequeData;
        public SingleChequeModel SelectedChequeData
        {
            get => _selectedChequeData;
            set
            {
                if (_selectedChequeData == value)
                {
                    return;
                }

                _selectedChequeData = value;
                OnPropertyChanged(nameof(SelectedChequeData));
            }
        }

        /// <summary>
        /// Recomputed on every read; callers raise its change by hand after clearing or filling the
        /// list.
        /// </summary>
        public double TotalAmount => ChequeReportList.Sum(x => x.Amount);

        public void AddChequeReport(SingleChequeModel cheque)
        {
            ChequeReportList.Add(cheque);
            OnPropertyChanged(nameof(ChequeReportList));
        }

        /// <summary>
        /// Nothing is removed from the table: the matching transaction rows get PelbevanRef
        /// 'Disable', which every search filters out.
        /// </summary>
        async void DeleteClick(SingleChequeModel obj)
        {
            if (obj is null) return;

            MessageBoxResult result = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    string txnPrefix;
                    string txnEntryNo;

                    // The stored prefix and entry number are preferred; the SincAID fallback only
                    // works when it splits into at least two space-separated parts, otherwise the
                    // method returns without telling the user.
                    if (!string.IsNullOrWhiteSpace(obj.TxnPrefix) && !string.IsNullOrWhiteSpace(obj.TxnEntryNo))
                    {
                        txnPrefix = obj.TxnPrefix;
                        txnEntryNo = obj.TxnEntryNo;
                    }
                    else
                    {
                        string[] keyParts = obj.SincAID.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                        if (keyParts.Length < 2)
                        {
                            return;
                        }

                        txnPrefix = keyParts[0];
                        txnEntryNo = keyParts[1];
                    }

                    _ = await PelbeVanDb.MySQLWorkAsync($"Update  `acctransaction` set `PelbevanRef` = 'Disable' where `perfix` = '{MySqlConnector.MySqlHelper.EscapeString(txnPrefix)}' and `entryno` = '{MySqlConnector.MySqlHelper.EscapeString(txnEntryNo)}' ;", "Deleted");

                    // Refreshes as a normal search, which also clears dashboard mode.
                    SearchClick(null);
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
        }

        /// <summary>
        /// A dashboard search skips the type, bank and date filters and restricts status to Issued
        /// or Deposited; a normal search applies all filters the user set.
        /// </summary>
        public async Task SearchClick(object obj)
        {
            var dashboardSearch = obj is bool b && b;

            if (!dashboardSearch)
            {
                IsUnclearedDashboardMode = false;
            }

            string extraCondition = "";
            string partyAccountColumn = "";

            if (dashboardSearch)
            {
                Head1 = "Payee / Beneficiary";
                Head2 = "Bank";
            }
            else if (Type.ToLower() == "pay")
            {
                // For payments the bank is the debit account, so the bank filter and the first
                // header both use AccountDr.
                extraCondition += " AND `Type` IN ('Payment','Purchase') ";
                partyAccountColumn = "AccountDr";
                Head1 = "Bank";
                Head2 = "Beneficiary";
            }
            else if (Type.ToLower() == "recieve")
            {
                // For receipts the bank filter goes on the credit account, and the payee comes
                // first.
                extraCondition += " AND `Type` IN ('Receipt','Sales','Invoice','Order') ";
                partyAccountColumn = "AccountCr";
                Head1 = "Payee";
                Head2 = "Bank";
            }

            // An empty bank or "All" adds no bank condition.
            if (!dashboardSearch && !string.IsNullOrEmpty(ChequeBank1) && ChequeBank1.ToLower() != "all")
            {
                extraCondition += " AND  `" + partyAccountColumn + "` = '" + MySqlConnector.MySqlHelper.EscapeString(ChequeBank1) + "' ";
            }

            string commonCondition = string.Empty;
            string cheqCondition = string.Empty;

            if (dashboardSearch)
            {
                // A missing CheqStatus in the JSON is compared as an empty string, so such rows
                // never match these statuses.
                cheqCondition =
                    " and CASE WHEN a.moredetails->>'$.CheqStatus' IS NULL THEN '' ELSE a.moredetails->>'$.CheqStatus' END IN ('Issued','Deposited')";
            }
            else if (CheqStatus != null && CheqStatus != "All")
            {
                cheqCondition =
                    $" and CASE  WHEN a.moredetails->>'$.CheqStatus' IS NULL THEN '' ELSE a.moredetails->>'$.CheqStatus' END = '{MySqlConnector.MySqlHelper.EscapeString(CheqStatus)}'";
            }

            if (!string.IsNullOrEmpty(CostCenter))
            {
                var wantedIds = new List<string>();

                // "All" still filters, to every known cost centre id; if that list is empty no
                // cost centre condition is added.
                if (string.Equals(CostCenter.Trim(), "All", StringComparison.OrdinalIgnoreCase))
                {
                    wantedIds = PelbevanPref._CostCentreList.GetAllIds();
                }
                else
                {
                    // The chosen centre and its children are matched against the centres value in
                    // the JSON column.
                    wantedIds = PelbevanPref._CostCentreList.GetChildIds(CostCenter, includeSelf: true);
                    wantedIds.Add(CostCenter);
                }

                if (wantedIds.Any())
                {
                    commonCondition =
                        $" and a.moredetails->>'$.centres' IN ({string.Join(", ", wantedIds.Select(id => $"'{MySqlConnector.MySqlHelper.EscapeString(id ?? string.Empty)}'"))})";
                }
            }

            // Headers become the column aliases; in every mode the first header lands at ordinal 8
            // and the second at ordinal 9, which the row mapping below relies on.
            string head1Sql = $"c.`Name` AS '{Head1}'";
            string head2Sql = $"d.`Name` AS '{Head2}'";

            if (dashboardSearch)
            {
                // Per row, payments and purchases show the credit account (or the inventory
                // supplier for inventory purchases) as payee and the debit account as bank;
                // everything else is the other way round.
                head1Sql = @"(CASE
                    WHEN a.`Type` IN ('Payment','Purchase') AND a.`Type` = 'Purchase' AND a.`PelbevanRef` = 'Inventory' AND NULLIF(TRIM(invdisp.`InvSupplier`), '') IS NOT NULL THEN invdisp.`InvSupplier`
                    WHEN a.`Type` IN ('Payment','Purchase') THEN d.`Name`
                    ELSE c.`Name`
                END) AS 'Payee / Beneficiary'";
                head2Sql = @"(CASE
                    WHEN a.`Type` IN ('Payment','Purchase') THEN c.`Name`
                    ELSE d.`Name`
                END) AS 'Bank'";
            }
            else if (Type.ToLower() == "pay")
            {
                // Inventory purchases show the supplier from the matching inventory invoice
                // instead of the credit account name, when that supplier is not blank.
                head2Sql =
                    $"(CASE WHEN a.`Type` = 'Purchase' AND a.`PelbevanRef` = 'Inventory' AND NULLIF(TRIM(invdisp.`InvSupplier`), '') IS NOT NULL THEN invdisp.`InvSupplier` ELSE d.`Name` END) AS '{Head2}'";
            }
            
            string dateFilter = !dashboardSearch ? $" AND (DATE(a.`date`) between '{FromDate.ToString("yyyy-MM-dd")}' and '{ToDate.ToString("yyyy-MM-dd")}' ) " : string.Empty;

            // Only cheque rows are taken: ccc 'Cheque', or ccc 'Bank' with Mode 'Cheque' in the
            // JSON, with non-zero amount, oldest cheque date first.
            string sql = $"SELECT a.`id` AS 'TxnId', `date` AS 'EntryDate',`chqdate` AS 'ChequeDate',`ref` AS 'Refference',`Particular` AS 'Narration',\r\n                a.`perfix` AS 'TxnPrefix', a.`entryno` AS 'TxnEntryNo',\r\n                CONCAT(`perfix`,`entryno`) AS 'SincAID', {head1Sql}, {head2Sql}, `Amount`, DATEDIFF(CURDATE(), `chqdate`) AS 'Days',CASE  WHEN moredetails->>'$.CheqStatus' IS NULL THEN '' ELSE moredetails->>'$.CheqStatus' END as 'CheqStatus' FROM acctransaction a\r\n                LEFT OUTER JOIN ({Msql.AllAccounts(true)}) c ON `AccountDr`= c.`id` LEFT OUTER JOIN ({Msql.AllAccounts(true)}) d ON `AccountCr`= d.`id`\r\n                LEFT OUTER JOIN (SELECT `InvNo`, MAX(`Supplier`) AS `InvSupplier` FROM `inventory` WHERE `Ref` != 'Disable' GROUP BY `InvNo`) invdisp ON invdisp.`InvNo` = a.`Reference` AND a.`Type` = 'Purchase' AND a.`PelbevanRef` = 'Inventory'\r\n                WHERE (`ccc`= 'Cheque' OR (`ccc`='Bank' AND CASE WHEN a.moredetails->>'$.Mode' IS NULL THEN '' ELSE a.moredetails->>'$.Mode' END = 'Cheque')) AND `Amount`!=0 {commonCondition + cheqCondition} {dateFilter} and  `PelbevanRef` !='Disable' {extraCondition} ORDER BY `chqdate` ASC";

            // The total is re-raised right after clearing so the display drops to zero while rows
            // stream in.
            ChequeReportList.Clear();
            OnPropertyChanged(nameof(TotalAmount));

            try
            {
                // Columns are read by ordinal, so the SELECT list order must not change. In normal
                // mode, Head1 "Bank" (pay) takes Bank from ordinal 8 and Beneficiary from 9; for
                // receive the two are swapped. Dashboard always has Bank at 9.
                await foreach (var q in PelbeVanDb.MySQLStreamAsync(sql, r => new Models.Sealed.ChequeReportDataRow
                {
                    TxnId = (r.IsDBNull(0) ? 0 : r.GetInt32(0)).ToString(),
                    EntryDate = r.IsDBNull(1) ? null : r.GetDateTime(1),
                    ChequeDate = r.IsDBNull(2) ? null : r.GetDateTime(2),
                    Refference = r.IsDBNull(3) ? null : r.GetString(3),
                    Narration = r.IsDBNull(4) ? null : r.GetString(4),
                    SincAID = r.IsDBNull(7) ? null : r.GetString(7),
                    TxnPrefix = r.IsDBNull(5) ? null : r.GetString(5),
                    TxnEntryNo = r.IsDBNull(6) ? null : r.GetString(6),
                    Bank = dashboardSearch
                        ? (r.IsDBNull(9) ? string.Empty : r.GetString(9))
                        : (Head1.ToLower() == "bank"
                            ? (r.IsDBNull(8) ? string.Empty : r.GetString(8))
                            : (r.IsDBNull(9) ? string.Empty : r.GetString(9))),
                    Beneficiary = dashboardSearch
                        ? (r.IsDBNull(8) ? string.Empty : r.GetString(8))
                        : (Head1.ToLower() != "bank"
                            ? (r.IsDBNull(8) ? string.Empty : r.GetString(8))
                            : (r.IsDBNull(9) ? string.Empty : r.GetString(9))),
                    Amount = r.IsDBNull(10) ? null : r.GetDouble(10),
                    Days = r.IsDBNull(11) ? null : r.GetInt32(11),
                    CheqStatus = r.IsDBNull(12) ? null : r.GetString(12)
                }))
                {
                    var chequeData = new SingleChequeModel
                    {
                        TxnId = q.TxnId ?? string.Empty,
                        EntryDate = q.EntryDate,
                        ChequeDate = q.ChequeDate,
                        Reference = q.Refference ?? string.Empty,
                        Narration = q.Narration ?? string.Empty,
                        SincAID = q.SincAID ?? string.Empty,
                        TxnPrefix = q.TxnPrefix ?? string.Empty,
                        TxnEntryNo = q.TxnEntryNo ?? string.Empty,
                        Bank = q.Bank ?? string.Empty,
                        Beneficiary = q.Beneficiary ?? string.Empty,
                        Amount = q.Amount ?? 0,
                        Days = q.Days ?? 0,
                        AfterStatusSaved = () => SearchClick(null)
                    };
                    // A missing or unrecognised status string shows as Issued; it is set without
                    // saving, so loading does not write back to the database.
                    ChequeStatus chequeStatus = System.Enum.TryParse(q.CheqStatus, out ChequeStatus parsedChequeStatus) ? parsedChequeStatus : ChequeStatus.Issued;
                    chequeData.SetCheqStatusWithoutSave(chequeStatus);
                    AddChequeReport(chequeData);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "Cheque report");
            }
            finally
            {
                // Runs on success or failure. Setting Type raises the header visibility updates,
                // so the dashboard-only view does not carry over to the next search.
                if (dashboardSearch)
                {
                    // reset the dashboard-only mode so future opens are normal
                    IsUnclearedDashboardMode = false;
                    Type = "recieve";
                }
            }

            // Raised once more after all rows are added, since adding rows does not refresh the
            // total.
            OnPropertyChanged(nameof(TotalAmount));
        }
    }
}
