/*
 * Backs a cost-centre statement screen. The user picks a date range and a cost centre, and the
 * search builds one MySQL query that unions sales, purchase, account-transaction, expense and
 * journal rows tagged with a cost centre. The query computes a running balance in SQL, and the
 * rows are streamed into an observable list that supplies the debit, credit and balance totals.
 * Nine column-visibility flags are read from a settings service in the constructor and written
 * back whenever any one of them changes. Double-clicking a row opens a view chosen by that row's
 * Details text.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json.Serialization;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.cs;
using System.Diagnostics.CodeAnalysis;

namespace ZendeRix.VM.Finance
{
    public partial class CostcenterStatementVM : ObservableObject
    {
        [ObservableProperty]
        private bool _isColumnSettingsOpen;

        /// <summary>
        /// FromDate and ToDate are formatted as yyyy-MM-dd and compared with BETWEEN in
        /// SearchClick, so both ends of the range are included.
        /// </summary>
        [ObservableProperty]
        private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Today);

        [ObservableProperty]

        private DateTime _toDate = System.DateTime.Today;

        /// <summary>
        /// Holds a cost-centre id, or the sentinel "All" that the constructor sets and that the
        /// first entry of CostCentreList also uses as its idx.
        /// </summary>
        [ObservableProperty]
        private string _costCenter;

        /// <summary>
        /// Backing fields for the two properties below; both getters create a value on first read
        /// instead of returning null.
        /// </summary>
        private ObservableCollection<CostCentresSingle> _CostCentreSingleList;
        private CostCentresSingle _selectedItem;

        // ── Column visibility (persisted) ────────────────────────────────
        private bool _isDateVisible = true;
        private bool _isReferenceVisible = true;
        private bool _isCostCentreVisible = true;
        private bool _isAccountVisible = true;
        private bool _isNarrationVisible = true;
        private bool _isDetailsVisible = true;
        private bool _isDebitVisible = true;
        private bool _isCreditVisible = true;
        private bool _isBalanceVisible = true;

        /// <summary>ctor — loads persisted column visibility preferences</summary>
        public CostcenterStatementVM()
        {
            // The returned task is discarded, so the constructor returns without waiting for the
            // combo data to finish loading.
            _ = CostCentreComboHelper.Instance.EnsureLoadedAsync();
            CostCenter = "All";
            // Loads straight into the backing fields, so the property setters do not run: nothing
            // is saved back and no change notifications are raised during construction.
            LoadColumnVisibility();
        }

        private void LoadColumnVisibility()
        {
            var s = CostcenterColumnVisibilityService.Load();
            _isDateVisible = s.IsDateVisible;
            _isReferenceVisible = s.IsReferenceVisible;
            _isCostCentreVisible = s.IsCostCentreVisible;
            _isAccountVisible = s.IsAccountVisible;
            _isNarrationVisible = s.IsNarrationVisible;
            _isDetailsVisible = s.IsDetailsVisible;
            _isDebitVisible = s.IsDebitVisible;
            _isCreditVisible = s.IsCreditVisible;
            _isBalanceVisible = s.IsBalanceVisible;
        }

        private void SaveColumnVisibility()
        {
            // The full settings object is rebuilt from the current property values, so changing
            // any single flag rewrites all nine.
            CostcenterColumnVisibilityService.Save(new CostcenterColumnVisibilitySettings
            {
                IsDateVisible = IsDateVisible,
                IsReferenceVisible = IsReferenceVisible,
                IsCostCentreVisible = IsCostCentreVisible,
                IsAccountVisible = IsAccountVisible,
                IsNarrationVisible = IsNarrationVisible,
                IsDetailsVisible = IsDetailsVisible,
                IsDebitVisible = IsDebitVisible,
                IsCreditVisible = IsCreditVisible,
                IsBalanceVisible = IsBalanceVisible
            });
        }

        /// <summary>
        /// SetProperty returns true only when the value actually changes, so assigning the same
        /// value neither notifies nor saves.
        /// </summary>
        public bool IsDateVisible { get => _isDateVisible; set { if (SetProperty(ref _isDateVisible, value)) SaveColumnVisibility(); } }
        public bool IsReferenceVisible { get => _isReferenceVisible; set { if (SetProperty(ref _isReferenceVisible, value)) SaveColumnVisibility(); } }
        public bool IsCostCentreVisible { get => _isCostCentreVisible; set { if (SetProperty(ref _isCostCentreVisible, value)) SaveColumnVisibility(); } }
        public bool IsAccountVisible { get => _isAccountVisible; set { if (SetProperty(ref _isAccountVisible, value)) SaveColumnVisibility(); } }
        public bool IsNarrationVisible { get => _isNarrationVisible; set { if (SetProperty(ref _isNarrationVisible, value)) SaveColumnVisibility(); } }
        public bool IsDetailsVisible { get => _isDetailsVisible; set { if (SetProperty(ref _isDetailsVisible, value)) SaveColumnVisibility(); } }
        public bool IsDebitVisible { get => _isDebitVisible; set { if (SetProperty(ref _isDebitVisible, value)) SaveColumnVisibility(); } }
        public bool IsCreditVisible { get => _isCreditVisible; set { if (SetProperty(ref _isCreditVisible, value)) SaveColumnVisibility(); } }
        public bool IsBalanceVisible { get => _isBalanceVisible; set { if (SetProperty(ref _isBalanceVisible, value)) SaveColumnVisibility(); } }


        public ObservableCollection<CostCentresSingle> CostCentreSingleList
        {
            // Because the getter creates an empty collection on first read, it never returns null,
            // even after the setter is given null.
            get => _CostCentreSingleList ?? (_CostCentreSingleList = new ObservableCollection<CostCentresSingle>());
            set
            {
                // Swapping the reference raises no PropertyChanged here; bindings pick up the new
                // list only when a later notification such as the one in AddCostCentreSingle
                // arrives.
                if (_CostCentreSingleList != value)
                {
                    _CostCentreSingleList = value;
                }
            }
        }

        public CostCentresSingle SelectedItem
        {
            // With nothing selected, the getter returns a new empty item rather than null, so the
            // null check in MouseDoubleClick does not stop it.
            get => _selectedItem ?? (_selectedItem = new CostCentresSingle());
            set
            {
                if (value == _selectedItem) return;
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// The totals are not cached. Each read sums the current list, which is why SearchClick
        /// raises notifications for them once loading ends.
        /// </summary>
        public Double TotalCredit => CostCentreSingleList?.Sum(c => c.Credit) ?? 0;
        public Double TotalDebit => CostCentreSingleList?.Sum(r => r.Debit) ?? 0;
        /// <summary>
        /// Debit minus credit, matching the SQL running balance: debit 500 and credit 200 give 300.
        /// </summary>
        public Double TotalBalance => (TotalDebit) - (TotalCredit);

        /// <summary>
        /// Each read builds a new list with a synthetic "All" entry first, followed by the flat
        /// cost-centre data.
        /// </summary>
        public IEnumerable<Costcentre> CostCentreList
        {
            get
            {
                return new List<Costcentre>
                {
                    new Costcentre { CostCent = "All", idx = "All" }
                }.Concat(PelbevanPref._CostCentreList.FlatData).ToList();
            }
        }

        /// <summary>
        /// Each read of these properties creates a new command instance. JsonIgnore keeps them out
        /// of JSON serialization of the view model.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);
        [JsonIgnore]
        public ICommand AddNewBtn => new RelayCommand(AddNewClick, null);
        [JsonIgnore]
        public ICommand MouseDoubleBtn => new RelayCommand(MouseDoubleClick, null);


        private void MouseDoubleClick(object view)
        {
            try
            {
                if (SelectedItem == null) return;
                var idd = SelectedItem.Idd?.ToString() ?? string.Empty;
                var reference = SelectedItem.Reference.ToString() ?? string.Empty;
                var refernce = SelectedItem.Details.ToString() ?? string.Empty;

                // These checks dispatch on the Details text that SearchClick's SQL sets per
                // source. The values are distinct, so at most one branch runs, and rows tagged
                // 'Invoice' match none of them.
                if (refernce == "sales_items")
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(idd, "", "sales_items", true, true, true, false, false, false, null);
                }
                if (refernce == "inventory")
                {
                    PelbeVanInventoryHelper2.GetService().OpenInvBillView1(idd);
                }
                if (refernce == "Receipt" || refernce == "Payment")
                {
                    PelbeVanFinanceHelper2.GetService().OpenReceipt(idd, refernce, "", "");
                }
                if (refernce == "expence")
                {
                    PelbeVanFinanceHelper2.GetService().OpenExpence(idd);
                }
                if (refernce == "journal")
                {
                    PelbeVanFinanceHelper2.GetService().OprnJournalEntry(idd);
                }

            }
            catch (Exception Ex)
            {
                // Any exception raised while opening a view is shown as an error message instead
                // of escaping the command.
                MessageBox2.GetService().ShowI(Ex.Message, "Error", (int)ZendeRix.Constants.MessageType.Error);
            }
        }

        private void AddNewClick(object obj)
        {
            Costcentre costc = new Costcentre();
            // Opens the cost-centre editor on a new, empty object; the statement list is not
            // reloaded here.
            PelbeVanMainHelper2.GetService().OpenCostCenter(costc);
        }

        public void AddCostCentreSingle(CostCentresSingle cost)
        {
            // Besides the collection's own CollectionChanged, a property notification for the list
            // is raised on every add.
            CostCentreSingleList?.Add(cost);
            OnPropertyChanged(nameof(CostCentreSingleList));
        }

        private async Task SearchClick(object obj)
        {
            string v_Name;
            string idWhere = "";
            string costCentreIdsString = "";


            string query;


            // Both dates are inlined into the SQL text, and the resulting condition is applied to
            // the unioned rows in the outer WHERE.
            string Where4Cus = "(Date between '" + FromDate.ToString("yyyy-MM-dd") + "' and '" + ToDate.ToString("yyyy-MM-dd") + "')";

            // Clearing before streaming keeps results from piling up across repeated searches.
            CostCentreSingleList?.Clear();

            if (!string.IsNullOrEmpty(CostCenter))
            {
                List<string> costCentreIds = new List<string>();

                // "All" is matched after trimming and ignoring case and expands to every known id.
                // Any other value expands to its child ids.
                if (string.Equals(CostCenter.Trim(), "All", StringComparison.OrdinalIgnoreCase))
                {
                    costCentreIds = PelbevanPref._CostCentreList.GetAllIds();
                }
                else
                {
                    costCentreIds = PelbevanPref._CostCentreList.GetChildIds(CostCenter);
                    // The selected centre is appended to its own children, so rows tagged directly
                    // with it are included.
                    costCentreIds.Add(CostCenter);
                }

                if (costCentreIds.Any())
                {
                    // Each id is escaped and single-quoted, then joined with commas: ids A and B
                    // give 'A', 'B'.
                    costCentreIdsString = string.Join(", ", costCentreIds.Select(id => $"'{MySqlHelper.EscapeString(id)}'"));
                }
            }

            // This check compares exactly, without trimming or ignoring case. For "All" or an
            // empty value no id filter is added, and rows only need a non-empty costid.
            if (CostCenter != "All" && CostCenter != "")
            {
                idWhere = " and  costid IN (" + costCentreIdsString + ")";
            }

            // The currency's decimal places set both the rounding of sales credits and the scale
            // of the Balance cast: with 2, Balance becomes decimal(16, 2).
            int cur_dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            // A derived table mapping ids to display names across accounts, customers, staff
            // (first and last name joined) and suppliers. It is joined twice below to name
            // AccountCr and AccountDr.
            v_Name = "select * from (SELECT `id`,`AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer  union all SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register union all SELECT  `SupplierId`,`Supplier` FROM supplier) ";

            query = "";

            // The inner UNION ALL takes its column names from its first SELECT, so later aliases
            // such as 'cusid' or the second 'idd' are still read as costid. The rows are filtered
            // and ordered by Date. The outer query cross-joins a one-row subquery that resets
            // @Balance to 0, then adds Debit - Credit per row in arrival order: debit 100 followed
            // by credit 40 yields balances 100 and then 60.
            query = "SELECT x.*, cast((@Balance := @Balance + Debit - Credit) as decimal(16, " + cur_dec + ")) as Balance FROM " +
                      $" (SELECT `Date` as 'Dateff',`Reference`,`idd`,`AccountName`,`Narration`,`costid`,`Details`,`Debit` AS 'Debit', `Credit` AS 'Credit' From(" +
                      $" select Date,s.InvoiceNo as 'Reference', s.ItemId as 'idd',s.CosName as 'AccountName', '' as 'Narration' ,m.MoreDetails->>'$.Orderx.cost_center' as 'costid', 'sales_items' as 'Details', 0 as 'Debit', COALESCE(round(SUM(GTotal), " + cur_dec + "),0) as 'Credit' from sales_items s left outer join moredetails m on m.RefNo = s.InvoiceNo and m.mode = 'Bill1' group by s.InvoiceNo " +
                      $"  UNION ALL " +
                      $"  SELECT DATE(i.Date) as 'Date' ,i.InvId as 'Reference', i.uid as 'idd', i.Supplier as 'AccountName', '' as 'Narration' ,m.MoreDetails->>'$.cost_center' as 'costid','inventory' as 'Details', m.MoreDetails->>'$.Total' as 'Debit', 0 as 'Credit' from inventory i left join moredetails m on m.RefNo = i.InvId where m.mode = 'Purchase' AND COALESCE(m.MoreDetails->>'$.cost_center','') != '' GROUP BY i.`InvId`" +

                      $"  UNION ALL " +
                      $"  SELECT date as 'Date', Reference a, acctransaction.id as 'idd' , coalesce(b.AccountName,'Cash') as 'AccountName' , acctransaction.Particular as 'Narration', moredetails->>'$.centres' as 'costid','Invoice' as 'Details', `Amount` as 'Debit',0 as 'Credit' from acctransaction left outer JOIN (" + v_Name + " ss) a ON AccountCr=a.id  left  outer JOIN (" + v_Name + " xx) b  ON AccountDr=b.id where PelbevanRef = 'Invoice'  " +
                      $"  UNION ALL " +
                      $"  SELECT date as 'Date', `Reference`, acctransaction.id as 'idd' ,coalesce(a.AccountName,'Error Id') as 'AccountName', acctransaction.Particular as 'Narration', moredetails->>'$.centres' as 'costid','Payment' as 'Details', 0 as 'Debit', `Amount` as 'Credit' from acctransaction  left outer JOIN (" + v_Name + " ss) a ON AccountCr=a.id left outer JOIN (" + v_Name + " xx) b ON AccountDr=b.id where PelbevanRef = 'Inventory'  " +
                      $"  UNION ALL " +
                      $"  SELECT date as 'Date', concat(perfix,entryno) as 'Reference', acctransaction.id as 'idd' , coalesce(b.AccountName,'Cash') as 'AccountName' , acctransaction.Particular as 'Narration', moredetails->>'$.centres' as 'costid','Receipt' as 'Details',0 as 'Debit',Amount as 'Credit' from acctransaction left outer JOIN (" + v_Name + " ss) a ON AccountCr=a.id  left  outer JOIN (" + v_Name + " xx) b  ON AccountDr=b.id where Type = 'Receipt'  " +
                      $"  UNION ALL " +
                      $"  SELECT date as 'Date', concat(perfix,entryno) as 'Reference', acctransaction.id as 'idd' ,coalesce(a.AccountName,'Error Id') as 'AccountName', acctransaction.Particular as 'Narration', moredetails->>'$.centres' as 'costid','Payment' as 'Details', `Amount` as 'Debit', 0 as 'Credit' from acctransaction  left outer JOIN (" + v_Name + " ss) a ON AccountCr=a.id left outer JOIN (" + v_Name + " xx) b ON AccountDr=b.id where Type = 'Payment'  " +
                      $"  UNION ALL " +
                       $"  SELECT Date,expid as 'Reference',id as 'idd',PayeeName as 'AccountName',PayeeRef as 'Narration', moredetails->>'$.centres' as 'cusid' ,'expence' as 'Details',Amount as 'Debit',0 as 'Credit' FROM expence "+
                       $"  UNION ALL " +
                       $"  SELECT Date as 'Date', jvno as 'Reference',id as 'idd',Particuler as 'AccountName',Narration as 'Narration',moredetails->>'$.centres' as 'idd','journal' as 'Details', Debit as 'Debit', Credit as 'Credit' FROM journal "+
                      $"  )x where costid !='' and " + Where4Cus + $"" + idWhere + " order by Date LIMIT 18446744073709551615 )x JOIN (SELECT @Balance := 0) as tmp ";



            // Pre-build ID→Name lookup once before streaming so each row lookup is O(1)
            var _costNameLookup = (PelbevanPref._CostCentreList?.FlatData
                                   ?? new System.Collections.ObjectModel.ObservableCollection<Costcentre>())
                                  .GroupBy(c => c.idx)
                                  .ToDictionary(g => g.Key, g => g.First().CostCent);

            await foreach (var r in PelbeVanDb.MySQLStreamAsync(query, rd => new CostcenterDataFlow
            {
                Dateff = rd.GetDateTime("Dateff"),
                Reference = rd.GetString("Reference"),
                idd = rd.GetString("idd"),
                AccountName = rd.GetString("AccountName"),
                Narration = rd.GetString("Narration"),
                costid = rd.IsDBNull("costid") ? string.Empty : rd.GetString("costid"),
                Details = rd.GetString("Details"),
                Debit = rd.GetString("Debit"),
                Credit = rd.GetDouble("Credit"),
                Balance = rd.GetDouble("Balance")
            }))
            {
                // Every row is added as soon as it is streamed. CostName comes from the prebuilt
                // lookup, where a duplicated idx resolves to the first entry's name. An unknown id
                // falls back to the raw costid, and an empty one stays empty. Null Credit and
                // Balance become 0.
                AddCostCentreSingle(new CostCentresSingle
                {
                    CostDate = r.Dateff,
                    Reference = r.Reference,
                    Idd = r.idd,
                    AccountName = r.AccountName,
                    Narration = r.Narration,
                    CostId = r.costid,
                    CostName = !string.IsNullOrEmpty(r.costid)
                               && _costNameLookup.TryGetValue(r.costid, out string? cn)
                                   ? cn : r.costid,
                    Details = r.Details,
                    Debit = ZendeRixHelper.ToDouble(r.Debit),
                    Credit = r.Credit ?? 0,
                    Balance = r.Balance ?? 0
                });
            }



            // The totals are announced once, after the stream completes, rather than once per row.
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
            OnPropertyChanged(nameof(TotalBalance));





        }
    }
}
