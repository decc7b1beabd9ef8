/*
 * Booking members view; its code only loads the XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{

    public partial class UC_Book_Members : UserControl
    {
        public UC_Book_Members()
        {
            InitializeComponent();

        }

    }
}
