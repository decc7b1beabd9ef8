/*
 * Recent-leads tile. It loads the five newest leads into the list. A clicked row reads that lead's
 * stored details, opens them in a modal LeadsWindow for editing, and refreshes the list once the
 * window closes. View all navigates to the leads pipeline page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.CRM;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// "Recent Leads" dashboard widget — five most recent leads.
    /// Click a row to open LeadsWindow on that lead; "View all" jumps
    /// to the Leads page.
    /// </summary>
    public partial class WidgetRecentLeads : UserControl
    {
        public WidgetRecentLeads()
        {
            InitializeComponent();
        }

        public async Task RefreshAsync()
        {
            try
            {
                var rows = await CrmOverviewHelper.GetRecentLeadsAsync(5);
                lstRecent.ItemsSource = rows;
                lblEmpty.Visibility   = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // On a load failure the list is cleared and the empty label is reused to show the
                // error text.
                lstRecent.ItemsSource = null;
                lblEmpty.Visibility   = Visibility.Visible;
                lblEmpty.Text         = "Could not load recent leads.";
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async void Row_Click(object sender, RoutedEventArgs e)
        {
            // Rows carry the lead id in Tag; a missing or empty id does nothing.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id) || string.IsNullOrEmpty(id))
                return;

            try
            {
                // The moredetails column holds the lead as JSON; an empty result means no row
                // matched.
                var raw = await PelbeVanDb.MySQLStringAsync(
                    "SELECT moredetails FROM leads WHERE id = " + PelbeVanDb.MEs(id) + " LIMIT 1", "", false);
                if (string.IsNullOrEmpty(raw))
                {
                    MessageBox1.ShowE("Lead not found. It may have been deleted.", "Recent Leads");
                    return;
                }
                var leads = Newtonsoft.Json.JsonConvert.DeserializeObject<LeadsModel>(raw) ?? new LeadsModel();
                // idx is taken from the clicked id rather than the JSON, and editing is set before
                // the window is built from this model.
                leads.idx      = id;
                leads.editing  = true;
                var win = new LeadsWindow(leads);
                // ShowDialog blocks until the window closes, so the refresh below runs only
                // afterwards.
                win.ShowDialog();
                await RefreshAsync();   // reflect any edits the user made
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE("Could not open lead: " + ex.Message, "Recent Leads");
            }
        }

        private void ViewAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = ZendeRix.cs.PelbeVanMainHelper2.GetService();
                svc.Navigate(ZendeRix.Constants.MenuUri.LeadsPipeline);
            }
            catch { }
        }
    }
}
