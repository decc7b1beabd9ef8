using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCCustAdvReportGrid.xaml
/// </summary>
public partial class UCCustAdvReportGrid : UserControl
{
    /// <summary>
    /// Loads the controls declared in the XAML; keep this call first.
    /// </summary>
    public UCCustAdvReportGrid()
    {
        InitializeComponent();
    }
}
