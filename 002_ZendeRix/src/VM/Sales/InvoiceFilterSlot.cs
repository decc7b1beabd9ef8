using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales;

/// <summary>
/// One filter of a report's filter panel. A pinned filter is also shown in the report's top bar;
/// the pins are saved per PC by the report.
/// </summary>
public partial class InvoiceFilterSlot : ObservableObject
{
    /// <summary>Stable key of the filter ("biller", "customer" ...), used in the saved pins.</summary>
    public string Key { get; set; } = "";

    public string Label { get; set; } = "";

    /// <summary>False for filters that live only in the panel.</summary>
    public bool CanPin { get; set; } = true;

    [ObservableProperty] private bool _isPinned;

    /// <summary>False while the filter does not apply to the list being shown.</summary>
    [ObservableProperty] private bool _isAvailable = true;
}
