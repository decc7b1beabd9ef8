/*
 * Stores which LPO report columns are shown as indented JSON in settings/LpoColumnVisibility.json,
 * a path resolved against the process's current directory. Load returns the all-visible defaults
 * when the file is missing or unreadable, or when its JSON is null. Save creates the folder first
 * and drops any write error silently, so callers never learn that a save failed.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns of the purchase order (LPO) report show; kept per PC.</summary>
public class LpoColumnVisibilitySettings
{
    public bool IsOrderIdVisible { get; set; } = true;
    public bool IsSupplierVisible { get; set; } = true;
    public bool IsQtyVisible { get; set; } = true;
    public bool IsTspVisible { get; set; } = true;
    public bool IsTaxVisible { get; set; } = true;
    public bool IsAmountVisible { get; set; } = true;
}

public static class LpoColumnVisibilityService
{
    private const string FilePath = "settings/LpoColumnVisibility.json";

    public static LpoColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new LpoColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<LpoColumnVisibilitySettings>(json);
            return settings ?? new LpoColumnVisibilitySettings();
        }
        catch { }
        return new LpoColumnVisibilitySettings();
    }

    public static void Save(LpoColumnVisibilitySettings settings)
    {
        try
        {
            // The folder is resolved against the current directory, the same base the relative
            // FilePath uses on write, so it exists before WriteAllText runs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
