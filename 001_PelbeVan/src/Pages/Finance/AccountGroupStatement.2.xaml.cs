/*
 * Shows the account group statement page and puts one export control for that report in the shared
 * right header while the page is loaded. The control is created once in the constructor and
 * reused; each load hands it the page's current DataContext. Unloading removes it only if the
 * header still shows it. The constructor also gives the view model callbacks that focus the two
 * date pickers.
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
    /// Interaction logic for AccountGroupStatement.xaml
    /// </summary>
    public partial class AccountGroupStatement : Page
    {
        private UC_ReportExport _exportControl;

        public AccountGroupStatement()
        {
            InitializeComponent();
            FocusDates();

            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.Account_Group_Statement
            };

            Loaded += AccountGroupStatement_Loaded;
            Unloaded += AccountGroupStatement_Unloaded;
        }

        private void AccountGroupStatement_Loaded(object sender, RoutedEventArgs e)
        {
            _exportControl.Data = DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void AccountGroupStatement_Unloaded(object sender, RoutedEventArgs e)
        {
            // A later page may already have replaced the header, so it is cleared only when it
            // still holds this page's control.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }

        private void FocusDates()
        {
            // Runs from the constructor, so the focus callbacks are set only if DataContext is
            // already an AccountGroupStatementVM at that point.
            if (DataContext is not AccountGroupStatementVM vm)
            {
                return;
            }

            vm.dateAccGroupDate1Focus = () => dateAccGroupDate1.Focus();
            vm.dateAccGroupDate2Focus = () => dateAccGroupDate2.Focus();
        }
    }
}
