    /*
     * Code-behind for the staff attendance report page, which only builds its XAML and adds
     * nothing else.
     */
    using System.Windows;
    using System.Windows.Controls;
    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for vmStaffAttendenceReport.xaml
        /// </summary>
        public partial class vmStaffAttendenceReport : Page
        {
            public vmStaffAttendenceReport()
            {
                InitializeComponent();
            }
        }
    }
