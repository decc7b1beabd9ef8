/*
 * While loaded, it fills the shared header slot with job-history header actions tied to this
 * page's DataContext and clears them on unload. On each load it first refreshes the archived
 * database options when the DataContext is the job-history view model.
 */
using PelbeVan.UI.jobcardReport;
using PelbeVan.ViewModel;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Services
{
    public partial class JobHistoryReport : Page
    {
        private UC_JobHistoryHeaderActions? _headerActions;

        public JobHistoryReport()
        {
            InitializeComponent();
            Loaded += PageLoaded;
            Unloaded += JobHistoryReport_Unloaded;
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Any other DataContext skips the refresh without error.
            if (DataContext is JobHistoryReportVM vm)
                vm.RefreshArchivedDatabaseOptions();

            SetBreadcrumbExport();
        }

        private void JobHistoryReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _headerActions = new UC_JobHistoryHeaderActions
            {
                DataContext = this.DataContext
            };

            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearBreadcrumbExport()
        {
            // If the next page has already set its own header content, it is left in place rather
            // than cleared.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _headerActions))
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
