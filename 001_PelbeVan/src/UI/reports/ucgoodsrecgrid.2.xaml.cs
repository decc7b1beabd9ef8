using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCGoodsRecGrid.xaml
/// </summary>
public partial class UCGoodsRecGrid : UserControl
{
    /// <summary>
    /// Loads the grid's XAML; nothing else is initialised in code.
    /// </summary>
    public UCGoodsRecGrid()
    {
        InitializeComponent();
    }
}
