using System.Windows.Controls;

namespace PelbeVan.Pages.Hrm;

/// <summary>vmUserPrivillage.xaml logique d'interaction</summary>
public partial class vmUserPrivillage : Page
{
    /// <summary>
    /// Only loads the XAML; no handlers are wired for its controls here.
    /// </summary>
    public vmUserPrivillage()
    {
        InitializeComponent();
    }
}
