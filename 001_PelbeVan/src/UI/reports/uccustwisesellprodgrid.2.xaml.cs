using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCCustWiseSellProdGrid.xaml
/// </summary>
public partial class UCCustWiseSellProdGrid : UserControl
{
    /// <summary>
    /// Builds the visual tree from the XAML; the control holds no other state.
    /// </summary>
    public UCCustWiseSellProdGrid()
    {
        InitializeComponent();
    }
}
