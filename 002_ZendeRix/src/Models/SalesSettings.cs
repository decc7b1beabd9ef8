using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The billing screen's settings of this computer (PelbevanPref._runtime.salesSettings, edited in
    /// the Sale Settings window): how items are shown, the cart order, the UPI QR prompts, drafts and
    /// the scale barcode handling. Kept in SalesSettings.json in the settings folder.
    /// </summary>
    public partial class SalesSettings : ObservableObject
    {
        private const string FileName = "SalesSettings.json";

        // How the item picker shows items: one of the views below is on.
        [ObservableProperty]
        public partial bool IsCardView { get; set; } = true;

        [ObservableProperty]
        public partial bool IsGridView { get; set; }

        [ObservableProperty]
        public partial bool IsMinimalCardView { get; set; }

        [ObservableProperty]
        public partial bool IsCompactView { get; set; }

        /// <summary>The compact billing layout (customer card as a popup).</summary>
        [ObservableProperty]
        public partial bool MinimalDesign { get; set; }

        /// <summary>Re-reads the stock/price of the cart items every ItemsRecheckSec seconds.</summary>
        [ObservableProperty]
        public partial bool EnableItemsRecheck { get; set; }

        [ObservableProperty]
        public partial int ItemsRecheckSec { get; set; } = 30;

        /// <summary>Opens the table view first on a restaurant counter.</summary>
        [ObservableProperty]
        public partial bool DefaultShowTable { get; set; }

        // Whether the UPI QR is sent/shown: the last choice, and per document kind.
        [ObservableProperty]
        public partial bool sentUPIQr { get; set; }

        [ObservableProperty]
        public partial bool sentUPIQrSale { get; set; }

        [ObservableProperty]
        public partial bool sentUPIQrOrder { get; set; }

        [ObservableProperty]
        public partial bool sentUPIQrEstimate { get; set; }

        /// <summary>Reads item code, weight or price out of scale/GS1 barcodes.</summary>
        [ObservableProperty]
        public partial bool UIDExtractor { get; set; }

        /// <summary>Older Dahua scales: 13-digit labels starting with "22".</summary>
        [ObservableProperty]
        public partial bool DahuaOldScale { get; set; }

        /// <summary>Keeps the open bill as a draft while it is being made.</summary>
        [ObservableProperty]
        public partial bool InvoiceDraft { get; set; }

        /// <summary>Shows the item added last at the top of the cart.</summary>
        [ObservableProperty]
        public partial bool CartOrderLastToTop { get; set; }

        /// <summary>Adds the same item again as a new line instead of raising the quantity.</summary>
        [ObservableProperty]
        public partial bool UngroupItems { get; set; }

        /// <summary>A bill can't be saved without a customer.</summary>
        [ObservableProperty]
        public partial bool MandatoryCustomerSelect { get; set; }

        /// <summary>Sets the supply type (export, SEZ ...) from the customer by itself.</summary>
        [ObservableProperty]
        public partial bool AutoSupTyp { get; set; } = true;

        private static string FilePath() =>
            Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), FileName);

        /// <summary>Writes these settings to the settings folder.</summary>
        public async Task SaveSalesSettings()
        {
            string path = FilePath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>The saved settings of this computer; the defaults when none are saved or the file can't be read.</summary>
        public static async Task<SalesSettings> LoadSalesSettings()
        {
            try
            {
                string path = FilePath();
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<SalesSettings>(await File.ReadAllTextAsync(path)) ?? new SalesSettings();
            }
            catch (Exception)
            {
            }
            return new SalesSettings();
        }

        /// <summary>
        /// The item search keeps an item's main row next to its variant rows; off, a scan that
        /// finds variant rows shows those alone (cs/PelbeVanItemHelper.HideMainForVariantBatch).
        /// </summary>
        [ObservableProperty]
        public partial bool ShowMainWithVariant { get; set; }

        /// <summary>As <see cref="ShowMainWithVariant"/>, for batch rows.</summary>
        [ObservableProperty]
        public partial bool ShowMainWithBatch { get; set; }
    }
}
