using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.UI.Dashbord;

/// <summary>
/// Dashboard widget showing the most-recent CRM leads with a one-click jump
/// to the CRM landing page. Refresh button re-pulls the latest leads.
/// </summary>
public partial class WidgetRecentLeads : UserControl
{
    public WidgetRecentLeads()
    {
        InitializeComponent();
    }

    /// <summary>Re-queries and rebinds the latest leads list. Safe to call from the UI thread.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            var rows = await CrmOverviewHelper.GetRecentLeadsAsync(5);
            lstRecent.ItemsSource = rows;
            // The empty label is shown only when the query succeeds with zero rows.
            lblEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // On any failure the list is cleared and the empty label is reused to show the error.
            lstRecent.ItemsSource = null;
            lblEmpty.Visibility = Visibility.Visible;
            lblEmpty.Text = "Could not load recent leads.";
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The lead id is carried in the row's Tag. Rows without a non-empty string Tag are
        // ignored.
        if (fe.Tag is not string id || string.IsNullOrEmpty(id)) return;

        try
        {
            // Pull the lead row by id and open LeadsWindow in edit mode.
            var json = await PelbeVanDb.MySQLStringAsync(
                $"SELECT moredetails FROM leads WHERE id = '{PelbeVanDb.MEs(id)}' LIMIT 1");

            // A null or empty moredetails value is treated as a deleted lead.
            if (string.IsNullOrEmpty(json))
            {
                MessageBox1.ShowE("Lead not found. It may have been deleted.", "Recent Leads", 2);
                return;
            }

            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<LeadsModel>(json) ?? new LeadsModel();
            // These are set after deserializing, so values in the stored JSON cannot override the
            // row id or the edit mode.
            data.idx = id;
            data.editing = true;

            var win = new PelbeVan.CRM.LeadsWindow(data);
            // ShowDialog blocks until the window closes, so the refresh below sees any edits.
            win.ShowDialog();
            await RefreshAsync();
        }
        catch (System.Exception ex)
        {
            // Query, JSON and window errors all end here and are reported with their message.
            MessageBox1.ShowE("Could not open lead: " + ex.Message, "Recent Leads", 2);
        }
    }

    private void ViewAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PelbeVanMainHelper2.GetService().Navigate(ZendeRix.Constants.MenuUri.CRMOverview);
        }
        catch
        {
            // Best-effort navigation — if the page binding is missing, do nothing.
        }
    }
}
