/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales;

public partial class UCCartMaterials : UserControl
{
    public UCCartMaterials()
    {
        InitializeComponent();
    }
}
