/*
 * Dashboard widget that creates its own EvdavexWidgetVM as data context and disposes it when
 * unloaded.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using System.Windows.Controls;

public partial class WidgetEvdavex : UserControl
{
    public WidgetEvdavex()
    {
        EvdavexWidgetVM vm = new EvdavexWidgetVM();
        DataContext = vm;

        InitializeComponent();

        Unloaded += (_, _) => vm.Dispose();
    }
}
