/*
 * Drives the ledger account form. Initialize fills GroupList from the shared sub-group cache, then
 * takes the group ids from the account loaded for EditId or from DefaultGroupId and
 * DefaultSubGroupId. Choosing a group rebuilds SubGroupList through OnSelectedGroupChanged, and
 * both selection handlers copy the chosen ids into NewAccount as they change. SaveAsync checks the
 * form, saves through NewAccount.SaveAccount, reloads the shared account lists and cancels
 * cancellationTokenSource so the window closes. SaveAsync refuses to save until both pickers hold
 * a value.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    /// <summary>
    /// The new / edit ledger account window: the account (NewAccount) with its main group and
    /// sub group pickers, opened empty (with default groups) or for the account EditId, saved to
    /// `accounts`. Cancelling cancellationTokenSource closes the window.
    /// </summary>
    public partial class AccountAddVM : ObservableObject
    {
        /// <summary>Cancelled after a save (or by the caller) to close the window.</summary>
        public CancellationTokenSource? cancellationTokenSource { get; set; }

        /// <summary>The id of the account to edit; empty for a new account.</summary>
        public string EditId { get; set; } = "";
        /// <summary>
        /// Used only for a new account; in edit mode Initialize takes the loaded account's Group
        /// and subGroup instead.
        /// </summary>
        public string DefaultGroupId { get; set; } = "";
        public string DefaultSubGroupId { get; set; } = "";

        /// <summary>
        /// Replaced as a whole when an account is loaded for editing, so bindings must follow the
        /// property, not the first instance.
        /// </summary>
        [ObservableProperty] public partial GeneralFinanceAccounts NewAccount { get; set; } = new();
        /// <summary>The main groups (one entry per gid) and the sub groups of the chosen main group.</summary>
        [ObservableProperty] public partial ObservableCollection<AccGroups> GroupList { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<AccGroups> SubGroupList { get; set; } = new();
        [ObservableProperty] public partial AccGroups? SelectedGroup { get; set; }
        [ObservableProperty] public partial AccGroups? SelectedSubGroup { get; set; }
        /// <summary>
        /// Set while SaveAsync runs so a second click returns at once instead of saving twice.
        /// </summary>
        [ObservableProperty] public partial bool IsSaving { get; set; }

        /// <summary>
        /// Computed from EditId, which raises no change notice, so Initialize raises IsEdit and
        /// Heading itself.
        /// </summary>
        public bool IsEdit => !string.IsNullOrEmpty(EditId);
        public string Heading => IsEdit ? "Edit Account" : "New Account";

        /// <summary>
        /// Runs on each change of SelectedGroup. With a null group the filter matches nothing, so
        /// SubGroupList becomes empty and the sub group is cleared.
        /// </summary>
        partial void OnSelectedGroupChanged(AccGroups? value)
        {
            var subs = AccountsModel._allAccList._accSubGroups.Where(g => value != null && g.gid == value.gid).OrderBy(g => g.subGroup);
            SubGroupList = new ObservableCollection<AccGroups>(subs);
            if (value != null) NewAccount.Group = value.gid;
            // Keeps the current sub group only if it belongs to the new group; switching from gid
            // A to gid B picks B's first sub group by name.
            if (SelectedSubGroup == null || SelectedSubGroup.gid != value?.gid)
                SelectedSubGroup = SubGroupList.FirstOrDefault();
        }

        partial void OnSelectedSubGroupChanged(AccGroups? value)
        {
            // A null selection leaves the account's previous subGroup in place.
            if (value != null) NewAccount.subGroup = value.id;
        }

        /// <summary>
        /// Loads the groups, then the account to edit (or the default groups of a new one) into
        /// the form.
        /// </summary>
        public async void Initialize()
        {
            try
            {
                // The sub-group list is shared and loaded only once; later opens reuse it.
                if (!AccountsModel._allAccList._accSubGroups.Any())
                    await AccountsModel._allAccList.LoadAccSubGroup();
                // A main group is represented by the first sub-group row of each gid, ordered by
                // the Group name.
                GroupList = new ObservableCollection<AccGroups>(AccountsModel._allAccList._accSubGroups
                    .GroupBy(g => g.gid).Select(g => g.First()).OrderBy(g => g.Group));

                string groupId = DefaultGroupId, subId = DefaultSubGroupId;
                if (IsEdit)
                {
                    // Missing OpDate gives the default DateTime, and moredetails that does not
                    // deserialize gives an empty AccMoreDetailsMd.
                    var rows = await PelbeVanDb.MySQLSelectTAsync(
                        "SELECT `id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails` FROM `accounts` WHERE `id` = @id LIMIT 1;",
                        r => new GeneralFinanceAccounts
                        {
                            id = r.SafeStr("id"),
                            AccountName = r.SafeStr("AccountName"),
                            Alias = r.SafeStr("Alias"),
                            Group = r.SafeStr("Group"),
                            subGroup = r.SafeStr("subGroup"),
                            Address = r.SafeStr("Address"),
                            Address1 = r.SafeStr("Address1"),
                            TaxRegNo = r.SafeStr("TaxRegNo"),
                            OpDate = r.IsDBNull(r.GetOrdinal("OpDate")) ? default : r.GetDateTime("OpDate"),
                            Opening = ZendeRixHelper.ToDouble(r["Opening"]),
                            status = r.SafeStr("status"),
                            AccMoredetails = ZendeRixHelper.TryDeserialize<AccMoreDetailsMd>(r.SafeStr("moredetails")) ?? new AccMoreDetailsMd(),
                            IsFinanceAcc = true
                        },
                        parameters: new Dictionary<string, object?> { ["@id"] = EditId });
                    var acc = rows?.FirstOrDefault();
                    // Returns before any group is selected, so a later save stops at the group
                    // check.
                    if (acc == null)
                    {
                        MessageBox2.GetService().ShowE("Account not found", "", 2);
                        return;
                    }
                    // Assigned before SelectedGroup is set so the group-change handler writes its
                    // ids into the loaded account, not the empty one.
                    NewAccount = acc;
                    groupId = acc.Group;
                    subId = acc.subGroup;
                }

                // Falls back to the group that owns the sub-group id: an empty groupId with subId
                // 7 under gid 3 selects gid 3.
                SelectedGroup = GroupList.FirstOrDefault(g => g.gid == groupId)
                                ?? GroupList.FirstOrDefault(g => AccountsModel._allAccList._accSubGroups.Any(s => s.id == subId && s.gid == g.gid));
                // Setting SelectedGroup has already rebuilt SubGroupList, so this searches the
                // chosen group's sub groups and falls back to the first.
                SelectedSubGroup = SubGroupList.FirstOrDefault(g => g.id == subId) ?? SubGroupList.FirstOrDefault();
                OnPropertyChanged(nameof(IsEdit));
                OnPropertyChanged(nameof(Heading));
            }
            catch (Exception ex)
            {
                // Errors reach only the debug output; the form stays as far as it was filled.
                MessageBox2.GetService().Debug(ex.Message, "AccountAddVM");
            }
        }

        /// <summary>
        /// Each read builds a new command object.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

        [JsonIgnore]
        public System.Windows.Input.ICommand CancelBtn => new RelayCommand(_ => cancellationTokenSource?.Cancel(), null);

        /// <summary>Checks the form, saves the account and closes the window; the account lists reload.</summary>
        public async Task<bool> SaveAsync()
        {
            // Silently ignores a save while one is running.
            if (IsSaving) return false;
            if (string.IsNullOrWhiteSpace(NewAccount.AccountName))
            {
                MessageBox2.GetService().ShowE("Enter the account name", "", 2);
                return false;
            }
            if (SelectedGroup == null || SelectedSubGroup == null)
            {
                MessageBox2.GetService().ShowE("Select the group and sub group", "", 2);
                return false;
            }
            IsSaving = true;
            try
            {
                // Copies the pickers once more so the saved ids always match what is shown.
                NewAccount.Group = SelectedGroup.gid;
                NewAccount.subGroup = SelectedSubGroup.id;
                // On failure the window stays open and the entries are kept.
                if (!await NewAccount.SaveAccount())
                {
                    MessageBox2.GetService().ShowE("Something went wrong!", "", 2);
                    return false;
                }
                MessageBox2.GetService().ShowS(IsEdit ? "Account updated" : "Account created", NewAccount.AccountName, 2);
                // Reloaded before closing so other screens see the new or changed account.
                await AccountsModel._allAccList.LoadAllAccounts();
                cancellationTokenSource?.Cancel();
                return true;
            }
            finally
            {
                // Runs even when SaveAccount throws; the exception still reaches the caller.
                IsSaving = false;
            }
        }
    }
}
