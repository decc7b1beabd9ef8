namespace ZendeRix.Models
{
    /// <summary>The picks of the expense entry window (001 Accounts/ExpenceEntry2).</summary>
    public partial class ExpenceEntryModel
    {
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
    }
}
