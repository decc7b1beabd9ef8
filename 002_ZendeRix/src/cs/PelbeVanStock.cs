using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Stock questions of the item search (cs/PelbeVanItemHelper.GetItem): whether stock is taken
    /// from one store location, and the quantity of a batch from the stock held in memory.
    /// </summary>
    public static class PelbeVanStock
    {
        /// <summary>This outlet pins every item to its own location (a branch with its own main location).</summary>
        public static bool ISStoreGlobal() => PelbeVanBranchScope.ForcesItemLocation;

        /// <summary>Billing takes every line from the one configured item location.</summary>
        public static bool ISStoreStock()
            => SettingsModel._PelbevanSet.UseSameItemLocation && !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ItemLocationId);

        /// <summary>
        /// Stock on hand (in - out) of a batch over the loaded items' stock rows; with
        /// <paramref name="locationId"/> only the rows of that location ("5" and "LC_5" are the
        /// same location). A blank batch id gives 0.
        /// </summary>
        public static double ReturnBatchQty(string batchId, string locationId = "")
        {
            if (string.IsNullOrWhiteSpace(batchId) || ItemsModel._itemList == null) return 0;
            bool byLocation = !string.IsNullOrWhiteSpace(locationId);
            string loc = PelbeVanItemHelper.NormalizeStockLocationId(locationId);

            return ItemsModel._itemList.ItemList
                .Where(i => i != null)
                .SelectMany(i => i.TempStockAvailable)
                .Where(s => string.Equals(s.Batch_id, batchId, StringComparison.OrdinalIgnoreCase)
                            && (!byLocation || PelbeVanItemHelper.NormalizeStockLocationId(s.Loc_id) == loc))
                .Sum(s => s.StockActual);
        }
    }
}
