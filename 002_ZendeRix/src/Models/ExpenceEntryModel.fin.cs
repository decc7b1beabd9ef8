using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The payee search of the credit-note entries (001 Finance/CreditNoteEntry, SchemaCreditNoteEntry):
    /// typing in SearchPayee lists the matching accounts in PayeeSearchList (PopupVisible while any
    /// match); OnItemSelected takes SelectedPayee as the payee. Typing in SearchAccRef lists the
    /// paying accounts (SearchPayeeAccount); OnAccSelected takes the picked one (AccRefSingle).
    /// </summary>
    public partial class ExpenceEntryModel
    {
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
    }
}
