/*
 * User control whose handlers read an invoice number from a PurchaseVMList DataContext and pass it
 * to shared helpers. Double-clicking loads that return into a fresh view model for an edit dialog.
 * The buttons open a bill view, disable the return and then reload the list, print the bill, or
 * export it to Excel.
 */
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCInvntryReturnGrid.xaml
    /// </summary>
    public partial class UCInvntryReturnGrid : UserControl
    {
        public UCInvntryReturnGrid()
        {
            InitializeComponent();
        }

        private async void dgpreturn_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when the DataContext is not a PurchaseVMList.
            if (DataContext is PurchaseVMList pv)
            {
                PurchaseReturnVM pReturn = new();

                // Awaited first, so the view model is filled before PurchaseReturn2 receives it.
                await ZendeRix.cs.PelbeVanInventoryHelper.LoadPurchaseReturn(pReturn, pv.InvNo.ToString());

                new PurchaseReturn2(pReturn).ShowDialog();
            }
        }

        //view bill....................
        private async void Button_Click_19(object sender, RoutedEventArgs e)
        {
            if (DataContext is PurchaseVMList pv)
            {
                new PurchaseReturnVM();
                // Opens in Return mode as a modeless window owned by the main window.
                new InvBillView1(pv.InvNo.ToString(), ZendeRix.Constants.PurchaseMode.Return)
                {
                    Owner = PelbeVanMainHelper._main
                }.Show();
            }
        }

        private async void Btn_DeletePurchaseReturn_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PurchaseVMList pv))
                return;

            // Passes the invoice number and the PurchaseReturn kind to DisablePurchase, then
            // reloads the returns.
            await ZendeRix.cs.PelbeVanInventoryHelper.DisablePurchase(pv.InvNo, "PurchaseReturn");

            await ZendeRix.cs.PelbeVanInventoryHelper.PurchaseReturnLoad(new());
        }

        private void btnPrintInv_Click(object sender, RoutedEventArgs e)
        {
            // Reads InvNo without a type check, so DataContext must already be a PurchaseVMList.
            PrintBulid2.GetService().PrintPurchaseBill("Inventory", SettingsModel._PelbevanSet.BillPrinter1, "inventory", (DataContext as PurchaseVMList).InvNo);
        }

        private async void btnExcel_Click(object sender, RoutedEventArgs e)
        {
            PurchaseReturnVM IUView = new();

            await ZendeRix.cs.PelbeVanInventoryHelper.LoadPurchaseReturn(IUView, (DataContext as PurchaseVMList).InvNo.ToString());

            PelbeVanReportsHelper2.GetService().BillViewToExcel(IUView);
        }

        private void btnPDFPrintInv_Click(object sender, RoutedEventArgs e)
        {
            // Same call as the bill print, but sent to the PDF printer.
            PrintBulid2.GetService().PrintPurchaseBill("Inventory", Variables.PdfPrinter, "inventory", (DataContext as PurchaseVMList).InvNo);
        }
    }
}
