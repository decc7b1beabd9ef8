/*
 * Saves and restores which of the five Technision Report columns are shown, as an indented JSON
 * file at a path relative to the working directory. Load returns defaults with every column
 * visible when the file is missing, cannot be read or parsed, or deserializes to null. Properties
 * absent from the file also keep their true defaults, because Newtonsoft sets only the properties
 * that are present. Save creates the folder and overwrites the file, and ignores any error.
 */
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// Persists per-column visibility choices for the Technision Report
    /// to a JSON file so user preferences survive across sessions.
    /// </summary>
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
        /// <summary>
        /// A relative path resolves against the process's current working directory, not against
        /// the executable's folder.
        /// </summary>
        private const string FilePath = "settings/TechnisionReportColumnVisibility.json";

        public static TechnisionReportColumnVisibilitySettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new TechnisionReportColumnVisibilitySettings();
                }

                string json = File.ReadAllText(FilePath);
                var settings = JsonConvert.DeserializeObject<TechnisionReportColumnVisibilitySettings>(json);
                return settings ?? new TechnisionReportColumnVisibilitySettings();
            }
            catch
            {
                // swallow — return defaults
            }

            return new TechnisionReportColumnVisibilitySettings();
        }

        public static void Save(TechnisionReportColumnVisibilitySettings settings)
        {
            try
            {
                // The path is made full first, so the settings folder is found relative to the
                // working directory. CreateDirectory does nothing when the folder already exists.
                string directory = Path.GetDirectoryName(Path.GetFullPath(FilePath))!;
                Directory.CreateDirectory(directory);

                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // This replaces the whole file with the given settings, without merging them into
                // what was there before.
                File.WriteAllText(FilePath, json);
            }
            catch
            {
                // swallow — best-effort persistence
            }
        }
    }
}
