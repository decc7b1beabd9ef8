/*
 * Evdavex tile whose DataContext is a view model created per control instance and disposed when
 * the control unloads.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.UI.Dashbord;

/// <summary>Evdavex summary widget.</summary>
public partial class WidgetEvdavex : UserControl
{
    public WidgetEvdavex()
    {
        var vm = new EvdavexWidgetVM();
        DataContext = vm;
        InitializeComponent();
        Unloaded += (_, _) => vm.Dispose();
    }
}
