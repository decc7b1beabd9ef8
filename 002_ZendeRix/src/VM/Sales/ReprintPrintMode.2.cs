/*
 * Two reprint choices: Bulk (0, the default) and Selected (1).
 */
namespace ZendeRix.VM.Sales;

public enum ReprintPrintMode
{
    Bulk,
    Selected
}
