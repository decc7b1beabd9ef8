using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One variant code of a multi-code line offered for ticking (ToggleVCodeCommand): ticked codes
/// are taken; a disabled code (already used) can't be ticked.
/// </summary>
public partial class SelectableVCodeItem : ObservableObject
{
    [ObservableProperty] public partial string VCode { get; set; } = "";
    [ObservableProperty] public partial bool IsChecked { get; set; }
    [ObservableProperty] public partial bool IsDisabled { get; set; }
}
