/*
 * Shows an export control for the account group statement in the main window's shared right header
 * while the page is loaded, and points the view model's two date focus callbacks at the page's
 * date range control. The export control is built once in the constructor and reused, and each
 * load refreshes its Data from the page's current DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.VM.Finance;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    public partial class AccountGroupStatement : Page
    {
        /// <summary>
        /// Single instance for the page's lifetime; the unload handler compares the header against
        /// this same object.
        /// </summary>
        private UC_ReportExport _exportControl;

        public AccountGroupStatement()
        {
            InitializeComponent();
            FocusDates();

            _exportControl = new UC_ReportExport { ReportType = PelbeVanReports.AccountGroupStatement };

            Loaded += AccountGroupStatement_Loaded;
            Unloaded += AccountGroupStatement_Unloaded;
        }

        private void AccountGroupStatement_Loaded(object sender, RoutedEventArgs e)
        {
            _exportControl.Data = this.DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void AccountGroupStatement_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears only while the header still holds this page's control, so content placed by a
            // page loaded in the meantime is kept.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
                MainStatic.mainVM.RightHeaderContent = null;
        }

        private void FocusDates()
        {
            // The callbacks are assigned only if the DataContext is already an
            // AccountGroupStatementVM when the constructor runs; otherwise nothing is wired.
            if (DataContext is AccountGroupStatementVM vm)
            {
                vm.dateAccGroupDate1Focus = () =>
                {
                    dateAccGroupRange.Focus();
                };

                vm.dateAccGroupDate2Focus = () =>
                {
                    dateAccGroupRange.Focus();
                };
            }
        }
    }
}
