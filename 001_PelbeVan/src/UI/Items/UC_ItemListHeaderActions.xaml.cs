/*
 * Code-behind for a WPF user control that only loads its XAML and has no handlers of its own.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    public partial class UC_ItemListHeaderActions : UserControl
    {
        public UC_ItemListHeaderActions()
        {
            InitializeComponent();
        }
    }
}
