/*
 * Remembers which columns and filters of the invoice report are shown, as one JSON file per PC
 * under a relative settings folder. Load returns a settings object in every case: the stored
 * choices when the file parses, and all-visible defaults otherwise. Save writes the current
 * choices and creates the folder as needed. Failures on either side are silently dropped.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the InvoiceReport report show; kept per PC.</summary>
public class InvoiceReportColumnVisibilitySettings
{
    /// <summary>
    /// Every column and filter starts visible, which is also what a missing file or a property
    /// absent from the file gives.
    /// </summary>
    public bool IsAdvanceVisible { get; set; } = true;
    public bool IsAgentCommVisible { get; set; } = true;
    public bool IsAgentVisible { get; set; } = true;
    public bool IsBillerVisible { get; set; } = true;
    public bool IsCardVisible { get; set; } = true;
    public bool IsCashVisible { get; set; } = true;
    public bool IsCustomerVisible { get; set; } = true;
    public bool IsDiscountVisible { get; set; } = true;
    public bool IsDueVisible { get; set; } = true;
    public bool IsFilterBillModeVisible { get; set; } = true;
    public bool IsFilterBillerVisible { get; set; } = true;
    public bool IsFilterCostCentreVisible { get; set; } = true;
    public bool IsFilterCustomerVisible { get; set; } = true;
    public bool IsFilterFloorVisible { get; set; } = true;
    public bool IsFilterOrderTypeVisible { get; set; } = true;
    public bool IsFilterPaymentMethodVisible { get; set; } = true;
    public bool IsFilterSearchVisible { get; set; } = true;
    public bool IsFreightVisible { get; set; } = true;
    public bool IsGTotalVisible { get; set; } = true;
    public bool IsInvoiceDateVisible { get; set; } = true;
    public bool IsInvoiceNoVisible { get; set; } = true;
    public bool IsOrderDateVisible { get; set; } = true;
    public bool IsPaymentModeVisible { get; set; } = true;
    public bool IsRoundOffVisible { get; set; } = true;
    public bool IsSlNoVisible { get; set; } = true;
    public bool IsSubTotalVisible { get; set; } = true;
    public bool IsTaxAmountVisible { get; set; } = true;
    public bool IsTimeVisible { get; set; } = true;
    public bool IsUpiVisible { get; set; } = true;
    public bool IsWalletVisible { get; set; } = true;
}

public static class InvoiceReportColumnVisibilityService
{
    /// <summary>
    /// Resolved against the current working directory, so the file's location depends on where the
    /// app is started.
    /// </summary>
    private const string FilePath = "settings/InvoiceReportColumnVisibility.json";

    public static InvoiceReportColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new InvoiceReportColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<InvoiceReportColumnVisibilitySettings>(json);
            // A file containing just null yields a null object here, hence the fallback to
            // defaults.
            return settings ?? new InvoiceReportColumnVisibilitySettings();
        }
        catch { }
        // Reached after a read or parse error, such as malformed JSON, which resets every column
        // to visible.
        return new InvoiceReportColumnVisibilitySettings();
    }

    public static void Save(InvoiceReportColumnVisibilitySettings settings)
    {
        try
        {
            // The directory is created first, because WriteAllText cannot create missing folders;
            // the JSON is indented.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
