/*
 * Declares inventory and purchase window actions: goods receipts, purchase orders, purchase edit,
 * view and return, item add, variants, additional discounts, settings, bill views, purchase
 * requests, draft picking and purchase history. The methods that return data are ShowItemAdd and
 * ShowDraftSelectionAsync.
 */
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using System.Collections.Generic;


namespace ZendeRix.cs;

public interface IPelbeVanInventoryHelper
{
    Task ViewGoodsReceiptWindow(InvetoryList ReceiptNote);

    Task ShowLPO(PurchaseOrderVM _InvList);

    void EditPurchase(string invid);

    void ShowPurchase(InventoryVM invid);

    /// <summary>
    /// Returns the resulting item; the set of active cart uids is optional and defaults to null.
    /// </summary>
    Task<ItemsMain> ShowItemAdd(ItemsMain _item, IEnumerable<string>? activeCartUids = null);

    void ShowSavePurchaseReturn(PurchaseReturnVM vm);

    void OpenVariantWindow(InventoryVM inventoryVM, InventoryData data);

    void OpenAdditionalDiscount(InventoryVM inventoryVM, InventoryData data);

    void ShowRightSideMenu(InventoryVM inventoryVM);
    void ShowInventorySettings(InventoryVM inventoryVM);

    void OpenInvBillView1(string id);

    void OpenPurchaseReq(string id);

    /// <summary>
    /// Takes read-only draft previews and awaits a nullable string result.
    /// </summary>
    Task<string?> ShowDraftSelectionAsync(IReadOnlyList<InventoryDraftPreview> drafts);
    
    void OpenPurchaseHistoryWindow(string itemId, string itemName);   

}
