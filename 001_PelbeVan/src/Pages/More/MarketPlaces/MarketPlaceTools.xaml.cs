/*
 * Page code-behind that sets a new MarketPlaceToolsVM as DataContext before building its XAML
 * content.
 */
using ZendeRix.VM.Sales;
using ZendeRix.VM.Tools;

namespace PelbeVan.Pages.More.MarketPlaces;

public partial class MarketPlaceTools : System.Windows.Controls.Page
{
    public MarketPlaceTools()
    {
        DataContext = new MarketPlaceToolsVM();
        InitializeComponent();
    }
}
