/*
 * Puts a purchase-order report export control, wrapped in a horizontal panel, into the main
 * window's shared right-hand header slot when its load handler runs, and clears that slot on
 * unload. A "Column Settings" menu entry on that control opens the page's column-settings popup.
 * Each time the control's visibility changes, and once more after loading, the popup is
 * re-anchored to the control.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using PelbeVan.ViewModel;
using PelbeVan.UI.reports;
using PelbeVan.cs;

namespace PelbeVan.Pages.Purchase
{
    public partial class LpoReport :  System.Windows.Controls.Page
    {
        private UC_ReportExport _exportControl;
        public LpoReport()
        {
            InitializeComponent();
            Unloaded += LpoReport_Unloaded;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }
        private void LpoReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }
        private void SetBreadcrumbExport()
        {
            // The panel, not the export control, becomes the header content, so more header items
            // can sit beside the control.
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                DataContext = DataContext
            };

            _exportControl = new UC_ReportExport
            {
                ReportType =PelbeVanReports.PurchaseOrderReport,
                DataContext = DataContext,
            };
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
            // Unlike a toggle, this only opens the popup. Placement is set first so the popup is
            // already anchored when the view model's open flag goes true.
            RelayCommand ColumnSettingCmd = new RelayCommand((_) =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is InventoryListModel vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }

            });
            _exportControl.ExtraMenuCommand = ColumnSettingCmd;
            _exportControl.ExtraMenuHeader = "Column Settings";
            // Re-anchors whenever the control is shown or hidden in the header, so the popup
            // follows the control's current instance.
            _exportControl.IsVisibleChanged += (s, e) =>
            {
                SyncColumnSettingsPopupPlacement();
            };
            stackPanel.Children.Add(_exportControl);
            MainStatic.mainVM.RightHeaderContent = stackPanel;

            // Deferred to Loaded priority so it runs after the current layout pass, once the new
            // panel has been placed in the header.
            Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void SyncColumnSettingsPopupPlacement()
        {
            // Returns without change if either the popup or the export control is missing, so it
            // can be called at any time.
            if (ColumnSettingsPopup == null || _exportControl == null)
            {
                return;
            }
            ColumnSettingsPopup.PlacementTarget = _exportControl;
        }
        private void ClearBreadcrumbExport()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }

}
