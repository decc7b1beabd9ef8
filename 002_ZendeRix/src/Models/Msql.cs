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

        /// <summary>The same accounts reduced to their id and Name.</summary>
        public static string AllAccountsIdName(bool withVirtual)
            => "SELECT `id`, `Name` FROM (" + AllAccounts(withVirtual) + ") aa";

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
               $"IF(t.`AccountDr` = '{bankId}', t.`Amount`, 0) AS 'Debit', IF(t.`AccountCr` = '{bankId}', t.`Amount`, 0) AS 'Credit' " +
               "FROM (SELECT *, CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `md` FROM `acctransaction`) t " +
               $"LEFT JOIN ({AllAccountsIdName(true)}) o ON o.`id` = IF(t.`AccountDr` = '{bankId}', t.`AccountCr`, t.`AccountDr`) " +
               $"WHERE (t.`AccountDr` = '{bankId}' OR t.`AccountCr` = '{bankId}') " +
               (costCentreFilter ?? "").Replace("moredetails->>", "t.`md`->>") + " " + (tranxFilter ?? "") +
               " UNION ALL SELECT e.`Date`, COALESCE(o.`Name`, e.`Expence`), e.`RefNo`, e.`expid`, 'Expense', '', e.`id`, " +
               "COALESCE(CASE WHEN JSON_VALID(e.`moredetails`) THEN e.`moredetails`->>'$.BankDate' END, ''), 0, e.`Amount` " +
               "FROM (SELECT *, CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `md` FROM `expence`) e " +
               $"LEFT JOIN ({AllAccountsIdName(true)}) o ON o.`id` = e.`Payee` " +
               $"WHERE e.`account` = '{bankId}' " + (costCentreFilter ?? "").Replace("moredetails->>", "e.`md`->>") + " " + (expenseFilter ?? "");
    }
}
