using System.Collections.Generic;

namespace ZendeRix.Models
{
    /// <summary>
    /// A product found by barcode through the Scanbot lookup (ZendeRixHelper.RestGetScanBotBarcode),
    /// used by the item master to fill a new item.
    /// </summary>
    public class ScanBotBarcodeResult
    {
        public ScanBotProduct product { get; set; }
    }

    public class ScanBotProduct
    {
        public string name { get; set; } = "";
        public string brand { get; set; } = "";
        public string imageUrl { get; set; } = "";

        /// <summary>The category path, most general first.</summary>
        public List<string> categoryPath { get; set; } = new();

        /// <summary>Specification lines, each its label and value(s), e.g. ["Net weight", "500 g"] or ["Dimensions", "..."].</summary>
        public List<List<string>> specs { get; set; } = new();
    }
}
