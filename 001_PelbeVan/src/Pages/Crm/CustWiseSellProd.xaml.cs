/*
 * Fills the main window's right header with a horizontal panel holding an export control for the
 * customer-wise sales report while the page is loaded, and empties the header on unload. The
 * export control's extra menu item opens the column settings popup by setting the view model's
 * IsColumnSettingsOpen flag. The popup is anchored to that control, so the anchor is set again
 * when the control's visibility changes, just before the popup opens, and once after layout. Any
 * key down on the customer input clears the view model's selected customer.
 */
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PelbeVan.cs;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for CustWiseSellProd.xaml
    /// </summary>
    public partial class CustWiseSellProd : Page
    {
        /// <summary>
        /// Kept so the popup can be anchored to it after the header panel is built; a new one
        /// replaces it each time the page loads.
        /// </summary>
        private UI.reports.UC_ReportExport _exportControl;

        public CustWiseSellProd()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs on every key, not only on edits, and does nothing unless the DataContext is a
        /// CustWiseSellProdVM.
        /// </summary>
        private void KeydownCus(object sender, KeyEventArgs e)
        {
            if (!(DataContext is CustWiseSellProdVM vm)) return;
            vm.SelectCustomer = null;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbActions();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbActions();
        }

        private void SetBreadcrumbActions()
        {
            // Create a stack panel to hold the export control
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = this.DataContext // Share the same ViewModel
            };

            // Create export control
            _exportControl = new UI.reports.UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.CustomerWiseSalesReport
            };
            // Binding with path "." to the DataContext source makes the whole view model the
            // export control's Data.
            _exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new Binding(".") { Source = this.DataContext });

            // Add Column Settings command
            var settingsCommand = new RelayCommand(_ =>
            {
                // Always must call these because of the mix of popup and sizes, height is slightly off on hard coded ablosute alignment
                SyncColumnSettingsPopupPlacement(); 

                if (DataContext is CustWiseSellProdVM vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            });
            _exportControl.ExtraMenuCommand = settingsCommand;
            _exportControl.ExtraMenuHeader = "Column Settings";
            _exportControl.IsVisibleChanged += (s, e) =>
            {
                SyncColumnSettingsPopupPlacement();
            };

            // Add to stack panel
            stackPanel.Children.Add(_exportControl);

            // Set to header content
            MainStatic.mainVM.RightHeaderContent = stackPanel;

            // Queued at Loaded priority so the anchor is set after the new header content has been
            // laid out, not during this call.
            Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // Either may still be null before InitializeComponent has run or before the header is
            // built, and then nothing is anchored yet.
            if (ColumnSettingsPopup == null || _exportControl == null)
                return;

            ColumnSettingsPopup.PlacementTarget = _exportControl;
        }

        private void ClearBreadcrumbActions()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
