/*
 * Backs a form for creating or editing a general finance account. Initialize loads the shared
 * account and subgroup data. If EditId is already set, it then fills NewAccount from the stored
 * account with that id. Choosing a main group through AccountId writes it to NewAccount.Group and
 * refreshes SubGroupAccount, which lists the subgroups whose gid matches. NewAccount is disposed
 * whenever it is replaced and when the model is disposed.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class GenerealAccountModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private GeneralFinanceAccounts _NewAccount = new();
        public GeneralFinanceAccounts NewAccount
        {
            get => _NewAccount;
            set
            {
                if (_NewAccount == value) { return; }
                _NewAccount = value;
                OnPropertyChanged();
            }
        }
        
        //load neccessary data basics
        public async Task Initialize()
        {
            // The subgroups must be loaded before anything reads the group lists, since both lists
            // are built from them.
            await AccountsModel._allAccList.LoadAllAccounts();
            await AccountsModel._allAccList.LoadAccSubGroup();
            if (!string.IsNullOrEmpty(EditId)) { LoadEditValue(); }
            OnPropertyChanged(nameof(AccountMainGroupList));
        }

        

        //Main-Group-List
        public IEnumerable<AccGroups> AccountMainGroupList
        {
            // The list is rebuilt on each read. Subgroups are grouped by Group name, and each
            // group takes the gid and id of its first member. For example, (Bank, g1, a) and
            // (Bank, g1, b) give a single entry, Bank, with gid g1 and id a.
            get =>
                AccountsModel._allAccList._accSubGroups
                .GroupBy(grp => grp.Group)
                .Select(g => new AccGroups
                {
                    Group = g.Key,
                    gid = g.FirstOrDefault()?.gid ?? "",
                    id = g.FirstOrDefault()?.id ?? ""
                })
                .ToList();
        }
        private string _accountId = "";
        public string AccountId
        {
            get => _accountId;
            set
            {
                if (_accountId == value) { return; }
                _accountId = value;
                OnPropertyChanged();
                // An empty id leaves NewAccount.Group unchanged and skips the subgroup refresh.
                if (!string.IsNullOrEmpty(value))
                {
                    NewAccount.Group = value;
                    OnPropertyChanged(nameof(SubGroupAccount));
                }
            }
        }
        //Edit Mode
        private string _editId = "";
        public string EditId
        {
            get => _editId;
            set
            {
                if (_editId == value) { return; }
                _editId = value;
                OnPropertyChanged();
            }
        }
        public void LoadEditValue()
        {
            if(string.IsNullOrEmpty(EditId)) { return; }
            NewAccount.Dispose();
            // The first stored account with a matching id is taken through ShallowCopy; no match
            // gives a blank account.
            NewAccount = AccountsModel._financeAccounts._accounts.Any(acc => acc.id == EditId) ?
                AccountsModel._financeAccounts._accounts.Where(acc => acc.id == EditId).First().ShallowCopy() :
                new();
            // Setting AccountId from the loaded Group selects its main group. For example, Group
            // g1 makes SubGroupAccount list the subgroups with gid g1.
            AccountId = NewAccount.Group;
            OnPropertyChanged(nameof(NewAccount));
        }

        public IEnumerable<AccGroups> SubGroupAccount
        {
            get => AccountsModel._allAccList._accSubGroups.Any(acc => acc.gid == AccountId) ? 
                AccountsModel._allAccList._accSubGroups.Where(acc => acc.gid == AccountId).ToList() : [];
        }
        public void Dispose()
        {
            NewAccount.Dispose();
        }
    }
}
