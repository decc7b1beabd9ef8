/*
 * Code-behind for the ageing report grid that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCAgeingReportGrid
{
    public UCAgeingReportGrid()
    {
        InitializeComponent();
    }
}
