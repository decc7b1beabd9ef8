using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// One item line held in a van's stock location (see <see cref="PelbeVanVanStock.UnloadLinesAsync"/>).
    /// InVan is what the van holds; Unload is what the user chooses to send back, 0 until set.
    /// </summary>
    public partial class VanUnloadLine : ObservableObject
    {
        public VanUnloadLine(string itemId, string itemName, string batchNo, double inVan, double buyingPrice, double sellingPrice)
        {
            ItemId = itemId ?? "";
            ItemName = itemName ?? "";
            BatchNo = batchNo ?? "";
            InVan = inVan;
            BuyingPrice = buyingPrice;
            SellingPrice = sellingPrice;
        }

        public string ItemId { get; }
        public string ItemName { get; }
        public string BatchNo { get; }
        public double InVan { get; }
        public double BuyingPrice { get; }
        public double SellingPrice { get; }

        [ObservableProperty]
        public partial double Unload { get; set; }
    }
}
