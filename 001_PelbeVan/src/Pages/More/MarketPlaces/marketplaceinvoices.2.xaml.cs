/*
 * Code-behind for the MarketPlaceInvoices page. It gives the page a fresh MarketPlaceVM as its
 * DataContext and then builds the XAML controls.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.Sales;
using MySql.Data.MySqlClient;
using PelbeVan.Class.Sales;
using PelbeVan.Pages.Sales;

namespace PelbeVan.Pages.More.MarketPlaces
{
    /// <summary>
    /// Interaction logic for MarketPlaceInvoices.xaml
    /// </summary>
    public partial class MarketPlaceInvoices : Page
    {
        public MarketPlaceInvoices()
        {
            // The view model is assigned before InitializeComponent, so XAML bindings find it as
            // soon as they are created.
            this.DataContext = new MarketPlaceVM();
            InitializeComponent();
        }
    }
}
