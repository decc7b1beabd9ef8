/*
 * Shows the expense report limited to credit notes, by setting IsCreditNoteReport on the inherited
 * SearchExpence before anything loads. Start-up loads cost centres and accounts, reads the saved
 * column settings into the backing fields, announces a refresh of all properties and runs the
 * first search. The column properties write the whole settings set back on each change. The
 * commands search again, open a new credit note, or open the chosen row by its ExpenseId.
 */
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The credit note report (001 Pages/Finance/CreditNoteReport2, MenuUri.CreditNoteReportFinance):
    /// the expense report (ExpenceReportMain over PelbeVanFinanceHelper2.LoadExpenceReport) limited
    /// to credit notes (moredetails CreditNote), with the expense report's column settings; a row
    /// opens in the credit note entry, Add opens a new one.
    /// </summary>
    public partial class CreditNoteReportVm : ExpenceReportMain
    {
        public CreditNoteReportVm()
        {
            // The flag is set before InitializeAsync starts, so the first Search already carries
            // it.
            SearchExpence.IsCreditNoteReport = true;
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            SearchExpence.LoadCostCentre();
            await SearchExpence.LoadAllAccounts();
            var s = ExpenseColumnVisibilityService.Load();
            // The settings are written to the fields rather than the properties. Going through the
            // setters would save the settings again six times during loading.
            _isReferenceVisible = s.IsReferenceVisible;
            _isPayeeVisible = s.IsPayeeVisible;
            _isDescriptionVisible = s.IsDescriptionVisible;
            _isAccountVisible = s.IsAccountVisible;
            _isAgentVisible = s.IsAgentVisible;
            _isCostCenterVisible = s.IsCostCenterVisible;
            // An empty property name tells bindings that every property has changed, so all six
            // column toggles refresh at once.
            OnPropertyChanged(string.Empty);
            await Search();
        }

        #region Column visibility
        /// <summary>
        /// Before settings are loaded, reference, payee, description and account are shown, while
        /// agent and cost centre are hidden.
        /// </summary>
        private bool _isReferenceVisible = true, _isPayeeVisible = true, _isDescriptionVisible = true, _isAccountVisible = true;
        private bool _isAgentVisible, _isCostCenterVisible, _isColumnSettingsOpen;

        private void SaveColumnSettings() => ExpenseColumnVisibilityService.Save(new ExpenseColumnVisibilitySettings
        {
            IsReferenceVisible = _isReferenceVisible,
            IsPayeeVisible = _isPayeeVisible,
            IsDescriptionVisible = _isDescriptionVisible,
            IsAccountVisible = _isAccountVisible,
            IsAgentVisible = _isAgentVisible,
            IsCostCenterVisible = _isCostCenterVisible
        });

        /// <summary>
        /// Each setter saves all six flags together, so the stored settings always hold the full
        /// current set.
        /// </summary>
        public bool IsReferenceVisible { get => _isReferenceVisible; set { _isReferenceVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }
        public bool IsPayeeVisible { get => _isPayeeVisible; set { _isPayeeVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }
        public bool IsDescriptionVisible { get => _isDescriptionVisible; set { _isDescriptionVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }
        public bool IsAccountVisible { get => _isAccountVisible; set { _isAccountVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }
        public bool IsAgentVisible { get => _isAgentVisible; set { _isAgentVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }
        public bool IsCostCenterVisible { get => _isCostCenterVisible; set { _isCostCenterVisible = value; OnPropertyChanged(); SaveColumnSettings(); } }

        /// <summary>Opens the column settings popup (not saved).</summary>
        public bool IsColumnSettingsOpen { get => _isColumnSettingsOpen; set { _isColumnSettingsOpen = value; OnPropertyChanged(); } }
        /// <summary>
        /// JsonIgnore keeps the commands out of Newtonsoft serialization. Each read of a command
        /// property builds a new RelayCommand.
        /// </summary>
        [JsonIgnore]
        public ICommand OpenColumnSettingsCommand => new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);
        #endregion

        [JsonIgnore]
        public ICommand SearchBtn => new RelayCommand(async _ => await Search());
        [JsonIgnore]
        public ICommand AddNewExpence => new RelayCommand(_ => PelbeVanMainHelper2.GetService().CreditNoteEntryFun());
        [JsonIgnore]
        public ICommand ExpEditBtn => new RelayCommand<ExpenceReportListModel>(row =>
        {
            // A null row, as when nothing is selected, does nothing.
            if (row != null) PelbeVanFinanceHelper2.GetService().OpenExpence(row.ExpenseId);
        });

        public async Task Search()
        {
            // LoadExpenceReport is given the result of ShallowCopy() rather than this instance.
            // inputchange() runs, and TotalExpence is raised only after the load has finished, so
            // the total shown matches the new rows.
            await PelbeVanFinanceHelper2.LoadExpenceReport(ShallowCopy());
            inputchange();
            OnPropertyChanged(nameof(TotalExpence));
        }
    }
}
