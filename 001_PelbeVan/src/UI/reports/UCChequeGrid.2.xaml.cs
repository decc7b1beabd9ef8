/*
 * Code-behind for the cheque grid that only loads its XAML markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCChequeGrid
{
    public UCChequeGrid()
    {
        InitializeComponent();
    }
}
