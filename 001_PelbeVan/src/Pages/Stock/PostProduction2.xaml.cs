using System.Windows.Controls;

namespace PelbeVan.Pages.Stock;

/// <summary>
/// Interaction logic for PostProduction2.xaml
/// </summary>
public partial class PostProduction2 : Page
{
    /// <summary>
    /// Only loads the XAML; no other logic here.
    /// </summary>
    public PostProduction2()
    {
        InitializeComponent();
    }
}
