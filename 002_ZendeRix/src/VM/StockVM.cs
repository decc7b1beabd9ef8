using ZendeRix.Models;

namespace ZendeRix.VM
{
    public class StockVM
    {
        private static LargeQueryModel _largeQuery = new();
        private static bool IsStockLoading = false;
        public static IEnumerable<LargeQueryModel.StockGrouped> _currentStock => _largeQuery.StockReport;
        public static async Task ReloadStock()
        {
            // Skips the call while a load is running, so overlapping reloads never start a second
            // query against the shared static model.
            if (IsStockLoading) { return; }
            IsStockLoading = true;
            await _largeQuery.LoadCurrentStock(null, null, null);
            IsStockLoading = false;
        }
    }
}
