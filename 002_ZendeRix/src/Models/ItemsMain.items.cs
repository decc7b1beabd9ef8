using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            private List<StockAvailableModel>? _tempStockAvailable;

            /// <summary>
            /// The item's stock rows per location, batch and variant held in memory (the
            /// `stock_available` rows of this item as the stock reload reads them).
            /// </summary>
            [JsonIgnore]
            public List<StockAvailableModel> TempStockAvailable
            {
                get => _tempStockAvailable ??= new List<StockAvailableModel>();
                set { _tempStockAvailable = value; InvalidateTempStockCache(); }
            }

            /// <summary>Adds one stock row to <see cref="TempStockAvailable"/>.</summary>
            public void AddTempStockAvailable(StockAvailableModel row)
            {
                if (row == null) return;
                TempStockAvailable.Add(row);
                InvalidateTempStockCache();
            }

            /// <summary>Tells the views that the stock totals below changed.</summary>
            public void InvalidateTempStockCache()
            {
                OnPropertyChanged(nameof(TempStockAvailableStockIn));
                OnPropertyChanged(nameof(TempStockAvailableStockOut));
                OnPropertyChanged(nameof(TempStockAvailableStock));
                OnPropertyChanged(nameof(TempStockAvailableStockInHold));
                OnPropertyChanged(nameof(TempStockAvailableStockOutHold));
                OnPropertyChanged(nameof(TempStockForecast));
            }

            /// <summary>Stock in over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockIn => _tempStockAvailable?.Sum(x => x.Stock_in) ?? 0;
            /// <summary>Stock out over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockOut => _tempStockAvailable?.Sum(x => x.Stock_out) ?? 0;
            /// <summary>Stock on hand (in - out) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStock => _tempStockAvailable?.Sum(x => x.StockActual) ?? 0;
            /// <summary>Pending stock in (held documents) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockInHold => _tempStockAvailable?.Sum(x => x.Stock_in_hold) ?? 0;
            /// <summary>Pending stock out (held documents) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockOutHold => _tempStockAvailable?.Sum(x => x.Stock_out_hold) ?? 0;
            /// <summary>Stock on hand plus pending in minus pending out over all the item's rows.</summary>
            [JsonIgnore] public double TempStockForecast => _tempStockAvailable?.Sum(x => x.Stock_ForeCast) ?? 0;

            /// <summary>
            /// The item is weighed at a scale: it carries a PLU code, the number the scale prints
            /// on its labels.
            /// </summary>
            [JsonIgnore] public bool itemScaleItem => !string.IsNullOrWhiteSpace(plu);

            /// <summary>
            /// The batch this copy of the item stands for (an entry picked or scanned by batch);
            /// empty for the item itself.
            /// </summary>
            [JsonIgnore] public string BatchId => moredetails?.isBatch == true ? moredetails.Batch?.BatchNo ?? "" : "";
        }
    }
}
