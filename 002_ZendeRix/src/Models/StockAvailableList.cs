using System;
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The available-stock rows held in memory (PelbevanPref._stockAvailable; `stock_available`
    /// per item, location, batch and variant) and the item time the stock summary is current up to
    /// (the newest `items`.`last_updated` counted).
    /// </summary>
    public class StockAvailableList
    {
        public ObservableCollection<StockAvailableModel> StockAvailable { get; } = new();

        /// <summary>The newest item change the stock summary includes.</summary>
        public int CurrentItemTime { get; private set; }

        public void AddStockAvailable(StockAvailableModel row)
        {
            if (row == null) return;
            StockAvailable.Add(row);
        }

        /// <summary>Moves CurrentItemTime up to <paramref name="itemTime"/>; an older time leaves it as it is.</summary>
        public void UpdateCurrentItemTimeBy(int itemTime)
        {
            CurrentItemTime = Math.Max(CurrentItemTime, itemTime);
        }
    }
}
