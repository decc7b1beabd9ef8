/*
 * Code-behind for the shipping-info panel, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_ShippingInfo.xaml
/// </summary>
public partial class UC_Rest_ShippingInfo : UserControl
{
    public UC_Rest_ShippingInfo()
    {
        InitializeComponent();
    }
}
