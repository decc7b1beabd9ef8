/*
 * Lists Schema Credit Note entries for search, edit, reprint and deletion, and keeps the report's
 * column visibility in step with stored settings. Initialization loads cost centres and accounts
 * into SearchExpence, marks it as a schema credit note report, then reads the saved column flags.
 * Each visibility setter raises its change notice and writes all six flags back through
 * ExpenseColumnVisibilityService. Commands hand work to the finance and main helper services.
 * Deletion marks the expense disabled, disables linked sales lines, reverses account balance
 * effects, logs the action and removes the group from the list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Constants;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Input;


namespace ZendeRix.VM.Finance
{
    // Schema Credit Note report, built on ExpenceReportMain with column visibility settings.
    // Only the Schema Credit Note entry type is listed here.
    public class SchemaCreditNoteReportVM : ExpenceReportMain
    {
        public SchemaCreditNoteReportVM()
        {
            // initialize is started without being awaited, so the constructor returns once the
            // first awaited call is pending and the column flags may be loaded after construction.
            initialize();
        }

        /// <summary>
        /// Accounts finish loading before the report flag is set, and column settings are read
        /// last.
        /// </summary>
        public async Task initialize()
        {
            SearchExpence.LoadCostCentre();
            await SearchExpence.LoadAllAccounts();
            SearchExpence.IsSchemaCreditNoteReport = true;
            LoadColumnSettings();
        }

        #region Column visibility

        /// <summary>
        /// Reference, Payee, Description and Account start visible, while Agent and CostCenter
        /// start hidden, until LoadColumnSettings replaces all six values.
        /// </summary>
        private bool _isAgentVisible;
        private bool _isCostCenterVisible;
        private bool _isColumnSettingsOpen;
        private bool _isReferenceVisible = true;
        private bool _isPayeeVisible = true;
        private bool _isDescriptionVisible = true;
        private bool _isAccountVisible = true;

        /// <summary>
        /// Writes the backing fields directly rather than through the properties, so loading does
        /// not call SaveColumnSettings six times. Change notices are then raised once per column.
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
                OnPropertyChanged("IsReferenceVisible");
                OnPropertyChanged("IsPayeeVisible");
                OnPropertyChanged("IsDescriptionVisible");
                OnPropertyChanged("IsAccountVisible");
                OnPropertyChanged("IsAgentVisible");
                OnPropertyChanged("IsCostCenterVisible");
        }

        /// <summary>
        /// Saves a snapshot of all six flags together, so changing one column stores the current
        /// state of every column.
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

        public bool IsReferenceVisible
        {
            get => _isReferenceVisible;
            set { _isReferenceVisible = value; OnPropertyChanged("IsReferenceVisible"); SaveColumnSettings(); }
        }

        public bool IsPayeeVisible
        {
            get => _isPayeeVisible;
            set { _isPayeeVisible = value; OnPropertyChanged("IsPayeeVisible"); SaveColumnSettings(); }
        }

        public bool IsDescriptionVisible
        {
            get => _isDescriptionVisible;
            set { _isDescriptionVisible = value; OnPropertyChanged("IsDescriptionVisible"); SaveColumnSettings(); }
        }

        public bool IsAccountVisible
        {
            get => _isAccountVisible;
            set { _isAccountVisible = value; OnPropertyChanged("IsAccountVisible"); SaveColumnSettings(); }
        }

        public bool IsAgentVisible
        {
            get => _isAgentVisible;
            set { _isAgentVisible = value; OnPropertyChanged("IsAgentVisible"); SaveColumnSettings(); }
        }

        public bool IsCostCenterVisible
        {
            get => _isCostCenterVisible;
            set { _isCostCenterVisible = value; OnPropertyChanged("IsCostCenterVisible"); SaveColumnSettings(); }
        }

        /// <summary>
        /// Only toggles the settings panel and is not stored, unlike the column flags.
        /// </summary>
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set { _isColumnSettingsOpen = value; OnPropertyChanged("IsColumnSettingsOpen"); }
        }

        /// <summary>
        /// A new RelayCommand is created on every read of this property, and it flips the panel
        /// between open and closed.
        /// </summary>
        [JsonIgnore]
        public ICommand OpenColumnSettingsCommand => new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);
        #endregion

        [JsonIgnore]
        public ICommand SearchBtn => new RelayCommand<ExpenceReportMain>(SearchFn, null);
        [JsonIgnore]
        public ICommand AddNewExpence => new RelayCommand(AddnewFn, null);
        [JsonIgnore]
        public ICommand ExpEditBtn => new RelayCommand<ExpenceReportListModel>(ExpEditClick, null);
        [JsonIgnore]
        public ICommand ReprintBtn => new RelayCommand<ExpenceReportListModel>(ReporintClick, null);
        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<ExpenceReportListModel>(DeleteClick, null);

        /// <summary>
        /// Returns early on null. Otherwise it asks for confirmation and acts only when the answer
        /// is Yes.
        /// </summary>
        private async void DeleteClick(ExpenceReportListModel obj)
        {
            if (obj == null)
                return;

            var rawId = obj.ExpenseId;
            var confirm = await cs.MessageBox2.GetService().ShowMD(
                "Are you sure want delete all Schema Credit Note Id in SCN-" + rawId + "?",
                "Confirm Deletion", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false, "", "", "");
            if (confirm == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    var qid = cs.PelbeVanDb.MEs(rawId);
                    // RefNo is read before any change. A missing row or null result becomes an
                    // empty string, which skips the sales update.
                    var rc = await cs.PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `expence` WHERE `expid`='" + qid + "' LIMIT 1;") ?? "";
                    // Soft delete: the JSON Status in moredetails becomes 'disable'. COALESCE
                    // turns a null moredetails into an empty object so JSON_SET has something to
                    // write into.
                    string sq = "UPDATE `expence` SET `moredetails` = JSON_SET(COALESCE(`moredetails`, '{}'), '$.Status', 'disable') WHERE `expid`='" + qid + "';";
                    // When a RefNo exists, a second statement disables sales_items whose InvoiceNo
                    // matches it, and both statements are sent in one call.
                    if (!string.IsNullOrEmpty(rc))
                        sq += "UPDATE `sales_items` SET `BillStatus` = 'Disable' WHERE `InvoiceNo`='" + cs.PelbeVanDb.MEs(rc) + "';";
                    // The balance lines are fetched before the update runs. After the update they
                    // are applied with factor -1, which reverses their effect on account balances.
                    var _oldExpBalLines = await cs.PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(rawId);
                    await PelbeVanDb.MySQLWorkAsync(sq, "Deleted");
                    await cs.PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(_oldExpBalLines, -1);
                    await cs.PelbeVanItemHelper.InsertUserLogs(rawId.ToString(), obj.TotalExpence, "Schema Credit Note", "expence", "Delete");
                    // The group leaves the list only after every step succeeds. Any exception is
                    // shown in a message box, and the list stays unchanged.
                    RemoveExpenseGroup(rawId);
                }
                catch (Exception ex) { await cs.MessageBox2.GetService().ShowMD(ex.Message); }
            }
        }

        /// <summary>
        /// Prints the row's expense list and totals as a PDF. The two remaining tables and the
        /// table list are passed empty.
        /// </summary>
        private async void ReporintClick(ExpenceReportListModel obj)
        {
            DataTable dtexpenceread = new DataTable();
            DataTable dtexpences = new DataTable();
            var tables = new List<DataTable>();
            var items = new List<CashCounterList>();
            var dtt = cs.ZendeRixHelper.ToDataTablex(obj.expenceList);
            var dcc = cs.ZendeRixHelper.ToDataTablex1(obj.TotalCalc);

            // billform1 is used when it is non-empty, otherwise the general form setting.
            var form = !string.IsNullOrEmpty(SettingsModel._PelbevanSet.billform1) ? SettingsModel._PelbevanSet.billform1 : SettingsModel._PelbevanSet.form;
            await cs.PrintBulid.PrintDayClose(form, "Save as PDF", dtt, dcc, dtexpenceread, dtexpences, tables, true);
        }

        private void ExpEditClick(ExpenceReportListModel obj)
        {
            if (obj == null)
                return;
            cs.PelbeVanFinanceHelper2.GetService().OpenSchemaCreditNote(obj.ExpenseId.ToString());
        }

        /// <summary>
        /// Uses the command parameter, or this view model when the parameter is null. A shallow
        /// copy is passed to the loader, then inputchange runs and the total and count notices are
        /// raised.
        /// </summary>
        private async void SearchFn(ExpenceReportMain obj)
        {
            await cs.PelbeVanFinanceHelper2.LoadExpenceReport((obj ?? this).ShallowCopy());
            inputchange();
             OnPropertyChanged("TotalExpence");
            OnPropertyChanged("Count");
        }

        private void AddnewFn(object obj)
        {
            cs.PelbeVanMainHelper2.GetService().SchemaCreditNoteEntryFun();
        }
    
        /// <summary>
        /// Change notices for this class's own properties go through this event and
        /// OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;


        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
}
}
