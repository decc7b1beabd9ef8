using System.Collections.ObjectModel;
using System.IO;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>The barcode label templates saved in the print folder ("Barcode*.json" and "*.prn").</summary>
        public class PrintBarcodeList
        {
            public ObservableCollection<PrintTemplate> Barcode { get; set; } = new();

            /// <summary>Refills Barcode from the print folder, in file-name order.</summary>
            public void LoadBarcodeFiles()
            {
                // Clearing first means a reload drops templates whose files were removed, and a
                // missing folder leaves the list empty.
                Barcode.Clear();
                string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Subfolders are not searched. The sort ignores case, so the .json and .prn files
                // interleave purely by name.
                var files = Directory.GetFiles(folder, "Barcode*.json", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(folder, "*.prn", SearchOption.TopDirectoryOnly))
                    .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    // The hh format is the 12-hour clock, paired with tt, and the local write time
                    // is shown.
                    Barcode.Add(new PrintTemplate
                    {
                        path = file,
                        fileName = Path.GetFileName(file),
                        modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                    });
                }
            }
        }
    }
}
