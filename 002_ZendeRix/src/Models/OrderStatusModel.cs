using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A WooCommerce order status the shop adds to its list (saved as a 'woo orderStatus' row of
    /// pelbevan_pref by 001 Woo/OrderStatus).
    /// </summary>
    public partial class OrderStatusModel : ObservableObject
    {
        [ObservableProperty] public partial string WooorderStatus { get; set; } = "";
    }
}
