/*
 * Shows an invoice credit report for a date range and an optional customer, and lets the user
 * print it or export it to Excel. When the grid loads, the customer combo box is filled from the
 * customer table with a leading "All" entry, and both dates are set to today. A search starts from
 * the button or when the combo box closes. It runs the credit report view model's search command
 * and keeps that model in the invCredit field as the DataContext. Print and Excel export then read
 * that model's invoice list, so they reflect the latest search.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel.STOCK;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using System.Collections.ObjectModel;
using System.Data;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for InvoiceCreditReport.xaml
    /// </summary>
    public partial class InvoiceCreditReport : UserControl
    {
        /// <summary>
        /// Holds the model from the latest search; until a search runs it is a freshly constructed
        /// model, and print and export read that one.
        /// </summary>
        InvCreditModelList invCredit = new InvCreditModelList();

        public InvoiceCreditReport()
        {
            InitializeComponent();
        }

        private void Grid_CustomReport_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCus();
            FrmDt_InvCreditRpt.SelectedDate = DateTime.Now;
            ToDt_InvCreditRpt.SelectedDate = DateTime.Now;
        }

        private void Button_deleteM_174(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Grid_CustomReport_Loaded does not await this, so the dates may be set before the
        /// customer list arrives. Any exception from the query or the filling is caught and
        /// dropped.
        /// </summary>
        private async void LoadCus()
        {
            try
            {
                string sql = "SELECT * FROM customer;";
                DataTable result = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, true);

                // Clearing first keeps a repeated load from duplicating names, and "All" lands at
                // index 0 so the selection below picks it.
                InvCreditRpt_Cstmr.Items.Clear();
                // Add the "All" item
                InvCreditRpt_Cstmr.Items.Add("All");

                // Add customer names from DataTable
                foreach (DataRow row in result.Rows)
                {
                    InvCreditRpt_Cstmr.Items.Add(row["Name"].ToString());
                }

                // Select the first item
                InvCreditRpt_Cstmr.SelectedIndex = 0;
            }
            catch
            {

            }

        }
        private void BtnSearch_InvCreditRpt_Click(object sender, RoutedEventArgs e)
        {
            ShowInvoiceCredReport();
        }
        /// <summary>
        /// Both date pickers must hold a date, because SelectedDate.Value throws when it is null.
        /// The time part is dropped with .Date, so the range is whole days.
        /// </summary>
        public void ShowInvoiceCredReport()
        {
            string fromdate = FrmDt_InvCreditRpt.SelectedDate.Value.ToString("yyyy-MM-dd");
            string todate = ToDt_InvCreditRpt.SelectedDate.Value.ToString("yyyy-MM-dd");

            // The credit report view model runs the search; "All" in the combo box means no
            // customer filter.
            var creditReport = new ZendeRix.VM.InvoiceCreditReportVM();
            creditReport.CreditModel.FromDate = FrmDt_InvCreditRpt.SelectedDate.Value.Date;
            creditReport.CreditModel.ToDate = ToDt_InvCreditRpt.SelectedDate.Value.Date;
            // The displayed text decides the filter, not the selected index, so a customer whose
            // name is exactly All would also clear the filter.
            creditReport.CreditModel.Customer = InvCreditRpt_Cstmr.Text == "All" ? "" : InvCreditRpt_Cstmr.Text;
            creditReport.SearchBtn.Execute(null);
            // Replacing the field here is what lets the print and Excel buttons use these results.
            invCredit = creditReport.CreditModel;
            DataContext = invCredit;
        }

        private void Button_print_174(object sender, RoutedEventArgs e)
        {
            ObservableCollection<InvCreditModel> invcdt = new ObservableCollection<InvCreditModel>();
            invcdt = invCredit.ivnList;
            string showdate = "INVOICE CREDIT REPORT From " + FrmDt_InvCreditRpt.SelectedDate.Value.ToString("dd/MM/yyyy") + " to "
                + ToDt_InvCreditRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            // The model's list is turned into a DataTable for the print helper, with the heading
            // showing both dates as dd/MM/yyyy.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("INVOICE CREDIT REPORT", showdate, PelbeVanHelper.ToDataTablex1(invcdt));

        }

        private void btn_clickexcel_reportR(object sender, RoutedEventArgs e)
        {
            List<ExcelModel> exceldata = new List<ExcelModel>();
            ObservableCollection<InvCreditModel> invcdt = new ObservableCollection<InvCreditModel>();
            invcdt = invCredit.ivnList;
            // Only one titled table is passed to the Excel helper here.
            exceldata.Add(new ExcelModel
            {
                Head = "INVOICE CREDIT REPORT",
                table = PelbeVanHelper.ToDataTablex1(invcdt)
            });
            string showdate = "INVOICE CREDIT REPORT From " + FrmDt_InvCreditRpt.SelectedDate.Value.ToString("dd/MM/yyyy") + " to "
              + ToDt_InvCreditRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVanExcelHelper.ToExcelNew(exceldata, showdate, "");
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Keeps the grid font from shrinking to 2 or below through this button: a size of 3
            // becomes 2, and at 2 the button does nothing.
            if (InvoiceCreditRepoertDataGrid.FontSize > 2)
            {
                InvoiceCreditRepoertDataGrid.FontSize = InvoiceCreditRepoertDataGrid.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            InvoiceCreditRepoertDataGrid.FontSize = InvoiceCreditRepoertDataGrid.FontSize + 1;
        }

        /// <summary>
        /// Closing the drop-down reruns the search with the current customer, even when the
        /// selection did not change.
        /// </summary>
        private void InvCreditRpt_Cstmr_DropDownClosed(object sender, EventArgs e)
        {
            ShowInvoiceCredReport();
        }
    }
}
