/*
 * Reads and writes the Costcenter report's column flags as indented JSON at
 * settings/CostcenterColumnVisibility.json, a path resolved against the current directory. Load
 * falls back to a fresh object with all flags on when the file is absent, holds null, or any read
 * or parse error occurs. Save makes the folder if needed and replaces the whole file. Callers
 * never see an exception from either method.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Costcenter report show; kept per PC.</summary>
public class CostcenterColumnVisibilitySettings
{
    /// <summary>
    /// All nine flags default to true, and a property missing from the stored file keeps its
    /// default, so a column shows unless it was saved as false.
    /// </summary>
    public bool IsAccountVisible { get; set; } = true;
    public bool IsBalanceVisible { get; set; } = true;
    public bool IsCostCentreVisible { get; set; } = true;
    public bool IsCreditVisible { get; set; } = true;
    public bool IsDateVisible { get; set; } = true;
    public bool IsDebitVisible { get; set; } = true;
    public bool IsDetailsVisible { get; set; } = true;
    public bool IsNarrationVisible { get; set; } = true;
    public bool IsReferenceVisible { get; set; } = true;
}

public static class CostcenterColumnVisibilityService
{
    private const string FilePath = "settings/CostcenterColumnVisibility.json";

    public static CostcenterColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new CostcenterColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<CostcenterColumnVisibilitySettings>(json);
            return settings ?? new CostcenterColumnVisibilitySettings();
        }
        catch { }
        return new CostcenterColumnVisibilitySettings();
    }

    public static void Save(CostcenterColumnVisibilitySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
