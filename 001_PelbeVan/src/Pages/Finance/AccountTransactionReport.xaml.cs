/*
 * Shows an export control for the account transaction report in the main window's shared right
 * header while the page is loaded, and empties that header on unload.
 */
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using PelbeVan.UI.reports;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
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
            // A new export control is created on every load rather than kept in a field.
            var exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.AccountTransactionReport,
                DataContext = this.DataContext
            };
            // With Source set and path ".", Data is bound to the page's DataContext object as it
            // was at load time, not to later DataContext changes of the page.
            exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = this.DataContext });

            MainStatic.mainVM.RightHeaderContent = exportControl;
        }

        private void AccountTransactionReport_Unloaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
