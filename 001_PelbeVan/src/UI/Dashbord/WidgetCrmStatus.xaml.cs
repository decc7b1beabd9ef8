/*
 * Dashboard widget showing open, hot, follow-up-due and won CRM counts, refreshed on demand.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetCrmStatus : UserControl
{
    public WidgetCrmStatus()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Any failure is swallowed, so labels keep their previous values.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            var c = await CrmOverviewHelper.GetCountsAsync();
            lblOpen.Text = c.Open.ToString();
            lblHot.Text = c.Hot.ToString();
            lblFollow.Text = c.FollowupsDue.ToString();
            lblWon.Text = c.Won.ToString();
        }
        catch { }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
}
