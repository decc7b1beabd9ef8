/*
 * Code-behind for the account transaction grid that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCAccountTransactionGrid
{
    public UCAccountTransactionGrid()
    {
        InitializeComponent();
    }
}
