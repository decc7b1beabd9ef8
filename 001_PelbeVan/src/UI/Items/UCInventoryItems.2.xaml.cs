/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
#region Using Directives

using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCInventoryItems : System.Windows.Controls.UserControl
{
    public UCInventoryItems()
    {
        InitializeComponent();
    }
}
