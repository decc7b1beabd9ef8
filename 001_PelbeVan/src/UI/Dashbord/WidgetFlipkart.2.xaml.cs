namespace PelbeVan.UI.Dashbord;

using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using System.Windows.Controls;

public partial class WidgetFlipkart : UserControl
{
    public WidgetFlipkart()
    {
        // Each instance gets its own view model, set as DataContext before the XAML loads.
        FlipkartWidgetVM vm = new FlipkartWidgetVM();
        DataContext = vm;

        InitializeComponent();

        // Dispose the view model when the widget is unloaded.
        Unloaded += (_, _) => vm.Dispose();
    }
}
