/*
 * Places one reused export control for the ageing report in the main window's shared right header
 * on load, refreshing its Data from the page's DataContext each time, and takes it out again on
 * unload.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.UI.reports;
using ZendeRix.Constants;

using PelbeVan.ViewModel;
using PelbeVan.cs;


namespace PelbeVan.Pages.Finance
{
    public partial class AgeingReport : Page
    {
        private UC_ReportExport _exportControl;
        public AgeingReport()
        {
            InitializeComponent();
            _exportControl = new UC_ReportExport { ReportType = PelbeVanReports.AgeingReport };
            Loaded += AgeingReport_Loaded;
            Unloaded += AgeingReport_Unloaded;
        }
        private void AgeingReport_Loaded(object sender, RoutedEventArgs e)
        {
            _exportControl.Data = this.DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }
        private void AgeingReport_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears only when the header still holds this control, leaving another page's content
            // intact.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
