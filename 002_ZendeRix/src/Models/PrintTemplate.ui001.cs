using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class PrintTemplate
    {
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
