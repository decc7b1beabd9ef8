/*
 * Code-behind for MarketPlaceJobcards. The constructor just calls InitializeComponent to build the
 * page from its XAML and does nothing else.
 */
using System.Windows;
using System.Windows.Controls;

using PelbeVan.cs;
using PelbeVan.Class.Printer;
using PelbeVan.Class.Sales;

namespace PelbeVan.Pages.More.MarketPlaces
{
    /// <summary>
    /// Interaction logic for MarketPlaceJobcards.xaml
    /// </summary>
    public partial class MarketPlaceJobcards : Page
    {
        public MarketPlaceJobcards()
        {
            InitializeComponent();
        }
    }
}
