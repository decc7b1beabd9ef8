/*
 * Keeps the in-memory finance account list in step with the database, holding real ledger accounts
 * and computed virtual tax accounts together in one list and telling them apart by IsVirtual.
 * LoadAccounts compares a stored epoch stamp with LastUpdatedTime and, when they differ, replaces
 * the non-virtual entries by streaming the accounts table. LastUpdated writes a fresh stamp. The
 * two virtual loaders replace only the virtual entries, building them from opening transactions
 * and tax rates. Every loader writes to the list on the shared AccountsModel._financeAccounts
 * instance, and busy flags stop a second call from overlapping a running one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using static ZendeRix.cs.PelbeVanDb;

namespace ZendeRix.Models
{
    public class GeneralFinanceAccountsList
    {
        /// <summary>
        /// Busy flag shared by both virtual loaders, so LoadVirtualAccounts and
        /// LoadVirtualAccountsV2 cannot run at the same time; their finally blocks reset it.
        /// </summary>
        private bool isVirtualListLoading;
        /// <summary>
        /// Busy flag for LoadAccounts; a call made while it is true returns at once without
        /// waiting, so the list may still be partial when that call completes.
        /// </summary>
        public bool isListLoading { get; set; }
        /// <summary>
        /// Stamp of the last load or write; while it is null, the comparison in LoadAccounts cannot
        /// match, so a full load always follows.
        /// </summary>
        public System.DateTime? LastUpdatedTime { get; set; } = null;

        public async Task LoadAccounts()
        {
            if (isListLoading) return;
            isListLoading = true;
            try
            {

            // The stored value is an epoch number kept as text, written by LastUpdated.
            string _query = "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'FinanceAccountsUpdated'";

            string _Str = await MySQLStringAsync(_query, "", false);

            DateTime? _LastUpdatedTimeDateTime = null;

            // No stamp is stored yet, so LastUpdated on the shared instance writes one now; the
            // local stamp stays null, so the comparison below cannot match and a full load
            // follows.
            if (_Str == "")
            {
                await AccountsModel._financeAccounts.LastUpdated();
            }
            else
            {
                try
                {
                    // A value that fails to parse is ignored and leaves the stamp null, which also
                    // forces a reload.
                    _LastUpdatedTimeDateTime = PelbeVanHelper1.EpochToTime(int.Parse(_Str));
                }
                catch { }
            }

            // Skips the reload only when an earlier load on this instance recorded exactly the
            // stamp that is stored now, meaning no change has been signalled since.
            if (LastUpdatedTime != null && LastUpdatedTime == _LastUpdatedTimeDateTime)
            {
                isListLoading = false;
                return;
            }
            // Real accounts are removed before streaming, so anything reading the list during the
            // load sees only part of it.
            AccountsModel._financeAccounts._accounts.RemoveAll(x => !x.IsVirtual);

            // Columns are read by name in the mapper below, so renaming one here requires changing
            // the matching Get call.
            string _Query = "SELECT `id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`TaxRegNo`, moredetails,`OpDate`,`status` FROM `accounts`;";

            await foreach (var row in MySQLStreamAsync<Accounts>(_Query, r =>
            {
                // A NULL moredetails becomes an empty JSON object; text that is not valid JSON, or
                // that deserialises to null, also yields a new AccMoreDetailsMd, so Moredetails is
                // never null.
                string jsonString = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
                return new Accounts
                {
                    Id = r.GetString("id"),
                    AccountName = r.GetString("AccountName"),
                    Alias = r.GetString("Alias"),
                    Group = r.GetInt32("Group"),
                    Address = r.GetString("Address"),
                    Address1 = r.GetString("Address1"),
                    Opening = r.GetDouble("Opening"),
                    SubGroup = r.GetInt32("subGroup"),
                    TaxRegNo = r.GetString("TaxRegNo"),
                    Moredetails = !ZendeRixHelper.IsValidJson(jsonString) ? new AccMoreDetailsMd() : JsonConvert.DeserializeObject<AccMoreDetailsMd>(jsonString ?? "{}") ?? new AccMoreDetailsMd()!,
                    OpDate = r.GetDateTime("OpDate"),
                    Status = r.GetString("status")
                };
            }, "", null))
            {
                // Group and subGroup become strings of their integer codes (group 3 becomes "3");
                // a null OpDate becomes DateTime.MinValue and a null Opening becomes 0.
                AccountsModel._financeAccounts._accounts.Add(new GeneralFinanceAccounts
                {
                    id = row.Id,
                    AccountName = row.AccountName,
                    Alias = row.Alias,
                    Group = row.Group.ToString() ?? "",
                    subGroup = row.SubGroup.ToString() ?? "",
                    Address = row.Address,
                    Address1 = row.Address1,
                    TaxRegNo = row.TaxRegNo,
                    OpDate = row.OpDate ?? DateTime.MinValue,
                    Opening = row.Opening ?? 0,
                    status = row.Status,
                    AccMoredetails = row.Moredetails,
                    IsFinanceAcc = true,
                    AccType = AccountTypes.Account
                });
            }

            // Records the stamp just compared, or the current time when none could be read, for
            // the next call's comparison.
            LastUpdatedTime = _LastUpdatedTimeDateTime ?? DateTime.Now;
            }
            finally
            {
                // Clears the flag even when a query or mapping throws, so a failed load does not
                // block later calls.
                isListLoading = false;
            }
        }

        public async Task LastUpdated()
        {
            // One clock reading supplies both the saved epoch text and LastUpdatedTime, so the
            // stored stamp and the in-memory stamp describe the same moment.
            DateTime _now = DateTime.Now;
            string epoch = PelbeVanHelper1.TimeToEpoch(_now).ToString();
            // Creates or replaces the FinanceAccountsUpdated row, which is the row LoadAccounts
            // reads.
            await MySQLWorkAsync(UpsertPelbevanPrefByMode("FinanceAccountsUpdated", epoch), "", "");
            LastUpdatedTime = _now;
        }

        public async Task LoadVirtualAccounts()
        {
            if (isVirtualListLoading) return;
            isVirtualListLoading = true;
            try
            {

            // Opening balances of virtual accounts: the debit side is negated and the credit side
            // kept positive, so a debit of 100 adds -100 and a credit of 100 adds +100 to the
            // later sum.
            var _sq = "SELECT `AccountDr` AS 'id', `Particular`, (`Amount` * -1) AS 'OpeningAmt',`date` FROM `acctransaction` ss WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountDr` != '' UNION ALL " +
                "SELECT `AccountCr` AS 'id', `Particular`, `Amount` AS 'OpeningAmt',`date` FROM `acctransaction` ss WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountCr` != ''";
            // Under VAT, a zero-opening row is added for each distinct non-zero rate. Non-return
            // sales and purchase returns (inventory Mode 'Return') give output accounts, and sales
            // returns and ordinary purchases give input accounts, each dated at the earliest
            // matching record.
            if (PelbevanPref._govRules.TaxType.ToLower() == "vat")
            {
                _sq += " UNION ALL " +
                    @"SELECT CONCAT('OPVAT',`Vat`) as 'id', CONCAT('Output VAT of ',`Vat`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` != 'Return' GROUP BY `Vat` 
                UNION ALL SELECT CONCAT('OPCESS',`cess`) as 'id', CONCAT('Output CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` 
                UNION ALL SELECT CONCAT('IPVAT',`Vat`) as 'id', CONCAT('Input VAT of ',`Vat`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` = 'Return' GROUP BY `Vat` 
                UNION ALL SELECT CONCAT('IPCESS',`cess`) as 'id', CONCAT('Input CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` 
                UNION ALL SELECT CONCAT('IPVAT',`Tax`) as 'id', CONCAT('Input VAT of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('IPCESS',`Cess`) as 'id', CONCAT('Input CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Cess` != 0 GROUP BY `Cess`
                UNION ALL SELECT CONCAT('OPVAT',`Tax`) as 'id', CONCAT('Output VAT of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('OPCESS',`Cess`) as 'id', CONCAT('Output CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Cess` != 0 GROUP BY `Cess` ";
            }
            else if (PelbevanPref._govRules.TaxType.ToLower() == "gst")
            {
                // GST follows the same pattern with CGST, SGST, IGST and CESS from sales.
                // Inventory rows carry a single Tax rate, which is halved into CGST and SGST when
                // intersate is 0 or NULL (Tax 18 gives two rows at 9) and is taken whole as IGST
                // otherwise.
                _sq += " UNION ALL " +
                    @"SELECT CONCAT('OPCGST',`CGST`) as 'id', CONCAT('Output CGST of ',`CGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` != 'Return' GROUP BY `CGST` 
                UNION ALL SELECT CONCAT('OPSGST',`SGST`) as 'id', CONCAT('Output SGST of ',`SGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` != 'Return' GROUP BY `SGST` 
                UNION ALL SELECT CONCAT('OPIGST',`IGST`) as 'id', CONCAT('Output IGST of ',`IGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` != 'Return' GROUP BY `IGST` 
                UNION ALL SELECT CONCAT('OPCESS',`cess`) as 'id', CONCAT('Output CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` 
                UNION ALL SELECT CONCAT('IPCGST',`CGST`) as 'id', CONCAT('Input CGST of ',`CGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` = 'Return' GROUP BY `CGST` 
                UNION ALL SELECT CONCAT('IPSGST',`SGST`) as 'id', CONCAT('Input SGST of ',`SGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` = 'Return' GROUP BY `SGST` 
                UNION ALL SELECT CONCAT('IPIGST',`IGST`) as 'id', CONCAT('Input IGST of ',`IGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` = 'Return' GROUP BY `IGST` 
                UNION ALL SELECT CONCAT('IPCESS',`cess`) as 'id', CONCAT('Input CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` 
                UNION ALL SELECT CONCAT('IPCGST',`Tax`/2) as 'id', CONCAT('Input CGST of ',`Tax`/2,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('IPSGST',`Tax`/2) as 'id', CONCAT('Input SGST of ',`Tax`/2,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('IPIGST',`Tax`) as 'id', CONCAT('Input IGST of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('IPCESS',`Cess`) as 'id', CONCAT('Input CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Cess` != 0 GROUP BY `Cess`
                UNION ALL SELECT CONCAT('OPCGST',`Tax`/2) as 'id', CONCAT('Output CGST of ',`Tax`/2,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('OPSGST',`Tax`/2) as 'id', CONCAT('Output SGST of ',`Tax`/2,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('OPIGST',`Tax`) as 'id', CONCAT('Output IGST of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` 
                UNION ALL SELECT CONCAT('OPCESS',`Cess`) as 'id', CONCAT('Output CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Cess` != 0 GROUP BY `Cess` ";
            }

            // Only virtual entries are dropped, so real accounts loaded by LoadAccounts stay in
            // place.
            AccountsModel._financeAccounts._accounts.RemoveAll(x => x.IsVirtual);
            // Grouping by Particular merges rows that share a name, such as one output VAT rate
            // found in both sales and purchase returns, keeping the smallest id, the summed
            // opening and the earliest date.
            string _Query = "SELECT MIN(`id`) AS 'id', `Particular`, SUM(`OpeningAmt`) AS 'OpeningAmt', MIN(`date`) AS 'date' FROM (" + _sq + ")x GROUP BY `Particular` ;";

            await foreach (var row in MySQLStreamAsync<VirtualAccountsFlatRow>(_Query, r => new VirtualAccountsFlatRow
            {
                Id = r.GetString("id"),
                Particular = r.GetString("Particular"),
                OpeningAmt = r.GetDouble("OpeningAmt"),
                Date = r.GetDateTime("date")
            }, "", null))
            {
                // Every virtual account is filed under group "8" and sub-group "52" and flagged
                // IsVirtual, so the real-account reload leaves it in place.
                AccountsModel._financeAccounts._accounts.Add(new GeneralFinanceAccounts
                {
                    id = row.Id,
                    AccountName = row.Particular,
                    Group = "8",
                    subGroup = "52",
                    OpDate = row.Date,
                    Opening = row.OpeningAmt,
                    IsVirtual = true,
                    AccType = AccountTypes.VirtualAccount
                });
            }
            }
            finally
            {
                isVirtualListLoading = false;
            }
        }

        public async Task LoadVirtualAccountsV2()
        {
            if (isVirtualListLoading) return;
            isVirtualListLoading = true;
            try
            {
            // Only "vat" and "gst", in any letter case, produce an id pattern; any other tax type
            // leaves it empty, which skips both the seeding and the account_balance rows.
            string _tax = PelbevanPref._govRules.TaxType.ToLower();
            string _vaIdRegex = _tax == "vat" ? "^(OP|IP)(VAT|CESS)[0-9]"
                : _tax == "gst" ? "^(OP|IP)(CGST|SGST|IGST|CESS)[0-9]"
                : "";

            if (_vaIdRegex != "")
            {
                // This step is awaited, so it completes before the query below is run.
                await PelbeVanAccountBalanceHelper.SeedVirtualTaxAccountIdsAsync(false);
            }

            // Unlike LoadVirtualAccounts, rows are grouped by id, and MAX(Particular) prefers a
            // transaction's non-empty name over the empty one from account_balance, because any
            // non-empty string sorts after ''.
            string _sq = "SELECT `id`, MAX(`Particular`) AS 'Particular', SUM(`OpeningAmt`) AS 'OpeningAmt', MIN(`date`) AS 'date' FROM (" +
                "SELECT `AccountDr` AS 'id', `Particular`, (`Amount` * -1) AS 'OpeningAmt',`date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountDr` != '' UNION ALL " +
                "SELECT `AccountCr` AS 'id', `Particular`, `Amount` AS 'OpeningAmt',`date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountCr` != ''";

            if (_vaIdRegex != "")
            {
                // Adds each account_balance id that matches the pattern, such as OPCGST9, with a
                // zero opening, so tax accounts that have a balance but no opening transaction
                // still appear.
                _sq += @" UNION ALL SELECT `acc_id` AS 'id', '' AS 'Particular', 0 AS 'OpeningAmt', `created_at` AS 'date' FROM `account_balance` WHERE `acc_id` REGEXP '" + _vaIdRegex + "'";
            }

            _sq += ")x GROUP BY `id`;";

            AccountsModel._financeAccounts._accounts.RemoveAll(x => x.IsVirtual);

            await foreach (var row in MySQLStreamAsync<VirtualAccountsFlatRow>(_sq, r => new VirtualAccountsFlatRow
            {
                Id = r.GetString("id"),
                Particular = r.IsDBNull("Particular") ? "" : r.GetString("Particular"),
                OpeningAmt = r.GetDouble("OpeningAmt"),
                Date = r.IsDBNull("date") ? default : r.GetDateTime("date")
            }, "", null))
            {
                AccountsModel._financeAccounts._accounts.Add(new GeneralFinanceAccounts
                {
                    id = row.Id,
                    AccountName = row.Particular != "" ? row.Particular : VirtualTaxAccountNameFromId(row.Id),
                    Group = "8",
                    subGroup = "52",
                    OpDate = row.Date,
                    Opening = row.OpeningAmt,
                    IsVirtual = true,
                    AccType = AccountTypes.VirtualAccount
                });
            }
            }
            finally
            {
                isVirtualListLoading = false;
            }
        }

        /// <summary>
        /// Builds a readable name from an id made of a prefix, letters and a rate, so IPCESS5 gives
        /// "Input CESS of 5%". An id that does not start with OP or IP, or that lacks letters or a
        /// rate after the prefix, is returned unchanged.
        /// </summary>
        private static string VirtualTaxAccountNameFromId(string id)
        {
            string _prefix = id.StartsWith("OP") ? "Output" : id.StartsWith("IP") ? "Input" : "";
            if (_prefix == "") return id;
            int _i = 2;
            while (_i < id.Length && char.IsLetter(id[_i])) _i++;
            string _kind = id.Substring(2, _i - 2);
            string _rate = id.Substring(_i);
            if (_kind == "" || _rate == "") return id;
            return _prefix + " " + _kind + " of " + _rate + "%";
        }

        /// <summary>
        /// The loaders fill the list on AccountsModel._financeAccounts, so this property holds
        /// loaded data only when this object is that instance.
        /// </summary>
        public List<GeneralFinanceAccounts> _accounts { get; set; } = new();
    }
}
