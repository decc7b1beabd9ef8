/*
 * Puts an export control for the customer performance report into the main window's right header
 * while this page is loaded. The page's DataContext is handed to the control as its Data, and the
 * header is cleared again when the page unloads.
 */
using PelbeVan.UI.reports;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for CustPerfomanceReport.xaml
    /// </summary>
    public partial class CustPerfomanceReport : Page
    {
        public CustPerfomanceReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = new UC_ReportExport() { ReportType = ZendeRix.Constants.PelbeVanReports.CustomerPerformanceReport, Data = this.DataContext };
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
