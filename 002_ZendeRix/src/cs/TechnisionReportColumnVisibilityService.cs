/*
 * Persists which technician-report columns are shown, as indented JSON at a path relative to the
 * working directory. Load returns all-visible defaults when the file is missing, unreadable, or
 * deserializes to null, and properties absent from the JSON keep their true defaults. Save creates
 * the folder first; errors in either method are swallowed.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

public class TechnisionReportColumnVisibilitySettings
{
    public bool IsJobNoDateVisible { get; set; } = true;
    public bool IsInvoiceVisible { get; set; } = true;
    public bool IsCustomerVisible { get; set; } = true;
    public bool IsTechnicianVisible { get; set; } = true;
    public bool IsStatusVisible { get; set; } = true;
}

public static class TechnisionReportColumnVisibilityService
{
    private const string FilePath = "settings/TechnisionReportColumnVisibility.json";

    public static TechnisionReportColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new TechnisionReportColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<TechnisionReportColumnVisibilitySettings>(json);
            return settings ?? new TechnisionReportColumnVisibilitySettings();
        }
        catch { }
        return new TechnisionReportColumnVisibilitySettings();
    }

    public static void Save(TechnisionReportColumnVisibilitySettings settings)
    {
        try
        {
            // GetFullPath resolves the relative path against the current directory, so
            // GetDirectoryName gets a full path here.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
