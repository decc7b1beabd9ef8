/*
 * Job history page that, while loaded, shows header actions sharing its data context in the main
 * window's right header slot, and clears that slot on unload.
 */
using PelbeVan.UI.jobcardReport;
using PelbeVan.ViewModel;
using ZendeRix.VM.Services;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Services
{
    public partial class JobHistoryReport : Page
    {
        private UC_JobHistoryHeaderActions _headerActions;

        public JobHistoryReport()
        {
            InitializeComponent();
            Loaded += PageLoaded;
            Unloaded += JobHistoryReport_Unloaded;
        }

        private void PageLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Archived database choices are reloaded on every load, but only when the context is a
            // JobHistoryReportVM; the header actions are set either way.
            if (DataContext is JobHistoryReportVM vm)
            {
                vm.RefreshArchivedDatabaseOptions();
            }

            SetBreadcrumbExport();
        }

        private void JobHistoryReport_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _headerActions = new UC_JobHistoryHeaderActions
            {
                DataContext = DataContext
            };
            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearBreadcrumbExport()
        {
            // Another page may have replaced the header content meanwhile, so only this page's own
            // control is removed.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _headerActions))
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
