/*
 * A page whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Sales
{
    public partial class FastMovingItemsReport : Page
    {
        public FastMovingItemsReport() => InitializeComponent();
    }
}
