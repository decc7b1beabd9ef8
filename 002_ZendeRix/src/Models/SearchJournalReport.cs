using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The journal report's search: date range, account, cost centre, and the text searched in
    /// entries, memos and narrations (read by PelbeVanFinanceHelper2.SearchJournalReport).
    /// </summary>
    public partial class SearchJournalReport : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>The account id searched; blank or "all" searches every account.</summary>
        [ObservableProperty] public partial string cmb_Accounts { get; set; } = "";
        [ObservableProperty] public partial string CostCentre { get; set; } = "";
        [ObservableProperty] public partial string SearchJournalEntry { get; set; } = "";
        [ObservableProperty] public partial string MemoSearch { get; set; } = "";
        [ObservableProperty] public partial string NarrationSearch { get; set; } = "";

        public IList<AllAccounts> AccountList { get; set; } = new List<AllAccounts>();
        public IList<Costcentre> CostCentreList { get; set; } = new List<Costcentre>();

        /// <summary>Loads the accounts offered, with a blank entry first so no account needs to be picked.</summary>
        public async Task LoadAllAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            AccountList = new List<AllAccounts>() { new AllAccounts() { Name = "", id = "" } }
                .Concat(AccountsModel._allAccList._usersList.Where(acc => acc.Status != "Disabled")).ToList();
            OnPropertyChanged(nameof(AccountList));
        }

        /// <summary>Loads the cost centres offered.</summary>
        public async Task LoadCostCentre()
        {
            await PelbevanPref._CostCentreList.LoadCostCentre(false);
            CostCentreList = PelbevanPref._CostCentreList.Data.ToList();
            OnPropertyChanged(nameof(CostCentreList));
        }
    }
}
