/*
 * Stores which columns of the sales profit report show, as an indented JSON file that the next
 * Load reads back. Load returns the saved choice, or fresh defaults in which every column shows
 * except the buying price. Save writes the whole settings object and creates the settings folder
 * first; the two calls share only the file path.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns of the sales profit (margin) report show; kept per PC.</summary>
public class SalesProfitReportColumnVisibilitySettings
{
    public bool IsDateVisible { get; set; } = true;
    public bool IsInvoiceNoVisible { get; set; } = true;
    public bool IsQuantityVisible { get; set; } = true;
    /// <summary>
    /// This is the one column hidden by default. A saved file that lacks this property keeps it
    /// hidden, while the other columns stay shown.
    /// </summary>
    public bool IsBuyingPriceVisible { get; set; }
    public bool IsBuyingCostVisible { get; set; } = true;
    public bool IsMeasurementVisible { get; set; } = true;
    public bool IsTotalBuyingWithTaxVisible { get; set; } = true;
    public bool IsSellingTotalVisible { get; set; } = true;
    public bool IsTotalSellingWithTaxVisible { get; set; } = true;
    public bool IsProfitVisible { get; set; } = true;
    public bool IsNetProfitVisible { get; set; } = true;
    public bool IsGrossProfitVisible { get; set; } = true;
    public bool IsItemIdVisible { get; set; } = true;
    public bool IsItemNameVisible { get; set; } = true;
    public bool IsCustomerVisible { get; set; } = true;
    public bool IsAgentVisible { get; set; } = true;
    public bool IsDepartmentVisible { get; set; } = true;
}

public static class SalesProfitReportColumnVisibilityService
{
    /// <summary>A relative path, so it resolves against the process's current directory (as the other report column settings).</summary>
    private const string FilePath = "settings/SalesProfitReportColumnVisibility.json";

    /// <summary>The saved choice; the defaults when the file is missing or unreadable.</summary>
    public static SalesProfitReportColumnVisibilitySettings Load()
    {
        try
        {
            // When no file exists yet, Load returns the defaults, with buying price hidden.
            if (!File.Exists(FilePath))
                return new SalesProfitReportColumnVisibilitySettings();
            var settings = JsonConvert.DeserializeObject<SalesProfitReportColumnVisibilitySettings>(File.ReadAllText(FilePath));
            // A file holding the JSON literal null deserializes to null, hence the fallback.
            return settings ?? new SalesProfitReportColumnVisibilitySettings();
        }
        catch { }
        return new SalesProfitReportColumnVisibilitySettings();
    }

    public static void Save(SalesProfitReportColumnVisibilitySettings settings)
    {
        try
        {
            // GetFullPath makes the relative path absolute so that GetDirectoryName yields the
            // settings folder. CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
