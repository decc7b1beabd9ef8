/*
 * Persists the journal report's column and filter choices to a JSON file under a relative settings
 * folder. Load falls back to all-visible settings when the file is missing, unreadable or null.
 * Save creates the folder and writes the file, and both ignore errors.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Journal report show; kept per PC.</summary>
public class JournalColumnVisibilitySettings
{
    public bool IsCreditVisible { get; set; } = true;
    public bool IsDateVisible { get; set; } = true;
    public bool IsDebitVisible { get; set; } = true;
    public bool IsJvNoVisible { get; set; } = true;
    public bool IsMemoVisible { get; set; } = true;
    public bool IsNarrationVisible { get; set; } = true;
}

public static class JournalColumnVisibilityService
{
    private const string FilePath = "settings/JournalColumnVisibility.json";

    public static JournalColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new JournalColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            // Properties missing from the JSON keep their default of true, and a file that holds
            // only null returns null, which is replaced below.
            var settings = JsonConvert.DeserializeObject<JournalColumnVisibilitySettings>(json);
            return settings ?? new JournalColumnVisibilitySettings();
        }
        catch { }
        return new JournalColumnVisibilitySettings();
    }

    public static void Save(JournalColumnVisibilitySettings settings)
    {
        try
        {
            // The folder may not exist on first save, and WriteAllText would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
