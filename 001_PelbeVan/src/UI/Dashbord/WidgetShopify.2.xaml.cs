/*
 * Dashboard widget that creates its own ShopifyWidgetVM as data context and disposes it when
 * unloaded.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using System.Windows.Controls;

public partial class WidgetShopify : UserControl
{
    public WidgetShopify()
    {
        ShopifyWidgetVM vm = new ShopifyWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
