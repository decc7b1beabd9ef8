using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.SalesModel;

public partial class SalesUiModel
{
    /// <summary>The add-customer-address dialog is open.</summary>
    [ObservableProperty] public partial bool ShowAddCustAddress { get; set; }
}
