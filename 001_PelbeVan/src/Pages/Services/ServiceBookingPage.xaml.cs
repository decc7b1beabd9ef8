using PelbeVan.Dialogs.Services;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services;

public partial class ServiceBookingPage : Page
{
    public ServiceBookingPage()
    {
        InitializeComponent();
    }

    private void BookingSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new BookingSettingsDialog
        {
            Owner = Window.GetWindow(this)
        };
        // The dialog is modal, so this handler waits here until it closes.
        dialog.ShowDialog();

        // Settings are reloaded whether the dialog was confirmed or cancelled.
        if (DataContext is ServiceBookingVM vm)
            vm.ReloadSettingsAsync();
    }

    private void SelectTableBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ServiceBookingVM vm)
            return;

        // The dialog is limited to the view model's booking window and starts with the current
        // table selection.
        var (from, to) = vm.GetTableWindow();
        var dlg = new BookingTableDialog(from, to, vm.SelectedTables)
        {
            Owner = Window.GetWindow(this)
        };
        // ShowDialog returns bool?, so only an explicit true applies the picked tables and floor.
        // Cancel or close passes nothing back.
        if (dlg.ShowDialog() == true)
            vm.SetPickedTables(dlg.VM.SelectedTableIds, dlg.VM.FloorId);
    }

    /// <summary>
    /// Opens the pick-a-room dialog for the window being booked. On OK the
    /// picked rooms are handed to the view model via VM.SetPickedRooms.
    /// </summary>
    private void SelectRoomBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ServiceBookingVM vm)
            return;

        // The dialog is limited to the view model's room window and starts with the current room
        // selection.
        var (from, to) = vm.GetRoomWindow();
        var dlg = new BookingRoomDialog(from, to, vm.SelectedRooms)
        {
            Owner = Window.GetWindow(this)
        };
        // Only an explicit true applies the picked rooms. No floor is passed back, unlike the
        // table picker.
        if (dlg.ShowDialog() == true)
            vm.SetPickedRooms(dlg.VM.SelectedRoomNos);
    }

    /// <summary>
    /// Clicking an item in the catalogue chooser starts the pick in the view
    /// model; when that asks for it, the rental dialog opens and its result
    /// is applied to the item.
    /// </summary>
    private void ItemPick_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not ServiceBookingVM vm)
            return;

        // Clicks on elements whose DataContext is not a BookingItemChoice are ignored.
        if (sender is not FrameworkElement { DataContext: BookingItemChoice choice })
            return;

        ItemsSearchLibrary item = choice.Item;
        // A false result ends the click here. The rental dialog opens only when the view model
        // asks for it.
        if (!vm.BeginItemPick(item))
            return;

        // The rental dialog is seeded with the draft's booking date.
        var dlg = new BookingRentalDialog(item, vm.Draft.BookingDate)
        {
            Owner = Window.GetWindow(this)
        };

        if (dlg.ShowDialog() == true)
            vm.ApplyRental(item, dlg.VM.Result);
    }
}
