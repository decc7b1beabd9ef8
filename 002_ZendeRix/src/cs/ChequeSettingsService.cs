/*
 * Stores which columns of the cheque list are shown, as a settings object that is read from and
 * written to one JSON file. Load returns every column shown when the file is missing or cannot be
 * read, and Save writes the object as indented JSON, creating the folder first.
 */
using Newtonsoft.Json;
using System.IO;

namespace ZendeRix.cs
{
    #region ChequeColumnVisibilitySettings

    public class ChequeColumnVisibilitySettings
    {
        public bool IsDateVisible { get; set; } = true;
        public bool IsIdRefVisible { get; set; } = true;
        public bool IsPayeeVisible { get; set; } = true;
        public bool IsBankVisible { get; set; } = true;
        public bool IsAmountVisible { get; set; } = true;
        public bool IsNarrationVisible { get; set; } = true;
        public bool IsStatusVisible { get; set; } = true;
    }

    #endregion

    #region ChequeColumnVisibilityService

    /// Loads / saves per-machine cheque column visibility. Stored under the
    /// relative settings folder.
    public static class ChequeColumnVisibilityService
    {
        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// </summary>
        private const string FilePath = "settings/ChequeColumnVisibility.json";

        public static ChequeColumnVisibilitySettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new ChequeColumnVisibilitySettings();
                string json = File.ReadAllText(FilePath);
                // Properties missing from the file keep their default of true.
                var r = JsonConvert.DeserializeObject<ChequeColumnVisibilitySettings>(json);
                return r ?? new ChequeColumnVisibilitySettings();
            }
            catch
            {
                return new ChequeColumnVisibilitySettings();
            }
        }

        public static void Save(ChequeColumnVisibilitySettings settings)
        {
            try
            {
                // Creates the settings folder if it is missing; any error while creating it or
                // writing is ignored, so a failed save is silent.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch
            {
            }
        }
    }

    #endregion
}
