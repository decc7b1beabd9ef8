/*
 * Code-behind that only builds the page's XAML content.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Stock;

public partial class PostProduction2 : Page
{
    public PostProduction2()
    {
        InitializeComponent();
    }
}
