/*
 * Only loads the control's XAML layout and holds no other logic.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.SearchUi
{
    public partial class UILpoItemsgrd : UserControl
    {
       
    public UILpoItemsgrd()
        {
            InitializeComponent();
        }

    }

}
