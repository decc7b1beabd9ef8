/*
 * Booking page whose buttons open modal dialogs owned by the page's window. The settings dialog
 * always triggers a settings reload. The table and room pickers take a time window and the current
 * selection from the view model and write the picked items back only when confirmed.
 */
using PelbeVan.Dialogs.Services;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class ServiceBookingPage : Page
    {
        public ServiceBookingPage()
        {
            InitializeComponent();
        }

        private void BookingSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new BookingSettingsDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            // Runs whatever the settings dialog returned, and the returned task is not awaited.
            if (DataContext is ServiceBookingVM vm)
                vm.ReloadSettingsAsync();
        }

        private void SelectTableBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ServiceBookingVM vm) return;
            // Without a booking view model as DataContext, the click does nothing.
            var (from, to) = vm.GetTableWindow();
            var dlg = new BookingTableDialog(from, to, vm.SelectedTables)
            {
                Owner = Window.GetWindow(this)
            };
            // The picks are applied only on a true result; false or null leaves the earlier
            // selection unchanged.
            if (dlg.ShowDialog() == true)
                vm.SetPickedTables(dlg.VM.SelectedTableIds, dlg.VM.FloorId);
        }

        private void SelectRoomBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ServiceBookingVM vm) return;
            var (from, to) = vm.GetRoomWindow();
            var dlg = new BookingRoomDialog(from, to, vm.SelectedRooms)
            {
                Owner = Window.GetWindow(this)
            };
            // Only the chosen room numbers are returned, with no floor as in the table case.
            if (dlg.ShowDialog() == true)
                vm.SetPickedRooms(dlg.VM.SelectedRoomNos);
        }
    }
}
