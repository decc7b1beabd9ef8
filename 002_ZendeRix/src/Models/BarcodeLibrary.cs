/*
 * Describes one barcode entry tied to an item, with flags marking its kind (main, child, variant,
 * unit of measure or batch) beside the matching detail object. Stock set on the entry is copied
 * into the item's stock details, so both report the same value.
 */
using ZendeRix.Constants;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.ItemsModel.more_details;

namespace ZendeRix.Models
{
    public class BarcodeLibrary : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsMain { get; set; }
        public ItemsMain Item { get; set; }
        public string UID { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;

        private double _variantStock = 0;
        public double VariantStock
        {
            get => _variantStock;
            set
            {
                // An equal value returns early, so no change events are raised.
                if (_variantStock == value) { return; }
                _variantStock = value;
                OnPropertyChanged();
                // Item must be assigned before a new stock value is set, because the setter writes
                // straight into its stock details. The Item event then tells listeners that the
                // item changed as well.
                Item.moredetails.StockDetails.Stock = value;
                OnPropertyChanged(nameof(Item));
            }
        }
        public bool IsChild { get; set; }
        public CodeAdv Child { get; set; }
        public bool IsVariant { get; set; }
        public ItemMoreVariant Variant { get; set; }
        public bool IsUOM { get; set; }
        public UoMValue UOM { get; set; }
        public bool IsBatch { get; set; }
        public BatchDetails Batch { get; set; }
        public ItemsType porc { get; set; } = ItemsType.Unknown;
    }
}
