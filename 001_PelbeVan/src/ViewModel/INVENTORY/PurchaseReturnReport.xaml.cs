/*
 * A WPF user control that lists purchase returns in the dgpreturn grid, bound to one shared
 * InventoryVMList. Search fills that list, and the PDF and Excel buttons export whatever it holds
 * at that moment. Selecting a row and using the open button or a double-click opens that return in
 * return mode. Delete asks for confirmation, marks the row disabled in the database, then reloads
 * the list.
 */
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for PurchaseReturnReport.xaml
    /// </summary>
    public partial class PurchaseReturnReport : UserControl
    {
        /// <summary>
        /// Shared by every handler: the grid binds to it, the search and delete handlers refill it,
        /// and both exports read it.
        /// </summary>
        public ZendeRix.VM.Purchase.InventoryVMList VMList = new ZendeRix.VM.Purchase.InventoryVMList();
        public PurchaseReturnReport()
        {
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against VMList.
            DataContext = VMList;
        }

        private async void btsrch_Click(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanInventoryHelper.PurchaseReturnLoad(VMList);
        }

        private void Button_Click_25(object sender, RoutedEventArgs e)
        {
            // Exports the rows currently in VMList, so the report matches the last search or
            // reload.
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.PurchaseReturnReport, VMList, null);
        }

        private void purchasereturn_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.PurchaseReturnReport, VMList, null);
        }

        private async void Button_Click_19(object sender, RoutedEventArgs e)
        {
            if (dgpreturn.SelectedItem != null)
            {
                string invId = (dgpreturn.SelectedItem as PurchaseVMList).InvId.ToString();
                string invType = "PurchaseReturn";

                await ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenPurchaseReturn(invId, PurchaseMode.Return);
            }
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Only shrinks while the size is above 2, so from 3 it drops to 2 and then stops.
            if (dgpreturn.FontSize > 2)
            {
                dgpreturn.FontSize = dgpreturn.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            dgpreturn.FontSize = dgpreturn.FontSize + 1;
        }

        /// <summary>
        /// Does the same as Button_Click_19 when a row is double-clicked.
        /// </summary>
        private async void dgpreturn_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgpreturn.SelectedItem != null)
            {
                string invId = (dgpreturn.SelectedItem as PurchaseVMList).InvId.ToString();

                await ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenPurchaseReturn(invId, PurchaseMode.Return);
            }
        }

        private async void Btn_DeletePurchaseReturn_Click(object sender, RoutedEventArgs e)
        {
            if (dgpreturn.SelectedItem == null)
            {
                return;
            }
            if (await MessageBox1.ShowMD("Are you sure want to delete", "Delete purchase return", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Warning) == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                string temp1 = (dgpreturn.SelectedItem as PurchaseVMList).InvId.ToString();
                if (long.TryParse(temp1, out long parsedId))
                {
                    // Marks the record disabled by setting Ref instead of removing the row.
                    PelbeVanDb.MySQLWork($@" UPDATE inventory SET Ref = 'Disable' WHERE InvId = {parsedId} ");
                }
                // Reloads after the confirmed delete so the grid shows the updated records.
                await ZendeRix.cs.PelbeVanInventoryHelper.PurchaseReturnLoad(VMList);
            }
        }
    }
}
