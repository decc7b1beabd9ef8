using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCDisabledItemCard.xaml
/// </summary>
public partial class UCDisabledItemCard : UserControl
{
    /// <summary>
    /// Loads the card's XAML; any code added here belongs after this call.
    /// </summary>
    public UCDisabledItemCard()
    {
        InitializeComponent();
    }
}
