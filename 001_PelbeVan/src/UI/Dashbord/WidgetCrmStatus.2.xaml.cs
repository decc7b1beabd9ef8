/*
 * Shows four CRM lead counts (open, hot, follow-ups due and won) fetched from CrmOverviewHelper,
 * refreshed through RefreshAsync or the refresh button.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;

namespace PelbeVan.UI.Dashbord
{
    public partial class WidgetCrmStatus : UserControl
    {
        public WidgetCrmStatus()
        {
            InitializeComponent();
        }

        public async Task RefreshAsync()
        {
            // Any failure while fetching is swallowed by the empty catch, so the labels keep their
            // previous values.
            try
            {
                var c = await CrmOverviewHelper.GetCountsAsync();
                lblOpen.Text      = c.Open.ToString();
                lblHot.Text       = c.Hot.ToString();
                lblFollow.Text    = c.FollowupsDue.ToString();
                lblWon.Text       = c.Won.ToString();
            }
            catch { }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }
    }
}
