/*
 * Shows the ageing report page and puts one export control for that report in the shared right
 * header while the page is loaded. The control is built once in the constructor, and each load
 * passes it the page's current DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using ZendeRix.VM.Finance;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AgeingReport.xaml
    /// </summary>
    public partial class AgeingReport : Page
    {
        private UC_ReportExport _exportControl;

        public AgeingReport()
        {
            InitializeComponent();
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.Ageing_Report
            };
            Loaded += AgeingReport_Loaded;
            Unloaded += AgeingReport_Unloaded;
        }

        private void AgeingReport_Loaded(object sender, RoutedEventArgs e)
        {
            _exportControl.Data = DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void AgeingReport_Unloaded(object sender, RoutedEventArgs e)
        {
            // The header is cleared only if it still holds this page's export control, so content
            // placed by a page loaded afterwards stays.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
