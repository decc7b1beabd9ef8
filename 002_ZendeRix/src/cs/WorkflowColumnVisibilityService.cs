/*
 * Stores the Workflow report's column flags as indented JSON in a file under a relative settings
 * folder. Load falls back to all-visible defaults when the file is missing, unreadable or holds
 * null, and Save creates the folder before writing; both methods ignore any exception.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns and filters of the Workflow report show; kept per PC.</summary>
public class WorkflowColumnVisibilitySettings
{
    public bool IsCustomerVisible { get; set; } = true;
    public bool IsDateStatusVisible { get; set; } = true;
    public bool IsDeadlineVisible { get; set; } = true;
    public bool IsIdVisible { get; set; } = true;
    public bool IsModeVisible { get; set; } = true;
    public bool IsReferenceVisible { get; set; } = true;
    public bool IsShopVisible { get; set; } = true;
    public bool IsStaffVisible { get; set; } = true;
}

public static class WorkflowColumnVisibilityService
{
    /// <summary>
    /// Relative, so it resolves against the process's current directory.
    /// </summary>
    private const string FilePath = "settings/WorkflowColumnVisibility.json";

    public static WorkflowColumnVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new WorkflowColumnVisibilitySettings();

            var json = File.ReadAllText(FilePath);
            // Properties absent from the JSON keep their true initializers, so older files still
            // show newer columns.
            var settings = JsonConvert.DeserializeObject<WorkflowColumnVisibilitySettings>(json);
            return settings ?? new WorkflowColumnVisibilitySettings();
        }
        catch { }
        return new WorkflowColumnVisibilitySettings();
    }

    public static void Save(WorkflowColumnVisibilitySettings settings)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
