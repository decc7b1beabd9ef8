/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
#region Using Directives

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCCodeAdvItem : UserControl
{
    public UCCodeAdvItem()
    {
        InitializeComponent();
    }
}
