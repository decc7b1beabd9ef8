using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// One item to load on the van for a route day: what the day's orders need, what the van
    /// already holds, and the quantity to load (starts at the shortfall; the user may change it).
    /// </summary>
    public partial class RouteLoadLine : ObservableObject
    {
        public string ItemId { get; init; } = "";
        public string ItemName { get; init; } = "";
        public double Needed { get; init; }
        public double InVan { get; init; }
        public double BuyingPrice { get; init; }
        public double SellingPrice { get; init; }
        [ObservableProperty] public partial double Load { get; set; }
    }
}
