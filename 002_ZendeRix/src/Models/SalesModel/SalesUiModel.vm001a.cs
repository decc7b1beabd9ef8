using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.SalesModel;

public partial class SalesUiModel
{
    /// <summary>The held bills list of the trading screen is shown.</summary>
    [ObservableProperty] public partial bool ShowHoldInvoices { get; set; }
}
