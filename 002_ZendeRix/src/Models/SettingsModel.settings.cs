using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>
        /// The languages the program's screens can switch to: English (the built-in texts) and
        /// each culture whose translated texts (a ZendeRix.resources.dll in the culture's folder)
        /// ship with the program. Read once, on first use.
        /// </summary>
        public static List<LanguagesModel> TranslateLanguages => _translateLanguages ??= LoadTranslateLanguages();
        static List<LanguagesModel>? _translateLanguages;

        static List<LanguagesModel> LoadTranslateLanguages()
        {
            var list = new List<LanguagesModel> { new LanguagesModel { Name = "English", Code = "en" } };
            try
            {
                string baseDir = AppContext.BaseDirectory;
                foreach (var dir in Directory.GetDirectories(baseDir))
                {
                    string code = Path.GetFileName(dir);
                    if (!File.Exists(Path.Combine(dir, "ZendeRix.resources.dll"))) continue;
                    CultureInfo culture;
                    try { culture = CultureInfo.GetCultureInfo(code); }
                    catch (CultureNotFoundException) { continue; }
                    if (list.Any(x => string.Equals(x.Code, culture.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new LanguagesModel { Name = culture.NativeName, Code = culture.Name });
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return list;
        }

        /// <summary>The print designs (JSON templates in the print folder) that can be used as a certificate template.</summary>
        public class PrintCertTemp
        {
            public ObservableCollection<PrintCertTemplate> CertTemplates { get; set; } = new();

            /// <summary>Refills CertTemplates from the print folder, in file-name order.</summary>
            public void LoadTemplateFiles()
            {
                CertTemplates.Clear();
                string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (var file in Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                             .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                {
                    CertTemplates.Add(new PrintCertTemplate
                    {
                        path = file,
                        fileName = Path.GetFileName(file),
                        modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                    });
                }
            }
        }

        /// <summary>One certificate template file: its path, the name shown, and when it was last changed.</summary>
        public class PrintCertTemplate
        {
            public string path { get; set; } = "";
            public string fileName { get; set; } = "";
            public string modified { get; set; } = "";

            public override string ToString() => fileName ?? "";
        }
    }

    /// <summary>A language the screens can be shown in: its name as shown and its culture code ("en", "ar" ...).</summary>
    public class LanguagesModel
    {
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";

        public override string ToString() => Name;
    }
}
