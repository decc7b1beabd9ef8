/*
 * Code-behind that only loads the child list card's XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    public partial class ChildListCard : UserControl
    {
        public ChildListCard()
        {
            InitializeComponent();
        }
    }
}
