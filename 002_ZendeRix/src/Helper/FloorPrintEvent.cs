/*
 * Names seven order and invoice events, numbered 0 to 6.
 */
namespace ZendeRix.Helper;

public enum FloorPrintEvent
{
    AllOrder,
    RunningOrder,
    CancelOrder,
    FinalInvoice,
    PayLater,
    BlockPayLaterAtCounter,
    BlockFinalInvoiceAtCounter
}
