namespace ZendeRix.Models
{
    public partial class StockAvailableModel
    {
        /// <summary>The stock available of the item (cs/PelbeVanItemHelper.GetItemsAvailable).</summary>
        public double Available { get; set; }
        /// <summary>The stock still free after the pending orders.</summary>
        public double FutreFree { get; set; }
        /// <summary>The item's reorder level the figures were taken with.</summary>
        public double ReOrder { get; set; }
    }
}
