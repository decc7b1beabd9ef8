namespace ZendeRix.VM
{
    /// <summary>One item line of the bill behind an account statement line.</summary>
    public class AccStatementEntryItem
    {
        public string ItemName { get; set; } = "";
        public double ItemQty { get; set; }
        public double Rate { get; set; }
        public double GTotal { get; set; }

        /// <summary>The line's rate; worked out from its total when none is stored.</summary>
        public double EffectiveRate => Rate != 0 ? Rate : (ItemQty != 0 ? GTotal / ItemQty : 0);
    }
}
