/*
 * Page code-behind that sets a new MarketPlaceVM, with showJobcards true, as DataContext before
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Sales;

namespace PelbeVan.Pages.More.MarketPlaces;

public partial class MarketPlaceJobcards : Page
{
    public MarketPlaceJobcards()
    {
        DataContext = new MarketPlaceVM(showJobcards: true);
        InitializeComponent();
    }
}
