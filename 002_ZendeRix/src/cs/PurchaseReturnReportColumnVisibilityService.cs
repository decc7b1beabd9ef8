/*
 * Loads and saves the Purchase Return report's column choices as one indented JSON file under a
 * settings folder relative to the current directory. Load and Save share only the file path. Load
 * falls back to all-visible defaults when the file is absent or unreadable.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns of the Purchase Return report show; kept per PC.</summary>
public class PurchaseReturnReportColumnVisibility
{
    public bool IsInvoiceDetailsVisible { get; set; } = true;
    public bool IsSupplierVisible { get; set; } = true;
    public bool IsNarrationVisible { get; set; } = true;
    public bool IsItemsQtyVisible { get; set; } = true;
    public bool IsAmountVisible { get; set; } = true;
}

public static class PurchaseReturnReportColumnVisibilityService
{
    private const string FilePath = "settings/PurchaseReturnReportColumnVisibility.json";

    public static PurchaseReturnReportColumnVisibility Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new PurchaseReturnReportColumnVisibility();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<PurchaseReturnReportColumnVisibility>(json);
            // A file holding the JSON literal null gives null here. A file that omits a property
            // keeps that property's true default.
            return settings ?? new PurchaseReturnReportColumnVisibility();
        }
        catch { }
        return new PurchaseReturnReportColumnVisibility();
    }

    public static void Save(PurchaseReturnReportColumnVisibility settings)
    {
        try
        {
            // Creates the settings folder first. Errors are swallowed, so the caller cannot tell
            // whether the choice was stored.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
