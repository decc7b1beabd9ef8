/*
 * Shows ticket counts by status and the five most recent tickets. The list refreshes on load, on
 * the refresh button, and whenever TaskNotificationPollerVM raises TicketChanged. Subscribing in
 * Loaded and unsubscribing in Unloaded limits the static event's hold on the widget to the time it
 * is in the visual tree. Clicking a row hands the ticket id to TicketDeskVM before navigating to
 * the ticket desk.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZendeRix.cs;
using ZendeRix.VM;
using ZendeRix.VM.Crm;

namespace PelbeVan.UI.Dashbord
{
    public partial class WidgetCrmTickets : UserControl
    {
        public WidgetCrmTickets()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Refresh whenever the poller reports a ticket change.
            TaskNotificationPollerVM.TicketChanged -= OnTicketChanged;
            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // again, so one change triggers one refresh.
            TaskNotificationPollerVM.TicketChanged += OnTicketChanged;
            await RefreshAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            TaskNotificationPollerVM.TicketChanged -= OnTicketChanged;
        }

        private void OnTicketChanged(object? sender, EventArgs e)
        {
            // Marshal the refresh to the UI thread.
            _ = Dispatcher.BeginInvoke(new Action(async () => await RefreshAsync()));
        }

        public async Task RefreshAsync()
        {
            try
            {
                var c = await CrmOverviewHelper.GetTicketCountsAsync();
                lblOpen.Text             = c.Open.ToString();
                lblPending.Text          = c.Pending.ToString();
                lblInProgress.Text       = c.InProgress.ToString();
                lblUrgent.Text           = c.Urgent.ToString();
                lblUnassigned.Text       = c.Unassigned.ToString();

                // If the counts query throws, the recent list is not fetched, and both the counts
                // and the list keep their previous contents.
                var recent = await CrmOverviewHelper.GetRecentTicketsAsync(5);
                lstRecent.ItemsSource = recent;
                // The empty-state label is shown only when the query returns no tickets.
                lblEmpty.Visibility   = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        /// Stores the clicked ticket's id for the ticket desk, then navigates there.
        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // A missing or empty Tag still navigates, just without setting a focus id, which
            // leaves any earlier PendingFocusTicketId in place.
            if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
                TicketDeskVM.PendingFocusTicketId = id;
            NavigateToDesk();
        }

        private void ViewAll_Click(object sender, RoutedEventArgs e)
        {
            NavigateToDesk();
        }

        private static void NavigateToDesk()
        {
            try
            {
                PelbeVanMainHelper2.GetService().Navigate(ZendeRix.Constants.MenuUri.Crm_TicketDesk);
            }
            catch { /* navigation failures shouldn't crash the widget */ }
        }
    }
}
