using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// One product of the Galnorio item-sync screen: either pulled from Galnorio (FromGalnorio) or
    /// a local item that is not on Galnorio yet, with its link to the PelbeVan item.
    /// </summary>
    public partial class GalnorioSyncProductRow : ObservableObject
    {
        /// <summary>The sync screen the row belongs to.</summary>
        public GalnorioItemSyncVM Parent { get; set; }

        /// <summary>True for rows pulled from Galnorio; false for local items not on Galnorio.</summary>
        public bool FromGalnorio { get; set; }

        /// <summary>Galnorio product id; empty for local rows.</summary>
        public string GalnorioId { get; set; } = "";

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public decimal Price { get; set; }
        public decimal Mrp { get; set; }
        public decimal TaxPercent { get; set; }
        public double Stock { get; set; }
        public bool AllowOutOfStockSale { get; set; }

        /// <summary>The PelbeVan product id Galnorio stores for the product.</summary>
        public string PelbevanProductId { get; set; } = "";

        public string CategoryName { get; set; } = "";
        public string MainCategoryName { get; set; } = "";
        public string SubCategoryName { get; set; } = "";

        /// <summary>The non-empty category levels joined, e.g. "Food › Snacks".</summary>
        public string CategoryPath { get; set; } = "";

        public int VariantCount { get; set; }

        /// <summary>The variants as one line, e.g. "Size/Large ₹120.00 · Size/Small ₹80.00".</summary>
        public string VariantSummary { get; set; } = "";

        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private bool _isLinked;
        [ObservableProperty] private string _pelbeVanItemUid = "";
        [ObservableProperty] private string _pelbeVanItemName = "";

        /// <summary>Only local rows can be selected for a push.</summary>
        [ObservableProperty] private bool _isSelected;

        /// <summary>Set while the row's active/hidden toggle is being sent.</summary>
        [ObservableProperty] private bool _activeBusy;

        /// <summary>The link editor (item picker) is open on the row.</summary>
        [ObservableProperty] private bool _isEditingLink;

        /// <summary>The PelbeVan item chosen in the link editor; cleared after linking.</summary>
        [ObservableProperty] private ItemsMain? _pickedPelbeVanItem;
    }
}
