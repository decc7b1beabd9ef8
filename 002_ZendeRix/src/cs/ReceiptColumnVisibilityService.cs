/*
 * Keeps the voucher report's column and filter choices per voucher type, each type in its own
 * indented JSON file under a relative settings folder. Load and Save build the same path from the
 * type string, so a choice saved for one type is read back only for that type.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Receipt report show; kept per PC.</summary>
public class ReceiptColumnVisibilitySettings
{
    public bool IsAccountVisible { get; set; } = true;
    public bool IsAgentVisible { get; set; } = true;
    public bool IsMethodVisible { get; set; } = true;
    public bool IsNarrationVisible { get; set; } = true;
    public bool IsRefVisible { get; set; } = true;
    public bool IsVoucherVisible { get; set; } = true;
}

public static class ReceiptColumnVisibilityService
{
    /// <summary>
    /// One file per voucher type (Receipt, Payment, Contra), relative to the current directory.
    /// </summary>
    private static string FilePath(string type) => $"settings/{(string.IsNullOrEmpty(type) ? "Receipt" : type)}ColumnVisibility.json";

    public static ReceiptColumnVisibilitySettings Load(string type)
    {
        try
        {
            // A null or empty type maps to the Receipt file. For example, "Payment" reads
            // settings/PaymentColumnVisibility.json, and a blank " " becomes part of the file name
            // as is.
            if (!File.Exists(FilePath(type)))
                return new ReceiptColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath(type));
            var settings = JsonConvert.DeserializeObject<ReceiptColumnVisibilitySettings>(json);
            return settings ?? new ReceiptColumnVisibilitySettings();
        }
        catch { }
        // Any read or parse error ends here and yields all-visible defaults.
        return new ReceiptColumnVisibilitySettings();
    }

    public static void Save(string type, ReceiptColumnVisibilitySettings settings)
    {
        try
        {
            // Makes the settings folder before writing; any failure is silently dropped.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath(type)))!);
            File.WriteAllText(FilePath(type), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
