using System.Windows.Controls;


namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_Book_PackageGrid.xaml
    /// </summary>
    public partial class UC_Book_PackageGrid : UserControl
    {
        /// <summary>
        /// Only loads the XAML; there is no code-behind logic.
        /// </summary>
        public UC_Book_PackageGrid()
        {
            InitializeComponent();
        }
    }
}
