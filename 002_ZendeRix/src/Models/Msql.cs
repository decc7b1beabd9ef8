using ZendeRix.cs;
using ZendeRix.Helper;

namespace ZendeRix.Models
{
    /// <summary>
    /// SQL the reports share. Each member returns query text (no values from the user go in).
    /// </summary>
    public static partial class Msql
    {
        /// <summary>
        /// Every account as one table: customers, suppliers, ledger accounts, staff and, with
        /// withVirtual, the virtual tax accounts. Columns: id, Name, Mob, Address, UID, TaxNo, sc,
        /// GroupID, SubGroupID, status, AC, Opening, OpDate, tablename. Customers sit in group
        /// 1/1, suppliers 6/46, staff 2/174 and virtual accounts 8/52, as in the finance lists.
        /// </summary>
        public static string AllAccounts(bool withVirtual)
        {
            string sql =
                "SELECT `id`, `Name`, `MobNo` AS 'Mob', CONCAT(`place`,'\\n',`address`) AS 'Address', `UID`, `GSTIN` AS 'TaxNo', 'Customer' AS 'sc', " +
                "'1' AS 'GroupID', '1' AS 'SubGroupID', `status`, 'CU' AS 'AC', `opening` AS 'Opening', `openingDate` AS 'OpDate', 'customer' AS 'tablename' FROM `customer` " +
                "UNION ALL SELECT `SupplierId`, `Supplier`, `SupplierMob`, `ShopAddress`, `SupplierId`, `GST`, 'Supplier', " +
                "'6', '46', `status`, 'SU', `Opening`, `OpeningDate`, 'supplier' FROM `supplier` " +
                "UNION ALL SELECT `id`, `AccountName`, `Address1`, `Address`, `id`, `TaxRegNo`, 'Account', " +
                "`Group`, `subGroup`, `status`, 'AC', `Opening`, `OpDate`, 'accounts' FROM `accounts` " +
                "UNION ALL SELECT `id`, CONCAT(`fname_staff`,' ',`lname_staff`), `mob_staff`, `address_staff`, `idstaff_register`, '', 'Staff', " +
                "'2', '174', `status`, 'ST', `OpeningAmt`, `OpeningDate`, 'staff_register' FROM `staff_register` ";
            if (withVirtual)
            {
                // Virtual tax accounts named by their opening entries, and those only known by id.
                sql += "UNION ALL SELECT `id`, MAX(`Particular`), '', '', '', '', 'VirtualAccount', '8', '52', 'Active', 'VA', SUM(`OpeningAmt`), MIN(`date`), '' FROM (" +
                       "SELECT `AccountDr` AS 'id', `Particular`, (`Amount` * -1) AS 'OpeningAmt', `date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountDr` != '' " +
                       "UNION ALL SELECT `AccountCr`, `Particular`, `Amount`, `date` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type` = 'VirtualAccount' AND `AccountCr` != '' " +
                       "UNION ALL SELECT `acc_id`, '', 0, `created_at` FROM `account_balance` WHERE `acc_id` REGEXP '^(OP|IP)(VAT|CESS|CGST|SGST|IGST)[0-9]'" +
                       ") va GROUP BY `id` ";
            }
            return sql;
        }

        /// <summary>The same accounts reduced to their id and Name (also as AccountName, which the voucher reports read).</summary>
        public static string AllAccountsIdName(bool withVirtual)
            => "SELECT `id`, `Name`, `Name` AS 'AccountName' FROM (" + AllAccounts(withVirtual) + ") aa";

        /// <summary>
        /// The extra columns of an acctransaction row (alias a) printed on a receipt or payment
        /// voucher: the invoice it settles, its date and the bill number.
        /// </summary>
        public const string AcctransactionPrintInvoiceBillSql =
            ", COALESCE(a.`moredetails`->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(a.`moredetails`->>'$.InvoiceDate', '') AS 'InvoiceDate', " +
            "COALESCE(a.`moredetails`->>'$.BillNo', '') AS 'BillNo'";

        /// <summary>
        /// The stock value (column debit) at moving-average buying price: of the stock before
        /// <paramref name="fromDate"/> when <paramref name="isOpening"/>, else of the stock up to
        /// <paramref name="toDate"/> (dates as yyyy-MM-dd).
        /// </summary>
        public static string getStockQuery(string fromDate, string toDate, bool isOpening)
        {
            string stock = isOpening
                ? ZendeRix.cs.PelbeVanItemHelper.StockQuery(true, fromDate, "", "")
                : ZendeRix.cs.PelbeVanItemHelper.StockQuery(true, "", toDate, "");
            return "SELECT COALESCE(SUM((`iQty` - `sQty`) * `AvgBp`), 0) AS 'debit' FROM (" + stock + ")s ";
        }

