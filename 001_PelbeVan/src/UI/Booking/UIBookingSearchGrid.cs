/*
 * Search-result grid control whose code only loads its XAML layout.
 */
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIBookingSearchGrid.xaml
    /// </summary>
    public partial class UIBookingSearchGrid : UserControl
    {
        public UIBookingSearchGrid()
        {

            InitializeComponent();
        }
    }
}
