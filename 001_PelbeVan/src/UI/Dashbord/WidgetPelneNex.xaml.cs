/*
 * Creates its view model once in the constructor, sets DataContext before InitializeComponent, and
 * disposes the view model when the control unloads.
 */
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetPelneNex : UserControl
{
    public WidgetPelneNex()
    {
        var vm = new PelneNexWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
