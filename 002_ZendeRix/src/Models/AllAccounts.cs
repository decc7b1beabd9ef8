using ZendeRix.Constants;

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

        /// <summary>The account is in use (not disabled).</summary>
        [Newtonsoft.Json.JsonIgnore] public bool isActive => !string.Equals(Status, "Disable", StringComparison.OrdinalIgnoreCase);
        /// <summary>The account of a branch/location rather than a ledger or party.</summary>
        [Newtonsoft.Json.JsonIgnore] public bool IsLocation => AccType == AccountTypes.Branches;

        public AllAccounts ShallowCopy() => (AllAccounts)MemberwiseClone();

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
        /// <summary>The head (assets, liabilities ...) of the sub group's main group.</summary>
        public string mainhead { get; set; } = "";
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
        private bool? _isVirtual;
        /// <summary>A virtual account is derived from other records; unless set, it follows AccType.</summary>
        public bool IsVirtual { get => _isVirtual ?? AccType == AccountTypes.VirtualAccount; set => _isVirtual = value; }
        /// <summary>The account comes from the `accounts` table (a finance ledger).</summary>
        public bool IsFinanceAcc { get; set; }
        public override string ToString() => AccountName ?? "";

        public GeneralFinanceAccounts ShallowCopy() => (GeneralFinanceAccounts)MemberwiseClone();

        /// <summary>Empties the account for a new entry.</summary>
        public void Dispose()
        {
            id = ""; AccountName = ""; Alias = ""; Group = ""; subGroup = ""; Address = ""; Address1 = "";
            TaxRegNo = ""; OpDate = default; Opening = 0; status = ""; AccMoredetails = new();
            AccType = AccountTypes.Account; _isVirtual = null; IsFinanceAcc = false;
        }

        /// <summary>
        /// Writes the account to `accounts`: a new id is drawn from the account-number series
        /// when it has none, otherwise the row is updated. Returns whether the write succeeded;
        /// the cached account list is told to reload.
        /// </summary>
        public async Task<bool> SaveAccount()
        {
            if (string.IsNullOrWhiteSpace(AccountName)) return false;
            bool isNew = string.IsNullOrEmpty(id);
            if (isNew) id = await new ZendeRix.cs.DesktopNumberSource().NextAccountIdAsync();
            if (string.IsNullOrEmpty(id)) return false;
            var p = new Dictionary<string, object?>
            {
                ["@id"] = id,
                ["@name"] = AccountName ?? "",
                ["@alias"] = string.IsNullOrEmpty(Alias) ? AccountName ?? "" : Alias,
                ["@grp"] = int.TryParse(Group, out var g) ? g : 0,
                ["@sub"] = int.TryParse(subGroup, out var sg) ? sg : 0,
                ["@addr"] = Address ?? "",
                ["@addr1"] = Address1 ?? "",
                ["@tax"] = TaxRegNo ?? "",
                ["@opdate"] = OpDate == default ? new DateTime(1, 1, 1) : OpDate,
                ["@opening"] = Opening,
                ["@status"] = string.IsNullOrEmpty(status) ? "Active" : status,
                ["@more"] = Newtonsoft.Json.JsonConvert.SerializeObject(AccMoredetails ?? new AccMoreDetailsMd()),
            };
            string sql = isNew
                ? "INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) " +
                  "VALUES (@id, @name, @alias, @grp, @sub, @addr, @addr1, 'null', 0, @tax, @opdate, @opening, @status, @more); " +
                  "INSERT IGNORE INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`) VALUES (@id, '', '', 0, 0);"
                : "UPDATE `accounts` SET `AccountName` = @name, `Alias` = @alias, `Group` = @grp, `subGroup` = @sub, `Address` = @addr, `Address1` = @addr1, " +
                  "`TaxRegNo` = @tax, `OpDate` = @opdate, `Opening` = @opening, `status` = @status, `moredetails` = @more WHERE `id` = @id;";
            bool ok = await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync(sql, p);
            if (!ok)
            {
                if (isNew) id = "";
                return false;
            }
            await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync(ZendeRix.cs.PelbeVanDb.UpsertPelbevanPrefByMode("FinanceAccountsUpdated", ZendeRix.cs.PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()));
            AccountsModel._financeAccounts.LastUpdatedTime = default;
            return true;
        }
    }
}
