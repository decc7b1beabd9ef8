/*
 * Dashboard widget that creates its own GalnorioWidgetVM as data context and disposes it when the
 * control unloads.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using System.Windows.Controls;

public partial class WidgetGalnorio : UserControl
{
    public WidgetGalnorio()
    {
        GalnorioWidgetVM vm = new GalnorioWidgetVM();
        DataContext = vm;

        InitializeComponent();

        Unloaded += (_, _) => vm.Dispose();
    }
}
