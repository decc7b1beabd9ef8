/*
 * Code-behind for a sales report screen whose title picks the variant: the parameterless
 * constructor passes "Invoice Report", and the title goes to InvoiceReportVM, which becomes the
 * data context. On load the view model initializes asynchronously, then preference flags set the
 * bill mode and can lock the invoice date. The search button reloads the report through the view
 * model. Excel and PDF exports go through one helper, which is given the report kind chosen from
 * the title.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using Constants = ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Sales;
using ZendeRix.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for vmInvoiceReport.xaml
    /// </summary>
    public partial class vmInvoiceReport : UserControl
    {
        /// <summary>
        /// Public, so the same instance bound as DataContext can be reached from outside the
        /// control.
        /// </summary>
        public ZendeRix.VM.Sales.InvoiceReportVM VM;
        public vmInvoiceReport() : this("Invoice Report") { }
        public vmInvoiceReport(string title)
        {
            VM = new InvoiceReportVM(title);
            InitializeComponent();
            DataContext = VM;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Awaited first, so the preference-driven selections below are applied after the view
            // model has initialized.
            await VM.initialize();
            if (PelbevanPref._accessLimit.sales.DefaultBillmode)
            {
                BillModeCmb.SelectedIndex = 1;
            }
            daSales.Focus();
            // Chained assignment: both combo boxes get index 0.
            salesccc.SelectedIndex =  biller.SelectedIndex = 0;
            if (!PelbevanPref._accessLimit.sales.InvDateW)
            {
                InvDate.IsEnabled = false;
            }

        }

       

        private async void Button_Click_97(object sender, RoutedEventArgs e)
        {
           await  VM.LoadInvoiceReport();
        }


        /// <summary>
        /// Forwards key events unchanged to the shared helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

     

        private void Button_Click_93(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(Constants.ReportOutputExtension.excel, ExportReport, VM, grdSalesReportFooter);
        }

        // The estimate and sales order reports export under their own title, columns and footer.
        private Constants.PelbeVanReports ExportReport => VM.ReportTitle == "Estimate Report" ? Constants.PelbeVanReports.EstimateReport
            : VM.ReportTitle == "Sales Order Report" ? Constants.PelbeVanReports.SalesOrderReport : Constants.PelbeVanReports.InvoiceReport;
      
        private void Button_Click_salesreport(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(Constants.ReportOutputExtension.pdf, ExportReport, VM, grdSalesReportFooter);
        }

        private void Button_Click_203(object sender, RoutedEventArgs e)
        {
                      string rptname = "Sales report FROM " + daSales.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1.SelectedDate.Value.ToString("dd/MM/yyyy") + "";
        }

        private void srr_Copy_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.ClosingAutoMysql();
            PelbeVan.cs.MessageBox1.ShowS("Data sales_items Ok." + DateTime.Now.ToShortTimeString(), "", 2);
        }

        /// <summary>
        /// Any key press in the customer field clears the chosen customer: the selection is
        /// disposed, and both the code and the name are reset to empty strings.
        /// </summary>
        private void KeydownCus(object sender, KeyEventArgs e)
        {
            VM.SelectCustomer.Dispose();
            VM.Customer = "";
            VM.CustomerName = "";
        }
    }
}
