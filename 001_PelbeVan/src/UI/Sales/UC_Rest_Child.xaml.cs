/*
 * Only loads the control's XAML layout in its constructor and adds no logic of its own.
 */
#nullable restore
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales;

/// <summary>
/// Interaction logic for UC_Rest_Child.xaml
/// </summary>
public partial class UC_Rest_Child : UserControl
{
    public UC_Rest_Child()
    {
        InitializeComponent();
    }
}
