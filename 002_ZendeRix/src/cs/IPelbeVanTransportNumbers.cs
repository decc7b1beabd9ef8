/*
 * Adds asynchronous expense, cost centre, payment and receipt numbers to the base number source.
 */
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public interface IPelbeVanTransportNumbers : IPelbeVanNumberSource
    {
        Task<string> NextExpenseNoAsync();
        Task<string> NextCostCentreIdAsync();
        Task<string> NextPaymentNoAsync();
        Task<string> NextReceiptNoAsync();
    }
}
