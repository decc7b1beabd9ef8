/*
 * Code-behind for MarketPlaceTools. Its constructor only calls InitializeComponent to create the
 * XAML-declared controls and sets up no state.
 */
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Pages.More.MarketPlaces;
using MySql.Data.MySqlClient;

namespace PelbeVan.Pages.More.MarketPlaces
{
    /// <summary>
    /// Interaction logic for MarketPlaceTools.xaml
    /// </summary>
    public partial class MarketPlaceTools : Page
    {
        public MarketPlaceTools()
        {
            InitializeComponent();
        }
    }
}
