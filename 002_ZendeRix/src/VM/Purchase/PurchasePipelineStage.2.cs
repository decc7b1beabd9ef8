/*
 * Values 0 to 3 line up with the first four members of PurchasePipelineMode, which adds Damage =
 * 4.
 */
namespace ZendeRix.VM.Purchase;

public enum PurchasePipelineStage
{
    Requisition = 0,
    PurchaseOrder = 1,
    GoodsReceipt = 2,
    Purchase = 3,
}
