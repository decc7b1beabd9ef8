using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A purchase bill of the supplier offered on the purchase return screen: ticking it limits the
    /// item search to that bill's lines.
    /// </summary>
    public partial class PurchaseDataModel : ObservableObject
    {
        [ObservableProperty] public partial string InvNo { get; set; } = "";
        [ObservableProperty] public partial string BillNo { get; set; } = "";
        [ObservableProperty] public partial DateTime Date { get; set; }
        [ObservableProperty] public partial bool IsSelected { get; set; }

        /// <summary>Called after the tick changes.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action? OnSelectionChanged { get; set; }

        partial void OnIsSelectedChanged(bool value) => OnSelectionChanged?.Invoke();
    }
}
