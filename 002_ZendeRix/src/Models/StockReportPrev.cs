using System.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Which columns the stock print report shows; all on by default.
    /// </summary>
    public class StockReportPrev : System.IDisposable
    {
        [DefaultValue(true)] public bool Tax { get; set; } = true;
        [DefaultValue(true)] public bool Cost { get; set; } = true;
        [DefaultValue(true)] public bool BuyingPrice { get; set; } = true;
        [DefaultValue(true)] public bool Supplier { get; set; } = true;

        /// <summary>
        /// Dispose frees nothing; it turns every column back on, so a using block ends with the
        /// defaults restored.
        /// </summary>
        public void Dispose()
        {
            Tax = Cost = BuyingPrice = Supplier = true;
        }
    }
}
