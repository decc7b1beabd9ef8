using System.Collections.Generic;
using ZendeRix.VM.Stock;

namespace PelbeVan.cs
{
    /// <summary>Fixed choice lists the views bind to through x:Static.</summary>
    public static class Static
    {
        /// <summary>The dead-stock report's idle-status filter (Key = the view-model's status text, Value = shown).</summary>
        public static List<KeyValuePair<string, string>> enumIdleStatus { get; } = new()
        {
            new(DeadStockVM.AllText, DeadStockVM.AllText),
            new(DeadStockVM.NeverSoldText, DeadStockVM.NeverSoldText),
            new(DeadStockVM.IdleText, DeadStockVM.IdleText),
        };
    }
}
