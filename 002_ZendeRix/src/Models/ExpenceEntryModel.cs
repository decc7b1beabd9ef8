using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One expense line (`expence` row): the expense account, the payee, the amount, its voucher
    /// (ExpenseId = expid) and the JSON details (cosMore), with the search text and popup state of
    /// the entry screen.
    /// </summary>
    public partial class ExpenceEntryModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial int idd { get; set; }
        [ObservableProperty] public partial DateTime Date { get; set; } = DateTime.Now;
        [ObservableProperty] public partial string ExpenseId { get; set; } = "";
        [ObservableProperty] public partial string ExpenseType { get; set; } = "Expense";
        [ObservableProperty] public partial string Account { get; set; } = "";
        [ObservableProperty] public partial string AccountRef { get; set; } = "";
        [ObservableProperty] public partial string SearchAccRef { get; set; } = "";
        [ObservableProperty] public partial bool AccPopupVisible { get; set; }
        /// <summary>The account picked in the account popup.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial AllAccounts? AccRefSingle { get; set; }
        [ObservableProperty] public partial string Payee { get; set; } = "";
        [ObservableProperty] public partial string PayeeName { get; set; } = "";
        [ObservableProperty] public partial string SearchPayee { get; set; } = "";
        [ObservableProperty] public partial string PayeeRef { get; set; } = "";
        [ObservableProperty] public partial string RefNo { get; set; } = "";
        [ObservableProperty] public partial double Amount { get; set; }
        [ObservableProperty] public partial string Location { get; set; } = "";
        [ObservableProperty] public partial AccTransMoreDetails cosMore { get; set; } = new();
        /// <summary>Journal entries take the payee from every account; expenses only from the payment accounts (group 2: cash, bank).</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool UseAllPayeeAccounts { get; set; }
        /// <summary>The accounts matching <see cref="AccountRef"/>, listed in the account popup.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<AllAccounts> PayeeAccountList { get; } = new();

        /// <summary>The line's description (the expense report reads it from PayeeRef); when none was given: the payee's name, else the account.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get => !string.IsNullOrWhiteSpace(_description) ? _description : string.IsNullOrWhiteSpace(PayeeName) ? AccountRef : PayeeName;
            set { _description = value; OnPropertyChanged(); }
        }
        private string _description = "";

        /// <summary>Lists the accounts whose name contains the typed <see cref="AccountRef"/> and opens the popup when any match.</summary>
        public void SearchPayeeAccount()
        {
            var text = (AccountRef ?? "").Trim();
            var source = UseAllPayeeAccounts ? AccountsModel._allAccList.SnapshotUsersList() : AccountsModel._allAccList._UsersListGroup2;
            PayeeAccountList.Clear();
            foreach (var acc in source.Where(x => x.Status != "Disable"
                && (text.Length == 0 || (x.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase))).Take(50))
                PayeeAccountList.Add(acc);
            AccPopupVisible = PayeeAccountList.Count > 0;
        }

        public ExpenceEntryModel ShallowCopy() => (ExpenceEntryModel)MemberwiseClone();

        public void Dispose()
        {
            idd = 0; Date = DateTime.Now; ExpenseId = ""; ExpenseType = "Expense";
            Account = AccountRef = SearchAccRef = Payee = PayeeName = SearchPayee = PayeeRef = RefNo = Location = "";
            AccPopupVisible = false; Amount = 0; cosMore = new AccTransMoreDetails(); _description = "";
            PayeeAccountList.Clear();
        }
    }
}
