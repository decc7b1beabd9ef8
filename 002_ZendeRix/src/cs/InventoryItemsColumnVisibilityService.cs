/*
 * Stores the Purchase by items column choices as indented JSON in a file under the settings
 * folder. Load turns a missing, broken or null file into defaults where every column is visible.
 * Save creates the folder when needed and ignores any write error.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>Which columns of the Purchase by items report show; kept per PC.</summary>
public class InventoryItemsColumnVisibility
{
    public bool IsDetailsVisible { get; set; } = true;
    public bool IsItemVisible { get; set; } = true;
    public bool IsQtyVisible { get; set; } = true;
    public bool IsBuyingVisible { get; set; } = true;
    public bool IsSellingVisible { get; set; } = true;
}

public static class InventoryItemsColumnVisibilityService
{
    private const string FilePath = "settings/InventoryItemsColumnVisibility.json";

    public static InventoryItemsColumnVisibility Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new InventoryItemsColumnVisibility();

            var json = File.ReadAllText(FilePath);
            var settings = JsonConvert.DeserializeObject<InventoryItemsColumnVisibility>(json);
            // A file holding only JSON null deserializes to null, so the fallback is needed here;
            // properties left out of the file keep their initial value of true.
            return settings ?? new InventoryItemsColumnVisibility();
        }
        catch { }
        return new InventoryItemsColumnVisibility();
    }

    public static void Save(InventoryItemsColumnVisibility settings)
    {
        try
        {
            // GetFullPath is applied before taking the directory, so the relative path yields a
            // real folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
        catch { }
    }
}
