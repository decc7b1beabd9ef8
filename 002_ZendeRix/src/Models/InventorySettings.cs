using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Purchase entry settings (InvetoryModel._inventorySetting, saved as JSON): whether entered
    /// prices include tax, how the entry screen behaves, and how variant barcodes are made.
    /// </summary>
    public partial class InventorySettings : ObservableObject
    {
        /// <summary>Entered buying prices include tax.</summary>
        [ObservableProperty] public partial bool PurchaseIncl { get; set; }
        /// <summary>Entered selling prices include tax.</summary>
        [ObservableProperty] public partial bool SaleIncl { get; set; } = true;
        /// <summary>Entered wholesale prices include tax.</summary>
        [ObservableProperty] public partial bool Wholesalepricewtax { get; set; }
        /// <summary>New purchase lines are also offered for sale.</summary>
        [ObservableProperty] public partial bool IsSale { get; set; } = true;
        /// <summary>A newly added line goes to the top of the list.</summary>
        [ObservableProperty] public partial bool CartOrderLastToTop { get; set; }
        [ObservableProperty] public partial bool SalesEntryCollapsed { get; set; }
        /// <summary>The variant picker opens when an item with variants is chosen.</summary>
        [ObservableProperty] public partial bool ShowVariant { get; set; } = true;
        /// <summary>A scanned barcode adds its line at once.</summary>
        [ObservableProperty] public partial bool SingleScan { get; set; }
        /// <summary>Prefix and total length of generated variant barcodes (length below 7 counts as 7).</summary>
        [ObservableProperty] public partial string VariantBarcodePrefix { get; set; } = "";
        [ObservableProperty] public partial int VariantBarcodeTotalLength { get; set; } = 9;
    }
}
