/*
 * Extends InventoryVM to show one saved inventory bill and offer print, Excel export and edit
 * commands on it. When an invoice number is given, the constructor loads that record into this
 * view model through PelbeVanInventoryHelper. Each command property returns a new RelayCommand
 * every time it is read. The edit command picks a path by _purchaseMode: returns and stock
 * adjustments are reloaded into their own view models and opened through PelbeVanMainHelper2, and
 * any other mode passes this object to ShowPurchase.
 */
using ZendeRix.cs;
using System;
using System.Windows.Input;
using ZendeRix;
using ZendeRix.Models;
using PelbeVan.cs;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

namespace PelbeVan.Inventoryx
{
    public class InventoryBillVM : InventoryVM
    {
        public InventoryBillVM(string id, ZendeRix.Constants.PurchaseMode Mode, bool ShownEditButton = false)
        {
            invMore.InvNo = id;
            tempData.IsPurchaseEdit = ShownEditButton;
            // Drafting is cleared before the load call and set again once that call returns.
            this.AllowDrafting = false;
            // A null or empty id skips loading entirely.
            if (!string.IsNullOrEmpty(invMore.InvNo) )
            {
                ZendeRix.cs.PelbeVanInventoryHelper.LoadInventory(this,invMore.InvNo, Mode, "inventory");
            }
            this.AllowDrafting = true;
        }
        public ICommand PrintBillViewCommand
        {
            get { return new RelayCommand(PrintBillView); }
        }
        private void PrintBillView(object obj)
        {
            PelbeVanReportsHelper2.GetService().BillViewToExcel(this);
        }
        public ICommand ExcelBillViewCommand
        {
            get { return new RelayCommand(ExcelBillView); }
        }
        private void ExcelBillView(object obj)
        {

            PelbeVanReportsHelper2.GetService().BillViewToExcel(this);

        }
        public ICommand EditBillViewCommand
        {
            get { return new RelayCommand(EditBillView); }
        }
        private async void EditBillView(object obj)
        {
            if (_purchaseMode == ZendeRix.Constants.PurchaseMode.Return)
            {
                ZendeRix.VM.PurchaseReturnVM inv = new ZendeRix.VM.PurchaseReturnVM();
                await ZendeRix.cs.PelbeVanInventoryHelper.LoadPurchaseReturn(inv, invMore.InvNo);
                PelbeVanMainHelper2.GetService().PrchsRetrnFn(inv);
            }
            else if (_purchaseMode == ZendeRix.Constants.PurchaseMode.StockAdjustment)
            {
                ZendeRix.VM.Stock.StockAdjustmentVM _vm = new ZendeRix.VM.Stock.StockAdjustmentVM();
                await ZendeRix.cs.PelbeVanInventoryHelper.LoadInventory(_vm, invMore.InvNo, ZendeRix.Constants.PurchaseMode.StockAdjustment, "inventory");
                PelbeVanMainHelper2.GetService().StockAdjustment(_vm);
            }
            else
            {
                PelbeVanInventoryHelper2.GetService().ShowPurchase(this);
            }
        }
    }
}
