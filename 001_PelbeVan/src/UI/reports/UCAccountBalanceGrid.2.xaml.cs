/*
 * Code-behind for the account balance grid that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCAccountBalanceGrid
{
    public UCAccountBalanceGrid()
    {
        InitializeComponent();
    }
}
