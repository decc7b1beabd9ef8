/*
 * Each method draws the next raw number for one voucher mode from ZendeRixHelper.GetInvoiceNo,
 * then hands it to ApplyInvoiceNoPrefixSuffix with the same mode, so the prefix and suffix come
 * from the series the number was drawn from.
 */
namespace ZendeRix.cs;

/// <summary>Generates PelbeVan's running numbers (journal voucher, account id, stock adjustment).</summary>
public sealed class DesktopNumberSource : IPelbeVanNumberSource
{
    public async Task<string> NextJournalNoAsync()
    {
        var n = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.journal, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.journal, n);
    }

    public async Task<string> NextAccountIdAsync()
    {
        // PelbeVanBooks.EnsureLedgerAsync uses this id when it creates a ledger that doesn't exist
        // yet.
        var n = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.AccNo, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.AccNo, n);
    }

    public async Task<string> NextStockAdjustNoAsync()
    {
        var n = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.stockadjust, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.stockadjust, n);
    }
}
