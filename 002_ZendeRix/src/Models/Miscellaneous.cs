/*
 * Keeps the finance account list that the rest of the program reads: regular accounts from the
 * `accounts` table and generated virtual tax accounts, held together in the list of the shared
 * `AccountsModel._financeAccounts` instance and told apart by `IsVirtual`. `LoadAccounts` reloads
 * only the regular entries, and only when the stored "FinanceAccountsUpdated" watermark differs
 * from the time this instance last loaded. `LastUpdated` writes a fresh watermark and clears
 * `LastUpdatedTime`, so it should be called after accounts change. `LoadVirtualAccounts` and
 * `LoadVirtualAccountsV2` each rebuild only the virtual entries, from opening transactions plus
 * tax rates in use; V2 names entries with `VirtualTaxAccountNameFromId`. `InvPayLoop` is a
 * separate flat record of one transaction line.
 */
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.cs.PelbeVanHelper1;
using static ZendeRix.cs.PelbeVanAccountBalanceHelper;
using static ZendeRix.cs.PelbeVanDb;
using System.Text.Json;
using WooCommerceNET.WooCommerce.v3;
using ICSharpCode.SharpZipLib.Zip;
using ZendeRix.Models.Sealed;
using MySql.Data.MySqlClient;
using System.Net.Mail;
using MySqlConnector;
using ClosedXML.Excel;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using RestSharp;
using PdfSharp.Pdf.Content.Objects;
using BarcodeStandard;

namespace ZendeRix.Models
{
    /// <summary>
    /// Plain data record of one transaction line; every string property starts as an empty string
    /// rather than null, and `Amount` starts at 0.
    /// </summary>
    public class InvPayLoop
    {
        public double Amount { get; set; }
        public string AccountCr { get; set; } = string.Empty;
        public string AccountDr { get; set; } = string.Empty;
        public string ccc { get; set; } = string.Empty;
        public string Particular { get; set; } = string.Empty;
        public string ChequeDate { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string PelbevanRef { get; set; } = string.Empty;
        public string MoreDetails { get; set; } = string.Empty;
        public string TrxDate { get; set; } = string.Empty;
     
    }
    /// <summary>
    /// The loaders write into `AccountsModel._financeAccounts._accounts`, not into
    /// `this._accounts`, while the busy flags and `LastUpdatedTime` they use belong to the instance
    /// they are called on.
    /// </summary>
    public class GeneralFinanceAccountsList
    {
        /// <summary>
        /// Holds both kinds of entry; the regular loader removes only entries with `IsVirtual`
        /// false and the virtual loaders remove only those with it true, so each loader leaves the
        /// other's entries in place.
        /// </summary>
        public List<GeneralFinanceAccounts> _accounts { get; set; } = new List<GeneralFinanceAccounts>();

        /// <summary>
        /// Busy flag shared by both virtual loaders, so neither can start while the other is
        /// running; a call made during a load returns at once without waiting, and the list may
        /// still be half rebuilt.
        /// </summary>
        private bool isVirtualListLoading;
        /// <summary>
        /// Busy flag for `LoadAccounts`, with the same return-at-once behaviour for overlapping
        /// calls.
        /// </summary>
        public bool isListLoading { get; set; } = false;

        /// <summary>
        /// Watermark time of the last completed regular load; null means the next `LoadAccounts`
        /// cannot skip.
        /// </summary>
        public DateTime? LastUpdatedTime { get; set; } = null;

