namespace ZendeRix.Models;

/// <summary>
/// Where a print goes: a printer installed on this PC (PrinterName), or a remote printer
/// configured on another device (IsRemote, PrinterConfigId); BillFormat is the template to use
/// ("" for the document's own). A printer name converts to a local target.
/// </summary>
public class PrintTargetModel
{
    public string PrinterName { get; set; } = "";
    /// <summary>The target is a print-server printer (true) or a local one (false); null = decide from the printer name.</summary>
    public bool? IsRemote { get; set; }
    public int? PrinterConfigId { get; set; }
    public string BillFormat { get; set; } = "";

    public static implicit operator PrintTargetModel(string printerName) => new() { PrinterName = printerName ?? "" };

    public override string ToString() => IsRemote == true ? $"remote:{PrinterConfigId}" : PrinterName;
}
