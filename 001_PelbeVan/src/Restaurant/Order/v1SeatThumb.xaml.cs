/*
 * Code-behind for a XAML user control; the constructor just loads markup.
 */
using System.Windows.Controls;

namespace PelbeVan.Restaurant.Order;

public partial class v1SeatsThumb : UserControl
{
    public v1SeatsThumb()
    {
        InitializeComponent();
    }
}
