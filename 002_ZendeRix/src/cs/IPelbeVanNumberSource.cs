/*
 * Supplies the next journal, account and stock adjustment numbers as strings, asynchronously.
 */
namespace ZendeRix.cs
{
    using System.Threading.Tasks;

    public interface IPelbeVanNumberSource
    {
        Task<string> NextJournalNoAsync();
        Task<string> NextAccountIdAsync();
        Task<string> NextStockAdjustNoAsync();
    }
}
