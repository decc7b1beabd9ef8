using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>The agent's name and the unit buying price of a sales profit row (the margin report shows them).</summary>
    public partial class SalesProfitSingle
    {
        [ObservableProperty]
        private string _agentName = string.Empty;

        /// <summary>The buying cost of one unit sold (BuyingCost / Quantity; 0 without a quantity).</summary>
        public double BuyingPrice => Quantity == 0 ? 0 : BuyingCost / Quantity;
    }
}
