using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>The dialogs and busy state of the sales screen that its windows open and close.</summary>
public partial class SalesUiModel
{
    /// <summary>The item list is being read for the screen.</summary>
    [ObservableProperty] public partial bool IsItemLoading { get; set; }

    /// <summary>The customer search dialog is open.</summary>
    [ObservableProperty] public partial bool ShowCustDialog { get; set; }

    /// <summary>The line edit dialog is open.</summary>
    [ObservableProperty] public partial bool dialogEdit { get; set; }

    /// <summary>The more-options dialog is open.</summary>
    [ObservableProperty] public partial bool dialogMoreOptions { get; set; }

    /// <summary>The invoice search dialog is open.</summary>
    [ObservableProperty] public partial bool dialogSearchInvoice { get; set; }

    /// <summary>The item search dialog is open.</summary>
    [ObservableProperty] public partial bool dialogSearchItem { get; set; }
}
