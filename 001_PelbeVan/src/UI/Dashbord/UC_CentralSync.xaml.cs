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
            // Binds to the shared sync state, so every copy of this panel shows the same status.
            DataContext = CentralSyncStatic._centralSync;
        }

        private void btnDetailedReport_Click(object sender, RoutedEventArgs e)
        {
            var centralSync = CentralSyncStatic._centralSync;

            // The flyout is closed before navigating so it does not stay open over the report
            // page.
            centralSync.FlyoutOpen = false;

            // The report opens on the status currently selected in the panel.
            var vm = new CentralSyncReportVM(centralSync.SelectedStaus);

            var h = PelbeVanMainHelper2.GetService();
            h.Navigate("Central Sync Report", typeof(CentralSyncReport), vm);
        }
    }
}