        public async Task LoadAccounts()
        {
            if (isListLoading) { return; }
            isListLoading = true;
            try
            {

            // The watermark is the epoch-seconds text that `LastUpdated` stores.
            string AccountsLastUpdatedTimeFromPrefWatermark = await ZendeRix.cs.PelbevanPrefWatermarks.GetAsync("FinanceAccountsUpdated");
            DateTime? _LastUpdatedTimeDateTime = null;

            // With no watermark stored yet, one is written now; `_LastUpdatedTimeDateTime` stays
            // null, so the comparison below cannot match and the load goes ahead.
            if (AccountsLastUpdatedTimeFromPrefWatermark == "")
            {
                await AccountsModel._financeAccounts.LastUpdated();
            }
            else
            {
                // Text that does not parse as an int, including values too large for int, is
                // ignored and leaves the time null, which also forces a reload.
                try { _LastUpdatedTimeDateTime = EpochToTime(int.Parse(AccountsLastUpdatedTimeFromPrefWatermark)); } catch { }
            }


            // Skips the reload only when this instance has already loaded at exactly the stored
            // watermark time.
            if (LastUpdatedTime != null && LastUpdatedTime == _LastUpdatedTimeDateTime) { isListLoading = false; return; }

            // Only the regular accounts are removed, so the virtual tax accounts stay in place.
            AccountsModel._financeAccounts._accounts.RemoveAll(x => !x.IsVirtual);


            // Reads every row of `accounts`, with no filter on `status`.
            string q = "SELECT `id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`TaxRegNo`, moredetails,`OpDate`,`status` FROM `accounts`;";
            // A NULL or invalid `moredetails` value is replaced by "{}", so it deserializes to an
            // empty `AccMoreDetailsMd`; a null result from deserialization is replaced the same
            // way.
            await foreach (var a in PelbeVanDb.MySQLStreamAsync(
            q,
            r => new Accounts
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
                Moredetails = JsonConvert.DeserializeObject<AccMoreDetailsMd>(
                         ZendeRixHelper.IsValidJson(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))
                             ? r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails") : "{}") ?? new AccMoreDetailsMd(),
                OpDate = r.GetDateTime("OpDate"),
                Status = r.GetString("status"),
            }))
            {
                // Converts each row to the list's shape: numeric group codes become strings, a
                // missing `OpDate` becomes the default DateTime, a missing `Opening` becomes 0,
                // and each entry is flagged as a finance account.
                AccountsModel._financeAccounts._accounts.Add(new()
                {
                    id = a.Id,
                    AccountName = a.AccountName,
                    Alias = a.Alias,
                    Group = a.Group.ToString() ?? "",
                    subGroup = a.SubGroup.ToString() ?? "",
                    Address = a.Address,
                    Address1 = a.Address1,
                    TaxRegNo = a.TaxRegNo,
                    OpDate = a.OpDate ?? default,
                    Opening = a.Opening ?? 0,
                    status = a.Status,
                    AccMoredetails = a.Moredetails,
                    IsFinanceAcc = true,
                    AccType = ZendeRix.Constants.AccountTypes.Account,

                });
            };
            // When the watermark was missing or unreadable, the current time is stored instead, so
            // `LastUpdatedTime` is never left null after a successful load.
            LastUpdatedTime = _LastUpdatedTimeDateTime ?? DateTime.Now;
            }
            finally
            {
                // Runs on failure too, so a later call can retry; regular entries removed before a
                // failure are not restored.
                isListLoading = false;
            }


        }

        /// <summary>
        /// Call this after changing accounts: it upserts the current time as epoch seconds under
        /// "FinanceAccountsUpdated" and clears this instance's `LastUpdatedTime`, so its next
        /// `LoadAccounts` reloads.
        /// </summary>
        public async Task LastUpdated()
        {
            var _now = DateTime.Now;
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("FinanceAccountsUpdated", TimeToEpoch(_now).ToString()));
            LastUpdatedTime = null;
        }

