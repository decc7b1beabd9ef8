/*
 * Central sync panel bound to the shared CentralSyncStatic._centralSync instance. Its buttons open
 * a detailed report page, reload sync data, or accept or reject in bulk all pending stock
 * transfers, inter-branch sales and items through PelbeVanCentralSyncHelper.
 */
using PelbeVan.Pages;
using PelbeVan.Pages.Stock;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_CentralSync.xaml
    /// </summary>
    public partial class UC_CentralSync : UserControl
    {
        public UC_CentralSync()
        {
            InitializeComponent();
            DataContext = CentralSyncStatic._centralSync;
        }

        private void btnDetailedReport_Click(object sender, RoutedEventArgs e)
        {
            var centralSync = CentralSyncStatic._centralSync;

            // The flyout is closed before navigating so it does not stay open over the report
            // page.
            centralSync.FlyoutOpen = false;

            // The report view model is built from the status selected at the moment of the click.
            var vm = new CentralSyncReportVM(centralSync.SelectedStaus);

            var h = PelbeVanMainHelper2.GetService();
            h.Navigate("Central Sync Report", typeof(CentralSyncReport), vm);
        }

        /// <summary>Pulls what head office sent since the last pull, then lists the logs waiting here.</summary>
        private async void btnReload_Click(object sender, RoutedEventArgs e)
        {
            await PelbeVanCentralSyncHelper.SyncCentralDB();
            // Awaited after the sync completes so the pending list includes anything that sync
            // brought in.
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }

        private void btnStockTransferRejectAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.RejectAllStockTransfer();
        private void btnStockTransferAcceptAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.AcceptAllStockTransfer();
        private void btnInterBranchSaleRejectAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.RejectAllIntraBranchSales();
        private void btnInterBranchSaleAcceptAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.AcceptAllIntraBranchSales();
        private void btnItemsRejectAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.RejectAllItem();
        private void btnItemsAcceptAll_Click(object sender, RoutedEventArgs e) => PelbeVanCentralSyncHelper.AcceptAllItem();
    }
}
