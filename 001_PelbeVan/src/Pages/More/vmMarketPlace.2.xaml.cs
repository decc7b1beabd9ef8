/*
 * Host page for the market place section. When it loads, it points its navMarket navigation
 * control at the invoices page.
 */
using System.Windows.Controls;
using Wpf.Ui.Controls;
using PelbeVan.Pages.More.MarketPlaces;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// Interaction logic for vmMarketPlace.xaml
    /// </summary>
    public partial class vmMarketPlace : Page
    {
        public vmMarketPlace()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on each Loaded event, so navigating back to this page returns navMarket to
        /// MarketPlaceInvoices.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            navMarket.Navigate(typeof(MarketPlaceInvoices));
        }
    }
}
