/*
 * Drives the schema credit note report screen, building on ExpenceReportMain for the search
 * criteria and result list. On construction it loads cost centres and accounts, marks the search
 * object as a schema credit note report, and restores the saved column visibility. Every column
 * toggle is written back through ExpenseColumnVisibilityService. Commands cover search, new entry,
 * edit, reprint and delete. Delete soft-disables the expence row and any linked sales items, then
 * reverses account balance line metadata that was captured before the update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;

namespace ZendeRix.VM.Finance
{
    public class SchemaCreditNoteReportVM : ExpenceReportMain, INotifyPropertyChanged
    {
        /// <summary>
        /// These two flags have no initializer, so they stay false until LoadColumnSettings copies
        /// the stored values in.
        /// </summary>
        private bool _isAgentVisible;
        private bool _isCostCenterVisible;
        private bool _isColumnSettingsOpen;

        #region column visibility
        /// <summary>
        /// Starts true and is overwritten once LoadColumnSettings runs.
        /// </summary>
        private bool _isReferenceVisible = true;
        private bool _isPayeeVisible = true;
        private bool _isDescriptionVisible = true;
        private bool _isAccountVisible = true;

        public SchemaCreditNoteReportVM()
        {
            initialize();
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The order matters here: cost centres load first, the account load is awaited, then the
        /// flag is set and the columns are restored. The constructor does not await this method, so
        /// the default visibilities show until the account load completes.
        /// </summary>
        public async Task initialize()
        {
            SearchExpence.LoadCostCentre();
            await SearchExpence.LoadAllAccounts();
            SearchExpence.IsSchemaCreditNoteReport = true;
            LoadColumnSettings();
        }

        /// <summary>
        /// Writes the backing fields directly rather than through the setters, so restoring
        /// settings does not cause a save for each column. The empty property name then tells
        /// bindings that every property changed.
        /// </summary>
        private void LoadColumnSettings()
        {
            var s = ExpenseColumnVisibilityService.Load();
            _isReferenceVisible = s.IsReferenceVisible;
            _isPayeeVisible = s.IsPayeeVisible;
            _isDescriptionVisible = s.IsDescriptionVisible;
            _isAccountVisible = s.IsAccountVisible;
            _isAgentVisible = s.IsAgentVisible;
            _isCostCenterVisible = s.IsCostCenterVisible;
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Saves a snapshot of all six column flags together. IsColumnSettingsOpen is not part of
        /// it.
        /// </summary>
        private void SaveColumnSettings()
        {
            ExpenseColumnVisibilityService.Save(new ExpenseColumnVisibilitySettings
            {
                IsReferenceVisible = IsReferenceVisible,
                IsPayeeVisible = IsPayeeVisible,
                IsDescriptionVisible = IsDescriptionVisible,
                IsAccountVisible = IsAccountVisible,
                IsAgentVisible = IsAgentVisible,
                IsCostCenterVisible = IsCostCenterVisible
            });
        }

        /// <summary>
        /// Each setter raises its change notification and then saves all six flags, so toggling one
        /// column rewrites the whole settings record.
        /// </summary>
        public bool IsReferenceVisible { get => _isReferenceVisible; set { _isReferenceVisible = value; OnPropertyChanged(nameof(IsReferenceVisible)); SaveColumnSettings(); } }
        public bool IsPayeeVisible { get => _isPayeeVisible; set { _isPayeeVisible = value; OnPropertyChanged(nameof(IsPayeeVisible)); SaveColumnSettings(); } }
        public bool IsDescriptionVisible { get => _isDescriptionVisible; set { _isDescriptionVisible = value; OnPropertyChanged(nameof(IsDescriptionVisible)); SaveColumnSettings(); } }
        public bool IsAccountVisible { get => _isAccountVisible; set { _isAccountVisible = value; OnPropertyChanged(nameof(IsAccountVisible)); SaveColumnSettings(); } }
        public bool IsAgentVisible { get => _isAgentVisible; set { _isAgentVisible = value; OnPropertyChanged(nameof(IsAgentVisible)); SaveColumnSettings(); } }
        public bool IsCostCenterVisible { get => _isCostCenterVisible; set { _isCostCenterVisible = value; OnPropertyChanged(nameof(IsCostCenterVisible)); SaveColumnSettings(); } }
        /// <summary>
        /// Only controls whether the settings panel is open and is never persisted.
        /// </summary>
        public bool IsColumnSettingsOpen { get => _isColumnSettingsOpen; set { _isColumnSettingsOpen = value; OnPropertyChanged(nameof(IsColumnSettingsOpen)); } }
        #endregion

        /// <summary>
        /// A new command instance is created on every get, and JsonIgnore keeps the command out of
        /// Newtonsoft serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICommand OpenColumnSettingsCommand => new RelayCommand(_ =>
        {
            IsColumnSettingsOpen = !IsColumnSettingsOpen;
        });

        [Newtonsoft.Json.JsonIgnore]
        public ICommand SearchBtn
        {
            get
            {
                // The command parameter is the search criteria; a null parameter makes SearchFn
                // fall back to this view model.
                return new RelayCommand<ExpenceReportMain>(SearchFn);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand AddNewExpence
        {
            get
            {
                return new RelayCommand(AddnewFn);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand ExpEditBtn
        {
            get
            {
                return new RelayCommand<ExpenceReportListModel>(ExpEditClick);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand ReprintBtn
        {
            get
            {
                return new RelayCommand<ExpenceReportListModel>(ReporintClick);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand DeleteBtn
        {
            get
            {
                return new RelayCommand<ExpenceReportListModel>(DeleteClick);
            }
        }

        /// <summary>
        /// A null row is ignored. If the user confirms, the method builds one SQL batch, captures
        /// the balance lines, runs the batch, reverses the balances, logs the action and flags the
        /// row.
        /// </summary>
        private async void DeleteClick(ExpenceReportListModel obj)
        {
            if (obj == null) return;
            var item = obj.ExpenseId;
            if (await MessageBox2.GetService().ShowMD($"Are you sure want delete all Schema Credit Note Id in SCN-{item}?", "Confirm Deletion", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    // A null id is turned into an empty string before escaping.
                    var safeId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(item ?? "");
                    // When no RefNo is found, the result is an empty string and the sales_items
                    // update is skipped.
                    var invno = await PelbeVanDb.MySQLStringAsync($"SELECT `RefNo` FROM `expence` WHERE `expid`='{safeId}' LIMIT 1;") ?? "";

                    // This is a soft delete: it sets Status to 'disable' inside the moredetails
                    // JSON and leaves the row in place.
                    var _sql = $"UPDATE  `expence` SET moredetails = JSON_SET(moredetails, '$.Status', 'disable') where `expid`='{safeId}';";

                    if (!string.IsNullOrEmpty(invno))
                    {
                        // The statement is appended to the same string, so a single MySQLWorkAsync
                        // call runs both updates.
                        _sql += $"UPDATE `sales_items` SET `BillStatus` = 'Disable' WHERE `InvoiceNo`='{MySql.Data.MySqlClient.MySqlHelper.EscapeString(invno)}';";
                    }

                    // fetch per-line meta before the entry is disabled
                    var _oldExpBalLines = await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(item);

                    // The expense lines must be fetched before this update runs, because the
                    // reversal uses the lines captured beforehand.
                    await PelbeVanDb.MySQLWorkAsync(_sql);

                    // reverse the account balance line meta for the disabled entry
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(_oldExpBalLines, -1);

                    // Records the deletion with the row's total expense.
                    await PelbeVanItemHelper.InsertUserLogs(item.ToString(), obj.TotalExpence, "Schema Credit Note", "expence", "Delete");

                    // This is set only after every earlier step succeeds, and it updates the row
                    // shown in the list.
                    obj.DisableExpence = true;

                }
                catch (Exception ex)
                {
                    // Any failure in the steps above only shows the exception message, and the row
                    // is not flagged.
                    await MessageBox2.GetService().ShowMD(ex.Message);
                }
            }

        }

        /// <summary>
        /// Converts the entry lines and totals to tables and passes three empty tables for the
        /// other sections. The template is billform1 when it is set and form otherwise.
        /// </summary>
        private async void ReporintClick(ExpenceReportListModel obj)
        {
            DataTable voucherItems = new DataTable();
            DataTable cashDenominations = new DataTable();
            List<DataTable> tables = new List<DataTable>();

            // Convert lists to DataTables
            DataTable dtVoucherItemList = obj.expenceList.ToDataTablex<ExpenceEntryModel>();
            DataTable paymentMode = obj.TotalCalc.ToDataTablex1<ExpenceCalcModel>();

            // Determine print template
            string template = !string.IsNullOrEmpty(SettingsModel._PelbevanSet.billform1) ? SettingsModel._PelbevanSet.billform1 : SettingsModel._PelbevanSet.form;

            // Print
            await PrintBulid.PrintDayClose(template, "Save as PDF", dtVoucherItemList, paymentMode, voucherItems, cashDenominations, tables);
        }
        private void ExpEditClick(ExpenceReportListModel obj)
        {
            if (obj == null) return;
            // Opens the existing credit note entry using its id as a string.
            PelbeVanFinanceHelper2.GetService().OpenSchemaCreditNote(obj.ExpenseId.ToString());
        }
        private async void SearchFn(ExpenceReportMain obj)
        {
            // The helper receives a shallow copy, so it works on a snapshot of the criteria. After
            // it finishes, inputchange runs and the TotalExpence binding is refreshed.
            await PelbeVanFinanceHelper2.LoadExpenceReport((obj ?? this).ShallowCopy());
            inputchange();

            OnPropertyChanged(nameof(TotalExpence));
        }
        private void AddnewFn(object obj)
        {
            // Opens a blank schema credit note entry screen.
            PelbeVanMainHelper2.GetService().SchemaCreditNoteEntryFun();
        }
    }
}
