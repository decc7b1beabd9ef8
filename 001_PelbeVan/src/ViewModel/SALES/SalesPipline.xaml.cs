/*
 * Lists estimates, sales orders and sales invoices in three grids, each filled by its own MySQL
 * query that filters by a date range and by one search box matched against invoice number,
 * customer name or mobile number. An estimate moves along the pipeline to a sales order through
 * PelbeVanInvoiceHelper.PipeLineCovert, and a sales order is opened in the main trading window to
 * become a sale. Both conversion and deletion reload the affected grids afterwards, so the
 * queries' 'Converted' and BillStatus filters show the new state. Grid rows are read as
 * DataRowView by the column aliases the queries define, so renaming an alias in SQL breaks the
 * handlers that read it.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using Constants = ZendeRix.Constants;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for SalesPipline.xaml
    /// </summary>
    public partial class SalesPipline : UserControl
    {
        /// <summary>
        /// Used only to build the main window title when a sales order is opened for conversion.
        /// </summary>
        public int billno = 0;
        public SalesPipline()
        {
            InitializeComponent();

            // Every date picker starts at today so the queries, which read SelectedDate.Value
            // without a null check, have a date on first search.
            Dt_FrEstimate.SelectedDate = Dt_ToEstimate.SelectedDate = Date_FrmSaleOrder.SelectedDate =
                   Date_ToSaleOrder.SelectedDate = Date_SalesFrm.SelectedDate = Date_SalesTo.SelectedDate = DateTime.Now;
        }

        private async void Btn_ConvertEst_Click(object sender, RoutedEventArgs e)
        {
            //convert to sales order
            if (Dg_PipelineEst.SelectedItem == null)
            {
                MessageBox1.ShowN("Select an estimate to convert.", "Estimate not selected");
                return;
            }
            // In the estimate query 'Converted' is invoicetype under another alias, so this test
            // is true only when the estimate's invoicetype is the literal text Converted.
            if (((DataRowView)Dg_PipelineEst.SelectedItem).Row["Converted"].ToString() == "Converted")
            {
                MessageBox1.ShowN("This estimate already converted to sales order.", "Already converted");
                return;
            }

            var result = await MessageBox1.ShowMD("Are you sure want Convert to Sales Order?", "Confirm Convert", Constants.MessageBoxButton.YesNo);

            if (result == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    string EstNuber = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["Estimate_No"].ToString();

                    // IsChecked is a nullable bool; an indeterminate checkbox counts as not
                    // printing.
                    var actualchk = chkEstPrintKOT.IsChecked;
                    bool printRef = actualchk ?? false;

                    // Passes the estimate number, its source table, a numbering key and the target
                    // table; once the call finishes, the grids below are reloaded to show the new
                    // order and the estimate's new state.
                    await ZendeRix.cs.PelbeVanInvoiceHelper.PipeLineCovert(EstNuber, "estimate", "InvoiceNoc", "orders", false, printRef);
                    // Copies the estimate date range onto the order pickers so the refreshed order
                    // grid covers the same dates the converted estimate was listed under.
                    Date_FrmSaleOrder.SelectedDate = Dt_FrEstimate.SelectedDate;
                    Date_ToSaleOrder.SelectedDate = Dt_ToEstimate.SelectedDate;
                    SalesOrderPipeline();
                    EstimatePipelineLoad();
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message);
                }
            }
        }

        public void SalesOrderPipeline()
        {
            try
            {
                string printdate = "";
                string o_date = "";
                string frmndto = "";
                // A chosen delivery date replaces the date range entirely, matching the OrderDate
                // stored in the order's moredetails JSON; only one of the two filter strings is
                // ever non-empty.
                if (estdeldate.SelectedDate.HasValue)
                {
                    printdate = estdeldate.SelectedDate.Value.ToString("yyyy-MM-dd");
                    frmndto = " and COALESCE(m.`moredetails`->>'$.Orderx.OrderDate','') = '" + printdate + "' ";
                }
                else
                {
                    o_date = " and Date between '" + Date_FrmSaleOrder.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" +
                                Date_ToSaleOrder.SelectedDate.Value.ToString("yyyy-MM-dd") + "' ";
                }
                // GrandTotal is the summed item GTotal less the JSON discount plus shipment and
                // additional charges, each missing value taken as 0; items 100 and 50 with
                // discount 10, charge 20 and additional 5 give 150 - 10 + 20 + 5 = 165. An order
                // counts as Converted when RefInvoice holds anything other than '' or 'Edit'; a
                // NULL RefInvoice makes the NOT IN test NULL, so IF yields ''.
                Dg_PipelineOrd.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("" +
                    "SELECT " +
                    " e.`InvoiceNo` as 'Sales_Order_No'," +
                    "`invoicetype`," +
                    " DATE_FORMAT(Date, '%d/%m/%Y') as 'Date'," +
                    "CosName as 'CustomerName'," +
                    "SUM(e.GTotal) as 'Total'," +
                    "m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge' as 'FreightCharge'," +
                    "(SUM(e.`GTotal`) - COALESCE(m.`MoreDetails`->>'$.Shipmentx.Discound',0)" +
                    " + COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)" +
                    " + COALESCE(m.`MoreDetails`->>'$.Shipmentx.Addistional',0) ) AS 'GrandTotal'," +
                    "`RefInvoice` AS 'Updated'," +
                    "`invoicetype`," +
                    " IF(`refinvoice` NOT IN ('','Edit'), 'Converted', '') AS 'Converted' FROM orders e left join moredetails m" +
                    " on e.`InvoiceNo` = m.`RefNo` AND m.`Table`='orders' left join customer c on c.id=e.Cosid " +
                    "where `BillStatus` != 'Disable' and " +
                    " ( e.`InvoiceNo` like '%" + MySqlHelper.EscapeString(Txt_SaleOrdNo.Text) + "%' " +
                    "or CosName like '%" + MySqlHelper.EscapeString(Txt_SaleOrdNo.Text) + "%' or c.MobNo like '%" + MySqlHelper.EscapeString(Txt_SaleOrdNo.Text) + "%' ) " + o_date +
                   frmndto + " GROUP BY e.`InvoiceNo`" +
                    " ORDER BY STR_TO_DATE(Date, '%Y-%m-%d') DESC;" +
                "", "");
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        private void EstimatePipelineLoad()
        {
            try
            {
                // The outer ORDER BY sorts on a boolean, so rows whose invoicetype is not
                // Converted (0) come before converted ones (1). The m.mode='Estimate' condition
                // sits in WHERE, so estimates with no matching moredetails row are left out rather
                // than shown with null charges. Search text goes through MySqlHelper.EscapeString
                // before being placed inside the LIKE patterns.
                string quebobdt = @" select * from (SELECT e.`InvoiceNo` as 'Estimate_No',`invoicetype`,DATE_FORMAT(`Date`, '%d-%m-%Y') as 'Estimate_Date',CosName as 'CustomerName',SUM(e.GTotal) as 'Total',m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge' as 'FreightCharge',
                    (SUM(e.`GTotal`) - COALESCE(m.`MoreDetails`->>'$.Shipmentx.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) + COALESCE(m.`MoreDetails`->>'$.Shipmentx.Addistional',0) ) AS 'GrandTotal',`invoicetype` as 'Converted' FROM estimate e 
                    left join moredetails m on e.`InvoiceNo` = m.`RefNo` left join customer c on c.id=e.Cosid  where ( Date between '" + Dt_FrEstimate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" +
                        Dt_ToEstimate.SelectedDate.Value.ToString("yyyy-MM-dd") + @"' ) 
                    and m.mode='Estimate' and ( e.`InvoiceNo` like '%" + MySqlHelper.EscapeString(Txt_EstNo.Text) + "%' or CosName like '%" + MySqlHelper.EscapeString(Txt_EstNo.Text) +
                        "%' or c.MobNo like '%" + MySqlHelper.EscapeString(Txt_EstNo.Text) + "%') and BillStatus != 'Disable' GROUP BY e.`InvoiceNo` " +
                    "ORDER BY STR_TO_DATE(Estimate_Date, '%Y-%m-%d') DESC)x ORDER BY `invoicetype` = 'Converted' ";

                Dg_PipelineEst.DataContext = PelbeVanDb.MySQLSelectAda(quebobdt, "");
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Search_EstimateDetails_Click_1(object sender, RoutedEventArgs e)
        {
            EstimatePipelineLoad();
        }

        private async void Btn_CnvrtToSale_Click(object sender, RoutedEventArgs e)
        {
            if (Dg_PipelineOrd.SelectedItem == null)
            {
                MessageBox1.ShowN("Select any sales order to convert.", "Sales Order not selected");
                return;
            }
            try
            {
                //open sales with the order invoice no
                string ID = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["Sales_Order_No"].ToString();
                string invoicetype = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["invoicetype"].ToString();
                var uptd = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["Updated"].ToString();
                // Mirrors the query's Converted rule: an empty or 'Edit' RefInvoice means the
                // order has not yet become a sale.
                if (uptd == "" || uptd == "Edit")
                {
                    // The main window must be open before its _InvoiceDtx is filled, since the
                    // steps below read _mainWindow.
                    await PelbeVanMainHelper.OpenMainWindow(Constants.SalesWindowType.Trading);
                    PelbeVanMainHelper._mainWindow.Title = "Invoice " + billno.ToString();

                    Constants.BillMode billMode = Constants.BillMode.Unknown;
                    // If invoicetype does not name a BillMode, TryParse sets billMode to the
                    // enum's default value, not to Unknown.
                    Enum.TryParse(invoicetype, out billMode);

                    // InvoiceNo, Table and BillMode are set before LoadInvoice so it loads this
                    // order from the orders table.
                    PelbeVanMainHelper._mainWindow._InvoiceDtx.InvoiceNo = ID;
                    PelbeVanMainHelper._mainWindow._InvoiceDtx.Table = "orders";
                    PelbeVanMainHelper._mainWindow._InvoiceDtx.BillMode = billMode;
                    await PelbeVanMainHelper._mainWindow._InvoiceDtx.LoadInvoice("", true, false, true);
                }
                else
                {
                    var res = await MessageBox1.ShowMD("Already converted to sales," +
                        "\n\nDo you want to open the sales order?", "Open Sales", Constants.MessageBoxButton.YesNo, 
                        Constants.MessageBoxImage.Information);
                    if (res == Constants.MessageBoxResult.Yes)
                    {
                        // Shows the order read-only instead of loading it again for conversion.
                        PelbeVanHelper2.GetService().OpenInvPreview(ID, "Sales Order", "orders");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Search_SalesOrderBtn_Click(object sender, RoutedEventArgs e)
        {
            SalesOrderPipeline();
        }

        private void Search_SalesPipeline_Click(object sender, RoutedEventArgs e)
        {
            SalesPipelineLoad();
        }

        private void SalesPipelineLoad()
        {
            try
            {
                // Unlike the estimate and order queries, no BillStatus filter is applied;
                // BillStatus is returned as a column, so disabled invoices still appear. The
                // moredetails join is limited to rows tagged for sales_items.
                Dg_SalesPipeline.DataContext = PelbeVanDb
                    .MySQLSelectAda("SELECT e.`InvoiceNo` as 'SalesInvoiceNo',`invoicetype`, BillStatus," +
                    "DATE_FORMAT(Date, '%d/%m/%Y') as 'Date',CosName as 'CustomerName'," +
                    "(SUM(e.`GTotal`) - COALESCE(m.`MoreDetails`->>'$.Shipmentx.Discound',0)" +
                    " + COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)" +
                    " + COALESCE(m.`MoreDetails`->>'$.Shipmentx.Addistional',0) ) AS 'GrandTotal' " +
                    "FROM sales_items e left join" +
                    " moredetails m on e.`InvoiceNo` = m.`RefNo` AND m.`Table`='sales_items' left join customer c on c.id=e.Cosid where `Date` between '" +
                    Date_SalesFrm.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" +
                    Date_SalesTo.SelectedDate.Value.ToString("yyyy-MM-dd") + "'  and ( e.`InvoiceNo` like '%" + MySqlHelper.EscapeString(Txt_Invno.Text) +
                    "%' or CosName like '%" + MySqlHelper.EscapeString(Txt_Invno.Text) + "%' or c.MobNo like '%" + MySqlHelper.EscapeString(Txt_Invno.Text) +
                    "%') GROUP BY e.`InvoiceNo` " +
                    "ORDER BY STR_TO_DATE(Date, '%Y-%m-%d') DESC  ;", "");
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Dg_PipelineEst_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Double-click handlers ignore any exception, so a failed preview shows nothing to
                // the user.
                if (Dg_PipelineEst.SelectedItem != null)
                {
                    string ID = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["Estimate_No"].ToString();
                    string invoicetype = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["invoicetype"].ToString();
                    // The row's invoicetype is passed as the preview's type, with estimate as the
                    // table to read from.
                    PelbeVanHelper2.GetService().OpenInvPreview(ID, invoicetype, "estimate", true, true, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Dg_PipelineOrd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //open preview
            try
            {
                if (Dg_PipelineOrd.SelectedItem != null)
                {
                    string ID = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["Sales_Order_No"].ToString();
                    string invoicetype = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["invoicetype"].ToString();
                    // Same preview path as estimates, reading from the orders table.
                    PelbeVanHelper2.GetService().OpenInvPreview(ID, invoicetype, "orders", true, true, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Dg_SalesPipeline_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (Dg_SalesPipeline.SelectedItem != null)
                {
                    string ID = ((DataRowView)Dg_SalesPipeline.SelectedItem).Row["SalesInvoiceNo"].ToString();
                    string invoicetype = ((DataRowView)Dg_SalesPipeline.SelectedItem).Row["invoicetype"].ToString();
                    // Same preview path, reading from the sales_items table.
                    PelbeVanHelper2.GetService().OpenInvPreview(ID, invoicetype, "sales_items", true, true, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Because of &&, the confirmation dialog appears only when a row is selected; the else
            // branch runs both when nothing is selected and when the user answers No.
            if(Dg_PipelineEst.SelectedItem != null && await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes)
            {
                string ID = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["Estimate_No"].ToString();
                string invoicetype = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["invoicetype"].ToString();

                // As in the conversion handler, a failed TryParse leaves the enum's default value
                // rather than Unknown.
                Constants.BillMode billMode = Constants.BillMode.Unknown;
                Enum.TryParse(invoicetype, out billMode);

                // The estimate is marked disabled rather than removed, and the estimate query's
                // BillStatus != 'Disable' filter hides it on the reload below.
                ZendeRix.cs.PelbeVanInvoiceHelper.DisableInvoice(ID, "estimate", billMode);
            }
            else
            {
                MessageBox1.ShowMD("Please select a row to delete");
            }
            // Reloads whatever the outcome, including after a cancelled or missing selection.
            EstimatePipelineLoad();
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Same flow as estimate deletion, applied to the orders table.
            if (Dg_PipelineOrd.SelectedItem != null && await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", 
                Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes)
            {
                string ID = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["Sales_Order_No"].ToString();
                string invoicetype = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["invoicetype"].ToString();

                Constants.BillMode billMode = Constants.BillMode.Unknown;
                Enum.TryParse(invoicetype, out billMode);

                ZendeRix.cs.PelbeVanInvoiceHelper.DisableInvoice(ID, "orders", billMode);
            }
            else
            {
                MessageBox1.ShowMD("Please select a row to delete");
            }
            // The order query also excludes BillStatus 'Disable', so the disabled order disappears
            // here.
            SalesOrderPipeline();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The KOT print option is shown only when the setting enables it, and its checkbox
            // starts from that same setting.
            spnlEstKOT.Visibility = SettingsModel._PelbevanSet.printKOT ? Visibility.Visible : Visibility.Collapsed;
            chkEstPrintKOT.IsChecked = SettingsModel._PelbevanSet.printKOT;
        }

        private void Dg_PipelineEst_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Dg_PipelineEst.SelectedItem != null)
            {
                // Copies the clicked row's number into the text box above the grid.
                Est_No.Text = ((DataRowView)Dg_PipelineEst.SelectedItem).Row["Estimate_No"].ToString();
            }
        }

        private void Dg_PipelineOrd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Dg_PipelineOrd.SelectedItem != null)
            {
                // Copies the clicked order number into its text box.
                Sal_No.Text = ((DataRowView)Dg_PipelineOrd.SelectedItem).Row["Sales_Order_No"].ToString();
            }
        }

        private void Dg_SalesPipeline_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Dg_SalesPipeline.SelectedItem != null)
            {
                // Copies the clicked invoice number into its text box.
                Inv_No.Text = ((DataRowView)Dg_SalesPipeline.SelectedItem).Row["SalesInvoiceNo"].ToString();
            }
        }

        private void EstKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the estimate search box runs the same search as the button.
            if (e.Key == Key.Enter)
                EstimatePipelineLoad();
        }

        private void OrderKeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the order search, applying the delivery-date filter if one is set.
            if (e.Key == Key.Enter)
                SalesOrderPipeline();
        }

        private void SalesKeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the sales invoice search over the chosen date range.
            if (e.Key == Key.Enter)
                SalesPipelineLoad();
        }
    }
}
