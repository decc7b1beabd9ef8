/*
 * Lists accounts filtered by a search text and an account type held as text, and holds the state
 * of the add and edit popups. Setting searchKey or sc runs SearchFun. SearchFun loads the shared
 * account cache in AccountsModel._allAccList, filters and sorts it into data, and then raises a
 * change for data. The nested VirtualAcc is a single edit buffer. The popup binds to it, and its
 * Dispose puts it back to its starting values so the same instance can be used again.
 */
using System.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// 
    /// View Model
    /// 
    /// </summary>
    public class ChartOfAccVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// given. The setters here pass nameof explicitly, so the result is the same either way.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private string _searchKey = "";
        /// <summary>
        /// Every assignment raises a change and starts a new search, even when the value has not
        /// changed. Each change in the text therefore reloads and refilters the account list.
        /// </summary>
        public string searchKey
        {
            get => _searchKey;
            set
            {
                _searchKey = value;
                OnPropertyChanged(nameof(searchKey));
                SearchFun();
            }
        }
        private string _sc = "Account";
        /// <summary>
        /// The type filter as text, starting at "Account". It reaches SearchFun only through
        /// AccType, which parses it.
        /// </summary>
        public string sc
        {
            get => _sc;
            set
            {
                _sc = value;
                OnPropertyChanged(nameof(sc));
                SearchFun();
            }
        }

        public Constants.AccountTypes AccType
        {
            get
            {
                // TryParse matches the text against the enum's member names. Text that matches no
                // member gives None, and SearchFun treats None as no type filter, so all account
                // types are listed.
                if (Enum.TryParse(sc, out Constants.AccountTypes _accType))
                {
                    return _accType;
                }
                return Constants.AccountTypes.None;
            }
        }
        private bool _toggleAddPopup;
        public bool toggleAddPopup
        {
            get => _toggleAddPopup;
            set
            {
                _toggleAddPopup = value;
                OnPropertyChanged(nameof(toggleAddPopup));
            }
        }

        private bool _EditVirtualAcc;
        public bool EditVirtualAcc
        {
            get => _EditVirtualAcc;
            set
            {
                _EditVirtualAcc = value;
                OnPropertyChanged(nameof(EditVirtualAcc));
            }
        }

        /// <summary>
        /// SearchFun replaces this with a new sorted list on each run. It stays null until the
        /// first search finishes.
        /// </summary>
        public IEnumerable<AllAccounts>? data { get; set; }
        /// <summary>
        /// Sub-groups are fetched only when the cache holds none, or when forceReload is passed.
        /// Accounts are loaded on every call. Matching lowercases both sides, so a searchKey of
        /// "cash" matches a name such as "Petty Cash".
        /// </summary>
        public async void SearchFun(bool forceReload = false)
        {
            if (!AccountsModel._allAccList._accSubGroups.Any() | forceReload)
                await AccountsModel._allAccList.LoadAccSubGroup();

            await AccountsModel._allAccList.LoadAllAccounts();

            if (AccType == Constants.AccountTypes.None)
            {
                data = AccountsModel._allAccList._usersList.Where(x => x.Name.ToLower().Contains(searchKey.ToLower())).OrderBy(x=> x.Name).ToList();
            }
            else
            {
                data = AccountsModel._allAccList._usersList.Where(x => x.Name.ToLower().Contains(searchKey.ToLower()) && x.AccType == AccType).OrderBy(x => x.Name).ToList();
            }
            // This is raised only after the awaited loads and the filter have finished, so the
            // view sees only the complete new list.
            OnPropertyChanged(nameof(data));
        }

        /// <summary>
        /// A single instance that the edit popup binds to. It is reset through Dispose rather than
        /// replaced, so bindings to it stay attached.
        /// </summary>
        public VirtualAcc tempEditVA { get; set; } = new VirtualAcc();
        public class VirtualAcc : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// isEdit, trnxid and trnxAcc are plain auto-properties. Unlike the properties below
            /// them, they raise no change notification when set.
            /// </summary>
            public bool isEdit { get; set; }
            public string trnxid { get; set; } = "";
            public string trnxAcc { get; set; } = "";
            private string _name = "";
            public string name
            {
                get => _name;
                set
                {
                    _name = value;
                    OnPropertyChanged(nameof(name));
                }
            }
            private DateTime _openDate = DateTime.Today;
            public DateTime openDate
            {
                get => _openDate;
                set
                {
                    _openDate = value;
                    OnPropertyChanged(nameof(openDate));
                }
            }
            private double _openAmt = 0;
            public double openAmt
            {
                get => _openAmt;
                set
                {
                    _openAmt = value;
                    OnPropertyChanged(nameof(openAmt));
                }
            }
            private string _debitCredit = "debit";
            public string debitCredit
            {
                get => _debitCredit;
                set
                {
                    _debitCredit = value;
                    OnPropertyChanged(nameof(debitCredit));
                }
            }

            /// <summary>
            /// Releases nothing. It sets every field back to the same values as the initializers,
            /// and the notifying setters tell the bound view about each reset.
            /// </summary>
            public void Dispose()
            {
                isEdit = false;
                trnxid = "";
                trnxAcc = "";
                name = "";
                openDate = System.DateTime.Today;
                openAmt = 0;
                debitCredit = "debit";
            }

        }
    }
}
