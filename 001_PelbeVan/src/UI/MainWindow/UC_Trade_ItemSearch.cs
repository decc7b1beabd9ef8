namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// The item entry as the older trading screen (ViewModel/SALES/Sale/mw_trading.xaml) names it:
    /// the same control as PelbeVan.UI.Sales.UC_Trade_ItemSearch.
    /// </summary>
    public class UC_Trade_ItemSearch : PelbeVan.UI.Sales.UC_Trade_ItemSearch
    {
    }
}
