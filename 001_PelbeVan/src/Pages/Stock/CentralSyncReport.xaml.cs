/*
 * Starts the view model's asynchronous load on the page's first Loaded event only.
 */
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Stock;

public partial class CentralSyncReport : Page
{
    bool _loadedOnce;

    public CentralSyncReport()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (_loadedOnce) return;
            // The flag stays unset while DataContext is not the view model, so a later Loaded
            // event can still start the load.
            if (DataContext is not CentralSyncReportVM vm) return;
            _loadedOnce = true;
            await vm.LoadAsync();
        };
    }
}
