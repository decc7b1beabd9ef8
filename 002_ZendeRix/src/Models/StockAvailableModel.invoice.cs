namespace ZendeRix.Models
{
    public partial class StockAvailableModel
    {
        /// <summary>
        /// The branch the stock row belongs to, compared with SettingsModel.order_id when a bill
        /// picks its location; "" for a row of this branch.
        /// </summary>
        public string mseq { get; set; } = string.Empty;
    }
}
