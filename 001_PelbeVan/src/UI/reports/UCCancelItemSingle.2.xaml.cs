/*
 * Code-behind for the single cancelled item control that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCCancelItemSingle
{
    public UCCancelItemSingle()
    {
        InitializeComponent();
    }
}
