/*
 * Builds a finance summary for a chosen date range when the button is clicked. The handler turns
 * both picked dates into one inclusive SQL BETWEEN clause and reuses it in aggregate queries over
 * accounts, expenses, account transactions, sales items and inventory. Each sum goes into a text
 * box as a total, a cash part and an account part. A UNION ALL query then fills the grid with
 * positive amounts per date and reference. The sales, expense and purchase totals already shown
 * are read back into a three-slice pie chart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using PelbeVan.ViewModel.Chart;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for PelbeVanReport.xaml
    /// </summary>
    public partial class PelbeVanReport : UserControl
    {
        public PelbeVanReport()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // If either picker is empty the handler returns at once, so every box, the grid and
            // the chart keep the values from the previous run.
            if (FromDate.SelectedDate == null || ToDate.SelectedDate == null)
                return;

            // Yields a clause of the form between 'yyyy-MM-dd' and 'yyyy-MM-dd' with a trailing
            // space, inclusive at both ends; if the start date is later than the end date no row
            // matches and every sum below comes back as 0 through COALESCE.
            string value = "between '" + FromDate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + ToDate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' ";
            TotalAcc.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Opening),0) as 'Amount' FROM accounts where (`OpDate` " + value + " ) ");
            // Positive openings count as cash and negative ones as account; rows with an opening
            // of exactly 0 add to the total but to neither part.
            CashAcc.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Opening),0) as 'Amount' FROM accounts where (`OpDate` " + value + " ) and `Opening`>0  ");
            AccAcc.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Opening),0) as 'Amount' FROM accounts where (`OpDate` " + value + " ) and `Opening`<0 ");

            TotalExpence.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM expence where `Date` " + value + " ");
            // An account value of '0' marks a cash expense; any other value is counted under
            // account.
            CashExpence.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM expence where (`Date` " + value + " ) and `account`='0'");
            AccExpence.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM expence where (`Date` " + value + " ) and `account`!='0'");

            TotalRecipt.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Receipt' ");
            // Receipts and payments split cash from account on AccountCr, while purchases below
            // split on AccountDr.
            CashRecipt.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Receipt' and AccountCr='0' ");
            AccRecipt.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Receipt' and AccountCr!='0' ");

            TotalPayment.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Payment' ");
            CashPayment.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Payment' and AccountCr='0' ");
            AccPayment.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Payment' and AccountCr!='0' ");

            // The total comes from sales_items, but the cash and account parts come from Invoice
            // rows in acctransaction, so the parts are not computed from this total.
            TotalSales.Text= PelbeVanDb.MySQLString("SELECT COALESCE (sum(Total),0) as 'Amount' FROM sales_items where (`Date` " + value + " ) ");
            CashSales.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Invoice' and AccountCr='0' ");
            AccSales.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Invoice' and AccountCr!='0' ");

            // The total is taken from inventory, while its parts are Inventory rows in
            // acctransaction.
            TotalPurchase.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(TotalPrice),0) as 'Amount' FROM inventory where (`Date` " + value + " ) ");
            CashPurchase.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Inventory' and AccountDr='0' ");
            AccPurchase.Text = PelbeVanDb.MySQLString("SELECT COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " ) and `Type`='Inventory' and AccountDr!='0' ");

            // UNION ALL takes its column names from the first SELECT, so that branch sets the grid
            // headers: Date, AccountName, Ref and Amount. Each branch keeps only positive amounts
            // and sums them per date and per the account name or Ref it shows (account, payee,
            // transaction type, invoice or bill). Dates are turned into text, so sorting the grid
            // by Date sorts alphabetically.
            string qry = "(SELECT   DATE_FORMAT(OpDate, '%d %M %Y') as 'Date',AccountName,'Opening Balance' as 'Ref',COALESCE (sum(Opening),0) as 'Amount' FROM accounts where (`OpDate` " + value + " ) and Opening>0 group by OpDate,AccountName)union all (SELECT  DATE_FORMAT(Date, '%d %M %Y'),'Expence',PayeeRef as 'Ref', COALESCE (sum(Amount),0) as 'Amount' FROM expence where (`Date` " + value + " ) and Amount>0 group by Date,PayeeRef)union all (SELECT DATE_FORMAT( Date, '%d %M %Y'),'Acctransaction',Type as 'Ref',COALESCE (sum(Amount),0) as 'Amount' FROM acctransaction where (`Date` " + value + " )and Amount>0 group by Date,Type)union all (SELECT DATE_FORMAT( Date, '%d %M %Y'),'Sales',InvoiceNo as 'Ref',COALESCE (sum(Total),0) as 'Amount' FROM sales_items where (`Date` " + value + " ) and Total>0 group by Date,InvoiceNo)union all (SELECT  DATE_FORMAT(Date, '%d %M %Y'),'inventory',BillNo as 'Ref',COALESCE (sum(TotalPrice),0) as 'Amount' FROM inventory where (`Date` " + value + " ) and TotalPrice>0 group by Date,BillNo)";
            // The grid binds to whatever the select returns, replacing the rows from the previous
            // run.
            Data.DataContext = PelbeVanDb.MySQLSelectAda(qry, "");

            // Assigning a new array replaces the earlier slices, and it has to run after the text
            // boxes above are filled because each slice reads its value back from their text.
            DashBordModel.Series = new LiveChartsCore.ISeries[]
            {
                new LiveChartsCore.SkiaSharpView.PieSeries<double>
                {
                    // Each slice holds one value, so the chart shows the share of sales, expense
                    // and purchase totals in the range.
                    Values = new double[] { ZendeRixHelper.ToDouble(TotalSales.Text)},
                    Name = "Sales"
                },

                new LiveChartsCore.SkiaSharpView.PieSeries<double>
                {
                    Values = new double[] { ZendeRixHelper.ToDouble(TotalExpence.Text) },
                    Name = "Expence"
                },

                new LiveChartsCore.SkiaSharpView.PieSeries<double>
                {
                    Values = new double[] { ZendeRixHelper.ToDouble(TotalPurchase.Text) },
                    Name = "Purchase"
                }
            };
        }
    }
}
