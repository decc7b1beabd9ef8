    /*
     * Code-behind for the payroll page, which creates its view model and lets a button clear the
     * filters.
     */
    using System.Windows;
    using System.Windows.Controls;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmPayroll.xaml
        /// </summary>
        public partial class vmPayroll : Page
        {
            public vmPayroll()
            {
                // DataContext is set before the XAML is built, so bindings find the view model
                // right away.
                DataContext = new ZendeRix.VM.Hrm.PayrollVM();
                InitializeComponent();
            }

            private void ClearFilters_Click(object sender, RoutedEventArgs e)
            {
                // The pattern check makes the click do nothing if DataContext has been replaced.
                if (DataContext is ZendeRix.VM.Hrm.PayrollVM vm)
                {
                    vm.ClearFilters();
                }
            }
        }
    }
