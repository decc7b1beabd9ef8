using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.VM;
using ZendeRix.Models;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Open / Pending / In Progress / Urgent / Unassigned counts plus the
    /// five most-recent open tickets. Refreshes when the notification
    /// poller reports a ticket change and on the manual button. Click any
    /// recent ticket to jump to Helpdesk and select it.
    /// </summary>
    public partial class WidgetCrmTickets : UserControl
    {
        /// <summary>
        /// Handlers attach in Loaded, not here, so each subscription pairs with the detach in
        /// Unloaded.
        /// </summary>
        public WidgetCrmTickets()
        {
            InitializeComponent();
            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detach first in case this widget gets re-loaded without unload firing.
            TaskNotificationPollerVM.TicketChanged -= OnTicketChanged;
            TaskNotificationPollerVM.TicketChanged += OnTicketChanged;
            await RefreshAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so a missed detach keeps this widget alive and refreshing after
            // removal.
            TaskNotificationPollerVM.TicketChanged -= OnTicketChanged;
        }

        private void OnTicketChanged(object sender, EventArgs e)
        {
            // The poller may raise this off the UI thread; BeginInvoke runs the refresh on the
            // dispatcher before labels change.
            Dispatcher.BeginInvoke(new Action(async () => await RefreshAsync()));
        }

        public async Task RefreshAsync()
        {
            try
            {
                // Counts are written before the recent list loads, so a failure there leaves fresh
                // counts beside the old list.
                var counts  = await CrmOverviewHelper.GetTicketCountsAsync();
                lblOpen.Text       = counts.Open.ToString();
                lblPending.Text    = counts.Pending.ToString();
                lblInProgress.Text = counts.InProgress.ToString();
                lblUrgent.Text     = counts.Urgent.ToString();
                lblUnassigned.Text = counts.Unassigned.ToString();

                // The count argument caps the list at five rows.
                var recent = await CrmOverviewHelper.GetRecentTicketsAsync(5);
                lstRecent.ItemsSource = recent;
                lblEmpty.Visibility   = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* don't crash the dashboard for a widget render hiccup */ }
        }

        // ==================================================================
        // Handlers
        // ==================================================================
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // Row's Tag carries the ticket id; stash it for the desk to focus on.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
                ZendeRix.VM.Crm.TicketDeskVM.PendingFocusTicketId = id;
            NavigateToDesk();
        }

        private void ViewAll_Click(object sender, RoutedEventArgs e)
        {
            NavigateToDesk();
        }

        private static void NavigateToDesk()
        {
            // Navigation failures are swallowed, leaving the user on the dashboard.
            try
            {
                var svc = ZendeRix.cs.PelbeVanMainHelper2.GetService();
                svc.Navigate(ZendeRix.Constants.MenuUri.TicketDesk);
            }
            catch { }
        }
    }
}
