/*
 * Keeps the DayBook report's five column flags as indented JSON in
 * settings/DayBookColumnVisibility.json under the current directory. Load gives all-true defaults
 * for a missing, null, unreadable or malformed file. Save writes over whatever was there. Neither
 * method lets an exception out.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the DayBook report show; kept per PC.</summary>
public class DayBookColumnVisibilitySettings
{
    /// <summary>
    /// Each flag starts true; JSON that omits a flag leaves it true.
    /// </summary>
    public bool IsCreditVisible { get; set; } = true;
    public bool IsDateVisible { get; set; } = true;
    public bool IsDebitVisible { get; set; } = true;
    public bool IsDescriptionVisible { get; set; } = true;
    public bool IsTypeVisible { get; set; } = true;
}

public static class DayBookColumnVisibilityService
{
    private const string FilePath = "settings/DayBookColumnVisibility.json";

    public static DayBookColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new DayBookColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<DayBookColumnVisibilitySettings>(json);
            return settings ?? new DayBookColumnVisibilitySettings();
        }
        catch { }
        return new DayBookColumnVisibilitySettings();
    }

    public static void Save(DayBookColumnVisibilitySettings settings)
    {
        try
        {
            // The folder is created when absent; any failure here or in the write skips the save
            // with no signal to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
