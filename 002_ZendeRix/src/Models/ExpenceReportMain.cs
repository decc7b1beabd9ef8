using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The expense report: its search (SearchExpence, or a list of voucher ids in ExpenceIdList),
    /// the lines found (expenceList), the same lines grouped per voucher (ExpReportLists) and the
    /// total. Filled by PelbeVanFinanceHelper2.LoadExpenceReport.
    /// </summary>
    public partial class ExpenceReportMain : ObservableObject, IDisposable
    {
        public ExpenceSearchModel SearchExpence { get; set; } = new();
        /// <summary>Voucher ids to load instead of a date search; each already quoted and escaped.</summary>
        public List<string> ExpenceIdList { get; set; } = new();
        public ObservableCollection<ExpenceEntryModel> expenceList { get; set; } = new();
        public ObservableCollection<ExpenceReportListModel> ExpReportLists { get; set; } = new();

        [ObservableProperty] public partial double TotalExpence { get; set; }

        public void AddExpenceIdList(string id)
        {
            if (!string.IsNullOrEmpty(id) && !ExpenceIdList.Contains(id)) ExpenceIdList.Add(id);
        }

        public void AddExpenceReport(ExpenceEntryModel line) => expenceList.Add(line);

        /// <summary>Groups the loaded lines per voucher (first seen first).</summary>
        public void ViewinExpenceReport()
        {
            ExpReportLists.Clear();
            foreach (var g in expenceList.GroupBy(x => x.ExpenseId))
            {
                var first = g.First();
                var group = new ExpenceReportListModel { ExpenseId = g.Key, Date = first.Date, PayeeName = first.PayeeName, RefNo = first.RefNo, Account = first.Account, AccountRef = first.AccountRef, Narration = first.cosMore?.descri ?? "" };
                foreach (var line in g) group.Add(line);
                ExpReportLists.Add(group);
            }
        }

        /// <summary>Recomputes the report total from the vouchers still live.</summary>
        public void inputchange()
        {
            TotalExpence = ExpReportLists.Where(x => !x.DisableExpence).Sum(x => x.TotalExpence);
        }

        /// <summary>Drops a deleted voucher from the report.</summary>
        public void RemoveExpenseGroup(string expenseId)
        {
            foreach (var g in ExpReportLists.Where(x => x.ExpenseId == expenseId).ToList()) ExpReportLists.Remove(g);
            foreach (var l in expenceList.Where(x => x.ExpenseId == expenseId).ToList()) expenceList.Remove(l);
            inputchange();
        }

        public ExpenceReportMain ShallowCopy() => (ExpenceReportMain)MemberwiseClone();

        public void Dispose()
        {
            expenceList.Clear();
            ExpReportLists.Clear();
            TotalExpence = 0;
        }
    }

    /// <summary>The expense report's search: period, cost centre ("-10"/"" = all), account ("All") and text.</summary>
    public partial class ExpenceSearchModel : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string CostCentre { get; set; } = "";
        [ObservableProperty] public partial string Accounts { get; set; } = "All";
        [ObservableProperty] public partial string SearchExp { get; set; } = "";
        [ObservableProperty] public partial bool IsCreditNoteReport { get; set; }
        [ObservableProperty] public partial bool IsSchemaCreditNoteReport { get; set; }
        [ObservableProperty] public partial List<Costcentre> CostCentreList { get; set; } = new();
        [ObservableProperty] public partial List<AllAccounts> AccountList { get; set; } = new();

        /// <summary>Fills the cost centre picker.</summary>
        public async void LoadCostCentre()
        {
            if (PelbevanPref._CostCentreList == null) return;
            await PelbevanPref._CostCentreList.LoadCostCentre(false);
            CostCentreList = PelbevanPref._CostCentreList.FlatData.ToList();
        }

        /// <summary>Fills the account picker.</summary>
        public async Task LoadAllAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            AccountList = AccountsModel._allAccList._usersList.ToList();
        }
    }
}
