/*
 * Code-behind for the agent search card that only loads its markup.
 */
namespace PelbeVan.UI.reports;

public partial class UCAgentSearchCard
{
    public UCAgentSearchCard()
    {
        InitializeComponent();
    }
}
