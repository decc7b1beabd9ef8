using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for GalnorioItemSync.xaml
/// </summary>
public partial class GalnorioItemSync : Page
{
    /// <summary>
    /// Builds only the XAML tree; no state or handlers are set here.
    /// </summary>
    public GalnorioItemSync()
    {
        InitializeComponent();
    }
}
