using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// An item's amount for one POS order type (more_details.OrderTypeAmounts): the order type's
    /// key as stored, its display name (shown only), and the amount per unit.
    /// </summary>
    public partial class ItemOrderTypeAmount : ObservableObject
    {
        [ObservableProperty] public partial string OrderType { get; set; } = "";
        [ObservableProperty] [property: Newtonsoft.Json.JsonIgnore] public partial string DisplayName { get; set; } = "";
        [ObservableProperty] public partial double Amount { get; set; }
    }
}
