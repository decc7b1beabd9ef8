using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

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
        /// <summary>Journal entries take the payee from every account; expenses only from the payment accounts (group 3: cash, bank).</summary>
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
            var source = UseAllPayeeAccounts ? AccountsModel._allAccList.SnapshotUsersList() : AccountsModel._allAccList._UsersListGroup3;
            PayeeAccountList.Clear();
            foreach (var acc in source.Where(x => x.Status != "Disable"
                && (text.Length == 0 || (x.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase))).Take(50))
                PayeeAccountList.Add(acc);
            AccPopupVisible = PayeeAccountList.Count > 0;
        }

        /// <summary>A copy with its own details (cosMore), so a cost centre picked for the next line leaves this one as it is.</summary>
        public ExpenceEntryModel ShallowCopy()
        {
            var copy = (ExpenceEntryModel)MemberwiseClone();
            copy.cosMore = cosMore?.ShallowCopy() ?? new AccTransMoreDetails();
            return copy;
        }

        public void Dispose()
        {
            idd = 0; Date = DateTime.Now; ExpenseId = ""; ExpenseType = "Expense";
            Account = AccountRef = SearchAccRef = Payee = PayeeName = SearchPayee = PayeeRef = RefNo = Location = "";
            AccPopupVisible = false; Amount = 0; cosMore = new AccTransMoreDetails(); _description = "";
            PayeeAccountList.Clear();
        }

        /// <summary>
        /// The entry's amount may be edited; false once the amount is taken from the ticked
        /// credit invoices (the invoices' paid total).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsEnabled { get; set; } = true;

        /// <summary>The amount and references are read-only while they come from the ticked credit invoices.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsReadOnly { get; set; }

        /// <summary>The credit invoices the expense settles (ticked in the invoice picker); RefNo keeps them joined by commas.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.Generic.List<string> InvoiceNo { get; set; } = new();

        // The payee search of the credit-note entries (001 Finance/CreditNoteEntry, SchemaCreditNoteEntry):
        // typing in SearchPayee lists the matching accounts in PayeeSearchList (PopupVisible while any
        // match); OnItemSelected takes SelectedPayee as the payee. Typing in SearchAccRef lists the
        // paying accounts (SearchPayeeAccount); OnAccSelected takes the picked one (AccRefSingle).
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool PopupVisible { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial AllAccounts? SelectedPayee { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public ObservableCollection<AllAccounts> PayeeSearchList { get; } = new();

        partial void OnSearchPayeeChanged(string value)
        {
            // Setting the picked payee's name back into the box lists nothing.
            if (string.Equals(value, PayeeName, StringComparison.Ordinal) && !string.IsNullOrEmpty(Payee))
            {
                PopupVisible = false;
                return;
            }
            var text = (value ?? "").Trim();
            PayeeSearchList.Clear();
            if (text.Length > 0)
                foreach (var acc in AccountsModel._allAccList.SnapshotUsersList()
                    .Where(x => x.Status != "Disable" && (x.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)).Take(50))
                    PayeeSearchList.Add(acc);
            PopupVisible = PayeeSearchList.Count > 0;
        }

        partial void OnSearchAccRefChanged(string value)
        {
            if (AccRefSingle != null && string.Equals(value, AccRefSingle.Name, StringComparison.Ordinal))
            {
                AccPopupVisible = false;
                return;
            }
            AccountRef = value ?? "";
            SearchPayeeAccount();
        }

        /// <summary>Takes the payee picked in the list (SelectedPayee) and closes the list.</summary>
        public void OnItemSelected()
        {
            if (SelectedPayee != null)
                TempSelectedItem = SelectedPayee;
            PopupVisible = false;
        }

        /// <summary>Takes the paying account picked in the list (AccRefSingle) and closes the list.</summary>
        public void OnAccSelected()
        {
            if (AccRefSingle != null)
                TempSelectedAcc = AccRefSingle;
            AccPopupVisible = false;
        }

        // The picks of the expense entry window (001 Accounts/ExpenceEntry2).
        /// <summary>
        /// The payee picked in the payee list: the line's payee becomes that account (id and name)
        /// and the search box shows its name.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public AllAccounts? TempSelectedItem
        {
            get => _tempSelectedItem;
            set
            {
                _tempSelectedItem = value;
                if (value != null)
                {
                    Payee = value.id;
                    PayeeName = value.Name;
                    SearchPayee = value.Name;
                }
                OnPropertyChanged();
            }
        }

        private AllAccounts? _tempSelectedItem;

        /// <summary>
        /// The account picked in the account list: the line's account becomes that account (id and
        /// name; the save needs <see cref="Account"/>) and the account popup closes.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public AllAccounts? TempSelectedAcc
        {
            get => AccRefSingle;
            set
            {
                AccRefSingle = value;
                if (value != null)
                {
                    Account = value.id;
                    AccountRef = value.Name;
                    SearchAccRef = value.Name;
                    AccPopupVisible = false;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>The expense row's tax percent (`expence`.`tax`) and its amount with that tax, as the expense report lists them.</summary>
        [ObservableProperty] public partial double Tax { get; set; }

        [ObservableProperty] public partial double Total { get; set; }

        /// <summary>Set when the line was loaded from a saved voucher to be edited.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsEdit { get; set; }
    }
}
