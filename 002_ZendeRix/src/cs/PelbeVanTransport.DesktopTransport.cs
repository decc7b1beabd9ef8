/*
 * Hands out the next number for each transport voucher kind. Three calls pass straight to one
 * desktop number source, which is held for the object's life. The other four read their counter
 * through GetInvoiceNo and then finish the raw number. Trip advances and driver settlements take
 * their payment and receipt numbers from here, and an empty number stops their voucher from being
 * written.
 */
using System.Threading.Tasks;

namespace ZendeRix.cs;

/// <summary>
/// Transport voucher numbers on the desktop: journal, account and stock-adjust
/// numbers come from the desktop number source; expense, cost-centre, payment
/// and receipt numbers come from their own counters.
/// </summary>
public sealed class DesktopTransportNumberSource : IPelbeVanTransportNumbers, IPelbeVanNumberSource
{
    private readonly DesktopNumberSource _inner = new();

    public Task<string> NextJournalNoAsync() => _inner.NextJournalNoAsync();
    public Task<string> NextAccountIdAsync() => _inner.NextAccountIdAsync();
    public Task<string> NextStockAdjustNoAsync() => _inner.NextStockAdjustNoAsync();

    public async Task<string> NextExpenseNoAsync()
    {
        var no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.expense, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.expense, no);
    }

    public async Task<string> NextCostCentreIdAsync()
    {
        var no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.costcentre, true);
        // Unlike the expense, payment and receipt numbers, the cost-centre id is finished with a
        // base code instead of the voucher prefix and suffix.
        return await PelbeVanBaseLanes.WithBaseCodeAsync(Constants.VoucherRefMode.costcentre, no);
    }

    public async Task<string> NextPaymentNoAsync()
    {
        var no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.payment, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.payment, no);
    }

    public async Task<string> NextReceiptNoAsync()
    {
        var no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.receipt, true);
        return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.receipt, no);
    }
}
