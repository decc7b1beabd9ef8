/*
 * Flipkart tile whose DataContext is a view model created per control instance and disposed when
 * the control unloads.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.UI.Dashbord;

/// <summary>Flipkart summary widget.</summary>
public partial class WidgetFlipkart : UserControl
{
    public WidgetFlipkart()
    {
        var vm = new FlipkartWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
