/*
 * Stock movement kinds numbered implicitly from 0 in order, so inserting one renumbers later
 * members.
 */
namespace ZendeRix.cs;

public enum StockMoveKind
{
    Purchase, OpeningStock, InterBranchPurchase, PurchaseReturn, Damage,
    AdjustmentIn, AdjustmentOut, Sale, SaleReturn, Ingredient,
    ProductionOut, ProductionConsumption, TransferIn, TransferOut,
    AbnormalLoss, Capitalised
}
