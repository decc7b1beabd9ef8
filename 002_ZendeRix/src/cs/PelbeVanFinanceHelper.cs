using System;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static class PelbeVanFinanceHelper
    {
        /// <summary>
        /// Passes every argument unchanged, null dates included, to
        /// PelbeVanFinanceHelper2.GetAccountBalance.
        /// </summary>
        public static Task<double> GetAccountBalance( string AccId,string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
        {
            return PelbeVanFinanceHelper2.GetAccountBalance(AccId, Costcentre, fromDate, toDate);
        }
    }
}
