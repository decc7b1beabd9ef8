/*
 * Code-behind for a XAML user control whose constructor only loads markup.
 */
using System.Windows.Controls;

namespace PelbeVan.Restaurant.Order;

public partial class v1MajlisThumb : UserControl
{
    public v1MajlisThumb()
    {
        InitializeComponent();
    }
}
