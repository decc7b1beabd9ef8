/*
 * Code-behind for a XAML user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace PelbeVan.Restaurant.Order;

public partial class v1TableThumb : UserControl
{
    public v1TableThumb()
    {
        InitializeComponent();
    }
}
