/*
 * Code-behind for a XAML user control; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace PelbeVan.Restaurant.Order;

public partial class v1HutThumb : UserControl
{
    public v1HutThumb()
    {
        InitializeComponent();
    }
}
