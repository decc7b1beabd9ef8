using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// How a sales return is settled: cash can be paid back only up to what the referenced bill
    /// was paid and not yet refunded on earlier returns; the rest of the return stays on the
    /// customer's account (wallet).
    /// </summary>
    public static class PelbeVanReturnSettlement
    {
        /// <summary>The return names the bill it returns goods of.</summary>
        public static bool HasReferenceInvoice(InvoiceMainDatas invoice)
            => !string.IsNullOrWhiteSpace(invoice?.Orderx?.PrevInvno);

        /// <summary>
        /// The cash that may be paid back for a return of returnAmount: all of it without a
        /// referenced bill (or before its payments were read), else no more than the bill's paid
        /// amount less what earlier returns already refunded.
        /// </summary>
        public static double ResolveRefundAmount(InvoiceMainDatas invoice, double returnAmount)
        {
            double amount = Math.Abs(returnAmount);
            if (invoice == null || !HasReferenceInvoice(invoice) || !invoice.ReturnPrevPaidResolved)
                return amount;
            double refundable = Math.Max(0, invoice.txtTotalPaid - invoice.txtAlreadyRefundedAmt);
            int dp = PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2;
            return Math.Round(Math.Min(amount, refundable), dp, MidpointRounding.AwayFromZero);
        }

        /// <summary>The part of the return that cannot be paid back and must stay as wallet credit.</summary>
        public static double ResolveWalletRemainder(InvoiceMainDatas invoice, double returnAmount)
            => Math.Max(0, Math.Abs(returnAmount) - ResolveRefundAmount(invoice, returnAmount));
    }
}
