/*
 * Persists the Expense report's column flags as indented JSON in
 * settings/ExpenseColumnVisibility.json, relative to the current directory. Load returns a new
 * all-true object when the file is missing, contains null, or fails to read or parse. Save ensures
 * the folder exists and overwrites the file. Errors in either method are swallowed.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Expense report show; kept per PC.</summary>
public class ExpenseColumnVisibilitySettings
{
    /// <summary>
    /// Flags default to true and keep that value when absent from the file, so columns show unless
    /// saved as hidden.
    /// </summary>
    public bool IsAccountVisible { get; set; } = true;
    public bool IsAgentVisible { get; set; } = true;
    public bool IsCostCenterVisible { get; set; } = true;
    public bool IsDescriptionVisible { get; set; } = true;
    public bool IsPayeeVisible { get; set; } = true;
    public bool IsReferenceVisible { get; set; } = true;
}

public static class ExpenseColumnVisibilityService
{
    private const string FilePath = "settings/ExpenseColumnVisibility.json";

    public static ExpenseColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new ExpenseColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<ExpenseColumnVisibilitySettings>(json);
            return settings ?? new ExpenseColumnVisibilitySettings();
        }
        catch { }
        return new ExpenseColumnVisibilitySettings();
    }

    public static void Save(ExpenseColumnVisibilitySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // The caller cannot tell whether this write succeeded.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
