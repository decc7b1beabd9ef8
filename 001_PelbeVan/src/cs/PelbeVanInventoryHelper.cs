/*
 * Opens inventory and purchase screens for the app. Page-level views go through the
 * PelbeVanMainHelper2 service's Navigate with a freshly built view model. Dialogs, drawers and
 * windows are created around inventory user controls and shown mostly modally, so callers resume
 * only after they close. The Task-returning navigation methods finish synchronously.
 * ShowDraftSelectionAsync instead shows a non-modal dialog and hands back a task that resolves
 * once a draft is picked or the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Dialogs;
using PelbeVan.Items;
using PelbeVan.Inventoryx;
using PelbeVan.Sales;
using PelbeVan.UI.Items;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using PelbeVan.Utilities;
using static ZendeRix.Models.ItemsModel;
using MessageBox2 = ZendeRix.cs.MessageBox2;
using PelbeVanDialogHost = PelbeVan.Dialogs.PelbeVanDialogHost;

namespace PelbeVan.cs;

public class PelbeVanInventoryHelper : IPelbeVanInventoryHelper
{
    public void OpenPurchaseReq(string id)
    {
        PurchaseReqVM reqVM = new PurchaseReqVM(id);
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.PurchaseRequisition, reqVM);
    }

    public async Task ViewGoodsReceiptWindow(InvetoryList ReceiptNote)
    {
        // A null receipt note is replaced with an empty InvetoryList, so GoodsReceiptVM always
        // receives an object and the entry page opens blank.
        if (ReceiptNote == null)
        {
            ReceiptNote = new InvetoryList();
        }

        GoodsReceiptVM vm = new GoodsReceiptVM(ReceiptNote);
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.GoodsReceiptEntry, vm);
        await Task.CompletedTask;
    }


    public async Task ShowLPO(PurchaseOrderVM _InvList)
    {
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.PurchaseOrder, _InvList);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Loads the bill into a new InventoryVM in purchase mode before navigating, so the page opens
    /// already populated. Because the method is async void, callers such as OpenInvBillView1 return
    /// before loading and navigation finish.
    /// </summary>
    public async void EditPurchase(string InvNo)
    {
        InventoryVM _vm = new InventoryVM();
        await ZendeRix.cs.PelbeVanInventoryHelper.LoadInventory(_vm, InvNo, PurchaseMode.Purchase, "inventory");
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.NewInventory, _vm);
    }

    public void ShowPurchase(InventoryVM _vm)
    {
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.NewInventory, _vm);
    }

    public async Task<ItemsMain> ShowItemAdd(ItemsMain _item, IEnumerable<string> activeCartUids = null)
    {
        // The dialog edits a shallow copy. The copy is returned only when the dialog sets
        // ChangeInInventory; otherwise the caller gets its original item back untouched.
        ItemsMain tempItem = _item.ShallowCopy(true);
        ItemsMaster dialog = new ItemsMaster(tempItem, activeCartUids);
        dialog.ShowDialog();
        await Task.Delay(1);
        if (tempItem.ChangeInInventory)
        {
            return tempItem;
        }
        else
        {
            return _item;
        }
    }

    public void ShowSavePurchaseReturn(PurchaseReturnVM vm)
    {
        // The control and the host share this token source's token.
        CancellationTokenSource cancelHost = new CancellationTokenSource();
        PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UI.Items.UC_PurchaseReturnPay(vm, cancelHost), false, 700, cancelHost.Token);
    }

    public void OpenVariantWindow(InventoryVM inventoryVM, InventoryData data)
    {
        PelbeVanDialogHost host = new(new UCInventoryVariants(inventoryVM, data), CancellationToken.None);
        host.ShowDialog();
    }

    public void OpenBatchWindow(InventoryVM inventoryVM, InventoryData data, Action onClosed)
    {
        var dialog = new PelbeVanDialogHost(new UCInventoryBatches(inventoryVM, data), CancellationToken.None);
        dialog.ShowDialog();

        // Because ShowDialog blocks, onClosed runs only after the batches dialog has closed. A
        // null callback is skipped.
        if (onClosed != null)
        {
            onClosed();
        }
    }

    public void OpenPurchaseHistoryWindow(string itemId, string itemName)
    {
        PurchaseHistory purchaseHistory = new PurchaseHistory(itemId, itemName);
        purchaseHistory.ShowDialog();
    }

    public void OpenAdditionalDiscount(InventoryVM inventoryVM, InventoryData data)
    {
        PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UCAdditionalDiscount(inventoryVM, data), true, 620, CancellationToken.None);
    }

    public void ShowRightSideMenu(InventoryVM inventoryVM)
    {
        // Use reusable drawer host from Dialogs folder
        var drawer = new PelbeVan.Dialogs.PelbeVanDrawerHost(new UCInventorySummary(inventoryVM), DrawerPosition.Right);
        drawer.ShowDialog();
    }


    public void ShowInventorySettings(InventoryVM inventoryVM)
    {
        // Use reusable drawer host from Dialogs folder
        var drawer = new PelbeVan.Dialogs.PelbeVanDrawerHost(new UCInventorySettings(inventoryVM), DrawerPosition.Left);
        // Gives the view model a way to close its own drawer. It is assigned before the blocking
        // ShowDialog so it already exists while the drawer is open.
        inventoryVM.CloseSettings = drawer.Close;
        drawer.ShowDialog();
    }

    /// <summary>The saved purchase bill opened in the purchase entry page (as EditPurchase does).</summary>
    public void OpenInvBillView1(string id)
    {
        EditPurchase(id);
    }

    /// <summary>
    /// The host is opened with Show rather than ShowDialog, so this returns at once. TrySetResult
    /// lets the first outcome win: if a selection sets r and Closed fires afterward, the later null
    /// is ignored.
    /// </summary>
    public Task<string> ShowDraftSelectionAsync(IReadOnlyList<InventoryDraftPreview> drafts)
    {
        var tcs = new TaskCompletionSource<string>();
        var docsDir = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();

        // Deletes a draft file under the settings base folder. It returns true only when the file
        // existed and was deleted; a missing file or any exception gives false.
        bool Discard(string fileName)
        {
            try
            {
                var p = Path.Combine(docsDir, fileName);
                if (File.Exists(p))
                {
                    File.Delete(p);
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        var vmDialog = new ViewModel.DraftSelectionDialogVM(drafts, r => tcs.TrySetResult(r), Discard);
        var view = new PelbeVan.Dialogs.Purchase.DraftSelectionDialog { DataContext = vmDialog };
        var host = new PelbeVan.Dialogs.PelbeVanDialogHost(view, CancellationToken.None);
        // CloseDialog may be called off the UI thread, so the close is marshalled through the
        // host's dispatcher whenever direct access is not available.
        vmDialog.CloseDialog = () =>
        {
            if (host.Dispatcher.CheckAccess()) host.Close();
            else host.Dispatcher.Invoke(() => host.Close());
        };
        host.Closed += (_, _) => tcs.TrySetResult(null);
        host.Show();
        return tcs.Task;
    }
}
