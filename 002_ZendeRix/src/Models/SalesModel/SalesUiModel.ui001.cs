using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>Panels of the sales screen that the 001 bill-line and payment controls open and close.</summary>
public partial class SalesUiModel
{
    /// <summary>The more-details panel of the current line is shown (the item search is hidden meanwhile).</summary>
    [ObservableProperty] public partial bool ShowItemMoreDetails { get; set; }

    /// <summary>The booking list of the package grid is shown.</summary>
    [ObservableProperty] public partial bool ShowBookingList { get; set; }

    /// <summary>The estimate save/payment panel is shown.</summary>
    [ObservableProperty] public partial bool ShowEstimatePayment { get; set; }

    /// <summary>The sales-order payment panel (advance, reminder date) is shown.</summary>
    [ObservableProperty] public partial bool ShowOrderPayment { get; set; }
}
