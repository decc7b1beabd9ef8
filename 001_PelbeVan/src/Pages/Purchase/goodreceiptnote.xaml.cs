/*
 * Puts an export toolbar for the goods receipt note report into the shared main header while the
 * page is loaded, and clears that header when the page unloads. The toolbar's menu gets an extra
 * "Column Settings" item. That item anchors the page's column settings popup to the toolbar and
 * opens it through the view-model. The popup is re-anchored when the item runs, whenever the
 * toolbar's visibility changes, and once after layout.
 */
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace PelbeVan.Pages.Purchase
{
    public partial class SupplierReceiptNote : Page
    {
        /// <summary>
        /// Replaced by a new toolbar on every Loaded; it is the anchor target for
        /// ColumnSettingsPopup.
        /// </summary>
        private UC_ReportExport _exportControl;
        public SupplierReceiptNote()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            Unloaded += SupplierReceiptNote_Unloaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void SupplierReceiptNote_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            // The wrapper panel shares the page's DataContext so anything it hosts resolves
            // bindings against the same view-model.
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = DataContext
            };

            // ExportControl
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.GoodsReceiptNote,
                DataContext = DataContext
            };
            // The Data binding's Source is the DataContext object captured at this moment, not a
            // live link to the page's DataContext.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });

            // Re-anchors the popup before opening it so it appears beside the toolbar now in the
            // header. It opens only when the DataContext is an InventoryListModel; otherwise the
            // command does nothing visible.
            var cmd = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                // Open column settings
                if (DataContext is ZendeRix.Models.InvetoryModel.InventoryListModel vm)
                    vm.IsColumnSettingsOpen = true;
            });
            _exportControl.ExtraMenuCommand = cmd;
            _exportControl.ExtraMenuHeader = "Column Settings";

            // The popup target is set again whenever the toolbar is shown or hidden in the header.
            _exportControl.IsVisibleChanged += (_, _) => SyncColumnSettingsPopupPlacement();

            stack.Children.Add(_exportControl);
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = stack;

            // Runs the anchoring once more at Loaded priority, after the header has hosted the new
            // panel.
            Dispatcher.BeginInvoke(new System.Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // Either object can still be null here: the popup before the XAML is built, the
            // toolbar before the first Loaded.
            if (ColumnSettingsPopup is null || _exportControl is null)
                return;
            ColumnSettingsPopup.PlacementTarget = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // Clears the header without checking what it holds, so content another page has set
            // there is removed too.
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
        }

        private void NewGrn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the goods receipt entry page for a new receipt.
            PelbeVanMainHelper2.GetService().Navigate(ZendeRix.Constants.MenuUri.GoodsReceiptEntry);
        }
    }
}