        /// <summary>
        /// The bank book of account <paramref name="bankId"/> (escaped by the caller) for the
        /// reconciliation: its transactions (money in as Debit, out as Credit) and the expenses
        /// paid from it, with the other account, the references, the row id (Trnx) and the bank
        /// date recorded so far ('' while unreconciled). <paramref name="costCentreFilter"/> is added
        /// to both parts, <paramref name="tranxFilter"/> to the transactions and
        /// <paramref name="expenseFilter"/> to the expenses.
        /// </summary>
        public static string insqlF(string bankId, string costCentreFilter, string tranxFilter, string expenseFilter)
            => "SELECT t.`date`, COALESCE(o.`Name`, t.`Particular`) AS 'AccountName', t.`Reference` AS 'xRef', " +
               "CONCAT(t.`perfix`, t.`entryno`) AS 'invno', t.`Type` AS 'Details', t.`ccc`, t.`id` AS 'Trnx', " +
               "COALESCE(CASE WHEN JSON_VALID(t.`moredetails`) THEN t.`moredetails`->>'$.BankDate' END, '') AS 'BankDate', " +
               $"IF(t.`AccountCr` = '{bankId}', t.`Amount`, 0) AS 'Debit', IF(t.`AccountDr` = '{bankId}', t.`Amount`, 0) AS 'Credit' " +
               "FROM (SELECT *, CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `md` FROM `acctransaction`) t " +
               $"LEFT JOIN ({AllAccountsIdName(true)}) o ON o.`id` = IF(t.`AccountDr` = '{bankId}', t.`AccountCr`, t.`AccountDr`) " +
               $"WHERE (t.`AccountDr` = '{bankId}' OR t.`AccountCr` = '{bankId}') " +
               (costCentreFilter ?? "").Replace("moredetails->>", "t.`md`->>") + " " + (tranxFilter ?? "") +
               " UNION ALL SELECT e.`Date`, COALESCE(o.`Name`, e.`Expence`), e.`RefNo`, e.`expid`, 'Expense', '', e.`id`, " +
               "COALESCE(CASE WHEN JSON_VALID(e.`moredetails`) THEN e.`moredetails`->>'$.BankDate' END, ''), 0, e.`Amount` " +
               "FROM (SELECT *, CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `emd` FROM `expence`) e " +
               $"LEFT JOIN ({AllAccountsIdName(true)}) o ON o.`id` = e.`Payee` " +
               $"WHERE e.`account` = '{bankId}' " + (costCentreFilter ?? "").Replace("moredetails->>", "e.`emd`->>") + " " + (expenseFilter ?? "");

