/*
 * Code-behind for the account group statement grid that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCAccGroupStatementGrid
{
    public UCAccGroupStatementGrid()
    {
        InitializeComponent();
    }
}
