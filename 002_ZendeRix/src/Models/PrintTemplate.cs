using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>A print template file offered for choice: its path, the name shown, and when it was last changed.</summary>
    public partial class PrintTemplate
    {
        public string path { get; set; } = "";
        public string fileName { get; set; } = "";
        public string modified { get; set; } = "";

        public override string ToString() => fileName ?? "";

        /// <summary>
        /// The print slot this template file fills (a configured bill format or a fixed print
        /// path with the same file name); null when no slot uses it.
        /// </summary>
        [JsonIgnore]
        public PrintTemplateSlot? Slot
        {
            get
            {
                var file = PrintTemplateSlots.ToFileName(fileName);
                if (file.Length == 0) return null;
                return PrintTemplateSlots.Configured(SettingsModel._PelbevanSet)
                    .Concat(PrintTemplateSlots.Fixed)
                    .FirstOrDefault(s => string.Equals(s.FileName, file, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
