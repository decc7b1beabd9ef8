    /*
     * Code-behind for the staff presents page, which only builds its XAML and adds no logic of its
     * own.
     */
    using System.Windows;
    using System.Windows.Controls;
    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// Interaction logic for ucstaffpresents.xaml
        /// </summary>
        public partial class UCStaffPresents : Page
        {
            public UCStaffPresents()
            {
                InitializeComponent();
            }
        }
    }
