/*
 * Code-behind for a user control that only loads its XAML markup.
 */
namespace PelbeVan.UI.Sales;

public partial class UC_TradingTopActionButtons
{
    public UC_TradingTopActionButtons()
    {
        InitializeComponent();
    }
}
