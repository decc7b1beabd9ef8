/*
 * Builds a report of online sales invoices, shows it in a grid with totals by payment type, and
 * acts on the selected invoice. On load, Grid_Loaded_4 sets the date range and calls LoadAgent.
 * LoadAgent either locks the biller to the logged-in user or fills the biller combo from the login
 * table. The search button works out the biller id and calls serchbyda, which gets a WHERE clause
 * and a SELECT from the invoice helper, binds the result and runs one aggregate query per total
 * box. The salestable field carries the table name to the print, PDF and preview handlers; it is
 * cleared after each search and restored by a row click. Other handlers disable invoices, print,
 * export, resize the font and toggle a side column.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for OnlineInvoiceReport.xaml
    /// </summary>

    public partial class OnlineInvoiceReport : Page
    {
        public OnlineInvoiceReport()
        {
            InitializeComponent();
        }
        public string mode = "Blue";
        public string onlineURL = "";
        /// <summary>
        /// Search handler. A biller or cashier can only see their own invoices, because billeriddd
        /// holds the login id that LoadAgent wrote there and then locked. Every other user, or a
        /// session with no login id, uses the biller combo's SelectedValue. Counter-close and date
        /// grouping are both passed as false.
        /// </summary>
        private void Button_Click_97(object sender, RoutedEventArgs e)
        {
            try
            {
                bool cashCounter = false;
                bool CashierBiller = false;
                Login _loginData = new Login();
                string login_id = PelbeVanNonRefHelper._loginData.userId;
                string userpower = PelbeVanNonRefHelper._loginData.userpower;
                string billerid = "";
                if (!string.IsNullOrEmpty(login_id))
                {
                    // The role check ignores case, because both sides are lowered before
                    // comparing.
                    if (userpower.ToLower() == "biller" || userpower.ToLower() == "cashier")
                    {
                        billerid = billeriddd.Text;
                    }
                    else { billerid = biller.SelectedValue.ToString(); }
                }
                else { billerid = biller.SelectedValue.ToString(); }

                // The end date goes first and the start date second, matching serchbyda's
                // parameter order. The invoice type is fixed to "Online" and ccc to "all". The
                // store text is passed as typed and turned into a SQL filter inside serchbyda.
                serchbyda(daSalesRange.DateTo.Value, daSalesRange.DateFrom.Value, cats: "", supp: "", table: "sales_items", 
                    cussearch: "", _paymentMethod: "", invoiceno: cussearch_Copy.Text,
                    taxx: "", ccc: "all", bbs: billerid, invoiceType: "Online", salesreturn: false, counterClose: cashCounter,
                    GroupByDate: CashierBiller, FloorName: "",store:store.Text
                    );
            }
            catch (Exception ex)
            {
                // Any failure while reading the controls or starting the search is shown to the
                // user in a message box.
                MessageBox1.ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Fills the biller combo. The first entry is "All" with an empty Tag, and each login row
        /// adds the staff name as its text and the numeric id as its Tag. Because the method is
        /// async void, the caller carries on as soon as the first await is reached.
        /// </summary>
        public async void LoadBiller()
        {

            biller.Items.Clear();
            ComboBoxItem o = new ComboBoxItem();
            o.Content = "All";
            o.Tag = "";
            biller.Items.Add(o);
            bool _count = false;
            string query = "SELECT id,`staff_name` FROM login";

            await foreach (var result in PelbeVanDb.MySQLStreamAsync(
                query,
                r => new Login
                {
                    StaffName = r.GetString("staff_name"),
                    Id = r.GetInt32("id")
                }
                )
            )
            {
                _count = true;
                ComboBoxItem item = new ComboBoxItem();
                item.Content = result.StaffName.ToString();
                item.Tag = result.Id.ToString();
                biller.Items.Add(item);
            }
            // If the query returns no rows, nothing is selected, not even the "All" entry.
            if (!_count) { return; }
            biller.SelectedIndex = 0;
        }
        /// <summary>
        /// Sets up the biller filter for the current user. For the biller and cashier roles, the
        /// combo is hidden and the login id is shown in a disabled text box. For any other role, or
        /// when no one is logged in, the text box is hidden and the combo is filled.
        /// </summary>
        public void LoadAgent()
        {

            Login _loginData = new Login();
            string login_id = PelbeVanNonRefHelper._loginData.userId;
            string userpower = PelbeVanNonRefHelper._loginData.userpower;
            if (!string.IsNullOrEmpty(login_id))
            {
                if (userpower.ToLower() == "biller" || userpower.ToLower() == "cashier")
                {
                    BillerComb.Visibility = Visibility.Collapsed;
                    billeriddd.Text = login_id;
                    billeriddd.IsEnabled = false;
                }
                else
                {
                    BillText.Visibility = Visibility.Collapsed;
                    biller.IsEnabled = true;
                    LoadBiller();
                }
            }
            else
            {
                BillText.Visibility = Visibility.Collapsed;
                biller.IsEnabled = true;
                LoadBiller();
            }
        }
        /// <summary>
        /// Name of the table the report was read from, shared with the print, PDF and preview
        /// handlers. serchbyda sets it at the start of a search and empties it at the end.
        /// </summary>
        public string salestable = "sales_items";

        /// <summary>
        /// Runs the report search. It shows the progress bar, builds the filter and query through
        /// PelbeVanInvoiceHelper, and binds the rows. It then fills each total box with its own
        /// database round trip, all using the same filter, so the totals always match the rows
        /// shown.
        /// </summary>
        public async void serchbyda(DateTime dateto, DateTime datefrom, string cats = "", string supp = "", string table = "sales_items", string cussearch = "", string _paymentMethod = "all", string invoiceno = "", string taxx = "", string ccc = "all", string bbs = "", string invoiceType = "Online", bool salesreturn = false, bool counterClose = false, bool GroupByDate = false, DateTime? time_in = null, DateTime? time_out = null, string FloorName = "", string store = "")
        {
            try
            {
                progessMain.Visibility = Visibility.Visible;
                // The table argument is overwritten here, so whatever the caller passed, the
                // search always reads sales_items.
                table = "sales_items";
                salestable = table;
                bool isDietisianOnline = false;
                string tokenOnline = "";
                // Each of the four recognised store names is replaced by an AND clause that
                // matches the order's "Via" value in the moredetails JSON. Any other text,
                // including an empty string, reaches the WHERE builder unchanged.
                if (store == "Zomato") { store = " and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Zomato' "; }
                else if (store == "Ecwid") { store = " and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Ecwid' "; }
                else if (store == "Valtero") { store = " and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Valtero' "; }
                else if (store == "Woo") { store = " and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Woo' "; }

                // The resulting wherex is used twice: inside qury, and spliced directly into the
                // payment queries below. Those inner queries alias sales_items as s, moredetails
                // as m and items as i, and the store filter refers to m.
                string wherex = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlWhereBuild(dateto, datefrom, cats, supp, table, cussearch, invoiceno, taxx, ccc, bbs,
                invoiceType, salesreturn, counterClose, GroupByDate, false, time_in, time_out, FloorName, isDietisianOnline, tokenOnline, store);

                bool isDelivery = false;
                string qury = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlSelectBuild(table, wherex, isDelivery, counterClose, GroupByDate, "", false, isDietisianOnline, false, "");
                DataTable dts = await PelbeVanDb.MySQLSelectAda(qury, true);

                // The same DataTable feeds both the hidden list view and the grid's DataContext.
                listReport.ItemsSource = dts.AsDataView();
                invoicereport.DataContext = dts;
                // Each total wraps the full report query as a derived table named a and aggregates
                // one of its columns. So qury must expose the SubTotal, Discount, Taxamd, Total
                // and AgentCommission columns.
                invgtotal2.Text = await PelbeVanDb.MySQLStringAsync("SELECT ROUND(SUM(`SubTotal`),2)  FROM (" + qury + ")a ");
                ttinv.Text = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*)  FROM (" + qury + ")a ");
                tbSalesDiscountTotal.Text = await PelbeVanDb.MySQLStringAsync("SELECT ROUND(SUM(`Discount`),2)  FROM (" + qury + ")a ");
                invgtotal1.Text = await PelbeVanDb.MySQLStringAsync("SELECT ROUND(SUM(`Taxamd`),2)  FROM (" + qury + ")a ");
                invgtotal.Text = await PelbeVanDb.MySQLStringAsync("SELECT ROUND(SUM(`Total`),2)  FROM (" + qury + ")a ");

                // Cash total. Matching sales rows are collapsed to one row per invoice number and
                // type. Each is left-joined to the sum of its non-disabled 'Invoice' ledger rows
                // that have AccountCr 0, and COALESCE turns "no matching rows" into 0.00.
                tbSalesCash.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( " +
                    "SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  " +
                    "LEFT OUTER JOIN `items` i on i.UID=s.ItemID " + wherex + " GROUP BY `InvoiceNo`,`invoicetype` ) s " +
                    "LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` " +
                    "WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND `AccountCr` = 0 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                // UPI total. Only invoices whose ccc is UPI or Part are counted, matched with
                // ledger rows whose ccc is UPI and AccountCr is -2. This way a part-paid invoice
                // adds only the part of its payment recorded as UPI.
                tbSalesUPI.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( " +
                    "SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  " +
                    "LEFT OUTER JOIN `items` i on i.UID=s.ItemID " + wherex + " AND `ccc` IN ('UPI','Part') GROUP BY `InvoiceNo`,`invoicetype` ) s " +
                    "LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` " +
                    "WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND ccc = 'UPI' AND `AccountCr` = -2 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                // Card total. It works like the UPI total, with Card in place of UPI on both the
                // invoice and the ledger side.
                tbSalesCard.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( " +
                    "SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  " +
                    "LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex + " AND `ccc` IN ('Card','Part') GROUP BY `InvoiceNo`,`invoicetype` ) s " +
                    "LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` " +
                    "WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND ccc = 'Card' AND `AccountCr` = -2 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                tbAgentComm.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(SUM(`AgentCommission`),2)  FROM (" + qury + ")a ");

                // Credit total. It covers invoices marked Credit or Due, or flagged XDue in the
                // PayX JSON, with the grand total summed per invoice first. The outer query
                // subtracts payment and adds the Shipmentx roundoff, counting a missing roundoff
                // as 0. A NULL overall result becomes 0.00.
                tbSalesCredit.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(COALESCE((SUM(`GTotal`) - `payment` ) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),0),2) FROM ( SELECT " +
                    "SUM(`GTotal`) AS 'GTotal', `payment`, `InvoiceNo`, `invoicetype` FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  " +
                    "LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex + " AND ( `ccc` IN ('Credit','Due') OR COALESCE(m.`MoreDetails`->>'$.PayX.XDue', false) = true ) " +
                    "GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype`  ");

                // Wallet total. It uses the same formula as the credit total, but selects invoices
                // marked Wallet or flagged XWallet in PayX.
                tbSalesWallet.Text = await PelbeVanDb.MySQLStringAsync(
                    "SELECT ROUND(COALESCE((SUM(`GTotal`) - `payment` ) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),0),2) FROM ( SELECT " +
                    "SUM(`GTotal`) AS 'GTotal', `payment`, `InvoiceNo`, `invoicetype` FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex 
                    + " AND ( `ccc` IN ('Wallet') OR COALESCE(m.`MoreDetails`->>'$.PayX.XWallet', false) = true ) " +
                    "GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype`  ");

                // Cleared once all totals are loaded. invoicereport_MouseLeftButtonUp sets it back
                // to "sales_items" when a row is clicked.
                salestable = "";

                // For an empty result the user gets a notice and the grid redraws its now-empty
                // rows.
                if (dts.Rows.Count == 0)
                {
                    MessageBox1.ShowI("No records found");
                    invoicereport.Items.Refresh();
                }
                progessMain.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                // On any failure the progress bar is hidden and the message goes to
                // MessageBox1.Debug rather than a normal dialog.
                progessMain.Visibility = Visibility.Hidden;
                MessageBox1.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Disables the selected invoice after an OK/Cancel confirmation. If nothing is selected,
        /// or the invoice number is blank, nothing is written.
        /// </summary>
        private async void Button_Click_23(object sender, RoutedEventArgs e)
        {
            if (invoicereport.SelectedItem == null) { MessageBox1.ShowN("No invoice selected"); return; }

            var result = await MessageBox1.ShowMD("Are you sure want Disable this?", "Confirm Disable", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.None);
            if (result == ZendeRix.Constants.MessageBoxResult.OK)
            {
                try
                {
                    string ID = ((invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"]).ToString();
                    if (ID == "") { MessageBox1.ShowN("No invoice selected"); return; }
                    // Backslashes are doubled before quotes, so the backslashes added by the
                    // second replace are not escaped again. For example, A'B\1 becomes A''B\\1.
                    string safeId = ID.Replace("\\", "\\\\").Replace("'", "''");
                    // The invoice's grand total is read before the update, so the log entry
                    // records the amount being disabled.
                    string amount = await PelbeVanDb.MySQLStringAsync("select sum(GTotal) from `sales_items`  where `InvoiceNo`='" + safeId + "'");
                    // Sent as one batch of three statements. It logs the action with today's date,
                    // marks every sales row of the invoice as Disable, and tags its 'Invoice'
                    // ledger rows. The cash, UPI and card totals skip rows tagged Disable. The
                    // grid is not reloaded here.
                    string log = "INSERT INTO `poslog` (`work`, `invoice`, `date`) VALUES ('Invoice Disable', '"
                        + safeId + " amount : " + amount + "', '" + DateTime.Now.ToString("yyyy-MM-dd") + "'); "
                        + "UPDATE `sales_items` SET `BillStatus`='Disable'  WHERE `InvoiceNo`='" + safeId + "'; "
                        + "UPDATE `acctransaction` SET `PelbevanRef`='Disable' WHERE `Reference`='" + safeId + "' AND `Type`='Invoice'; ";

                    await PelbeVanDb.MySQLWorkAsync(log, "Disabled");
                }
                catch (Exception ex)
                {
                    MessageBox1.Debug(ex.Message);
                }
            }
        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            // Collapses or restores the side column. The current state is read from which button
            // style is applied: width 0 with the left icon, or 400 with the right icon.
            if (salescolbtn.Style == salescolbtn.FindResource("RightIconButton") as Style)
            {
                col2sales.Width = new GridLength(0);
                salescolbtn.Style = this.FindResource("LeftIconButton") as Style;
            }
            else
            {
                col2sales.Width = new GridLength(400);
                salescolbtn.Style = this.FindResource("RightIconButton") as Style;
            }
        }

        /// <summary>
        /// Restores salestable after a search has cleared it. The print handlers that read
        /// salestable therefore get a table name once a row has been clicked.
        /// </summary>
        private void invoicereport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (invoicereport.SelectedItem != null)
                {
                    if (salestable == "") { salestable = "sales_items"; }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Prints a delivery note for the selected invoice on BillPrinter1. With no selection the
        /// cast yields null, and the exception is shown in a message box.
        /// </summary>
        private void Button_Click_92(object sender, RoutedEventArgs e)
        {
            try
            {
                //print
                var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                InvoiceMainDatas _MainData = new InvoiceMainDatas() { Table = salestable };
                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(_MainData, "DeliveryNote", SettingsModel._PelbevanSet.BillPrinter1, salestable, refff, false);
            }
            catch (Exception ex) { MessageBox1.ShowMD(ex.Message); }
        }
        private void Button_Click_195(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Prints the selected invoice in the "PrintP" format, passing empty printer and table
        /// names to ReprintInvoice.
        /// </summary>
        private void Button_Click_217(object sender, RoutedEventArgs e)
        {
            try
            {
                //print
                var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();

                InvoiceMainDatas _MainData = new InvoiceMainDatas() { Table = salestable };
                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(_MainData, "PrintP", "", "", refff, false);
            }
            catch (Exception ex) { MessageBox1.ShowMD(ex.Message); }
        }
        private void Button_Click_52(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Saves the selected invoice as a PDF using the configured invoice form. This handler
        /// checks for a missing selection up front instead of relying on a catch.
        /// </summary>
        private void Button_Click_91(object sender, RoutedEventArgs e)
        {
            if(invoicereport.SelectedItem == null) { MessageBox1.ShowN("No invoice selected"); return; }
            var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
            InvoiceMainDatas _MainData = new InvoiceMainDatas() { Table = salestable };
            ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(_MainData, SettingsModel._PelbevanSet.form, "Save as PDF", salestable, refff, false);
        }

        /// <summary>
        /// Prints the selected invoice with the configured estimate format on BillPrinter2.
        /// </summary>
        private void Button_Click_160(object sender, RoutedEventArgs e)
        {
            try
            {
                //print
                var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                InvoiceMainDatas _MainData = new InvoiceMainDatas() { Table = salestable };
                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(_MainData, SettingsModel._PelbevanSet.estimate, SettingsModel._PelbevanSet.BillPrinter2, salestable, refff, false);
            }
            catch (Exception ex) { MessageBox1.ShowMD(ex.Message); }
        }

        /// <summary>
        /// Prints the bill through PrintBulid directly, always reading from sales_items instead of
        /// using salestable.
        /// </summary>
        private void Button_Click_194(object sender, RoutedEventArgs e)
        {
            try
            {
                //print
                var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                ZendeRix.cs.PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", refff, false, false);
            }
            catch (Exception ex) { MessageBox1.ShowMD(ex.Message, "BillPrintBtn"); }
        }

        /// <summary>
        /// Opens a preview using the row's invoice number and Mode column. It falls back to
        /// sales_items when salestable is empty, and ignores any errors.
        /// </summary>
        private void invoicereport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (invoicereport.SelectedItem != null)
                {
                    var refff = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"];
                    var type = (invoicereport.SelectedItem as DataRowView).Row["Mode"];
                    PelbeVanHelper2.GetService().OpenInvPreview(refff.ToString(), type.ToString(), salestable == "" ? "sales_items" : salestable);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets the default range, from the helper's report start date up to today, then sets up
        /// the biller filter for the current user.
        /// </summary>
        private void Grid_Loaded_4(object sender, RoutedEventArgs e)
        {
            daSalesRange.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            daSalesRange.DateTo = DateTime.Today;
            daSalesRange.DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);

            LoadAgent();
        }

        /// <summary>
        /// Shrinks the grid font by one point at a time, stopping once the size is 2 or less.
        /// </summary>
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            if (invoicereport.FontSize > 2)
            {
                invoicereport.FontSize = invoicereport.FontSize - 1;
            }
        }


        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            invoicereport.FontSize = invoicereport.FontSize + 1;
        }

        /// <summary>
        /// Exports the grid to Excel. The summary figures are passed as an indented JSON list of
        /// key/value pairs, and the title shows the chosen date range as day/month/year.
        /// </summary>
        private void Button_Click_93(object sender, RoutedEventArgs e)
        {
            List<ExelTotal> totals = new List<ExelTotal>()
            {
                new ExelTotal() {key="Total Taxable",value=invgtotal2.Text},
                new ExelTotal() {key="Total Invoice",value=ttinv.Text},
                new ExelTotal() {key="Total Discount",value=tbSalesDiscountTotal.Text },
                new ExelTotal() {key="Total Freight",value=tbinvSalesShipping.Text },
                new ExelTotal() {key="Total TAX",value=invgtotal1.Text },
                new ExelTotal() {key="Round off",value=tbinvSalesRoundoff.Text },
                new ExelTotal() {key="Total Sales",value=invgtotal.Text },
            };

            string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                             totals, Newtonsoft.Json.Formatting.Indented);

            PelbeVanExcelHelper.toExcel1("Sales report from "
             + daSalesRange.DateFrom.Value.ToString("dd/MM/yyyy") + " to "
             + daSalesRange.DateTo.Value.ToString("dd/MM/yyyy"), invoicereport, strJson);
        }

        /// <summary>
        /// Sends the grid and its footer grid to the printable table helper, titled with the date
        /// range.
        /// </summary>
        private void Button_Click_salesreport(object sender, RoutedEventArgs e)
        {

            string displayDate = "Item wise Sales report from "
                        + daSalesRange.DateFrom.Value.ToString("dd/MM/yyyy") + " to "
                        + daSalesRange.DateTo.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES REPORT", displayDate, invoicereport, null, null, null, grdSalesReportFooter, null, null, null);
        }

        private void Button_Click_203(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the grid instead of the list view. The delivery-note controls and the disable
        /// button appear only when the user's sales access limits allow them.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            invoicereport.Visibility = Visibility.Visible;
            listReport.Visibility = Visibility.Collapsed;

            if (PelbevanPref._accessLimit.sales.deliveryNote)
            {
                borderDNote.Visibility = Visibility.Visible;
            }
            else { borderDNote.Visibility = Visibility.Collapsed; }

            if (PelbevanPref._accessLimit.sales.invDisable)
            {
                DeleteSales.Visibility = Visibility.Visible;
            }
            else
            {
                DeleteSales.Visibility = Visibility.Collapsed;
            }
        }
    }
}
