using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCCustBalanceGrid.xaml
/// </summary>
public partial class UCCustBalanceGrid : UserControl
{
    /// <summary>
    /// Loads the markup-defined controls; keep this call first in the constructor.
    /// </summary>
    public UCCustBalanceGrid()
    {
        InitializeComponent();
    }
}
