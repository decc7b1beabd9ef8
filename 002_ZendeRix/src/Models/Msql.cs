namespace ZendeRix.Models
{
    /// <summary>
    /// SQL the reports share. Each member returns query text (no values from the user go in).
    /// </summary>
    public static class Msql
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
    }
}
