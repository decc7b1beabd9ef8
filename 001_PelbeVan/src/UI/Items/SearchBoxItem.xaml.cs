/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.VM;

#endregion

namespace PelbeVan.UI.Items;

public partial class SearchBoxItem : UserControl
{
    public SearchBoxItem()
    {
        InitializeComponent();
    }
}
