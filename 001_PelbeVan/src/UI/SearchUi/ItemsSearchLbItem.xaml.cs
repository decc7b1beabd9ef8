/*
 * Code-behind that only loads the search list item's XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.SearchUi 
{
    public partial class ItemsSearchLbItem : UserControl
    {
        public ItemsSearchLbItem()
        {
            InitializeComponent();
        }
    }
}
