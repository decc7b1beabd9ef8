/*
 * Code-behind for a menu search popup that only loads its XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public partial class UC_MenuSearchPopup : UserControl
    {
        public UC_MenuSearchPopup()
        {
            InitializeComponent();
        }
    }
}
