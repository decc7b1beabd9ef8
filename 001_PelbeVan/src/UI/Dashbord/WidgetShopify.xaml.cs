/*
 * Creates its own ShopifyWidgetVM as the DataContext before the XAML loads, and disposes it when
 * the control unloads.
 */
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetShopify : UserControl
{
    public WidgetShopify()
    {
        var vm = new ShopifyWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
