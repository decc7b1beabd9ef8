using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_Book_Members.xaml
    /// </summary>
    public partial class UC_Book_Members : UserControl
    {
        /// <summary>
        /// Only loads the XAML; there is no code-behind logic.
        /// </summary>
        public UC_Book_Members()
        {
            InitializeComponent();
        }
    }
}
