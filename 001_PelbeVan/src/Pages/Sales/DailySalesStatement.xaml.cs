/*
 * A page whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Sales
{
    public partial class DailySalesStatement : Page
    {
        public DailySalesStatement() => InitializeComponent();
    }
}
