using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>
/// Interaction logic for UCDayBookGrid.xaml
/// </summary>
public partial class UCDayBookGrid : UserControl
{
    /// <summary>
    /// InitializeComponent creates the controls declared in UCDayBookGrid.xaml before anything
    /// else.
    /// </summary>
    public UCDayBookGrid()
    {
        InitializeComponent();
    }
}
