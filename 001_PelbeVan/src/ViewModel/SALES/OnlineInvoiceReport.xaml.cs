/*
 * Shows online sales invoices in a WPF control and acts on the selected one. The search button
 * gathers the date range, invoice text, biller filter and store, escapes the text values and calls
 * serchbyda. serchbyda builds a WHERE clause and SELECT through PelbeVanInvoiceHelper, binds the
 * rows to the grid, and fills the total, discount, tax, payment-type and credit boxes with
 * aggregate queries over that SELECT or WHERE clause. The salestable field carries a table name
 * from the search to the print handlers, and the reprint, PDF, delivery-note, preview and disable
 * actions all key on the selected row's InvoiceNo. On load, both dates are set to today, the
 * biller controls are set up by the user's role, and the delivery-note and disable buttons follow
 * the access settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for OnlineInvoiceReport.xaml
    /// </summary>
    public partial class OnlineInvoiceReport : UserControl
    {


        public string mode = "Blue";
        public string onlineURL = "";
        /// <summary>
        /// Table name the print handlers pass to the invoice helpers. serchbyda sets it to
        /// "sales_items" before querying and resets it to "" once the totals are filled.
        /// invoicereport_MouseLeftButtonUp puts "sales_items" back when it finds it empty, so the
        /// value a print handler passes depends on whether a row was clicked after the last search.
        /// </summary>
        public string salestable = "sales_items";
        public OnlineInvoiceReport()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs the search. For billers and cashiers the biller filter comes from the locked
        /// billeriddd text box, which LoadAgent filled with their user id; for every other role,
        /// and when no user id is set, it comes from the biller combo.
        /// </summary>
        private void Button_Click_97(object sender, RoutedEventArgs e)
        {
            try
            {

                bool salesreturn = false;
                bool counterClose = false;

                ZendeRix.Models.Sealed.Login loginn = new ZendeRix.Models.Sealed.Login();
                string auth = PelbeVanNonRefHelper._loginData.userId;
                string power = PelbeVanNonRefHelper._loginData.userpower;
                string _paymntType = "";
                // check user is a billeusertype seetings
                if (!string.IsNullOrEmpty(auth))
                {
                    // The role test is case-insensitive through ToLower. A null power with a
                    // non-empty user id would throw here, and the catch would show the message.
                    if (power.ToLower() == "biller" || power.ToLower() == "cashier")
                    {
                        _paymntType = billeriddd.Text;

                    }
                    else
                    {
                        _paymntType = biller.SelectedValue.ToString();
                    }
                }
                else
                {
                    _paymntType = biller.SelectedValue.ToString();
                }

                // Null text becomes empty before escaping, so a quote typed into the search box
                // cannot end the SQL string literals the where builder puts it in.
                string invoiceSearch = MySql.Data.MySqlClient.MySqlHelper.EscapeString(cussearch_Copy.Text ?? "");
                _paymntType = MySql.Data.MySqlClient.MySqlHelper.EscapeString(_paymntType ?? "");

                // Arguments are positional: daSales1 goes in as dateto and daSales as datefrom,
                // the search text lands in invoiceno, the biller filter in bbs, ccc is "all" and
                // invoiceType is "Online". SelectedDate.Value throws if either picker is empty,
                // and the catch reports it.
                serchbyda(daSales1.SelectedDate.Value, daSales.SelectedDate.Value, "", "", "sales_items", "", "", invoiceSearch, "", "all", _paymntType, "Online", salesreturn, counterClose,
                    store: store.Text
                   );
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Fills the biller combo with an "All" entry tagged with an empty string, then one entry
        /// per login row, taking Content from staff_name and Tag from id. If the query returns null
        /// or no rows, the "All" entry stays but the method returns before selecting index 0.
        /// </summary>
        public void LoadBiller()
        {

            biller.Items.Clear();
            ComboBoxItem item = new ComboBoxItem();
            item.Content = "All";
            item.Tag = "";
            biller.Items.Add(item);

            DataTable dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT id,`staff_name` FROM login");
            if (dt == null) { return; }
            if (dt.Rows.Count == 0) { return; }
            foreach (DataRow Dr in dt.Rows)
            {

                ComboBoxItem item1 = new ComboBoxItem();
                item1.Content = Dr["staff_name"].ToString();
                item1.Tag = Dr["id"].ToString();
                biller.Items.Add(item1);
            }
            biller.SelectedIndex = 0;
        }
        /// <summary>
        /// Sets up the biller filter by role. Billers and cashiers get the combo hidden and the
        /// text box locked to their own user id, which Button_Click_97 then reads as the filter.
        /// Everyone else, including a session with no user id, gets the text box hidden and the
        /// combo filled by LoadBiller.
        /// </summary>
        public void LoadAgent()
        {
            ZendeRix.Models.Sealed.Login loginn = new ZendeRix.Models.Sealed.Login();

            string auth = PelbeVanNonRefHelper._loginData.userId;
            string power = PelbeVanNonRefHelper._loginData.userpower;

            if (!string.IsNullOrEmpty(auth))
            {
                if (power.ToLower() == "biller" || power.ToLower() == "cashier")
                {
                    BillerComb.Visibility = Visibility.Collapsed;
                    billeriddd.Text = auth;
                    billeriddd.IsEnabled = false;


                    return;
                }
            }
            BillText.Visibility = Visibility.Collapsed;
            biller.IsEnabled = true;
            LoadBiller();
        }











        /// <summary>
        /// Builds and runs the search, then fills every summary box, all inside one try. Because
        /// the method is async void, any exception escaping the try would not reach the caller, so
        /// the catch is where failures end up.
        /// </summary>
        public async void serchbyda(DateTime dateto, DateTime datefrom, string cats = "", string supp = "", string table = "sales_items", string cussearch = "", string _paymentMethod = "all", string invoiceno = "", string taxx = "", string ccc = "all",
            string bbs = "", string invoiceType = "Online", bool salesreturn = false, bool counterClose = false, bool GroupByDate = false, DateTime? time_in = null, DateTime? time_out = null, string FloorName = "", string store = "")
        {
            try
            {
                progessMain.Visibility = Visibility.Visible;



                // The table argument is overwritten with sales_items whatever the caller passed.
                // salestable mirrors it so the row actions see the same table.
                table = "sales_items";
                salestable = table;


                bool Rejected = false;
                string KOTstatus2 = "";


                // Each of the four recognised store names becomes an AND condition requiring the
                // JSON path $.Orderx.Via in moredetails (alias m) to equal that name. A missing
                // value is coalesced to an empty string and so never matches. Any other store
                // text, empty included, goes to the where builder as it stands.
                if (store == "Zomato") { store = @" and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Zomato' "; }
                else if (store == "Ecwid") { store = @" and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Ecwid' "; }
                else if (store == "Valtero") { store = @" and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Valtero' "; }
                else if (store == "Woo") { store = @" and COALESCE(m.`moredetails`->>'$.Orderx.Via','') = 'Woo' "; }


                string _select = "";

                // wherex is reused verbatim by the cash, UPI, card, credit and wallet queries
                // below, which alias sales_items as s, moredetails as m and items as i. Its
                // conditions therefore have to resolve against those aliases.
                string wherex = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlWhereBuild(dateto: dateto, datefrom: datefrom, cats: cats, supp: supp, table: table, cussearch: cussearch, invoiceno: invoiceno, taxx: taxx, ccc: ccc, bbs, invoiceType: invoiceType, salesreturn: salesreturn,
                    counterClose: counterClose, GroupByDate: GroupByDate, false, time_in: time_in, time_out: time_out, FloorName: FloorName, Rejected: Rejected, store: store, KOTstatus: KOTstatus2);


                bool WorkFlowTables = false;
                string qury = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlSelectBuild(tableName: table, wherex, _simpleSelect: WorkFlowTables, counterClose: counterClose, GroupByDate: GroupByDate, _select: _select, false, Rejected, false, Source: "");

                // These rows feed the grid. The same qury text is also wrapped as derived table a
                // in the summary queries, so it has to expose SubTotal, Discount, Taxamd, Total
                // and AgentCommission columns.
                DataTable dts = await PelbeVanDb.MySQLSelectAda(qury, true);

                await ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT DATE_FORMAT(date,'%d/%m/%Y') as Date, s.`item`  as 'Items', CONCAT(sum(s.Qty), ' ', Qtyin) as Qty,CONCAT(sum(s.GTotal)) as 'Total' FROM `" + salestable + "` s " + wherex + "  group by `ItemID` ", true);

                // The list view and the grid both receive the same table; UserControl_Loaded keeps
                // the list view collapsed.
                listReport.ItemsSource = dts.AsDataView();
                invoicereport.DataContext = dts;

                // Each summary is its own scalar query over the search used as a subquery, for
                // example ROUND(SUM(SubTotal),2). With no matching rows these SUMs are NULL in
                // SQL, while COUNT(*) gives 0.
                invgtotal2.Text = PelbeVanDb.MySQLString("SELECT ROUND(SUM(`SubTotal`),2)  FROM (" + qury + ")a ");
                ttinv.Text = PelbeVanDb.MySQLString("SELECT COUNT(*)  FROM (" + qury + ")a ");
                tbSalesDiscountTotal.Text = PelbeVanDb.MySQLString("SELECT ROUND(SUM(`Discount`),2)  FROM (" + qury + ")a ");
                invgtotal1.Text = PelbeVanDb.MySQLString("SELECT ROUND(SUM(`Taxamd`),2)  FROM (" + qury + ")a ");
                invgtotal.Text = PelbeVanDb.MySQLString("SELECT ROUND(SUM(`Total`),2)  FROM (" + qury + ")a ");


                string dates = @"(`Date` BETWEEN '" + datefrom.ToString("yyyy-MM-dd") + @"' AND '" + dateto.ToString("yyyy-MM-dd") + @"')";

                if (counterClose == true)
                {
                    dates = @"(`Ref` BETWEEN '" + datefrom.ToString("yyyy-MM-dd") + @"' AND '" + dateto.ToString("yyyy-MM-dd") + @"')";
                }


                // Cash first takes the invoices matching wherex, one row per InvoiceNo and
                // invoicetype. It left-joins each invoice's summed Invoice transactions that are
                // not marked Disable and have AccountCr 0. Unmatched invoices contribute NULL,
                // which SUM skips and COALESCE turns into 0 overall; two invoices with 100 and 50
                // give 150.00.
                tbSalesCash.Text = PelbeVanDb.MySQLString(@"SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID " + wherex + " GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND `AccountCr` = 0 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                // UPI and card differ from cash in two ways: they keep only invoices whose ccc is
                // that method or Part, and only transactions with the same ccc and AccountCr -2. A
                // Part invoice can therefore add to both boxes, each with the transactions of its
                // own type.
                tbSalesUPI.Text = PelbeVanDb.MySQLString(@"SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID " + wherex + @" AND `ccc` IN ('UPI','Part') GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND ccc = 'UPI' AND `AccountCr` = -2 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                tbSalesCard.Text = PelbeVanDb.MySQLString(@"SELECT ROUND(COALESCE(SUM(`Amount`),0),2) FROM ( SELECT s.* FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex + @" AND `ccc` IN ('Card','Part') GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN (SELECT `Reference`, `AccountCr`,SUM(`Amount`) AS 'Amount',`Type`,`PelbevanRef` FROM  `acctransaction` WHERE `Type`='Invoice' AND `PelbevanRef`!='Disable' AND ccc = 'Card' AND `AccountCr` = -2 GROUP BY `Reference`,`Type`) a ON s.`InvoiceNo`=a.`Reference` ");

                tbAgentComm.Text = PelbeVanDb.MySQLString("SELECT ROUND(SUM(`AgentCommission`),2)  FROM (" + qury + ")a ");


                // unified counters for "TOtal Due" if marked due from widget
                tbSalesCredit.Text = PelbeVanDb.MySQLString(@"SELECT ROUND(COALESCE((SUM(`GTotal`) - `payment` ) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),0),2) FROM ( SELECT SUM(`GTotal`) AS 'GTotal', `payment`, `InvoiceNo`, `invoicetype` FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex + @" AND ( `ccc` IN ('Credit','Due') OR COALESCE(m.`MoreDetails`->>'$.PayX.XDue', false) = true ) GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype`  ");
                // Wallet follows the credit query above. The inner query sums GTotal per invoice
                // alongside its payment, keeping Wallet invoices or those flagged $.PayX.XWallet.
                // The outer query subtracts payment, adds the $.Shipmentx.roundoff JSON value and
                // rounds. For one matching invoice with GTotal 500, payment 200 and roundoff 0.4,
                // the result is 300.40.
                tbSalesWallet.Text = PelbeVanDb.MySQLString(@"SELECT ROUND(COALESCE((SUM(`GTotal`) - `payment` ) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),0),2) FROM ( SELECT SUM(`GTotal`) AS 'GTotal', `payment`, `InvoiceNo`, `invoicetype` FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode` = s.`invoicetype`  LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " + wherex + @" AND ( `ccc` IN ('Wallet') OR COALESCE(m.`MoreDetails`->>'$.PayX.XWallet', false) = true ) GROUP BY `InvoiceNo`,`invoicetype` ) s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype`  ");


                salestable = "";
                // An empty result is reported to the user only after all the totals above have
                // already been written.
                if (dts.Rows.Count == 0)
                {
                    MessageBox1.ShowI("No records found");

                    invoicereport.Items.Refresh();
                }

                progessMain.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // The progress indicator is hidden on both paths. Errors here go to
                // MessageBox1.Debug rather than the ShowE call the search button uses.
                progessMain.Visibility = Visibility.Collapsed;

                MessageBox1.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Disables the selected invoice after a Yes answer. It logs the action with the invoice's
        /// GTotal sum to poslog, marks every sales_items row of that invoice Disable, and marks its
        /// Invoice transactions Disable. The cash, UPI and card totals drop those transactions
        /// through PelbevanRef != 'Disable'.
        /// </summary>
        private async void Button_Click_23(object sender, RoutedEventArgs e)
        {
            if (invoicereport.SelectedItem == null)
            {
                MessageBox1.ShowN("No invoice selected");
                return;
            }
            var msg = await MessageBox1.ShowMD("Are you sure want Disable this?", "Confirm Disable", messageBoxButton: ZendeRix.Constants.MessageBoxButton.YesNo, icon: ZendeRix.Constants.MessageBoxImage.None, false);

            if (msg == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {


                    // The selected item is read as a row of the search table. An empty InvoiceNo
                    // stops here, before any SQL is built.
                    string a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();

                    if (a == "")
                    {
                        MessageBox1.ShowN("No invoice selected");
                        return;
                    }

                    string safeInvoiceNo = MySql.Data.MySqlClient.MySqlHelper.EscapeString(a);

                    // The amount is fetched by a separate query before the batch runs, so the log
                    // holds the total as it stood before disabling. It is stored in the invoice
                    // column, giving text like "INV1 amount : 250.00". All three statements go
                    // through a single MySQLWork call.
                    PelbeVanDb.MySQLWork("INSERT INTO `poslog` (`work`, `invoice`, `date`) VALUES ('Invoice Disable', '" + safeInvoiceNo + " amount : " + PelbeVanDb.MySQLString("select sum(GTotal) from `sales_items`  where `InvoiceNo`='" + safeInvoiceNo + "'") + "', '" + DateTime.Now.ToString("yyyy-MM-dd") + "'); " +
                    "\r\nUPDATE `sales_items` SET `BillStatus`='Disable'  WHERE `InvoiceNo`='" + safeInvoiceNo + "'; " +
                                      "\r\nUPDATE `acctransaction` SET `PelbevanRef`='Disable' WHERE `Reference`='" + safeInvoiceNo + "' AND `Type`='Invoice'; ",
                                       "Disabled", "");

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



        /// <summary>
        /// Toggles the side column. If the button has the RightIconButton style, the column
        /// collapses to width 0 and the style flips to LeftIconButton; otherwise the column opens
        /// to 400 and the style flips back. The reference comparison relies on FindResource
        /// returning the shared style instance.
        /// </summary>
        private void Button_Click_11(object sender, RoutedEventArgs e)
        {

            if (salescolbtn.Style == salescolbtn.FindResource("RightIconButton"))
            {
                col2sales.Width = new GridLength(0);
                salescolbtn.Style = FindResource("LeftIconButton") as Style;

            }
            else
            {
                col2sales.Width = new GridLength(400);
                salescolbtn.Style = FindResource("RightIconButton") as Style;
            }
        }

        private void invoicereport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (invoicereport.SelectedItem != null)
                {


                    string invoiceno = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                    // Restores the table name that serchbyda clears, so the print handlers reading
                    // salestable get sales_items once a row has been clicked.
                    if (salestable == "")
                    {
                        salestable = "sales_items";
                    }
                    string qur;
                    qur = @"SELECT DATE_FORMAT(date,'%d/%m/%Y') as Date, s.`item`  as 'Items', CONCAT(sum(s.Qty), ' ', Qtyin) as Qty FROM `" + salestable + "` s  where InvoiceNo='" + invoiceno + "'  group by `ItemID` ";


                }
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Reprints the selected invoice as a DeliveryNote on BillPrinter1. With no selection, the
        /// as-cast yields null, and the resulting exception is shown by the catch.
        /// </summary>
        private void Button_Click_92(object sender, RoutedEventArgs e)
        {
            try
            {

                string a;
                a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                InvoiceMainDatas invoiceMainDatas = new InvoiceMainDatas { Table = salestable };

                string _printerName = SettingsModel._PelbevanSet.BillPrinter1;

                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(invoiceMainDatas, "DeliveryNote", _printerName, salestable, a, false);
            }
            catch (Exception ex)
            {
                _ = MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Button_Click_195(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Reprints with the PrintP layout, passing empty printer and table arguments to
        /// ReprintInvoice.
        /// </summary>
        private void Button_Click_217(object sender, RoutedEventArgs e)
        {
            try
            {
                string a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();



                InvoiceMainDatas invoiceMainDatas = new InvoiceMainDatas { Table = salestable };
                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(invoiceMainDatas, "PrintP", "", "", a, false);

            }
            catch (Exception ex)
            {

                _ = MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Button_Click_52(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Checks the selection first, then reprints using the configured form layout with the
        /// printer name "Save as PDF".
        /// </summary>
        private void Button_Click_91(object sender, RoutedEventArgs e)
        {
            if (invoicereport.SelectedItem == null)
            {
                MessageBox1.ShowN("No invoice selected");
                return;
            }

            string a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();


            string M = "";
            if ((invoicereport.SelectedItem as DataRowView).Row["Mode"].ToString() != "")
            {
                M = (invoicereport.SelectedItem as DataRowView).Row["Mode"].ToString();
            }


            InvoiceMainDatas invoiceMainDatas = new InvoiceMainDatas { Table = salestable };
            ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(invoiceMainDatas, SettingsModel._PelbevanSet.form, "Save as PDF", salestable, invoiceno: a, false);

        }

        /// <summary>
        /// Reprints the selected invoice with the configured estimate layout on BillPrinter2.
        /// </summary>
        private void Button_Click_160(object sender, RoutedEventArgs e)
        {
            try
            {
                string a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                InvoiceMainDatas invoiceMainDatas = new InvoiceMainDatas { Table = salestable };
                ZendeRix.cs.PelbeVanInvoiceHelper.ReprintInvoice(invoiceMainDatas,
                    SettingsModel._PelbevanSet.estimate, SettingsModel._PelbevanSet.BillPrinter2,
                    salestable, a, false);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Prints directly through PrintBulid2 with the form layout and BillPrinter1. It names
        /// sales_items explicitly instead of reading salestable, so it does not depend on that
        /// field's current value.
        /// </summary>
        private void Button_Click_194(object sender, RoutedEventArgs e)
        {
            try
            {
                string a;
                a = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();

                ZendeRix.cs.PrintBulid2.GetService().PrintCoreBill(
                    ZendeRix.Models.SettingsModel._PelbevanSet.form,
                    ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1,
                     tableName: "sales_items",
                      invoicenox: a,
                      false);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "BillPrintBtn");
            }
        }

        /// <summary>
        /// Opens the invoice preview for the double-clicked row, passing its InvoiceNo and Mode.
        /// </summary>
        private void invoicereport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (invoicereport.SelectedItem != null)
                {
                    string No = (invoicereport.SelectedItem as DataRowView).Row["InvoiceNo"].ToString();
                    string mode = (invoicereport.SelectedItem as DataRowView).Row["Mode"].ToString();
                    ZendeRix.cs.PelbeVanHelper2.GetService().OpenInvPreview(No, mode, "", true, true, true);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Both pickers start on today, so a first search covers today only. LoadAgent runs here so
        /// the biller controls match the logged-in role before a search reads them.
        /// </summary>
        private void Grid_Loaded_4(object sender, RoutedEventArgs e)
        {
            daSales.Focus();
            daSales.SelectedDate = daSales1.SelectedDate = DateTime.Today;
            LoadAgent();
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // The font size stops shrinking at 2: from 3 it drops to 2, then stays there. Growing
            // has no upper limit.
            if (invoicereport.FontSize > 2)
            {
                invoicereport.FontSize--;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            invoicereport.FontSize++;
        }

        /// <summary>
        /// Serializes the on-screen totals as indented JSON key/value pairs and hands them to
        /// toExcel1 with the grid. Each value is whatever text its box holds, including the
        /// shipping and round-off boxes that serchbyda does not set.
        /// </summary>
        private void Button_Click_93(object sender, RoutedEventArgs e)
        {
            var toto = new List<ExelTotal>{
                                new ExelTotal{key = "Total Taxable", value = invgtotal2.Text },
                                new ExelTotal{key = "Total Invoice", value = ttinv.Text },
                                new ExelTotal{key = "Total Discount", value = tbSalesDiscountTotal.Text },
                                new ExelTotal{key = "Total Freight", value = tbinvSalesShipping.Text },
                                new ExelTotal{key = "Total TAX", value = invgtotal1.Text },
                                new ExelTotal{key = "Round off", value = tbinvSalesRoundoff.Text },
                                new ExelTotal{key = "Total Sales", value = invgtotal.Text} };
            var Toto = JsonConvert.SerializeObject(toto, Formatting.Indented);

            PelbeVanExcelHelper.toExcel1("Sales report from " + daSales.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1.SelectedDate.Value.ToString("dd/MM/yyyy"), invoicereport, Toto);
        }

        private void Button_Click_salesreport(object sender, RoutedEventArgs e)
        {
            string HEADER = "Item wise Sales report from " + daSales.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1.SelectedDate.Value.ToString("dd/MM/yyyy");

            // Prints the grid with grdSalesReportFooter as its footer, under a header built from
            // the two date pickers.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES REPORT", HEADER, invoicereport, null, null, null, grdSalesReportFooter, null, null, null, printType: 1, type: "Report");
        }

        private void Button_Click_203(object sender, RoutedEventArgs e)
        {
            string HEADER = "Sales report from " + daSales.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1.SelectedDate.Value.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Shows the grid and hides the list view. The delivery-note and disable buttons are made
        /// visible or collapsed by the sales access flags.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            invoicereport.Visibility = Visibility.Visible;
            listReport.Visibility = Visibility.Collapsed;



            if (ZendeRix.Models.Sealed.PelbevanPref._accessLimit.sales.deliveryNote)
                borderDNote.Visibility = Visibility.Visible;
            else
                borderDNote.Visibility = Visibility.Collapsed;


            if (ZendeRix.Models.Sealed.PelbevanPref._accessLimit.sales.invDisable)
                DeleteSales.Visibility = Visibility.Visible;
            else
                DeleteSales.Visibility = Visibility.Collapsed;

        }
    }
}
