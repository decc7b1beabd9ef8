/*
 * Stores the Complaint report's visibility flags as indented JSON in
 * settings/ComplaintColumnVisibility.json, which is resolved against the process's current
 * directory. Load returns a new object with every flag on when the file is missing, holds JSON
 * null, or cannot be read or parsed. Save creates the folder and overwrites the file. Both methods
 * swallow every exception, so a failed save only shows as the old values on the next Load.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Complaint report show; kept per PC.</summary>
public class ComplaintColumnVisibilitySettings
{
    /// <summary>
    /// Every flag starts true, so a flag left out of the stored JSON keeps that default and its
    /// column shows.
    /// </summary>
    public bool IsCustomerVisible { get; set; } = true;
    public bool IsDateVisible { get; set; } = true;
    public bool IsDetailsVisible { get; set; } = true;
    public bool IsIdVisible { get; set; } = true;
    public bool IsRemDateVisible { get; set; } = true;
    public bool IsShopVisible { get; set; } = true;
    public bool IsStaffVisible { get; set; } = true;
    public bool IsStatusVisible { get; set; } = true;
}

public static class ComplaintColumnVisibilityService
{
    private const string FilePath = "settings/ComplaintColumnVisibility.json";

    public static ComplaintColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new ComplaintColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<ComplaintColumnVisibilitySettings>(json);
            return settings ?? new ComplaintColumnVisibilitySettings();
        }
        catch { }
        return new ComplaintColumnVisibilitySettings();
    }

    public static void Save(ComplaintColumnVisibilitySettings settings)
    {
        try
        {
            // Saving null writes the text null, which Load turns back into defaults.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