        /// <summary>
        /// Builds virtual accounts from opening entries in `acctransaction` and, for VAT or GST,
        /// from every nonzero tax rate found in sales, purchases and expenses.
        /// </summary>
        public async Task LoadVirtualAccounts()
        {
            if (isVirtualListLoading) { return; }
            isVirtualListLoading = true;
            try
            {

            // Debit-side openings are negated and credit-side openings kept positive, so a later
            // SUM gives credit minus debit; for example, Dr 100 and Cr 30 on the same account give
            // -100 + 30 = -70.
            string q = "SELECT `AccountDr` AS 'id', `Particular`, (`Amount` * -1) AS 'OpeningAmt',`date` FROM `acctransaction` ss WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountDr` != '' UNION ALL SELECT `AccountCr` AS 'id', `Particular`, `Amount` AS 'OpeningAmt',`date` FROM `acctransaction` ss WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountCr` != ''";


            // The tax type is compared in lower case; any type other than "vat" or "gst" adds no
            // tax rows, leaving only the opening entries.
            if (PelbevanPref._govRules.TaxType.ToLower() == "vat")
            {
                // Adds one zero-amount row per distinct nonzero rate. Non-return sales and
                // purchase returns give output ids; sales returns, non-return purchases and
                // expenses not marked 'disable' give input ids. Each id is a prefix followed by
                // the rate, and each label is the matching "Output/Input VAT or CESS of <rate>%"
                // text. The date is the earliest use of that rate.
                q = q + @" UNION ALL SELECT CONCAT('OPVAT',`Vat`) as 'id', CONCAT('Output VAT of ',`Vat`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` != 'Return' GROUP BY `Vat` 
                     UNION ALL SELECT CONCAT('OPCESS',`cess`) as 'id', CONCAT('Output CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` 
                     UNION ALL SELECT CONCAT('IPVAT',`Vat`) as 'id', CONCAT('Input VAT of ',`Vat`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` = 'Return' GROUP BY `Vat` 
                     UNION ALL SELECT CONCAT('IPCESS',`cess`) as 'id', CONCAT('Input CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` 

                    UNION ALL SELECT CONCAT('IPVAT',`Tax`) as 'id', CONCAT('Input VAT of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 GROUP BY `Tax` 
                     UNION ALL SELECT CONCAT('IPCESS',`Cess`) as 'id', CONCAT('Input CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Cess` != 0 GROUP BY `Cess` 

                     UNION ALL SELECT CONCAT('OPVAT',`Tax`) as 'id', CONCAT('Output VAT of ',`Tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 GROUP BY `Tax` 
                     UNION ALL SELECT CONCAT('OPCESS',`Cess`) as 'id', CONCAT('Output CESS of ',`Cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Cess` != 0 GROUP BY `Cess` 
                     UNION ALL SELECT CONCAT('IPVAT',`tax`) as 'id', CONCAT('Input VAT of ',`tax`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 GROUP BY `tax` ";

            }
            else if (PelbevanPref._govRules.TaxType.ToLower() == "gst")
            {
                // GST follows the same pattern. Sales rows carry their own CGST, SGST and IGST
                // columns. Purchase and expense tax is halved into CGST and SGST when not
                // interstate, and kept whole as IGST when interstate; for example, Tax 18 gives
                // IPCGST9 and IPSGST9, or IPIGST18. Inventory treats a NULL `intersate` as 0, and
                // expenses treat a missing `interstate` JSON key as 'false'.
                q += @" UNION ALL SELECT CONCAT('OPCGST',`CGST`) as 'id', CONCAT('Output CGST of ',`CGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` != 'Return' GROUP BY `CGST` 
                    UNION ALL SELECT CONCAT('OPSGST',`SGST`) as 'id', CONCAT('Output SGST of ',`SGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` != 'Return' GROUP BY `SGST` 
                    UNION ALL SELECT CONCAT('OPIGST',`IGST`) as 'id', CONCAT('Output IGST of ',`IGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` != 'Return' GROUP BY `IGST` 
                    UNION ALL SELECT CONCAT('OPCESS',`cess`) as 'id', CONCAT('Output CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` 
                    UNION ALL SELECT CONCAT('IPCGST',`CGST`) as 'id', CONCAT('Input CGST of ',`CGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` = 'Return' GROUP BY `CGST` 
                    UNION ALL SELECT CONCAT('IPSGST',`SGST`) as 'id', CONCAT('Input SGST of ',`SGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` = 'Return' GROUP BY `SGST` 
                    UNION ALL SELECT CONCAT('IPIGST',`IGST`) as 'id', CONCAT('Input IGST of ',`IGST`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` = 'Return' GROUP BY `IGST` 
                    UNION ALL SELECT CONCAT('IPCESS',`cess`) as 'id', CONCAT('Input CESS of ',`cess`,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` 

                    UNION ALL SELECT CONCAT('IPCGST',(`Tax`/2)+0) as 'id', CONCAT('Input CGST of ',(`Tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('IPSGST',(`Tax`/2)+0) as 'id', CONCAT('Input SGST of ',(`Tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('IPIGST',`Tax`+0) as 'id', CONCAT('Input IGST of ',`Tax`+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('IPCESS',`Cess`+0) as 'id', CONCAT('Input CESS of ',`Cess`+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` !='Return' AND `Cess` != 0 GROUP BY `Cess` 

                    UNION ALL SELECT CONCAT('OPCGST',(`Tax`/2)+0) as 'id', CONCAT('Output CGST of ',(`Tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('OPSGST',(`Tax`/2)+0) as 'id', CONCAT('Output SGST of ',(`Tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('OPIGST',`Tax`+0) as 'id', CONCAT('Output IGST of ',`Tax`+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` 
                    UNION ALL SELECT CONCAT('OPCESS',`Cess`+0) as 'id', CONCAT('Output CESS of ',`Cess`+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `inventory` WHERE  `Ref` != 'Disable' AND `Mode` ='Return' AND `Cess` != 0 GROUP BY `Cess` 

                    UNION ALL SELECT CONCAT('IPCGST',(`tax`/2)+0) as 'id', CONCAT('Input CGST of ',(`tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') != 'true' GROUP BY `tax` 
                    UNION ALL SELECT CONCAT('IPSGST',(`tax`/2)+0) as 'id', CONCAT('Input SGST of ',(`tax`/2)+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') != 'true' GROUP BY `tax` 
                    UNION ALL SELECT CONCAT('IPIGST',`tax`+0) as 'id', CONCAT('Input IGST of ',`tax`+0,'%') AS 'Particular',0 AS 'OpeningAmt',MIN(`Date`) AS 'date' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') = 'true' GROUP BY `tax` ";

            }


            // Only virtual entries are cleared, so regular accounts loaded by `LoadAccounts` stay
            // in the list.
            AccountsModel._financeAccounts._accounts.RemoveAll(x => x.IsVirtual);

            // Groups by `Particular`, so every source row with the same label becomes one account,
            // for example output VAT at one rate from both sales and purchase returns. The account
            // takes the smallest id of that group and the sum of its openings; the tax rows add 0
            // to that sum.
            string q1 = "SELECT MIN(`id`) AS 'id', `Particular`, SUM(`OpeningAmt`) AS 'OpeningAmt', MIN(`date`) AS 'date' FROM (" + q + ")x GROUP BY `Particular` ;";

            await foreach (VirtualAccountsFlatRow r in PelbeVanDb.MySQLStreamAsync(
                q1,
                    r => new VirtualAccountsFlatRow
                    {
                        Id = r.GetString("id"),
                        Particular = r.GetString("Particular"),
                        OpeningAmt = r.GetDouble("OpeningAmt"),
                        Date = r.GetDateTime("date")
                    }))
            {
                // Each grouped row becomes an entry flagged `IsVirtual`, which keeps it out of the
                // removal done by `LoadAccounts`.
                AccountsModel._financeAccounts._accounts.Add(new()
                {
                    id = r.Id,
                    AccountName = r.Particular,
                    Group = "8",
                    subGroup = "52",
                    OpDate = r.Date,
                    Opening = r.OpeningAmt,
                    IsVirtual = true,
                    AccType = Constants.AccountTypes.VirtualAccount,
                });
            }
            }
            finally
            {
                // Clears the shared flag even on failure, so either virtual loader can run again.
                isVirtualListLoading = false;
            }

        }

        /// <summary>
        /// Instead of scanning sales, purchases and expenses, this version takes tax account ids
        /// from `account_balance` whose ids match the tax pattern, together with the opening
        /// entries. It groups by id rather than by label.
        /// </summary>
        public async Task LoadVirtualAccountsV2()
        {
            if (isVirtualListLoading) { return; }
            isVirtualListLoading = true;
            try
            {
                string _taxType = PelbevanPref._govRules.TaxType.ToLower();
                // The pattern needs a direction prefix, a tax name and then a digit; for example,
                // "OPCGST9" matches the GST pattern, while "OPCGST" with no rate does not. For
                // other tax types the pattern is empty, and the seeding call and the
                // `account_balance` rows are both skipped.
                string _vaIdRegex = _taxType == "vat"
                    ? "^(OP|IP)(VAT|CESS)[0-9]"
                    : _taxType == "gst"
                        ? "^(OP|IP)(CGST|SGST|IGST|CESS)[0-9]"
                        : "";

                // The seeding call runs before the query, so ids it adds to `account_balance` are
                // included in this read.
                if (_vaIdRegex != "") { await PelbeVanAccountBalanceHelper.SeedVirtualTaxAccountIdsAsync(false); }

                string q = "SELECT `id`, MAX(`Particular`) AS 'Particular', SUM(`OpeningAmt`) AS 'OpeningAmt', MIN(`date`) AS 'date' FROM (SELECT `AccountDr` AS 'id', `Particular`, (`Amount` * -1) AS 'OpeningAmt',`date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountDr` != '' UNION ALL SELECT `AccountCr` AS 'id', `Particular`, `Amount` AS 'OpeningAmt',`date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountCr` != ''";

                if (_vaIdRegex != "")
                {
                    // The pattern is one of the two fixed strings above. Rows from
                    // `account_balance` carry an empty label and a 0 opening, so they add an
                    // account without changing any opening total.
                    q = q + $" UNION ALL SELECT `acc_id` AS 'id', '' AS 'Particular', 0 AS 'OpeningAmt', `created_at` AS 'date' FROM `account_balance` WHERE `acc_id` REGEXP '{_vaIdRegex}'";
                }

                // Grouping by id joins an opening entry and a balance row that share an id.
                // MAX(`Particular`) then prefers the opening entry's label over the empty one, and
                // SUM keeps only the opening amount.
                q += ")x GROUP BY `id`;";

                AccountsModel._financeAccounts._accounts.RemoveAll(x => x.IsVirtual);

                await foreach (VirtualAccountsFlatRow r in PelbeVanDb.MySQLStreamAsync(
                    q,
                    r => new VirtualAccountsFlatRow
                    {
                        Id = r.GetString("id"),
                        Particular = r.IsDBNull("Particular") ? "" : r.GetString("Particular"),
                        OpeningAmt = r.GetDouble("OpeningAmt"),
                        Date = r.IsDBNull("date") ? default : r.GetDateTime("date")
                    }))
                {
                    AccountsModel._financeAccounts._accounts.Add(new()
                    {
                        id = r.Id,
                        AccountName = r.Particular != "" ? r.Particular : VirtualTaxAccountNameFromId(r.Id),
                        Group = "8",
                        subGroup = "52",
                        OpDate = r.Date,
                        Opening = r.OpeningAmt,
                        IsVirtual = true,
                        AccType = Constants.AccountTypes.VirtualAccount,
                    });
                }
            }
            finally
            {
                isVirtualListLoading = false;
            }
        }

        /// <summary>
        /// Turns an id into a readable label. For "IPCGST9", the scan starts at index 2, stops at
        /// index 6 at the first non-letter, and takes tax "CGST" and rate "9", giving "Input CGST
        /// of 9%". An id without an OP or IP prefix, such as "Cash", comes back unchanged. "OPVAT"
        /// also comes back unchanged, because its rate part is empty.
        /// </summary>
        public static string VirtualTaxAccountNameFromId(string id)
        {
            var _type = id.StartsWith("OP") ? "Output" : id.StartsWith("IP") ? "Input" : "";
            if (_type == "") return id;
            var _i = 2;
            while (_i < id.Length && char.IsLetter(id[_i])) _i++;
            var _tax = id.Substring(2, _i - 2);
            // The rate is everything after the letters, so "OPVAT12.5" gives rate "12.5".
            var _rate = id.Substring(_i);
            if (_tax == "" || _rate == "") return id;
            return $"{_type} {_tax} of {_rate}%";
        }




    }
}
