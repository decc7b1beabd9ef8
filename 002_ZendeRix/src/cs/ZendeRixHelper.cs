/*
 * Stores which columns of a cheque list are visible, as an indented JSON file. Load returns the
 * saved values, or a new object with every column visible if the file is missing, unreadable or
 * deserializes to null. Save creates the folder and overwrites the file, and silently ignores any
 * IO or serialization error.
 */
using System.IO;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    public class ChequeColumnVisibilitySettings
    {
        /// <summary>
        /// Every flag defaults to true, so properties missing from the JSON stay visible after
        /// Load.
        /// </summary>
        public bool IsDateVisible { get; set; } = true;
        public bool IsIdRefVisible { get; set; } = true;
        public bool IsPayeeVisible { get; set; } = true;
        public bool IsBankVisible { get; set; } = true;
        public bool IsAmountVisible { get; set; } = true;
        public bool IsNarrationVisible { get; set; } = true;
        public bool IsStatusVisible { get; set; } = true;
    }

    public static class ChequeColumnVisibilityService
    {
        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory, which
        /// GetFullPath in Save also uses.
        /// </summary>
        private const string FilePath = "settings/ChequeColumnVisibility.json";

        public static ChequeColumnVisibilitySettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    var settings = JsonConvert.DeserializeObject<ChequeColumnVisibilitySettings>(json);
                    if (settings != null) return settings;
                }
            }
            catch { }

            return new ChequeColumnVisibilitySettings();
        }

        public static void Save(ChequeColumnVisibilitySettings settings)
        {
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                Directory.CreateDirectory(folder);
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
