/*
 * Shows a counter closing report for a chosen day and closing time. Picking a day fills the time
 * combo with the clock times of stamps found on that day. Searching reads the closing JSON saved
 * in daily_closing for the date-plus-time key and binds its summary and the matching sales bills
 * to three grids. If loading throws, closingreportsql rebuilds the summary live from the sales,
 * opening, expense and purchase tables into the shared _CashCounterList. Printing rereads the
 * stored JSON and the summary grid's DataTable, and sending runs the print step first and then
 * sends PrintDesignModel's SigBase64 to each configured number.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using QRCoder;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Interaction logic for DayCounterReport.xaml
    /// </summary>
    public partial class DayCounterReport : UserControl
    {
        /// <summary>
        /// Shared list that closingreportsql clears and refills on every call. Its Acard, Aupi,
        /// ACOD, ACredit and Acash values are read there as the counted Actual figures, but nothing
        /// in this class assigns them.
        /// </summary>
        private CashCounterList _CashCounterList = new CashCounterList();
        public DayCounterReport()
        {
            InitializeComponent();
            // Setting Text makes the DatePicker parse it into SelectedDate, so a search can run
            // before the user picks a day.
            dtCounterDate.Text = DateTime.Now.ToString();
        }

        /// <summary>
        /// Needs a selected day: without one it warns, moves focus to the picker and loads nothing.
        /// </summary>
        private void btnCounterSearch_Click(object sender, RoutedEventArgs e)
        {
            if (dtCounterDate.SelectedDate != null)
            {
                // The shown key is the day as yyyy-MM-dd, a space, then the combo's time text, the
                // same shape LoadCounterClosingReport queries with.
                tbCounterDate.Text = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + cmbCounterTime.Text;
            }
            else if (dtCounterDate.SelectedDate != null)
            {
                tbCounterDate.Text = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                MessageBox1.ShowN("Select a closing date first", "Closing Report");
                dtCounterDate.Focus();
                return;
            }

            // The label is cleared and the view marked Unclosed before loading;
            // LoadCounterClosingReport builds its own key from the picker and combo, so the empty
            // argument has no effect on the result.
            tbCounterDate.Text = "";
            tbCounterType.Text = "Unclosed";
            LoadCounterClosingReport("");
        }
        /// <summary>
        /// Reads SelectedDate.Value before the try block, so calling this with no day selected
        /// throws InvalidOperationException to the caller; the search button checks the day first
        /// for that reason.
        /// </summary>
        public void LoadCounterClosingReport(string _date)
        {
            // When the time row is hidden the combo text is empty and the key ends in a trailing
            // space, which must match closing_date exactly for the lookup to find a row.
            string date = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + cmbCounterTime.Text;
            try
            {

                CashCounterList counterClosing = new CashCounterList();
                string closing = "";
                if (!string.IsNullOrEmpty(date))
                {
                    // MySQLString returns the stored closing JSON for this key. The mode test
                    // counts 'counter', empty and NULL modes as counter closings, so closings
                    // saved under any other mode are never shown here. EscapeString escapes quotes
                    // in the key before it is placed inside the SQL literal.
                    closing = PelbeVanDb.MySQLString("SELECT d.`moredetails` FROM daily_closing d " +
                        " left join login l on l.id=d.closing_staff WHERE  `closing_date` = '" + MySqlHelper.EscapeString(date) + "' and (d.`mode` = 'counter' OR d.`mode` ='' or d.`mode` IS NULL);");
                }


                // Same row and filter as above, joined to login to get the closing staff's name,
                // which is stamped onto every summary row below.
                string staff = PelbeVanDb.MySQLString("SELECT l.staff_name as 'Staff' FROM daily_closing d " +
                " left join login l on l.id=d.closing_staff WHERE  `closing_date` = '" + MySqlHelper.EscapeString(date) + "'  and (d.`mode` = 'counter' OR d.`mode` ='' or d.`mode` IS NULL);");


                // With no closing row, counterClosing stays the freshly constructed list.
                if (!string.IsNullOrEmpty(closing))
                {
                    // Replaces the empty list with the saved closing, including its summary rows,
                    // agent and stored details.
                    counterClosing = JsonConvert.DeserializeObject<CashCounterList>(closing);

                }
                // All is used only for its side effect: the lambda sets Staff on each row and
                // returns true so enumeration visits every element. If staff is null, ToString
                // throws and control passes to the catch block's live rebuild.
                counterClosing.ClosingSummary.All(x => { x.Staff = staff.ToString(); return true; });

                // The grid binds to a DataTable built from the list; printdailyReport later reads
                // this same DataTable back from DataContext.
                dgridCounterSummary.DataContext = PelbeVanHelper.ToDataTablex1(counterClosing.ClosingSummary);
                // An empty UserName means no stored closing was found, so both agent labels show
                // dashes.
                if (!string.IsNullOrEmpty(counterClosing.UserName))
                {
                    tbCounterAgentID.Text = counterClosing.UserName;
                    tbCounterAgentName.Text = counterClosing.ClosingDetails.StaffName;
                }
                else
                {
                    tbCounterAgentID.Text = "---";
                    tbCounterAgentName.Text = "---";
                }


                // Unclosed bills are those whose Ref is still empty, meaning no closing key has
                // been assigned to them yet. Grouping by InvoiceNo and invoicetype gives one line
                // per bill. Method joins the pay type, a newline and that type's amount: Card and
                // UPI take cardpayment, Cash takes payment, Credit takes grand total minus card
                // and cash, and any other type shows 0. A Credit bill of 500 with 100 by card and
                // 150 in cash shows 250.
                dgridCounterSales.DataContext = PelbeVanDb.MySQLSelectAda("SELECT l.`staff_name` AS 'Staff',s.`InvoiceNo` AS 'Invoice#',DATE_FORMAT(s.`Date`,'%d-%m-%Y') AS 'Date' , SUM(s.`slno`) AS 'Total Items',SUM(s.`Qty`) AS 'Total Items',s.`CosName` AS 'Customer Name',CONCAT(s.`ccc`,'\n',IF(s.`ccc`='Card',s.`cardpayment`,IF(s.`ccc`='UPI',s.`cardpayment`,IF(s.`ccc`='Cash',s.`payment`,IF(s.`ccc`='Credit',(SUM(s.`GTotal`)-s.`cardpayment`-s.`payment`),0))))) as 'Method',s.`payment` as 'Cash',s.`cardpayment` as 'Card/UPI/Wallet',SUM(s.`GTotal`) AS 'Grand Total' FROM `sales_items` s left join `login` l on l.id=s.Biller WHERE `Ref`=''  AND `BillStatus`!='Disable' GROUP BY `InvoiceNo`,`invoicetype` ORDER BY `InvoiceNo`,`Date`", "");
                // Same bill query, but it keeps only bills whose Ref equals this closing key, that
                // is, the bills already assigned to the loaded closing.
                dgridCounterSalesDay.DataContext = PelbeVanDb.MySQLSelectAda("SELECT l.`staff_name` AS 'Staff',s.`InvoiceNo` AS 'Invoice#',DATE_FORMAT(s.`Date`,'%d-%m-%Y') AS 'Date' , SUM(s.`slno`) AS 'Total Items',SUM(s.`Qty`) AS 'Total Items',s.`CosName` AS 'Customer Name',CONCAT(s.`ccc`,'\n',IF(s.`ccc`='Card',s.`cardpayment`,IF(s.`ccc`='UPI',s.`cardpayment`,IF(s.`ccc`='Cash',s.`payment`,IF(s.`ccc`='Credit',(SUM(s.`GTotal`)-s.`cardpayment`-s.`payment`),0))))) as 'Method',s.`payment` as 'Cash',s.`cardpayment` as 'Card/UPI/Wallet',SUM(s.`GTotal`) AS 'Grand Total' FROM `sales_items` s left join `login` l on l.id=s.Biller WHERE `Ref`='" + MySqlHelper.EscapeString(date) + "'  AND `BillStatus`!='Disable' GROUP BY `InvoiceNo`,`invoicetype` ORDER BY `InvoiceNo`,`Date`", "");
            }
            catch (Exception ex)
            {
                // After reporting the error, the summary grid falls back to a live rebuild for the
                // same key across all users, so it still shows figures when the stored JSON cannot
                // be read.
                MessageBox1.ShowE(ex.Message, "Counter closing report");
                dgridCounterSummary.DataContext = closingreportsql(date, "All");
            }



        }
        /// <summary>
        /// Setting SelectedDate to now selects today; the picker's date-changed event then
        /// refreshes the time list.
        /// </summary>
        public void CounterCloseReport()
        {
            dtCounterDate.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// Keeps the key label in step with the chosen time; with no day selected there is no key
        /// to show.
        /// </summary>
        private void cmbCounterTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtCounterDate.SelectedDate == null) return;
            tbCounterDate.Text = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + cmbCounterTime.Text;
        }


        private void btnCounterExportExpense_Click(object sender, RoutedEventArgs e)
        {
            string titleheader = "Counter closing expense report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.ToString();
        }

        private void btnCounterPrintExpense_Click(object sender, RoutedEventArgs e)
        {
            string titleheader = "Counter closing expense report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.ToString();
        }

        /// <summary>
        /// Reveals the day selector row; it never hides it again.
        /// </summary>
        private void chkCounterUnclosed_Click(object sender, RoutedEventArgs e)
        {
            CounterDateShow(true);
        }

        /// <summary>
        /// Lists every distinct clock time of stamps that fall on the chosen day, drawn from
        /// counter closings, opening Status, sales Ref and expense Expence values. Each source is
        /// grouped to drop repeats, and the union is grouped again. The LIKE prefix 'yyyy-MM-dd%'
        /// on the formatted stamp keeps only that day.
        /// </summary>
        private void dtCounterDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtCounterDate.SelectedDate != null)
            {
                // The day text comes from date formatting, so it holds only digits and dashes when
                // it is concatenated into the LIKE pattern.
                string date = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                DataTable dtStatus = PelbeVanDb.MySQLSelectAda("SELECT DATE_FORMAT(`Status`,'%H:%i:%s') as 'DT' FROM (" +
                             " SELECT `closing_date` AS 'Status' FROM daily_closing where  (`mode` = 'counter' OR `mode` ='' or `mode` IS NULL)" +
                             " UNION ALL" +
                             " SELECT `Status` FROM `opening` WHERE `Status`!= ''  GROUP BY `Status`" +
                             " UNION ALL" +
                             " SELECT `Ref` AS 'Status' FROM `sales_items` WHERE `Ref`!= '' GROUP BY `Ref`" +
                             " UNION ALL" +
                             " SELECT `expence` AS 'Status' FROM `expence` WHERE `expence`!= '' GROUP BY `expence` ) x WHERE DATE_FORMAT(`Status`, '%Y-%m-%d %H:%i:%s') LIKE '" + date + "%' GROUP BY `Status`", "");
                if (dtStatus != null)
                {
                    if (dtStatus.Rows.Count > 0)
                    {
                        // The list is cleared before refilling so times from a previously chosen
                        // day do not remain.
                        cmbCounterTime.Items.Clear();
                        foreach (DataRow row in dtStatus.Rows)
                        {
                            System.Windows.Controls.ComboBoxItem item = new System.Windows.Controls.ComboBoxItem();
                            item.Content = row["DT"].ToString();
                            cmbCounterTime.Items.Add(item);
                        }
                        // Selecting the first time gives the search a complete key straight away
                        // without the user opening the combo.
                        cmbCounterTime.SelectedIndex = 0;
                        gridCounterTime.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A day with no stamps hides the time row, so the key is just the day plus
                        // a space.
                        cmbCounterTime.Items.Clear();
                        gridCounterTime.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // A null result from MySQLSelectAda is handled the same way as an empty one.
                    cmbCounterTime.Items.Clear();
                    gridCounterTime.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Clearing the day also clears and hides the time choices.
                cmbCounterTime.Items.Clear();
                gridCounterTime.Visibility = Visibility.Collapsed;
            }
        }
        public void CounterDateShow(bool _show)
        {
            if (_show)
            {
                gridCounterDate.Visibility = Visibility.Visible;
            }
            else
            {
                gridCounterDate.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Builds the live closing summary for one key (status) as a single UNION ALL query with
        /// the columns Details, Amount, Actual and Difference, then copies the rows into
        /// CounterCloseModel objects in _CashCounterList. When usert is 'all' (in any letter case)
        /// no user filter is added; any other value restricts openings by cr, bills by staff and
        /// expenses by md.
        /// </summary>
        private DataTable closingreportsql(string status, string usert, bool _report = false)
        {
            // Both inputs are escaped once here because each is inserted into several quoted
            // literals below.
            status = MySqlHelper.EscapeString(status);
            usert = MySqlHelper.EscapeString(usert);
            string cr = "";
            string userr = "";
            string mdd = "";
            if (usert.ToLower() != "all")
            {
                cr = " AND `cr`='" + usert + "' ";
                // The IF picks Biller if it equals usert, else Cashier if it equals usert, else
                // AgentId, and compares that to usert, so a bill matches when any of the three
                // columns holds the user.
                userr = " AND IF(`Biller`='" + usert + "',`Biller`,IF(`Cashier`='" + usert + "',`Cashier`,`AgentId`)) = '" + usert + "' ";
                mdd = "AND `md`= '" + usert + "' ";
            }
            // These fragments supply the Actual and Difference columns as 0.00 literals for the
            // card, UPI, COD, credit and cash rows; Actual is overwritten later in the row loop.
            string headertext = ", 0.00 , 0.00 ";
            string headertext2 = ", 0.00 , 0.00 ";
            string headertext3 = ", 0.00 , 0.00 ";

            string headertext5 = ", 0.00 , 0.00 ";
            string headertext4 = ", 0.00 , 0.00 ";

            string salesByStaffRows = "";
            if (usert.ToLower() == "all")
            {
                // In the all-users case, adds one row per staff member. Each bill is first summed,
                // grouped by InvoiceNo1 and invoicetype. The staff id is Biller, else Cashier,
                // else AgentId, and names come from staff_register. An empty id is labelled as an
                // unknown biller.
                salesByStaffRows = " UNION ALL" +
                                " SELECT IF(`StaffID`!='', CONCAT('Sales By ',' ', `Name`),'Sales by Unknown biller') AS 'details', FORMAT(SUM(`Total`),2),FORMAT(SUM(`Total`),2), 0.00 FROM (" +
                                " SELECT IF(`Biller`!='',`Biller`,IF(`Cashier`!='',`Cashier`,`AgentId`)) AS `StaffID`, COALESCE(SUM(`GTotal`),0) as Total FROM `sales_items`  where `Ref` ='" + status + "' AND `BillStatus`!='Disable' GROUP BY `InvoiceNo1`,`invoicetype`) a LEFT OUTER JOIN (SELECT `idstaff_register`, concat(`fname_staff`,' ',`lname_staff`) AS 'Name' FROM staff_register) b ON b.`idstaff_register`= a.`StaffID` GROUP BY `StaffID`";

            }
            string localPurchaseRow = "";
            string localPurchaseDeduction = "";
            // By default, expenses are counted only for the two listed Payee codes. Single-counter
            // mode instead counts expenses on account '0', and it also adds a local purchase row
            // that is deducted from cash on hand.
            string expenseFilter = " (`Payee` = '-3' OR `Payee` = '-6') AND ";
            if (SettingsModel._PelbevanSet.SingleCounter)
            {
                expenseFilter = " `account`='0' AND ";
                // The fragment ends with its own union all so it chains into the roundoff select;
                // when empty, the expense row's trailing union all leads straight into roundoff.
                localPurchaseRow = "SELECT 'Local Purchase (Cash)' as 'Details', FORMAT(COALESCE(sum(TotalPrice),0), 2) as Total, FORMAT(COALESCE(sum(TotalPrice),0), 2), 0.00 FROM inventory i, acctransaction a  WHERE a.`Reference`=i.`InvId` AND `Type`='Purchase' AND `AccountDr`='0' AND `SupplierId`='-5' AND `Notes`='" + status + "' union all";
                // Subtracted inside the Cash on Hand expression, right after expenses.
                localPurchaseDeduction = " - ( SELECT COALESCE(sum(TotalPrice),0) FROM inventory i, acctransaction a  WHERE a.`Reference`=i.`InvId` AND `Type`='Purchase' AND `AccountDr`='0' AND `SupplierId`='-5' AND `Notes`='" + status + "' ) ";
            }
            // Rows come out in a fixed order: opening, card, UPI, COD, credit, returns, cash,
            // unpaid, cancelled, expenses, optional local purchase, roundoff, total sales, cash on
            // hand, then the optional per-staff rows. Card and UPI use each non-return bill's
            // cardpayment. Credit uses grand total minus payment. Returns negate both the total
            // and the roundoff. Cash sums Invoice credits to account '0' per bill. Cash on Hand
            // equals those cash credits plus opening minus expenses: 1000 cash plus 200 opening
            // minus 150 expense gives 1,050.00. FORMAT returns text with thousands separators.
            DataTable dt2 = PelbeVanDb.MySQLSelectAda(
                @"
select 'Opening Amount' as 'Details',FORMAT(COALESCE(sum(`amt`),0),2) as 'Amount',FORMAT(COALESCE(sum(`amt`),0),2) AS 'Actual', 0.00 AS 'Difference' from `opening` where Status='" + status + @"' " + cr + @"
union all
SELECT 'Total Card Sales' AS 'details', FORMAT(COALESCE(SUM(`Total`),0), 2)" + headertext + @" FROM (
SELECT COALESCE(cardpayment,0) as Total FROM `sales_items`  where  ccc='Card' and `Ref` ='" + status + "' " + userr + @" and `BillStatus`!='Disable' AND `invoicetype`!='Return' GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total UPI Sales' AS 'details', FORMAT(COALESCE(SUM(`Total`),0), 2)" + headertext3 + @" FROM (
SELECT COALESCE(cardpayment,0) as Total FROM `sales_items` where  `ccc`='UPI' and `Ref` ='" + status + "' " + userr + @"  and `BillStatus`!='Disable' AND `invoicetype`!='Return' GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total COD Sales' AS 'details',FORMAT(COALESCE(SUM(`Total`),0), 2)" + headertext2 + @" FROM (
SELECT COALESCE(sum(GTotal),0) as Total FROM `sales_items` where  `ccc`='COD' and `Ref` ='" + status + "' " + userr + @"  and `BillStatus`!='Disable' AND `invoicetype`!='Return' GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total Credit Sales' AS 'details', FORMAT(COALESCE(SUM(`Total`),0), 2)" + headertext + @" FROM (
SELECT COALESCE(SUM(`GTotal`)-`payment`,0) as Total FROM `sales_items` where  `ccc`='Credit' and `Ref` ='" + status + "' " + userr + @"  and `BillStatus`!='Disable' AND `invoicetype`!='Return' GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total Return Sales' AS 'details', FORMAT(COALESCE(SUM(`Total`),0), 2), FORMAT(COALESCE(SUM(`Total`),0), 2), 0.00 FROM (
SELECT (COALESCE(SUM(`GTotal`),0) * -1 )+( COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0) * -1 ) as Total FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items') m on `s`.`InvoiceNo`=`m`.`RefNo` AND s.`invoicetype`=m.`mode`  where `Ref` ='" + status + "' " + userr + @"  and `BillStatus`!='Disable' AND `invoicetype`='Return' GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total Cash Sales' AS 'details', FORMAT(COALESCE(SUM(`Total`),0), 2)" + headertext2 + @" FROM (
SELECT COALESCE(a.`Amount`,0) as Total FROM `sales_items` s LEFT OUTER JOIN (SELECT SUM(`Amount`) AS Amount,`Type`,`AccountCr`,`Reference`  FROM acctransaction WHERE `Type`='Invoice'  AND `AccountCr`='0' GROUP BY `Type`,`AccountCr`,`Reference`) a ON a.`Reference` = s.`InvoiceNo` where s.`Ref` ='" + status + @"'  " + userr + @"  AND `BillStatus`!='Disable' AND `invoicetype` NOT IN ('PayLater','Return')  GROUP BY `InvoiceNo`,`invoicetype`) a
union all
SELECT 'Total unpaid bills',FORMAT(COALESCE(sum(GTotal),0), 2) as Total, FORMAT(COALESCE(sum(GTotal),0), 2), 0.00 FROM `sales_items` where  `Ref` ='" + status + "' " + userr + @"   and `invoicetype`='PayLater' and `BillStatus`!='Disable'
union all

SELECT 'Total Cancel bills',FORMAT(COALESCE(sum(GTotal),0), 2) as Total, FORMAT(COALESCE(sum(GTotal),0), 2), 0.00 FROM `sales_items` where  `Ref` ='" + status + "' " + userr + @"   and `BillStatus`='Disable'
union all

SELECT 'Counter Expence (Cash)',FORMAT(COALESCE(sum(Amount),0), 2) as Total,  FORMAT(COALESCE(sum(Amount),0), 2), 0.00 FROM `expence`  where " + expenseFilter + " `Expence` ='" + status + "' " + mdd + @" 
union all

" + localPurchaseRow + @"

SELECT 'Total Roundoff' AS 'details', FORMAT(SUM(`Total`), 2), FORMAT(SUM(`Total`), 2), 0.00 FROM (
SELECT coalesce(m.`MoreDetails`->>'$.Shipmentx.roundoff',0) as Total FROM `sales_items`s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items') m on `s`.`InvoiceNo`=`m`.`RefNo` AND s.`invoicetype`=m.`mode`  where `Ref` ='" + status + "' " + userr + @"  and `BillStatus`!='Disable' AND `invoicetype` != 'PayLater'  GROUP BY `InvoiceNo`,`payment`) a
union all

SELECT 'Total Sales',FORMAT(COALESCE(sum(GTotal),0), 2) as Total,  FORMAT(COALESCE(sum(GTotal),0), 2), 0.00 FROM `sales_items` where  `Ref` ='" + status + "' " + userr + @"   and `BillStatus`!='Disable'
union all
SELECT `details`, `Total`, `Total`, 0.00 FROM (
    SELECT 'Cash on Hand' AS 'details', 
        FORMAT(
            COALESCE(COALESCE(SUM(`Total`),0)
                + (select COALESCE(sum(`amt`),0) as 'Total' from `opening` where Status='" + status + @"'  " + cr + @") 
                - (SELECT COALESCE(sum(Amount),0) as Total FROM `expence`  where " + expenseFilter + @" `Expence` ='" + status + @"' " + mdd + @" )
                " + localPurchaseDeduction + @"
            , 0)
        , 2) AS 'Total' FROM (
    SELECT COALESCE(a.`Amount`,0) as Total FROM `sales_items` s LEFT OUTER JOIN (SELECT SUM(`Amount`) AS Amount,`Type`,`AccountCr`,`Reference`  FROM acctransaction WHERE `AccountCr`='0' AND `Type`='Invoice' GROUP BY `Type`,`AccountCr`,`Reference`) a ON a.`Reference` = s.`InvoiceNo` where s.`Ref` ='" + status + @"'  " + userr + @"  AND `BillStatus`!='Disable' AND `invoicetype` != 'PayLater'  GROUP BY `InvoiceNo`,`invoicetype`)a
)b
" + salesByStaffRows + @"", "");
            // Cleared first so repeated calls do not append to rows from an earlier call.
            _CashCounterList.ClosingSummary.Clear();
            if (dt2 != null)
            {
                if (dt2.Rows.Count > 0)
                {
                    foreach (DataRow dtrow in dt2.Rows)
                    {
                        CounterCloseModel counterCloseModel = new CounterCloseModel();
                        counterCloseModel.Details = dtrow["Details"].ToString();
                        counterCloseModel.Amount = ZendeRixHelper.ToDouble(dtrow["Amount"].ToString());
                        counterCloseModel.Actual = ZendeRixHelper.ToDouble(dtrow["Actual"].ToString());
                        // Only the five payment-type rows take Actual from the stored counted
                        // values; every other row keeps Actual equal to the Amount the query
                        // selected.
                        if (dtrow["Details"].ToString() == "Total Card Sales")
                        {
                            counterCloseModel.Actual = _CashCounterList.Acard;
                        }
                        else if (dtrow["Details"].ToString() == "Total UPI Sales")
                        {
                            counterCloseModel.Actual = _CashCounterList.Aupi;
                        }
                        else if (dtrow["Details"].ToString() == "Total COD Sales")
                        {
                            counterCloseModel.Actual = _CashCounterList.ACOD;
                        }
                        else if (dtrow["Details"].ToString() == "Total Credit Sales")
                        {
                            counterCloseModel.Actual = _CashCounterList.ACredit;
                        }
                        else if (dtrow["Details"].ToString() == "Total Cash Sales")
                        {
                            counterCloseModel.Actual = _CashCounterList.Acash;
                        }
                        _CashCounterList.ClosingSummary.Add(counterCloseModel);
                    }
                }
            }
            // Returns a new DataTable built from the shared list, which the caller binds to the
            // summary grid.
            return PelbeVanHelper.ToDataTablex1(_CashCounterList.ClosingSummary);

        }

        private void btnCounterSales_Click(object sender, RoutedEventArgs e)
        {
            // Exports the unclosed-bills grid; the title uses the selected day and the agent name
            // label.
            PelbeVanExcelHelper.toExcel("Unclosed Counters sales report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.Text, dgridCounterSales);
        }
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Both grids shrink by one point per click, but only the sales grid's size is checked,
            // so it never drops below 2.
            if (dgridCounterSales.FontSize > 2)
            {
                dgridCounterSales.FontSize = dgridCounterSales.FontSize - 1;
                dgridCounterSummary.FontSize = dgridCounterSummary.FontSize -1;
            }
        }
        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // Both grids grow by one point per click.
            dgridCounterSales.FontSize = dgridCounterSales.FontSize + 1;
            dgridCounterSummary.FontSize = dgridCounterSummary.FontSize + 1;
        }
        /// <summary>
        /// Runs the print step and then sends the result to every configured number.
        /// </summary>
        private async void btnCounterWASummary_Click(object sender, RoutedEventArgs e)
        {
            await WA_CounterClosing();
        }

        /// <summary>
        /// Assembles the inputs for PrintDayClose: the DataTable bound to the summary grid, the
        /// stored closing's Data list, a one-row table of the whole CashCounterList, an empty
        /// footer and an empty list. Nprint is passed through unchanged: WA_CounterClosing passes
        /// true and the print button passes false. Any exception is shown as a message rather than
        /// rethrown.
        /// </summary>
        public async Task printdailyReport(bool Nprint)
        {
            try
            {


                DataTable closesummary = new DataTable();
                DataTable counter = new DataTable();
                DataTable Roll = new DataTable();
                DataTable footeradd = new DataTable();
                if (dgridCounterSummary.DataContext != null)
                {
                    // The cast with as yields null if the grid is bound to anything other than a
                    // DataTable.
                    closesummary = dgridCounterSummary.DataContext as DataTable;

                }
                CashCounterList _cc = new CashCounterList();
                string more = "";
                // SelectedDate.Value is read inside the try block here, so a missing day ends in
                // the error message rather than a crash.
                string date = dtCounterDate.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + cmbCounterTime.Text;
                if (!string.IsNullOrEmpty(date))
                {
                    // Rereads the stored JSON instead of the grid, because the grid's DataTable
                    // holds only the summary rows and not Data or the totals.
                    more = PelbeVanDb.MySQLString("SELECT `moredetails` FROM daily_closing d WHERE  `closing_date` = '" + MySqlHelper.EscapeString(date) + "' and (d.`mode` = 'counter' OR d.`mode` ='' or d.`mode` IS NULL);");
                }
                // Text that is not valid JSON, including an empty result when no closing exists,
                // leaves _cc as an empty list.
                if (ZendeRixHelper.IsValidJson(more))
                {
                    _cc = JsonConvert.DeserializeObject<CashCounterList>(more);

                }
                counter = PelbeVanHelper.ToDataTablex1(_cc.Data);
                Roll = PelbeVanHelper.ToDataTablex(new List<CashCounterList> { _cc });
                 List < DataTable> _single= new List<DataTable> { };
                await PrintBulid2.GetService().PrintDayClose("Daily", SettingsModel._PelbevanSet.BillPrinter1, closesummary, counter, Roll, footeradd, _single, Nprint);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Sends after printing, one configured entry at a time and awaiting each send. PrintMethod
        /// 'image' sends SigBase64 as a file, 'document' sends it as a dated PDF, and any other
        /// method sends nothing. The caption is stamped with the current time at each send, and
        /// each call's returned status is shown to the user.
        /// </summary>
        public async Task WA_CounterClosing()
        {


            await printdailyReport(true);
            foreach (WhatsAppNosCounter item in SettingsModel._PelbevanSet.WhatsAppsCounterList)
            {
                MessageBox1.ShowI("Sending counter summary to " + item.WhatsAppNos + "...", item.Name);
                if (SettingsModel._PelbevanSet.PrintMethod == "image")
                {
                    var file2 = await WhatsappHelper.SendFileAsync(item.WhatsAppNos, SettingsModel._PelbevanSet.ShopName + "\n" + "Daily Closing:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + "`Powered by PelbeVan`" + "\n" + "`www.vendor.example`",
                        PrintDesignModel._PrintDataTablelList.SigBase64, "Closing");
                    MessageBox1.ShowI(file2.status);
                }
                else if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    var file2 = await WhatsappHelper.SendPDFAsync(item.WhatsAppNos, SettingsModel._PelbevanSet.ShopName + "\n" + "Daily Closing:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + "`Powered by PelbeVan`" + "\n" + "`www.vendor.example`",
                          PrintDesignModel._PrintDataTablelList.SigBase64, "Daily Closing-" + DateTime.Now.ToString("yyyy-MM-dd") + ".pdf", "COUNTER CLOSE", item.Name);
                    MessageBox1.ShowI(file2.status);
                }
            }

        }
        /// <summary>
        /// Passes false for Nprint, unlike the send path, which passes true.
        /// </summary>
        private async void btnCounterPrintSummary_Click(object sender, RoutedEventArgs e)
        {
            await printdailyReport(false);

        }

        private void btnCounterPrintSales_Click(object sender, RoutedEventArgs e)
        {
            string titleheader = "Unclosed Counter report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.Text;
            // Prints the unclosed-bills grid under the UNCLOSED heading.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("UNCLOSED COUNTERS REPORT", titleheader, dgridCounterSales, null, null, null, null, null, null, null, 1, "Report");
        }
    
        
        private void closeCounterPrintSales_Click(object sender, RoutedEventArgs e)
        {
            string titleheader = "Closed Counter report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.Text;
            // Prints the bills already assigned to the loaded closing key.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("CLOSED COUNTERS REPORT", titleheader, dgridCounterSalesDay, null, null, null, null, null, null, null, 1, "Report");
        }
    
        private void closeCounterExportSales_Click(object sender, RoutedEventArgs e)
        {
            // Exports the closed-bills grid, using the same title pattern as the unclosed export.
            PelbeVanExcelHelper.toExcel("Closed Counters sales report of " + dtCounterDate.SelectedDate.Value.ToString("dd/MM/yyyy") + ", Agent : " + tbCounterAgentName?.Text, dgridCounterSalesDay);
        }
    
    }
}
