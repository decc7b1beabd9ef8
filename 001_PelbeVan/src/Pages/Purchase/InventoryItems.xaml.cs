/*
 * Puts a report-export control for the purchase-by-item report into the main window's shared
 * right-hand header slot while this page is loaded, and empties that slot when the page unloads.
 * The export control also offers a "Columns" menu entry that shows or hides the page's
 * column-settings popup and anchors it below the export control.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.UI.Purchase;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.cs;
using PelbeVan.cs;


namespace PelbeVan.Pages.Purchase
{
    public partial class InventoryItems :  System.Windows.Controls.Page
    {
        /// <summary>
        /// Recreated on every Loaded event; the column popup's placement reads it, so it stays null
        /// until the page has loaded at least once.
        /// </summary>
        private UC_ReportExport _exportControl;
        public InventoryItems()
        {
            InitializeComponent();
            // Loaded and Unloaded can each fire more than once if the page is navigated away from
            // and back to, so the header is rebuilt on each return.
            Loaded += (s, e) =>
            {
                SetBreadcrumbExport();
            };
            Unloaded += (s, e) =>
            {
                ClearBreadcrumbExport();
            };
        }
        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.PurchaseByItemReport,
                DataContext = DataContext,
                ExtraMenuHeader = "Columns",
                ExtraMenuCommand = new RelayCommand(_ =>
                {
                    // Flips the open state rather than only opening it, so one menu entry both
                    // shows and hides the popup; placement is reset only when it becomes open.
                    if (DataContext is PurchaseItemVM vm)
                    {
                        vm.IsColumnSettingsOpen = !vm.IsColumnSettingsOpen;
                        if (vm.IsColumnSettingsOpen)
                        {
                            SyncColumnSettingsPopupPlacement();
                        }
                    }
                })
            };
            // The source is fixed to the DataContext held at load time, and the "." path hands the
            // whole view model to Data. A later DataContext change does not reach this control
            // until the next Loaded.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }
        private void SyncColumnSettingsPopupPlacement()
        {
            if (_exportControl == null)
            {
                return;
            }
            ColumnSettingsPopup.PlacementTarget = _exportControl;
            ColumnSettingsPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        }
        private void ClearBreadcrumbExport()
        {
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }

}
