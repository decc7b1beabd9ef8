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
    /// A relative path, so it resolves against the process's current directory.
    /// </summary>
    private const string FilePath = "settings/ReceiptColumnVisibility.json";

    public static ReceiptColumnVisibilitySettings Load()
    {
        try
        {
            // A missing file, bad JSON or a read error all give the defaults, with every column
            // visible.
            if (!File.Exists(FilePath))
                return new ReceiptColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<ReceiptColumnVisibilitySettings>(json);
            return settings ?? new ReceiptColumnVisibilitySettings();
        }
        catch { }
        return new ReceiptColumnVisibilitySettings();
    }

    public static void Save(ReceiptColumnVisibilitySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
