    /*
     * Code-behind for the payroll expense page: on load it fills the account list and then the
     * month list, and the save button hands the view model to a helper.
     */
    using System.Windows;
    using System.Windows.Controls;
    using ZendeRix.cs;
    using ZendeRix.Models;
    using ZendeRix.VM.Hrm;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmPayrollExpence.xaml
        /// </summary>
        public partial class vmPayrollExpence : Page
        {
            public vmPayrollExpence()
            {
                InitializeComponent();
            }

            private async void Page_Loaded(object sender, RoutedEventArgs e)
            {
                // The constructor sets no DataContext, so both handlers do nothing unless it is a
                // PayrollExpenceVM.
                if (DataContext is not PayrollExpenceVM vm) return;
                // Accounts are awaited before the month list is loaded, so the months load after
                // the accounts.
                await AccountsModel._allAccList.LoadAllAccounts();
                await vm.LoadMonthList();
            }

            private async void btnSave_Click(object sender, RoutedEventArgs e)
            {
                if (DataContext is PayrollExpenceVM vm)
                    await PelbevanHRMHelper2.SavePayrollExpence(vm);
            }
        }
    }
