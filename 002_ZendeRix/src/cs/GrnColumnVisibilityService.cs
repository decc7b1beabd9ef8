/*
 * Keeps the GRN report's column choices in a JSON file under a relative settings folder, so each
 * PC keeps its own. Load reads the file back and Save writes it. Neither one throws: a missing,
 * unreadable or null file gives a settings object with every column shown.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns of the goods receipt (GRN) report show; kept per PC.</summary>
public class GrnColumnVisibilitySettings
{
    public bool IsGrnDateVisible { get; set; } = true;
    public bool IsGrnSupplierVisible { get; set; } = true;
    public bool IsGrnQtyVisible { get; set; } = true;
    public bool IsGrnTotalPriceVisible { get; set; } = true;
    public bool IsGrnStatusVisible { get; set; } = true;
}

public static class GrnColumnVisibilityService
{
    /// <summary>
    /// A relative path, so it resolves against the process's current working directory at each
    /// call.
    /// </summary>
    private const string FilePath = "settings/GrnColumnVisibility.json";

    public static GrnColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new GrnColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<GrnColumnVisibilitySettings>(json);
            return settings ?? new GrnColumnVisibilitySettings();
        }
        catch { }
        return new GrnColumnVisibilitySettings();
    }

    public static void Save(GrnColumnVisibilitySettings settings)
    {
        try
        {
            // The settings folder is created first, because WriteAllText fails when the directory
            // is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
