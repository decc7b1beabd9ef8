/*
 * While the page is loaded, it puts a report export control into a header slot on the shared main
 * view model and removes it again on unload. A fresh control is built on every load and fed the
 * page's DataContext for both its own context and its data.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.cs;

namespace PelbeVan.Pages.Services
{
    public partial class JobCardReport : Page
    {
        private UC_ReportExport? _exportControl;

        public JobCardReport()
        {
            InitializeComponent();
            Loaded += PageLoaded;
            Unloaded += JobCardReport_Unloaded;
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void JobCardReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.jobcardHistoryReport,
                DataContext = this.DataContext
            };

            // Path "." binds Data to the source object itself, and the fixed Source means a later
            // change to the page's DataContext is not followed.
            _exportControl.SetBinding(
                UC_ReportExport.DataProperty,
                new Binding(".") { Source = this.DataContext });

            // This overwrites whatever another page left in the slot.
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // The header slot is shared by pages; it is cleared on unload only while it still holds this page's control.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
