namespace ZendeRix.Constants
{
    /// <summary>Statement names of stock rows (cs/PelbeVanItemHelper item statement).</summary>
    public static class BillType
    {
        /// <summary>A stock reset row: the item's stock set back by a recount.</summary>
        public const string STK_RESET = "Stock Reset";
    }
}