        /// <summary>
        /// The trial balance of <paramref name="datef"/>..<paramref name="datet"/> (yyyy-MM-dd, escaped
        /// here) as one SELECT, one row per account: columns date (the account's opening date), Name,
        /// openingbal (before datef; 0 when not <paramref name="withOpening"/>), DEBIT, CREDIT,
        /// MainGroup (sub group name), gid, id, sid, group, mainhead, debitorcredit, accID. The
        /// postings are those of <see cref="LargeQueryModel.LoadTrialBalanceData"/>: every account of
        /// <see cref="AllAccounts"/> with its opening, sales on the customer, purchases on the
        /// supplier (opening stock at its taxable value on the debit side), expenses (payee debit,
        /// paying account credit), transactions (wallet rows and uncleared cheques left out), journal
        /// lines and stock transfers on the location account; postings to unknown accounts are left
        /// out. <paramref name="report"/> "GroupStatement" adds the virtual accounts a group
        /// statement needs: sales and purchases by tax rate and, unless <paramref name="taxType"/> is
        /// Tax Free, the output and input tax accounts (GST split into CGST/SGST or IGST, else VAT).
        /// </summary>
        public static string TrialBalance(string datef, string datet, string taxType, bool withOpening, string report)
        {
            string f = PelbeVanDb.MEs(datef), t = PelbeVanDb.MEs(datet);
            string upperTaxType = (taxType ?? "").Trim().ToUpperInvariant();
            bool taxFree = upperTaxType == "TAX FREE";
            bool virtualAccounts = string.Equals(report, "GroupStatement", StringComparison.OrdinalIgnoreCase);
            static string J(string col, string path)
                => $"COALESCE(JSON_UNQUOTE(JSON_EXTRACT(CASE WHEN JSON_VALID({col}) THEN {col} ELSE '{{}}' END, '$.{path}')), '')";

            // The purchase-side lines as the trial balance reads them: the mode by name (or number),
            // the taxable value (line total, else price x qty less discount), tax and cess rates.
            string purchaseLines =
                "SELECT i.`InvNo`, i.`SupplierId`, i.`Date` AS 'd', i.`Tax` + 0 AS 'tax', i.`Cess` + 0 AS 'cess', " +
                "i.`intersate` IN ('1', 'true', 'yes') AS 'inter', " +
                "CASE WHEN i.`Mode` IN ('Return', '0') THEN 'Return' WHEN i.`Mode` IN ('OpeningStock', '5') THEN 'OpeningStock' " +
                "WHEN i.`Mode` IN ('StockAdjustment', '1', 'Damage', '3', 'GoodsReceipt', '6', 'PurchaseOrder', '7') THEN '' ELSE 'Purchase' END AS 'm', " +
                "IF(i.`TotalPrice` != 0, i.`TotalPrice`, i.`ItemBuyingPrice` * i.`Qty` - i.`itemDiscount`) AS 'tx' " +
                "FROM `inventory` i WHERE i.`Ref` != 'Disable' " + PelbeVanBranchScope.ReportAnd("i.`outlet_id`");
            string forecast = string.Join(", ", ChequeStatusRules.ForecastStatuses.Select(s => "'" + s + "'"));

            // Postings on existing accounts: acc, d, dr, cr.
            string postings =
                "SELECT s.`Cosid` AS 'acc', s.`Date` AS 'd', IF(s.`invoicetype` = 'Return', 0, s.`GTotal`) AS 'dr', IF(s.`invoicetype` = 'Return', s.`GTotal`, 0) AS 'cr' " +
                "FROM `sales_items` s WHERE s.`BillStatus` != 'Disable' " + PelbeVanBranchScope.ReportAnd("s.`outlet_id`") +
                $" UNION ALL SELECT p.`SupplierId`, p.`d`, IF(p.`m` = 'OpeningStock', p.`tx`, 0), IF(p.`m` = 'OpeningStock', 0, p.`tx` * (1 + p.`tax` / 100 + p.`cess` / 100)) FROM ({purchaseLines}) p WHERE p.`m` != '' " +
                // The bill's charges and deductions (its moredetails row) on the supplier.
                $" UNION ALL SELECT b.`SupplierId`, b.`d`, 0, ({J("m.`MoreDetails`", "Shipment")} + {J("m.`MoreDetails`", "Additional")} - {J("m.`MoreDetails`", "Discound")} " +
                $"+ {J("m.`MoreDetails`", "TCSAmt")} - {J("m.`MoreDetails`", "TDSAmt")} + {J("m.`MoreDetails`", "Roundoff")}) " +
                $"FROM (SELECT p.`InvNo`, MAX(p.`SupplierId`) AS 'SupplierId', MIN(p.`d`) AS 'd' FROM ({purchaseLines}) p WHERE p.`m` IN ('Purchase', 'Return') GROUP BY p.`InvNo`, p.`m`) b " +
                "JOIN `moredetails` m ON m.`id` = (SELECT MAX(mm.`id`) FROM `moredetails` mm WHERE mm.`Table` = 'inventory' AND mm.`RefNo` = b.`InvNo`) " +
                " UNION ALL SELECT e.`Payee`, e.`Date`, e.`Amount`, 0 FROM `expence` e WHERE COALESCE(e.`md`, '') != 'Disable' " + PelbeVanBranchScope.ReportAnd("e.`outlet_id`") +
                " UNION ALL SELECT e.`account`, e.`Date`, 0, e.`Amount` FROM `expence` e WHERE COALESCE(e.`md`, '') != 'Disable' " + PelbeVanBranchScope.ReportAnd("e.`outlet_id`") +
                $" UNION ALL SELECT IF(t.`k` = 0, t.`AccountCr`, t.`AccountDr`), t.`date`, IF(t.`k` = 0, t.`Amount`, 0), IF(t.`k` = 0, 0, t.`Amount`) FROM (SELECT t.*, k.`k` FROM `acctransaction` t " +
                "JOIN (SELECT 0 AS 'k' UNION ALL SELECT 1) k " +
                $"WHERE COALESCE(t.`PelbevanRef`, '') != 'Disable' AND COALESCE(t.`ccc`, '') != 'Wallet' AND TRIM({J("t.`moredetails`", "CheqStatus")}) NOT IN ({forecast}) " +
                OpeningOutletHelper.ReportAccTransAnd("t") + ") t " +
                " UNION ALL SELECT j.`ParticulerId`, j.`Date`, IF(j.`Debit` - j.`Credit` >= 0, j.`Debit` - j.`Credit`, 0), IF(j.`Debit` - j.`Credit` < 0, j.`Credit` - j.`Debit`, 0) " +
                "FROM `journal` j WHERE 1 = 1 " + PelbeVanBranchScope.ReportAnd("j.`outlet_id`") +
                " UNION ALL SELECT st.`loc_id`, st.`transferdate`, IF(st.`inout` = 'In', 0, st.`v`), IF(st.`inout` = 'In', st.`v`, 0) FROM (SELECT `loc_id`, `transferdate`, `inout`, " +
                $"`quantity` * IF({J("`moredetails`", "UoM.Conv")} + 0 = 0, 1, {J("`moredetails`", "UoM.Conv")} + 0) * IF(`BPrice` + 0 != 0, `BPrice` + 0, {J("`moredetails`", "bp")} + 0) AS 'v' " +
                "FROM `stocktransfer` WHERE `status` != 'Disabled' AND `loc_id` != '') st";

            // Virtual accounts, each row carrying its account: acc, nm, gid, sid, d, dr, cr.
            string virtuals = "";
            if (virtualAccounts)
            {
                string salesLines =
                    "SELECT s.`Date` AS 'd', s.`invoicetype` = 'Return' AS 'ret', s.`Vat` + 0 AS 'vat', s.`CGST` + 0 AS 'cg', s.`SGST` + 0 AS 'sg', " +
                    "s.`IGST` + 0 AS 'ig', s.`cess` + 0 AS 'ce', " + (taxFree ? "s.`GTotal`" : "s.`GTotal` - s.`TaxAmd`") + " AS 'tx' " +
                    "FROM `sales_items` s WHERE s.`BillStatus` != 'Disable' " + PelbeVanBranchScope.ReportAnd("s.`outlet_id`");
                var parts = new List<string>();
                // A sale credits, a return debits.
                void Sale(string acc, string nm, string gid, string sid, string amt, string where)
                    => parts.Add($"SELECT {acc} AS 'acc', {nm} AS 'nm', '{gid}' AS 'gid', '{sid}' AS 'sid', x.`d`, IF(x.`ret`, {amt}, 0) AS 'dr', IF(x.`ret`, 0, {amt}) AS 'cr' FROM ({salesLines}) x WHERE {where}");
                // A purchase debits, a return (its values negative) credits.
                void Purchase(string acc, string nm, string gid, string sid, string amt, string where)
                    => parts.Add($"SELECT {acc}, {nm}, '{gid}', '{sid}', x.`d`, IF(x.`m` = 'Purchase', {amt}, 0), IF(x.`m` = 'Return', -({amt}), 0) FROM ({purchaseLines}) x WHERE x.`m` IN ('Purchase', 'Return') AND {where}");
                // The output (OP) or input (IP) tax account of a rate, named as AccountsModel.VirtualTaxAccountNameFromId names it.
                void Tax(bool sale, string kind, string rate, string amt, string where)
                {
                    string side = sale ? "OP" : "IP";
                    string acc = $"CONCAT('{side}{kind}', {rate})", nm = $"CONCAT('{(sale ? "Output" : "Input")} {kind} of ', {rate}, '%')";
                    if (sale) Sale(acc, nm, "8", "52", amt, where);
                    else Purchase(acc, nm, "8", "52", amt, where);
                }

                Sale("CONCAT('TaxSale_', x.`vat`)", "CONCAT('Tax Sale of ', x.`vat`, '%')", "11", "103", "x.`tx`", "1 = 1");
                Purchase("CONCAT('TaxPurchase_', x.`tax`)", "CONCAT('Tax Purchase of ', x.`tax`, '%')", "17", "176", "x.`tx`", "1 = 1");
                if (!taxFree)
                {
                    Tax(true, "IGST", "x.`ig`", "x.`tx` * x.`ig` / 100", "x.`ig` != 0");
                    Tax(true, "CGST", "x.`cg`", "x.`tx` * x.`cg` / 100", "x.`ig` = 0 AND x.`cg` != 0");
                    Tax(true, "SGST", "x.`sg`", "x.`tx` * x.`sg` / 100", "x.`ig` = 0 AND x.`sg` != 0");
                    Tax(true, "VAT", "x.`vat`", "x.`tx` * x.`vat` / 100", "x.`ig` = 0 AND x.`cg` = 0 AND x.`sg` = 0 AND x.`vat` != 0");
                    Tax(true, "CESS", "x.`ce`", "x.`tx` * x.`ce` / 100", "x.`ce` != 0");
                    if (upperTaxType == "GST")
                    {
                        Tax(false, "IGST", "x.`tax`", "x.`tx` * x.`tax` / 100", "x.`tax` != 0 AND x.`inter`");
                        Tax(false, "CGST", "((x.`tax` / 2) + 0)", "x.`tx` * x.`tax` / 200", "x.`tax` != 0 AND NOT x.`inter`");
                        Tax(false, "SGST", "((x.`tax` / 2) + 0)", "x.`tx` * x.`tax` / 200", "x.`tax` != 0 AND NOT x.`inter`");
                    }
                    else
                        Tax(false, "VAT", "x.`tax`", "x.`tx` * x.`tax` / 100", "x.`tax` != 0");
                    Tax(false, "CESS", "x.`cess`", "x.`tx` * x.`cess` / 100", "x.`cess` != 0");
                }
                virtuals = $" UNION ALL SELECT v.`acc`, v.`d`, v.`nm`, v.`gid`, v.`sid`, IF(DATE(v.`d`) < '{f}', v.`dr` - v.`cr`, 0), IF(DATE(v.`d`) >= '{f}', v.`dr`, 0), " +
                           $"IF(DATE(v.`d`) >= '{f}', v.`cr`, 0), 1 FROM ({string.Join(" UNION ALL ", parts)}) v WHERE DATE(v.`d`) <= '{t}'";
            }

            // Rows by account: the accounts with their opening (k = 1), the postings (k = 0) and the
            // virtual accounts (k = 1); an id with no account row is dropped.
            string rows =
                "SELECT a.`id`, a.`OpDate` AS 'date', a.`Name`, a.`GroupID` AS 'gid', a.`SubGroupID` AS 'sid', " +
                $"IF(DATE(a.`OpDate`) < '{f}', a.`Opening` + 0, 0) AS 'op', " +
                $"IF(DATE(a.`OpDate`) >= '{f}' AND DATE(a.`OpDate`) <= '{t}' AND a.`Opening` + 0 > 0, a.`Opening` + 0, 0) AS 'dr', " +
                $"IF(DATE(a.`OpDate`) >= '{f}' AND DATE(a.`OpDate`) <= '{t}' AND a.`Opening` + 0 < 0, -(a.`Opening` + 0), 0) AS 'cr', 1 AS 'k' " +
                $"FROM ({AllAccounts(true)}) a " +
                $"UNION ALL SELECT p.`acc`, NULL, NULL, NULL, NULL, IF(DATE(p.`d`) < '{f}', p.`dr` - p.`cr`, 0), IF(DATE(p.`d`) >= '{f}', p.`dr`, 0), IF(DATE(p.`d`) >= '{f}', p.`cr`, 0), 0 " +
                $"FROM ({postings}) p WHERE p.`acc` != '' AND DATE(p.`d`) <= '{t}'" + virtuals;

            return "SELECT x.`date`, x.`Name`, " + (withOpening ? "x.`op`" : "0") + " AS 'openingbal', x.`dr` AS 'DEBIT', x.`cr` AS 'CREDIT', " +
                   "COALESCE(g.`subGroup`, '') AS 'MainGroup', x.`gid`, x.`id`, x.`sid`, COALESCE(m.`group`, g.`Group`, '') AS 'group', " +
                   "COALESCE(m.`mainhead`, '') AS 'mainhead', COALESCE(m.`debitorcredit`, '') AS 'debitorcredit', x.`id` AS 'accID' " +
                   "FROM (SELECT r.`id`, MIN(r.`date`) AS 'date', MAX(r.`Name`) AS 'Name', MAX(r.`gid`) AS 'gid', MAX(r.`sid`) AS 'sid', " +
                   "SUM(r.`op`) AS 'op', SUM(r.`dr`) AS 'dr', SUM(r.`cr`) AS 'cr' FROM (" + rows + ") r GROUP BY r.`id` HAVING MAX(r.`k`) = 1) x " +
                   "LEFT JOIN `accgroups` g ON g.`id` = x.`sid` LEFT JOIN `accgroupmain` m ON m.`id` = x.`gid`";
        }
    }
}
