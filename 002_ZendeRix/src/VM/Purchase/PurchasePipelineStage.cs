/*
 * Four stages from requisition to purchase, numbered 0 to 3.
 */
namespace ZendeRix.VM.Purchase;

public enum PurchasePipelineStage
{
    Requisition,
    PurchaseOrder,
    GoodsReceipt,
    Purchase
}
