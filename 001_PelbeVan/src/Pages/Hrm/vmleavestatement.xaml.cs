    /*
     * Code-behind for the leave statement page, which builds its XAML and then gives itself a new
     * view model.
     */
    using System.Windows;
    using System.Windows.Controls;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmLeaveStatement.xaml
        /// </summary>
        public partial class vmLeaveStatement : Page
        {
            public vmLeaveStatement()
            {
                InitializeComponent();
                // The view model is set after InitializeComponent, so bindings first resolve
                // against no data.
                DataContext = new ZendeRix.VM.Hrm.LeaveStatementVM();
            }
        }
    }
