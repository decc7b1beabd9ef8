/*
 * Lists receipt or payment vouchers and exports them, with one voucher-type string passed to the
 * constructor deciding the labels, the search and the report used. The string is kept in the Vtype
 * text box, and later steps read it from there. A single ReceiptMainReport holds the filters and
 * results. Loading fills its cost-centre and agent lists before it becomes the binding context.
 * Each search copies the type into it, loads it through the finance helper and then calls
 * InputChange, and each export wraps it in a ReceiptReportVM.
 */
using System;
using PelbeVan.ViewModel.FINANCE;
using MySql.Data.MySqlClient;
using System.Drawing.Printing;
using ZendeRix.Constants;
using SystemTextbl = System.Windows.Controls.TextBlock;
using MessageBox = PelbeVan.cs.MessageBox1;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.VM.Finance;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for ReceiptReport.xaml
    /// </summary>
    public partial class ReceiptReport : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared by the bindings, every search and both exports; it is created once and not
        /// replaced.
        /// </summary>
        ZendeRix.Models.ReceiptMainReport mainReceiptReport = new ReceiptMainReport();

        public ReceiptReport(string VtypeS)
        {
            InitializeComponent();

            // For example, a type of Payment makes the total caption read Total Payment.
            Txt_TotalRPC.Text = "Total " + VtypeS;
            Vtype.Text = VtypeS;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The cost-centre and agent lists are loaded before the model is assigned as
            // DataContext, so the bound controls start from filled lists.
            mainReceiptReport.RecSearch.LoadCostCentre();
            mainReceiptReport.RecSearch.LoadAgentList();
            Costcentre.SelectedIndex = 0;
            DataContext = mainReceiptReport;
        }

        //Add receipt
        private void addreceiptBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                PelbeVan.Accounts.NewReceiptPage receipt = new PelbeVan.Accounts.NewReceiptPage(Vtype.Text); //samanya receipt and payment command use cheyyunnu for labels 
                receipt.Show();
                // Show returns without waiting for the new window, so this refresh runs as soon as
                // the window opens, not after a voucher is saved there.
                ReceiptReportSearch();
            }
            catch (Exception ex)
            {
                MessageBox.ShowMD(ex.Message, "Add", MessageBoxButton.OK, MessageBoxImage.None, false);
            }

        }

        // pdf printing
        private void Button_Click_196(object sender, System.Windows.RoutedEventArgs e)
        {
            ReceiptReportExport(ReportOutputExtension.pdf);
        }

        //Search
        private void Button_Click_32(object sender, System.Windows.RoutedEventArgs e) //Search
        {
            ReceiptReportSearch();
        }

        public async void ReceiptReportSearch()
        {
            // The type is copied from the text box on each search, so the helper loads vouchers of
            // the type this control shows.
            mainReceiptReport.VType = Vtype.Text;
            await PelbeVanFinanceHelper2.LoadReceiptReport(mainReceiptReport);

            mainReceiptReport.InputChange(); //input save

        }

        private void Cmb_custname_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each change to the customer name text starts a new search.
            ReceiptReportSearch();
        }


        /// <summary>Exports the listed vouchers as the payment report for payments, else as the receipt report.</summary>
        private void ReceiptReportExport(ReportOutputExtension extension)
        {
            // A new view model is built for each export but wraps the same main report, so the
            // output reflects the last search's filters and results.
            var vm = new ReceiptReportVM(Vtype.Text) { ReceiptMainReport = mainReceiptReport };
            PelbeVanReportsHelper.GenerateReport(extension, Vtype.Text == "Payment" ? PelbeVanReports.PaymentReport : PelbeVanReports.ReceiptReport, vm, null);
        }

        //excel
        private void Butn_reciept_excelR(object sender, System.Windows.RoutedEventArgs e)
        {
            ReceiptReportExport(ReportOutputExtension.excel);
        }


    }
}
