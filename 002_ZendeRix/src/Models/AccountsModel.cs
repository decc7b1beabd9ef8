/*
 * Keeps in memory the accounts the program shares, through one AllAccountsList and one
 * GeneralFinanceAccountsList held in static fields. LoadAllAccounts reads every account in one
 * query and gives each its sub group, group and main head from the group lists, loading those
 * first when they are empty. It then reads the active customers and swaps both lists in under the
 * lock. Readers take the same lock and get copies or single entries, so a reload replaces lists
 * rather than editing the ones being read.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The account lists the program shares: every account (_allAccList) and the chart of
    /// accounts (_financeAccounts).
    /// </summary>
    public static class AccountsModel
    {
        public static AllAccountsList _allAccList = new();
        public static GeneralFinanceAccountsList _financeAccounts = new();

        public static string VirtualTaxAccountNameFromId(string id) => GeneralFinanceAccountsList.VirtualTaxAccountNameFromId(id);
    }

    /// <summary>
    /// Every account in memory, with the lists the pickers use: by main group, the active
    /// customers, and the account groups.
    /// </summary>
    public class AllAccountsList
    {
        private readonly object _lock = new();
        /// <summary>
        /// Set while LoadAllAccounts runs; a second call in that time returns at once, without
        /// waiting for the first to finish or loading again.
        /// </summary>
        private bool _loading;

        public List<AllAccounts> _usersList { get; private set; } = new();
        public List<Customer> _ActiveCustomerList { get; private set; } = new();
        public List<AccGroups> _accSubGroups { get; private set; } = new();
        public List<AccGroupMain> accMain { get; private set; } = new();

        /// <summary>Accounts of main group 2 (cash, bank and the like) and of group 3, and the rest.</summary>
        public List<AllAccounts> _UsersListGroup2 => ByGroup("2", true);
        public List<AllAccounts> _UsersListGroup3 => ByGroup("3", true);
        public List<AllAccounts> _UsersListGroupNot3 => ByGroup("3", false);
        /// <summary>
        /// Both of these return the whole list, disabled accounts included, unlike the group lists
        /// above.
        /// </summary>
        public List<AllAccounts> _UsersListGroup => SnapshotUsersList();
        public List<AllAccounts> _UsersListGroupNot => SnapshotUsersList();

        private List<AllAccounts> ByGroup(string groupId, bool inGroup)
        {
            // With inGroup false this keeps every account whose GroupID is not groupId, so "3"
            // with false gives all accounts outside group 3; status "Disable" is dropped either
            // way, and each call builds a new list.
            lock (_lock) return _usersList.Where(x => (x.GroupID == groupId) == inGroup && x.Status != "Disable").ToList();
        }

        /// <summary>A copy of the account list, safe to enumerate while a load runs.</summary>
        public List<AllAccounts> SnapshotUsersList()
        {
            lock (_lock) return _usersList.ToList();
        }

        public AllAccounts GetUsersListAccountById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Ids are unique after a load, because LoadAllAccounts keeps one row per id.
            lock (_lock) return _usersList.FirstOrDefault(x => x.id == id);
        }

        /// <summary>True when the id is a listed virtual tax account.</summary>
        public bool UsersListContainsVirtualAccount(string id) => GetUsersListVirtualAccountById(id) != null;

        /// <summary>The listed virtual tax account with this id, or null.</summary>
        public AllAccounts GetUsersListVirtualAccountById(string id)
        {
            var acc = GetUsersListAccountById(id);
            return acc != null && acc.IsVirtual ? acc : null;
        }

        /// <summary>
        /// An account that is not listed yet: a virtual tax account is named from its id;
        /// anything else is null.
        /// </summary>
        public AllAccounts FindSingleAccountLocally(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Whether the id counts as virtual is left to IsVirtual on this candidate; when it
            // does not, nothing is returned rather than a made-up account.
            var acc = new AllAccounts { id = id, AccType = AccountTypes.VirtualAccount, Type = "VirtualAccount", AC = "VA" };
            if (!acc.IsVirtual) return null;
            acc.Name = AccountsModel.VirtualTaxAccountNameFromId(id);
            return acc;
        }

        /// <summary>Reloads every account from customers, suppliers, ledger accounts, staff and virtual tax accounts.</summary>
        public async Task LoadAllAccounts()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                // AccType is derived from the AC code of each row, not from the sc column that
                // fills Type.
                var list = await PelbeVanDb.MySQLSelectTAsync(Msql.AllAccounts(true), r => new AllAccounts
                {
                    id = r.SafeStr("id"),
                    Name = r.SafeStr("Name"),
                    MobNo = r.SafeStr("Mob"),
                    Address = r.SafeStr("Address"),
                    UID = r.SafeStr("UID"),
                    TaxNo = r.SafeStr("TaxNo"),
                    Type = r.SafeStr("sc"),
                    AC = r.SafeStr("AC"),
                    GroupID = r.SafeStr("GroupID"),
                    SubGroupID = r.SafeStr("SubGroupID"),
                    Status = r.SafeStr("status"),
                    TableName = r.SafeStr("tablename"),
                    OpeningAmt = r.SafeDouble("Opening"),
                    OpeningDate = PelbeVanDb.MyGetDateTime(r, "OpDate") ?? DateTime.MinValue,
                    AccType = AccTypeOf(r.SafeStr("AC")),
                });
                // The groups are loaded only when their lists are empty, so reloading accounts
                // does not refresh group names already held.
                if (!_accSubGroups.Any()) await LoadAccSubGroup();
                if (!accMain.Any()) await LoadAccGoup();
                foreach (var a in list)
                {
                    var sub = _accSubGroups.FirstOrDefault(g => g.id == a.SubGroupID);
                    var main = accMain.FirstOrDefault(g => g.id == a.GroupID);
                    a.SubGroup = sub?.subGroup ?? "";
                    // The main group's name wins; failing that the sub group's own Group, else "".
                    a.Group = main?.group ?? sub?.Group ?? "";
                    a.MainHead = main?.mainhead ?? "";
                    // A virtual account that comes back without a name is named from its id, the
                    // same way FindSingleAccountLocally names one.
                    if (a.IsVirtual && string.IsNullOrEmpty(a.Name)) a.Name = AccountsModel.VirtualTaxAccountNameFromId(a.id);
                }
                var customers = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `Name`, `MobNo` FROM `customer` WHERE `status` = 'Active';",
                    r => new Customer { cosid = r.SafeStr("id"), cosname = r.SafeStr("Name"), CusMob = r.SafeStr("MobNo") });
                lock (_lock)
                {
                    // Keeps the first row the query returned for each id, so two rows with id "12"
                    // leave only the earlier one.
                    _usersList = list.GroupBy(x => x.id).Select(g => g.First()).ToList();
                    _ActiveCustomerList = customers;
                }
            }
            finally
            {
                // Cleared even when a query throws, so a later call can load again; the exception
                // still reaches the caller and the old lists stay as they were.
                _loading = false;
            }
        }

        /// <summary>
        /// Any code not listed, including an empty one, is treated as an ordinary ledger account.
        /// </summary>
        private static AccountTypes AccTypeOf(string ac) => ac switch
        {
            "CU" => AccountTypes.Customer,
            "SU" => AccountTypes.Supplier,
            "ST" => AccountTypes.Staff,
            "VA" => AccountTypes.VirtualAccount,
            _ => AccountTypes.Account,
        };

        /// <summary>Reloads the account sub groups (`accgroups`).</summary>
        public async Task LoadAccSubGroup()
        {
            // The LEFT JOIN keeps sub groups with no matching main group; COALESCE then gives them
            // an empty mainhead instead of null.
            var list = await PelbeVanDb.MySQLSelectTAsync("SELECT g.`id`, g.`gid`, g.`Group`, g.`subGroup`, g.`Description`, COALESCE(m.`mainhead`, '') AS 'mainhead' " +
                "FROM `accgroups` g LEFT JOIN `accgroupmain` m ON m.`id` = g.`gid`;", r => new AccGroups
            {
                id = r.SafeStr("id"),
                gid = r.SafeStr("gid"),
                Group = r.SafeStr("Group"),
                subGroup = r.SafeStr("subGroup"),
                Description = r.SafeStr("Description"),
                mainhead = r.SafeStr("mainhead"),
            });
            // The new list replaces the old one whole, so a reader holding the old list is not
            // disturbed.
            lock (_lock) _accSubGroups = list;
        }

        /// <summary>Reloads the main account groups (`accgroupmain`).</summary>
        public async Task LoadAccGoup()
        {
            var list = await PelbeVanDb.MySQLSelectTAsync("SELECT `id`, `group`, `mainhead`, `debitorcredit` FROM `accgroupmain`;", r => new AccGroupMain
            {
                id = r.SafeStr("id"),
                group = r.SafeStr("group"),
                mainhead = r.SafeStr("mainhead"),
                debitorcredit = r.SafeStr("debitorcredit"),
            });
            lock (_lock) accMain = list;
        }
    }
}
