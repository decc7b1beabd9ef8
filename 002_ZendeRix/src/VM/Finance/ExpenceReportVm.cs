/*
 * View model for the expense report screen: it extends ExpenceReportMain with column-visibility
 * flags, a settings panel toggle and commands for search, new entry and per-row edit, history,
 * reprint and delete. The constructor starts initialize without waiting for it; initialize loads
 * cost centres and accounts, then the saved column settings. Each visibility setter raises its
 * change and writes all six flags back through ExpenseColumnVisibilityService. Delete marks the
 * expense disabled in the database, reverses its account balance effects using the lines read
 * before the update, writes a user log and flags the row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    public class ExpenceReportVm : ExpenceReportMain, INotifyPropertyChanged
    {
        private bool _isAgentVisible;
        private bool _isCostCenterVisible;
        private bool _isColumnSettingsOpen;
        /// <summary>
        /// Reference, payee, description and account start visible, while agent and cost centre
        /// start hidden, until LoadColumnSettings replaces all six.
        /// </summary>
        private bool _isReferenceVisible = true;
        private bool _isPayeeVisible = true;
        private bool _isDescriptionVisible = true;
        private bool _isAccountVisible = true;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public ExpenceReportVm()
        {
            initialize();
        }
        /// <summary>
        /// LoadCostCentre is not awaited, but LoadAllAccounts is, so column settings are applied
        /// only after accounts finish loading.
        /// </summary>
        public async Task initialize()
        {
            SearchExpence.LoadCostCentre();
            await SearchExpence.LoadAllAccounts();
            LoadColumnSettings();
        }

        private void LoadColumnSettings()
        {
            var settings = ExpenseColumnVisibilityService.Load();
            // Fields are written directly, not through the setters, so loading does not save the
            // values it just read.
            _isReferenceVisible = settings.IsReferenceVisible;
            _isPayeeVisible = settings.IsPayeeVisible;
            _isDescriptionVisible = settings.IsDescriptionVisible;
            _isAccountVisible = settings.IsAccountVisible;
            _isAgentVisible = settings.IsAgentVisible;
            _isCostCenterVisible = settings.IsCostCenterVisible;
            // Notifications are raised after all six fields are set, so bound columns refresh once
            // per flag with the loaded values.
            OnPropertyChanged(nameof(IsReferenceVisible));
            OnPropertyChanged(nameof(IsPayeeVisible));
            OnPropertyChanged(nameof(IsDescriptionVisible));
            OnPropertyChanged(nameof(IsAccountVisible));
            OnPropertyChanged(nameof(IsAgentVisible));
            OnPropertyChanged(nameof(IsCostCenterVisible));
        }

        /// <summary>
        /// Builds a snapshot of all six current flags, so saving after one change also stores the
        /// other five unchanged.
        /// </summary>
        private void SaveColumnSettings()
        {
            var settings = new ExpenseColumnVisibilitySettings
            {
                IsReferenceVisible = IsReferenceVisible,
                IsPayeeVisible = IsPayeeVisible,
                IsDescriptionVisible = IsDescriptionVisible,
                IsAccountVisible = IsAccountVisible,
                IsAgentVisible = IsAgentVisible,
                IsCostCenterVisible = IsCostCenterVisible
            };
            ExpenseColumnVisibilityService.Save(settings);
        }

        public bool IsReferenceVisible
        {
            get => _isReferenceVisible;
            set
            {
                _isReferenceVisible = value;
                OnPropertyChanged(nameof(IsReferenceVisible));
                SaveColumnSettings();
            }
        }

        public bool IsPayeeVisible
        {
            get => _isPayeeVisible;
            set
            {
                _isPayeeVisible = value;
                OnPropertyChanged(nameof(IsPayeeVisible));
                SaveColumnSettings();
            }
        }

        public bool IsDescriptionVisible
        {
            get => _isDescriptionVisible;
            set
            {
                _isDescriptionVisible = value;
                OnPropertyChanged(nameof(IsDescriptionVisible));
                SaveColumnSettings();
            }
        }

        public bool IsAccountVisible
        {
            get => _isAccountVisible;
            set
            {
                _isAccountVisible = value;
                OnPropertyChanged(nameof(IsAccountVisible));
                SaveColumnSettings();
            }
        }

        public bool IsAgentVisible
        {
            get => _isAgentVisible;
            set
            {
                _isAgentVisible = value;
                OnPropertyChanged(nameof(IsAgentVisible));
                SaveColumnSettings();
            }
        }

        public bool IsCostCenterVisible
        {
            get => _isCostCenterVisible;
            set
            {
                _isCostCenterVisible = value;
                OnPropertyChanged(nameof(IsCostCenterVisible));
                SaveColumnSettings();
            }
        }

        /// <summary>
        /// Opening state only shows or hides the settings panel; it is not saved with the column
        /// settings.
        /// </summary>
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        /// <summary>
        /// Each read of a command property builds a new RelayCommand; JsonIgnore keeps these
        /// commands out of System.Text.Json output of the view model.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand OpenColumnSettingsCommand => new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);

        /// <summary>
        /// The command parameter supplies the search criteria; SearchFn uses this view model when
        /// the parameter is null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand SearchBtn => new RelayCommand<ExpenceReportMain>(SearchFn);

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand AddNewExpence => new RelayCommand(AddnewFn);


        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ExpEditBtn => new RelayCommand<ExpenceReportListModel>(ExpEditClick);

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand HistoryBtn => new RelayCommand<ExpenceReportListModel>(HistoryClick);

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ReprintBtn => new RelayCommand<ExpenceReportListModel>(ReporintClick);

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<ExpenceReportListModel>(DeleteClick);


        /// <summary>
        /// Runs as async void from a command, so failures after the confirmation are caught locally
        /// and shown rather than returned to the caller.
        /// </summary>
        async void DeleteClick(ExpenceReportListModel? obj)
        {
            if (obj == null)
            {
                return;
            }

            var id = obj.ExpenseId;

            if (await MessageBox2.GetService().ShowMD($"Are you sure want delete all Expence Id in EXP-{id}?","Confirm Deletion",MessageBoxButton.YesNo)== MessageBoxResult.Yes)
            {
                try
                {
                    // The id is escaped before it is interpolated into the SQL text; a null id
                    // becomes an empty string here.
                    string safeId = MySqlConnector.MySqlHelper.EscapeString(id ?? "");
                    // Soft delete: the row stays in the table and only the Status key inside the
                    // moredetails JSON is set to disable.
                    string query = @$"UPDATE  `expence` SET moredetails = JSON_SET(moredetails, '$.Status', 'disable') where `expid`='{safeId}';";
                    // Lines are read before the status update, so the balance reversal uses the
                    // lines as they stood before the delete.
                    var expLinesBefore = await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(id);
                    await PelbeVanDb.MySQLWorkAsync(query, "Deleted");
                    // Passing -1 applies the fetched lines' deltas with a negative sign, undoing
                    // what the expense contributed to account balances.
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(expLinesBefore, -1);
                    await PelbeVanItemHelper.InsertUserLogs(id.ToString(), obj.TotalExpence, "Expence", "expence", "Delete", false, "", "", "", "");
                    // The row is flagged only after the update, reversal and log all succeed; any
                    // exception skips this and shows its message instead.
                    obj.DisableExpence = true;
                }
                catch(Exception ex)
                {
                    await MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the print input from the row's expense lines and totals; the other sections are
        /// passed as empty tables and lists.
        /// </summary>
        async void ReporintClick(ExpenceReportListModel? obj)
        {
            DataTable RecordFound = new DataTable();
            DataTable gtdt = new DataTable();
            List<DataTable> Images = new List<DataTable>();
            List<CashCounterList> vouchers = new List<CashCounterList>();
            DataTable pinf = ZendeRixHelper.ToDataTablex(obj.expenceList);
            DataTable calc = ZendeRixHelper.ToDataTablex1(obj.TotalCalc);

            await PrintBulid.PrintDayClose("Expense", SettingsModel._PelbevanSet.form, pinf, calc, RecordFound, gtdt, Images, false);

        }


        /// <summary>
        /// A null row is ignored; otherwise the expense id is handed to the finance helper to open
        /// the expense.
        /// </summary>
        void ExpEditClick(ExpenceReportListModel? obj)
        {

            if (obj == null)
            {
                return;
            }


            var id = obj.ExpenseId;

            PelbeVanFinanceHelper2.GetService().OpenExpence(id.ToString());

        }

        /// <summary>
        /// A null row shows an information message instead; errors from opening the history are
        /// reported through the Debug message.
        /// </summary>
        void HistoryClick(ExpenceReportListModel? obj)
        {
            if(obj == null)
            {
                MessageBox2.GetService().ShowI("No Row Selected");
                return;
            }

            try
            {
                PelbeVanFinanceHelper2.GetService().OpenExpenceEditHistory(obj);
               
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "History");
            }

        }


        private async void SearchFn(ExpenceReportMain? obj)
        {
            if (obj == null)
            {
                obj = this;
            }

            // A shallow copy of the criteria is passed to LoadExpenceReport, so later edits to the
            // bound fields do not alter the object the search is working on.
            var sea = obj.ShallowCopy();

            await PelbeVanFinanceHelper2.LoadExpenceReport(sea);
            // After loading, inputchange runs and TotalExpence is announced so the displayed total
            // matches the new results.
            inputchange();
            OnPropertyChanged(nameof(TotalExpence));


        }


        /// <summary>
        /// The command parameter is ignored; the main helper opens the expense entry screen.
        /// </summary>
        private void AddnewFn(object? obj)
        {
            PelbeVanMainHelper2.GetService().ExpenceEntryFun();
           
        }


    }
}
