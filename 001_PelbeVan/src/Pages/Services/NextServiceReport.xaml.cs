/*
 * Next service report page whose load puts a next-service export control into the shared right
 * header slot and whose unload takes it out again.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.cs;

namespace PelbeVan.Pages.Services
{
    public partial class NextServiceReport : Page
    {
        private UC_ReportExport _exportControl;

        public NextServiceReport()
        {
            InitializeComponent();
            Loaded += PageLoaded;
            Unloaded += NextServiceReport_Unloaded;
        }

        private void PageLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void NextServiceReport_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            // Each load creates a fresh control and overwrites the field, so each load and unload
            // cycle clears only the control that it set.
            _exportControl = new UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.NextServiceReport,
                DataContext = DataContext
            };
            // Binding "." with an explicit Source hands the whole DataContext object, as it is at
            // load time, to the control's Data property.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // This clears the header slot only if it still holds this page's export control.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
