using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.FINANCE;
/// <summary>
/// Interaction logic for AccountTransactionReport.xaml
/// </summary>
public partial class AccountTransactionReport : UserControl
{
    public AccountTransactionReport()
    {
        InitializeComponent();
        AccountReportDate1.SelectedDate = DateTime.Now;
        AccountReportDate2.SelectedDate = DateTime.Now;
    }

    private void Button14_Click(object sender, RoutedEventArgs e)
    {
        loadaccountreport("", "AC");
    }

    /// <summary>
    /// Neither parameter is used; the date range comes only from the two pickers.
    /// </summary>
    public void loadaccountreport(string id, string ac)
    {
        // Nothing is loaded if a picker has been cleared. The constructor sets both
        // pickers to today so the first Show has a range.
        if (!AccountReportDate1.SelectedDate.HasValue || !AccountReportDate2.SelectedDate.HasValue)
        {
            return;
        }
        string fromDate = AccountReportDate1.SelectedDate.Value.ToString("yyyy-MM-dd");
        string toDate = AccountReportDate2.SelectedDate.Value.ToString("yyyy-MM-dd");
        string startingallacaount = Msql.AllAccounts(true);
        // Every source row appears twice, once as a credit against one account and once as a debit
        // against the other, so each transaction balances within the list. For example, an expense
        // of 50 gives Credit 50 on its account and Debit 50 on its payee. Rows with a zero Amount
        // are dropped, and invoices or purchases whose PelbevanRef is Disable are left out. The
        // left join keeps rows whose BeneID has no matching account, leaving Name null. The date
        // filter comes after the union, so it applies to every source, and Between includes both
        // end dates.
        LedgerDetails.DataContext = PelbeVanDb.MySQLSelectAda("select `mode`,`Narration`,DATE_FORMAT(`date`,'%d-%m-%Y') AS 'Date',`BeneID`, `Debit`, `Credit`,`RefNo`,`Name` from (\r\n                SELECT 'Expence' as 'mode',`PayeeRef` as 'Narration',date,COALESCE(`account`,'error id') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',`RefNo`  FROM `expence` WHERE `Amount` != 0\r\n                union all\r\n                SELECT 'Expence',`PayeeRef` as 'Narration',date,COALESCE(`Payee`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',`RefNo`  FROM `expence` WHERE `Amount` != 0\r\n                UNION ALL \r\n                SELECT 'Journal',`Narration`,`Date`,`ParticulerId`,`Debit`,`Credit`,`jvno` FROM `journal` \r\n                union all\r\n                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVOICE# ',`Reference`) FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'\r\n                union all\r\n                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVOICE# ',`Reference`)  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'\r\n                union all\r\n                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVENTORY# ',`Reference`)  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Purchase' AND `PelbevanRef`!='Disable'\r\n                union all\r\n                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVENTORY# ',`Reference`)  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`='Purchase' AND `PelbevanRef`!='Disable'\r\n                union all\r\n                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`))  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`!='Purchase' AND `Type`!='Invoice'\r\n                union all\r\n                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`))  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`!='Purchase' AND `Type`!='Invoice'\r\n                )x \r\n                left outer join (" + startingallacaount + ")a on x.`BeneID` = a.`id` \r\n                WHERE `date` Between '" + fromDate + "' AND '" + toDate + "' ORDER BY `date`,`RefNo`,`Narration`,`Debit`", "");
    }

    private void Btn_Clickexcel_accountR(object sender, RoutedEventArgs e)
    {
        // The title uses dd/MM/yyyy for display, while the query uses yyyy-MM-dd for MySQL.
        PelbeVanExcelHelper.toExcel("Account Transaction Report from " + AccountReportDate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + AccountReportDate2.SelectedDate.Value.ToString("dd/MM/yyyy"), LedgerDetails);
    }

    private void Button_Click_117(object sender, RoutedEventArgs e)
    {
        string arg = "Account Transaction Report from " + AccountReportDate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + AccountReportDate2.SelectedDate.Value.ToString("dd/MM/yyyy");
        PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("ACCOUNT TRANSACTION REPORT", $"{arg}", LedgerDetails, null, null, null, null, null, null, null, 1, "Report");
    }

    private void Button_Click_minus(object sender, RoutedEventArgs e)
    {
        // Keeps the font size above 2 so repeated clicks cannot shrink the grid text to zero.
        if (LedgerDetails.FontSize > 2.0)
        {
            LedgerDetails.FontSize -= 1.0;
        }
    }

    private void Button_Click_plus(object sender, RoutedEventArgs e)
    {
        LedgerDetails.FontSize += 1.0;
    }
}
