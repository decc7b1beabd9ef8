/*
 * Shows the account transaction report page and, on every load, builds a new export control for
 * that report and puts it in the shared right header. The control's Data is bound to the page's
 * DataContext as it is at load time. Unloading empties the header whatever it holds at that
 * moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using PelbeVan.UI.reports;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AccountTransactionReport.xaml
    /// </summary>
    public partial class AccountTransactionReport : Page
    {
        public AccountTransactionReport()
        {
            InitializeComponent();
            Loaded += AccountTransactionReport_Loaded;
            Unloaded += AccountTransactionReport_Unloaded;
        }

        private void AccountTransactionReport_Loaded(object sender, RoutedEventArgs e)
        {
            var exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.Account_transaction_report,
                DataContext = DataContext
            };
            // Source is the DataContext object read now, so a later change of the page's
            // DataContext does not reach this control until the next load.
            exportControl.SetBinding(UC_ReportExport.DataProperty,
                new Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = exportControl;
        }

        private void AccountTransactionReport_Unloaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
