using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One account anyone can post to: a customer, supplier, ledger account, staff member or a
    /// virtual tax account (ids such as OPCGST9 or IPVAT5: output/input, tax kind, rate).
    /// </summary>
    public class AllAccounts
    {
        public string id { get; set; } = "";
        public string Name { get; set; } = "";
        public string MobNo { get; set; } = "";
        public string Address { get; set; } = "";
        public string UID { get; set; } = "";
        public string TaxNo { get; set; } = "";
        /// <summary>Customer, Supplier, Account, Staff or VirtualAccount.</summary>
        public string Type { get; set; } = "";
        /// <summary>CU, SU, AC, ST or VA.</summary>
        public string AC { get; set; } = "";
        /// <summary>The main group (`accgroupmain`.id) and sub group (`accgroups`.id).</summary>
        public string GroupID { get; set; } = "";
        public string SubGroupID { get; set; } = "";
        public string Group { get; set; } = "";
        public string SubGroup { get; set; } = "";
        public string MainHead { get; set; } = "";
        public string Status { get; set; } = "";
        public string TableName { get; set; } = "";
        public double OpeningAmt { get; set; }
        public DateTime OpeningDate { get; set; }
        public double Amount { get; set; }
        public AccountTypes AccType { get; set; } = AccountTypes.Account;

        public override string ToString() => Name ?? "";

        #region Virtual tax accounts
        private static readonly string[] TaxKinds = { "CGST", "SGST", "IGST", "CESS", "VAT" };

        private string TaxKind
        {
            get
            {
                if (string.IsNullOrEmpty(id) || id.Length < 3 || !(id.StartsWith("OP") || id.StartsWith("IP"))) return "";
                string rest = id.Substring(2);
                return TaxKinds.FirstOrDefault(k => rest.StartsWith(k) && rest.Length > k.Length && (char.IsDigit(rest[k.Length]) || rest[k.Length] == '.')) ?? "";
            }
        }

        /// <summary>A virtual tax account (its id names the tax and rate).</summary>
        public bool IsVirtual => TaxKind != "";
        /// <summary>Input tax (IP...), as against output tax (OP...).</summary>
        public bool IsVirtualInput => IsVirtual && id.StartsWith("IP");
        public bool IsVirtualCGST => TaxKind == "CGST";
        public bool IsVirtualSGST => TaxKind == "SGST";
        public bool IsVirtualIGST => TaxKind == "IGST";
        public bool IsVirtualCess => TaxKind == "CESS";
        public bool IsVirtualVAT => TaxKind == "VAT";

        /// <summary>The rate in the id: 9 for OPCGST9, 2.5 for IPSGST2.5; 0 for other accounts.</summary>
        public double IsVirtualValue
        {
            get
            {
                string kind = TaxKind;
                if (kind == "") return 0;
                return double.TryParse(id.Substring(2 + kind.Length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
            }
        }
        #endregion
    }

    /// <summary>A sub group of accounts (`accgroups`); gid is its main group.</summary>
    public class AccGroups
    {
        public string id { get; set; } = "";
        public string gid { get; set; } = "";
        public string Group { get; set; } = "";
        public string subGroup { get; set; } = "";
        public string Description { get; set; } = "";
        public override string ToString() => subGroup ?? "";
    }

    /// <summary>A main group of accounts (`accgroupmain`) under its head (assets, liabilities ...).</summary>
    public class AccGroupMain
    {
        public string id { get; set; } = "";
        public string group { get; set; } = "";
        public string mainhead { get; set; } = "";
        public string debitorcredit { get; set; } = "";
        public override string ToString() => mainhead ?? "";
    }

    /// <summary>
    /// The `moredetails` JSON of a ledger account. Its keys are kept as read, so writing it back
    /// loses nothing.
    /// </summary>
    public class AccMoreDetailsMd
    {
        [Newtonsoft.Json.JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

        public AccMoreDetailsMd ShallowCopy()
        {
            var copy = (AccMoreDetailsMd)MemberwiseClone();
            copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
            return copy;
        }
    }

    /// <summary>A ledger account of the chart of accounts, real or virtual.</summary>
    public class GeneralFinanceAccounts
    {
        public string id { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Alias { get; set; } = "";
        public string Group { get; set; } = "";
        public string subGroup { get; set; } = "";
        public string Address { get; set; } = "";
        public string Address1 { get; set; } = "";
        public string TaxRegNo { get; set; } = "";
        public DateTime OpDate { get; set; }
        public double Opening { get; set; }
        public string status { get; set; } = "";
        public AccMoreDetailsMd AccMoredetails { get; set; } = new();
        public AccountTypes AccType { get; set; } = AccountTypes.Account;
        public bool IsVirtual => AccType == AccountTypes.VirtualAccount;
        public override string ToString() => AccountName ?? "";
    }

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
        private bool _loading;

        public List<AllAccounts> _usersList { get; private set; } = new();
        public List<Customer> _ActiveCustomerList { get; private set; } = new();
        public List<AccGroups> _accSubGroups { get; private set; } = new();
        public List<AccGroupMain> accMain { get; private set; } = new();

        /// <summary>Accounts of main group 2 (cash, bank and the like) and of group 3, and the rest.</summary>
        public List<AllAccounts> _UsersListGroup2 => ByGroup("2", true);
        public List<AllAccounts> _UsersListGroup3 => ByGroup("3", true);
        public List<AllAccounts> _UsersListGroupNot3 => ByGroup("3", false);
        public List<AllAccounts> _UsersListGroup => SnapshotUsersList();
        public List<AllAccounts> _UsersListGroupNot => SnapshotUsersList();

        private List<AllAccounts> ByGroup(string groupId, bool inGroup)
        {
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
            lock (_lock) return _usersList.FirstOrDefault(x => x.id == id);
        }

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
                if (!_accSubGroups.Any()) await LoadAccSubGroup();
                if (!accMain.Any()) await LoadAccGoup();
                foreach (var a in list)
                {
                    var sub = _accSubGroups.FirstOrDefault(g => g.id == a.SubGroupID);
                    var main = accMain.FirstOrDefault(g => g.id == a.GroupID);
                    a.SubGroup = sub?.subGroup ?? "";
                    a.Group = main?.group ?? sub?.Group ?? "";
                    a.MainHead = main?.mainhead ?? "";
                    if (a.IsVirtual && string.IsNullOrEmpty(a.Name)) a.Name = AccountsModel.VirtualTaxAccountNameFromId(a.id);
                }
                var customers = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `Name`, `MobNo` FROM `customer` WHERE `status` = 'Active';",
                    r => new Customer { cosid = r.SafeStr("id"), cosname = r.SafeStr("Name"), CusMob = r.SafeStr("MobNo") });
                lock (_lock)
                {
                    _usersList = list.GroupBy(x => x.id).Select(g => g.First()).ToList();
                    _ActiveCustomerList = customers;
                }
            }
            finally
            {
                _loading = false;
            }
        }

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
            var list = await PelbeVanDb.MySQLSelectTAsync("SELECT `id`, `gid`, `Group`, `subGroup`, `Description` FROM `accgroups`;", r => new AccGroups
            {
                id = r.SafeStr("id"),
                gid = r.SafeStr("gid"),
                Group = r.SafeStr("Group"),
                subGroup = r.SafeStr("subGroup"),
                Description = r.SafeStr("Description"),
            });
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
