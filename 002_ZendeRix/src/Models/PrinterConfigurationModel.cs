using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A `printer_configuration` row: a named print-server printer (the PC that prints, ServerHost,
    /// and the printer's name there).
    /// </summary>
    public partial class PrinterConfigurationModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string Name { get; set; } = "";
        [ObservableProperty] public partial string ServerHost { get; set; } = "";
        [ObservableProperty] public partial string LocalPrinterName { get; set; } = "";
        [ObservableProperty] public partial bool Active { get; set; }
    }
}
