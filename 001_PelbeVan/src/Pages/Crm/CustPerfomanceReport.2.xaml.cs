/*
 * Puts an export control for the customer performance report into the shared main header while the
 * page is loaded, and clears the header on unload.
 */
using PelbeVan.Controls;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Crm
{
    public partial class CustPerfomanceReport : Page
    {
        public CustPerfomanceReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Data takes the DataContext object present at load time; it is assigned rather than
            // bound.
            MainStatic.mainVM.RightHeaderContent = new UI.reports.UC_ReportExport()
            {
                ReportType = PelbeVanReports.CustPerformance,
                Data =DataContext
            };
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }

}
