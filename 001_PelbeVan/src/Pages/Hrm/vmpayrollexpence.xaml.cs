    using System.Windows;
    using System.Windows.Controls;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmPayrollExpence.xaml
        /// </summary>
        public partial class vmPayrollExpence : Page
        {
            public vmPayrollExpence()
            {
                // No DataContext is set here, so bindings depend on the XAML or the host.
                InitializeComponent();
            }
        }
    }
