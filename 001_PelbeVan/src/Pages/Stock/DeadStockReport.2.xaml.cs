/*
 * Dead stock report page that shows an export control in the main header on every load and hooks
 * the VM's DataLoaded event, but calls LoadAsync only on the first load of this page instance.
 * When data arrives, the filter combo boxes are set from the VM, and on unload the export control
 * is removed if it is still in the header.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    public partial class DeadStockReport : Page
    {
        private bool _loadedOnce;
        private UC_ReportExport? _exportControl;

        public DeadStockReport()
        {
            InitializeComponent();
            Loaded += DeadStockReport_Loaded;
            Unloaded += DeadStockReport_Unloaded;
        }

        private async void DeadStockReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();

            if (this.DataContext is not DeadStockVM vm) return;

            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once for the same page.
            vm.DataLoaded -= Vm_OnDataLoaded;
            vm.DataLoaded += Vm_OnDataLoaded;

            if (_loadedOnce) return;
            // The flag is set before the await, so a second Loaded during the load does not start
            // another one.
            _loadedOnce = true;

            await vm.LoadAsync();
        }

        private void DeadStockReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.DeadStock,
                DataContext = this.DataContext // ← link to current VM
            };
            // The Data binding uses the current DataContext object itself as its source, with path
            // ".", so it keeps that object and does not follow later DataContext changes.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".")
            {
                Source = this.DataContext
            });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }

        private void Vm_OnDataLoaded(object? sender, EventArgs e)
        {
            if (sender is DeadStockVM vm)
            {
                SyncFilterCombos(vm);
            }
        }

        /// <summary>
        /// Sync ComboBox selections with VM state after data has loaded.
        /// </summary>
        private void SyncFilterCombos(DeadStockVM vm)
        {
            // Queued at Loaded priority so the selections are applied after higher-priority
            // dispatcher work that is already pending has run.
            Dispatcher.BeginInvoke(() =>
            {
                StatusFilterCombo.SelectedValue = vm.SelectedIdleStatus;
                CategoryFilterCombo.SelectedValue = vm.SelectedCategory;
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
