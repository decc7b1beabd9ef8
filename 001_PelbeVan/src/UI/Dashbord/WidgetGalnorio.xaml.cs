/*
 * Creates its own GalnorioWidgetVM as the DataContext before the XAML loads, and disposes it when
 * the control unloads.
 */
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetGalnorio : UserControl
{
    public WidgetGalnorio()
    {
        var vm = new GalnorioWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
