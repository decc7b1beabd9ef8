/*
 * Puts an export control into the shared main header while the page is loaded and adds a Column
 * Settings menu item to it that opens the view model's column settings popup. The popup is
 * anchored to that export control, so its placement target is set again whenever the control's
 * visibility changes and once more after layout. Unloading clears the header.
 */
using PelbeVan.Controls;
using PelbeVan.UI.CRM;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PelbeVan.cs;

namespace PelbeVan.Pages.Crm
{
    public partial class CustWiseSellProd : Page
    {
        public CustWiseSellProd()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any key press here clears the selected customer; nothing happens when the DataContext is
        /// not a CustWiseSellProdVM.
        /// </summary>
        private void KeydownCus(object sender, KeyEventArgs e)
        {
            // Clear the selected customer object
            if (DataContext is not CustWiseSellProdVM vm)
                return;

            vm.SelectCustomer = null;
        }

        /// <summary>
        /// Shared between setup and SyncColumnSettingsPopupPlacement, which uses it as the popup
        /// anchor; null until the page first loads.
        /// </summary>
        private UI.reports.UC_ReportExport _exportControl;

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
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = DataContext
            };

                _exportControl = new UI.reports.UC_ReportExport
                {
                    ReportType = PelbeVanReports.CustWiseSellProd
                };
            // The binding's source is the DataContext object captured now, and path "." passes
            // that object itself as Data.
            _exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });

            var columnSettingsCommand = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                // Preserve existing settings popup behavior
                if (DataContext is CustWiseSellProdVM vm)
                    vm.IsColumnSettingsOpen = true;
            });

            _exportControl.ExtraMenuCommand = columnSettingsCommand;
            _exportControl.ExtraMenuHeader = "Column Settings";

            _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();
            panel.Children.Add(_exportControl);

            MainStatic.mainVM.RightHeaderContent = panel;
            // Deferred to Loaded priority because the header content was just assigned and may not
            // be in the visual tree yet.
            Dispatcher.BeginInvoke(new System.Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SyncColumnSettingsPopupPlacement()
        {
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
