/*
 * Drives a bank reconciliation screen that lists unreconciled entries for one bank account and
 * stamps a bank date on the ones the user ticks. SearchClick clears both row lists and streams
 * entries for BankName, CostCenter and the FromDate–ToDate range into Reconciliations.
 * RowSelectCLick copies ticked rows into SelectedRows and keeps TotalDebit and TotalCredit in step
 * with them. SubmitClick rewrites the moredetails JSON of each selected transaction with
 * ReconBankDate, sends all updates as one batch and then searches again. footerTotalLoad loads the
 * account balance as of ToDate and raises change notifications for the footer totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static System.Collections.Specialized.BitVector32;

namespace ZendeRix.VM.Finance
{
    public partial class ReconciliationVM : ObservableObject
    {
        /// <summary>
        /// Account balance as of ToDate, set by footerTotalLoad and used as the starting figure of
        /// GrandTotal.
        /// </summary>
        [ObservableProperty] private double _balance;
        [ObservableProperty] private ReconciliationModel _selectedRecon = new();
        [ObservableProperty] private string _bankName = string.Empty;
        /// <summary>
        /// Starts from whatever ZendeRixHelper.GetReportStartDate returns for the first day of the
        /// current month.
        /// </summary>
        [ObservableProperty] private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        [ObservableProperty] private DateTime _toDate = DateTime.Today;
        [ObservableProperty] private DateTime _reconBankDate = DateTime.Today;
        [ObservableProperty] private string _costCenter = string.Empty;
        /// <summary>
        /// Shows the cost-centre filter only when the organisation rules enable cost centres.
        /// </summary>
        [ObservableProperty] private bool _cosVis = PelbevanPref._orgRules.costCenter ? true : false;
        /// <summary>
        /// Both fields are created on first read by their properties, and their setters raise no
        /// change notification, so code that changes them raises OnPropertyChanged itself.
        /// </summary>
        private ObservableCollection<ReconciliationModel> _reconciliations, _selectedRows;

        /// <summary>
        /// Running debit sum of the selected rows, changed step by step by RowSelectCLick rather
        /// than recomputed.
        /// </summary>
        [ObservableProperty]
        private double _totalDebit;

        [ObservableProperty]
        private double _totalCredit;

        public ReconciliationVM()
        {
            PelbevanPref._CostCentreList?.LoadCostCentre();
            // Not awaited, so the constructor returns before the accounts are loaded and BankName
            // may still be empty for a moment.
            _ = LoadAllAccounts();
            // "All" matches the sentinel entry of CostCentreList and means SearchClick adds no
            // cost-centre condition.
            CostCenter = "All";
        }

        private async Task LoadAllAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            // Banklist is computed from the shared account list, so the view is only told to
            // re-read it once the load has finished.
            OnPropertyChanged(nameof(Banklist));
            
            var _head = Banklist?.FirstOrDefault();
            // BankName is only filled when still empty, so a bank the user already picked is not
            // overwritten by the first account.
            if(_head != null && string.IsNullOrEmpty(BankName))
            {
                BankName = _head.id;
            }
        }

        /// <summary>
        /// Built afresh on each read from the shared account list, keeping accounts whose
        /// SubGroupID is "21"; yields null when that list or its users are not loaded.
        /// </summary>
        public IEnumerable<AllAccounts> Banklist => AccountsModel._allAccList
            ?._usersList?.Where(x=>x.SubGroupID == "21").ToList();

        public IEnumerable<Costcentre> CostCentreList
        {
            get
            {
                // Puts an "All" entry ahead of the loaded cost centres so the picker can clear the
                // filter.
                var returnerList = new List<Costcentre>{ 
                    new() {
                    CostCent = "All", id = "All"
                    }
                };

                returnerList.AddRange(PelbevanPref._CostCentreList.Data.ToList());
                return returnerList;
            }
        }

        /// <summary>
        /// Debit and Credit sum every loaded row, ticked or not, and are refreshed only when
        /// footerTotalLoad raises their notifications.
        /// </summary>
        public double Debit => Reconciliations.Sum(x => x.Debit);
        public double Credit => Reconciliations.Sum(x => x.Credit); 
        /// <summary>
        /// For example, a balance of 1000 with 200 credit and 50 debit gives 1000 + 200 − 50 =
        /// 1150.
        /// </summary>
        public double GrandTotal => Balance + Credit - Debit;
        public ObservableCollection<ReconciliationModel> Reconciliations
        {
            get => _reconciliations ?? (_reconciliations = new ObservableCollection<ReconciliationModel>());
            set { if(_reconciliations != value) { _reconciliations = value; } }
        }

        public ObservableCollection<ReconciliationModel> SelectedRows
        {
            get => _selectedRows ?? (_selectedRows = new ObservableCollection<ReconciliationModel>());
            set { if (_selectedRows != value)   { _selectedRows = value; } }
        }

        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);

        [JsonIgnore]
        public IAsyncCommand ReloadBtn => SearchBtn;

        [JsonIgnore]
        public ICommand RowSelectBtn => new RelayCommand<ReconciliationModel>(RowSelectCLick);

        [JsonIgnore]
        public IAsyncCommand SubmitBtn => new RelayCommandAsync(SubmitClick);

        private async Task SubmitClick(object obj)
        {
            try
            {
                // Stops with a message when nothing is ticked, so no query is sent.
                if(SelectedRows.Count <= 0)
                {
                    MessageBox2.GetService().ShowN("Select atleast one transaction", "Reconciliation Statement", 2);
                    return;
                }

                var sql = "";
                var _bankDate = ReconBankDate.ToString("yyyy-MM-dd");
                foreach (var _model in SelectedRows)
                {
                    // A null Trnx becomes an empty id, and the escaped value is reused in both the
                    // read and the update.
                    var _trnx = MySqlConnector.MySqlHelper.EscapeString(_model.Trnx ?? "");
                    var _moreDetailsData = "";
                    // Expense rows keep their details in the expence table and every other type in
                    // acctransaction, and the same split picks the table for the UPDATE below.
                    if(_model.Type == "Expense")
                    {
                        _moreDetailsData = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT `moredetails` FROM expence WHERE `id`='{_trnx}' ");
                    }
                    else
                    {
                        _moreDetailsData = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT `moredetails` FROM acctransaction WHERE `id`='{_trnx}' ");
                    }


                    var _moreDetailsModel = new AccTransMoreDetails();
                    
                    // When the stored text is not valid JSON, for example empty, the record starts
                    // from a new AccTransMoreDetails, so only BankDate is written.
                    if (ZendeRixHelper.IsValidJson(_moreDetailsData))
                    {
                        _moreDetailsModel = JsonConvert.DeserializeObject<AccTransMoreDetails>(_moreDetailsData, ZendeRixHelper.JsonSettings);
                    }

                    // Every selected row receives the same date, taken from ReconBankDate as
                    // yyyy-MM-dd.
                    _moreDetailsModel.BankDate = _bankDate;

                    var _moreDetailsDataToSave = MySqlConnector.MySqlHelper.EscapeString(JsonConvert.SerializeObject(_moreDetailsModel));

                    if (_model.Type == "Expense")
                    {
                        // The statements are appended into one string so all rows go to the
                        // database in a single call.
                        sql += $""" 

                            UPDATE `expence` SET `moredetails` = '{_moreDetailsDataToSave}' WHERE(`id` = '{_trnx}'); 
                       
                            """;
                    }
                    else
                    {
                        sql += $""" 

                            UPDATE `acctransaction` SET `moredetails` = '{_moreDetailsDataToSave}' WHERE(`id` = '{_trnx}'); 
                       
                            """;
                    }
                }

                if (!string.IsNullOrEmpty(sql))
                {
                    await PelbeVanDb.MySQLWorkAsync(sql, "Bank date added successfully!");
                    // The reload is not awaited; it clears SelectedRows, which makes
                    // footerTotalLoad reset the running totals to zero.
                    _ = SearchClick(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement", 2);
            }
        }

        private void RowSelectCLick(ReconciliationModel item)
        {
            // Disabled rows, those that already carry a bank reference, cannot be selected.
            if (item == null || !item.enabled) return;

            // Acts on the row's tick state as it stands when the command runs: true adds a copy
            // and its amounts, anything else removes the copy with the same SincAID and subtracts
            // the amounts.
            if (item.selectRow == true)
            {
                SelectedRows.Add(item.ShallowCopy());
                TotalDebit += item.Debit;
                TotalCredit += item.Credit;
            }
            else
            {
                var custom = SelectedRows.FirstOrDefault(x => x.SincAID == item.SincAID);
                if (custom != null)
                {
                    SelectedRows.Remove(custom);
                    TotalDebit -= item.Debit;
                    TotalCredit -= item.Credit;
                }
            }
        }

        private void AddReconciliations(ReconciliationModel reconciliation)
        {
            // The list holds copies, so later edits to the passed object do not reach the grid.
            Reconciliations?.Add(reconciliation.ShallowCopy());
            OnPropertyChanged(nameof(Reconciliations));
        }

        /// <summary>
        /// async void, so callers cannot await it; its notifications fire whenever the balance
        /// query returns.
        /// </summary>
        private async void footerTotalLoad()
        {
            try
            {
                var _balance = await PelbeVanFinanceHelper.GetAccountBalance(BankName, dateTo: ToDate);
                Balance = _balance;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement", 2);
                // On failure the totals are not refreshed and keep their previous values.
                return;
            }
            OnPropertyChanged(nameof(Debit));
            OnPropertyChanged(nameof(Credit));
            OnPropertyChanged(nameof(GrandTotal));
            // With no selection the running totals are set to zero so leftovers from an earlier
            // search do not show.
            if (SelectedRows.Count == 0)
            {
                TotalDebit = 0;
                TotalCredit = 0;
            }
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
        }

        private void AddSelectedRows(ReconciliationModel reconciliation)
        {
            SelectedRows?.Add(reconciliation.ShallowCopy());
            OnPropertyChanged(nameof(SelectedRows));

            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
        }

        /// <summary>
        /// Rebuilds both lists from the database; the cost-centre condition is placed inside the
        /// subquery built by Msql.insqlF.
        /// </summary>
        private async Task SearchClick(object obj)
        {
            var _costCenterCondition = "";
            if (CostCenter != null && CostCenter != "All")
            {
                // Compares the centres value from moredetails, empty when missing, with the
                // escaped cost-centre name.
                _costCenterCondition = $"and COALESCE(moredetails->>'$.centres','')='{MySqlConnector.MySqlHelper.EscapeString(CostCenter)}'";
            }


            // Column aliases match the names the row reader below asks for, and only rows whose
            // BankDate is empty and whose day lies within FromDate and ToDate inclusive are kept,
            // in date order.
            string sql = $"SELECT `date` AS 'EntryDate',`AccountName` AS 'Name',`xRef` AS 'reference',`invno` AS 'SincAID', `Details` "
                + $" AS 'Type',`ccc`,`Trnx`, `BankDate` AS 'BankRef', `Debit`, `Credit`  FROM ({Models.Msql.insqlF(BankName, _costCenterCondition, "", "")})  c WHERE   "
                + $" `BankDate` = '' AND (date(`date`) BETWEEN '{FromDate.ToString("yyyy-MM-dd")}' AND '{ToDate.ToString("yyyy-MM-dd")}' )  ORDER BY `date` ";



            try
            {
                Reconciliations.Clear();
                SelectedRows.Clear();
                // Called before streaming so the balance loads while rows arrive; Debit and Credit
                // may be raised before the rows are in.
                footerTotalLoad();

                var countRow = false;

                await foreach (ReconciliationDataFlow dr in PelbeVanDb.MySQLStreamAsync(sql, r => new ReconciliationDataFlow
                {
                    EntryDate = r.GetDateTime("EntryDate"),
                    Name = r.GetString("Name"),
                    reference = r.GetString("reference"),
                    SincAID = r.GetString("SincAID"),
                    Type = r.GetString("Type"),
                    ccc = r.GetString("ccc"),
                    Trnx = r.GetString("Trnx"),
                    BankRef = r.GetString("BankRef"),
                    Debit = r.GetString("Debit"),
                    Credit = r.GetString("Credit"),
                }))
                {
                    countRow = true;
                    
                    // A row with a bank reference is disabled and has no tick state (null), while
                    // a row without one is enabled and unticked.
                    bool enabled = true;
                    bool? selectRow = null;
                    if (!string.IsNullOrEmpty(dr.BankRef.ToString()))
                    {
                        enabled = false;
                    }
                    else
                    {
                        selectRow = false;
                    }

                    // EntryDate becomes dd-MM-yyyy text, or empty when the database value is null;
                    // Debit and Credit arrive as strings and are converted here.
                    var _recon = new ReconciliationModel()
                    {
                        EntryDate = (dr.EntryDate.HasValue ? dr.EntryDate.Value.ToString("dd-MM-yyyy") : null) ?? "",
                        BankRef = dr.BankRef,
                        ccc = dr.ccc,
                        Credit = dr.Credit.ToDouble(),
                        Debit = dr.Debit.ToDouble(),
                        Name = dr.Name,
                        reference = dr.reference,
                        SincAID = dr.SincAID,
                        Trnx = dr.Trnx,
                        Type = dr.Type,
                        selectRow = selectRow,
                        enabled = enabled,
                    };

                    AddReconciliations(_recon.ShallowCopy());
                }

                // With no rows the second refresh is skipped, and the first call has already reset
                // the totals.
                if (!countRow) return;
                footerTotalLoad();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement", 2);
            }
        }

        /// <summary>
        /// Adds the amounts of every ticked row to the running totals, but copies a row into
        /// SelectedRows only when no selected row has the same SincAID.
        /// </summary>
        private void getSelectedRecon()
        {
            foreach (ReconciliationModel item in Reconciliations)
            {
                if (item.selectRow == true)
                {
                    TotalDebit += item.Debit;
                    TotalCredit += item.Credit;

                    if (!SelectedRows.Any(x => x.SincAID == item.SincAID))
                        AddSelectedRows(item.ShallowCopy());
                }
            }
        }
    }
}
