/*
 * Shows a searchable ledger summary of accounts in a data grid and lets the user change the grid's
 * font size. Typing in the search box or pressing the search button calls loadAccountlist with the
 * box's text. loadAccountlist reruns one UNION query each time and binds the resulting table as
 * the grid's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;
using ZendeRix.cs;
namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for AccountList.xaml
    /// </summary>
    public partial class AccountList : UserControl
    {
        public AccountList()
        {
            InitializeComponent();
        }

        private void button14_Copy_Click(object sender, RoutedEventArgs e)
        {
            loadAccountlist(acclistserchtxt.Text);
        }
        /// <summary>
        /// Builds one row set from several sources: general accounts with their opening balance as
        /// debit, expense totals per account, receipts grouped by debit account and payments
        /// grouped by credit account. Suppliers are summed per SupplierId from their opening,
        /// inventory totals and 'Inventory' transactions. Customers are summed per ID from their
        /// opening, sales totals and 'Invoice' transactions. The outer filter matches the name text
        /// anywhere in the first column, which takes the name AccountName from the first SELECT. A
        /// null name becomes an empty pattern, '%%', which keeps every row.
        /// </summary>
        public void loadAccountlist(string name)
        {
            AccountListDataGrid.DataContext = PelbeVanDb.MySQLSelectAda(@"
                select * from (SELECT  `AccountName` ,OpDate as 'Date',`id` AS ID,`Opening` AS 'Debit',0 AS 'Credit' FROM `accounts` 
                UNION ALL 
                SELECT 'Expence',date,`account` as 'Accid', 0 as 'Debit', sum(`Amount`) as 'Credit'  FROM `expence` left outer join `accounts` on `account`= `accounts`.`id` group by account
                UNION ALL 
                SELECT `AccountName`,date,COALESCE(`AccountDr`,'0') as ID, sum(`Amount`) as 'Debit', 0 as 'Credit'  FROM `acctransaction` left outer join `accounts` on `AccountDr`= `accounts`.`id` where `Type`='Receipt' group by `AccountDr` 
                UNION ALL 
                SELECT `AccountName`,date,COALESCE(`AccountCr`,'0') as ID, 0 as 'Debit', sum(`Amount`) as 'Credit'  FROM `acctransaction` left outer join `accounts` on `AccountCr`= `accounts`.`id` where `Type`='Payment' group by `AccountCr` 
                UNION ALL 
                SELECT `Supplier`,`OpeningDate`,`SupplierId`,sum(`Debit`),sum(`Credit`) from (
                SELECT `Supplier`,`OpeningDate`,`SupplierId`,`Opening` as 'Debit',0  AS 'Credit' FROM supplier 
                UNION ALL 
                SELECT 	'Inventory',date,`SupplierId` AS ID,0 AS 'Debit',sum(`TotalPrice`) AS 'Credit' FROM `inventory` GROUP BY `Supplier` 
                UNION ALL 
                SELECT `Supplier`,date,COALESCE(`AccountCr`,'0') as ID, 0 as 'Debit', sum(`Amount`) as 'Credit'  FROM `acctransaction` left outer join `supplier` on `AccountCr`= `supplier`.`SupplierId` where `Type`='Inventory' group by `AccountCr` 
                ) sup group by `SupplierId`
                UNION ALL 
                select `Name`  ,`Date`,`ID`,sum(`Debit`),sum(`Credit`) from (
                SELECT `Name`  ,`openingDate` as 'Date',`id` AS ID,0 AS 'Debit',`opening` AS 'Credit' FROM `customer` 
                UNION ALL 
                SELECT 'Sales' AS 'Name',date as 'Date',Cosid as 'ID','0' AS 'Debit',SUM(GTotal) AS 'Credit' FROM `sales_items` GROUP BY `Cosid` 
                UNION ALL 
                SELECT `Name`,date,`AccountDr` as ID, sum(`Amount`) as 'Debit', 0 as 'Credit'  FROM `acctransaction` left outer join `customer` on `AccountDr`= `customer`.`id` where `Type`='Invoice' group by `AccountDr`
                ) cus group by ID) x where `AccountName` like '%" + MySqlHelper.EscapeString(name ?? "") + "%'");
        }

        /// <summary>
        /// Fires on every keystroke, so each character typed sends the full query again.
        /// </summary>
        private void acclistserchtxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            loadAccountlist(acclistserchtxt.Text);
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // A size of 2 or below is never reduced, so repeated clicks cannot push the size to
            // zero or below. For example, 3 drops to 2 and later clicks leave it at 2.
            if(AccountListDataGrid.FontSize > 2)
            {
                AccountListDataGrid.FontSize = AccountListDataGrid.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // There is no upper limit, so each click adds one point.
            AccountListDataGrid.FontSize = AccountListDataGrid.FontSize + 1;
        }

        private void Button_Click_127(object sender, RoutedEventArgs e)
        {

        }
    }
}
