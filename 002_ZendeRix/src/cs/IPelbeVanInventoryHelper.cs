using static ZendeRix.Models.InvetoryModel;
using ZendeRix.VM;
using System.Collections.Generic;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    /// <summary>
    /// Several members take an InventoryVM together with one InventoryData row.
    /// </summary>
    public interface IPelbeVanInventoryHelper
    {
        /// <summary>
        /// Returns a Task that callers can await, whereas EditPurchase and ShowPurchase return
        /// void.
        /// </summary>
        Task ViewGoodsReceiptWindow(InvetoryModel.InvetoryList ReceiptNote);
        Task ShowLPO(PurchaseOrderVM _InvList);
        void EditPurchase(string invid);
        void ShowPurchase(InventoryVM invid);
        /// <summary>
        /// The result is nullable, so callers must handle null. activeCartUids is optional and is
        /// null when omitted.
        /// </summary>
        Task<ItemsMain?> ShowItemAdd(ItemsMain _item, IEnumerable<string>? activeCartUids = null);
        /// <summary>Opens the Select Purchase (invoice-search) modal in
        /// purchase-return mode, pre-bound to the given return-mode VM.</summary>
        void ShowSavePurchaseReturn(VM.PurchaseReturnVM vm);
        void OpenVariantWindow(VM.Purchase.InventoryVM inventoryVM, InventoryData data);
        /// <summary>
        /// Unlike the variant and discount windows, this one also takes an onClosed callback, and
        /// the callback is declared non-nullable.
        /// </summary>
        void OpenBatchWindow(VM.Purchase.InventoryVM inventoryVM, InventoryData data, Action onClosed);
        void OpenAdditionalDiscount(VM.Purchase.InventoryVM inventoryVM, InventoryData data);
        void ShowRightSideMenu(VM.Purchase.InventoryVM inventoryVM);
        void ShowInventorySettings(VM.Purchase.InventoryVM inventoryVM);
        void OpenInvBillView1(string id);
        void OpenPurchaseReq(string id);
        /// <summary>Modal that lists saved inventory drafts and returns
        /// the selected draft's UID, or null if the user cancelled.</summary>
        Task<string?> ShowDraftSelectionAsync(IReadOnlyList<InventoryDraftPreview> drafts);

        /// <summary>Open the per-item purchase-history window.</summary>
        void OpenPurchaseHistoryWindow(string itemId, string itemName);





}
}
