/*
 * Code-behind for a purchase-by-item report screen that uses one InventoryListbyItems instance. On
 * Loaded the instance is bound and then initialised with initialdata. It is reloaded through
 * LoadPurchaseByItem both by the load button and on each change in the search box. The PDF export
 * passes the footer grid to the report helper, and the Excel export passes null. Both export
 * handlers read the Value of both date pickers first, so each picker must hold a date or the
 * export throws before the report is built.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    public partial class InventoryItems : UserControl
    {
        /// <summary>
        /// Shared by the loading, search and export handlers, so exports reflect whatever was last
        /// loaded.
        /// </summary>
        InventoryListbyItems InventoryMain = new InventoryListbyItems();

        public InventoryItems()
        {
            InitializeComponent();
        }

        private void btnPurchse_returnReportPrint_Click_1(object sender, RoutedEventArgs e)
        {
            string period = ("Purchase Report By Item From " + into.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + infrom.SelectedDate.Value.ToString("dd/MM/yyyy"));
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.pdf, ZendeRix.Constants.PelbeVanReports.PurchaseByItemReport, InventoryMain, gridpurchasebyitemFooter);
        }

        private void Button_Click_14(object sender, RoutedEventArgs e)
        {
            PelbeVanMainHelper.newinvetory();
        }

        private async void Button_Click_20(object sender, RoutedEventArgs e)
        {
            await InventoryMain.LoadPurchaseByItem();
        }

        /// <summary>
        /// Each text change awaits its own full reload, so typing starts one load per keystroke.
        /// </summary>
        private async void serachinvbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            await InventoryMain.LoadPurchaseByItem();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Binding happens before the await, so the view is attached to the instance while the
            // initial data loads.
            DataContext = InventoryMain;
            await InventoryMain.initialdata();
        }

        private void purchase_return_byitem_exl(object sender, RoutedEventArgs e)
        {
            string period = ("Purchase Report By Item From " + into.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + infrom.SelectedDate.Value.ToString("dd/MM/yyyy"));
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.excel, ZendeRix.Constants.PelbeVanReports.PurchaseByItemReport, InventoryMain, null);
        }
    }
}
