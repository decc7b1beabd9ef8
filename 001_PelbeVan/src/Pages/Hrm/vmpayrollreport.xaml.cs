    /*
     * Code-behind for the payroll report page, which only builds its XAML and has no handlers.
     */
    using System.Windows;
    using System.Windows.Controls;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmPayrollReport.xaml
        /// </summary>
        public partial class vmPayrollReport : Page
        {
            public vmPayrollReport()
            {
                InitializeComponent();
            }
        }
    }
