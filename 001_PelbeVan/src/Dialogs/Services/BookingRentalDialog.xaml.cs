using ZendeRix.VM.Services;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.Dialogs.Services;

/// <summary>
/// Finestra per triar la quantitat d'un article a partir d'un dia d'inici,
/// lligada al VM BookingRentalVM.
///
/// DialogResult = true només quan hi ha estoc i, en lloguers, almenys una unitat.
/// </summary>
public partial class BookingRentalDialog : FluentWindow
{
    public BookingRentalVM VM { get; }

    public BookingRentalDialog(ItemsSearchLibrary item, DateTime startDay)
    {
        InitializeComponent();
        VM = new BookingRentalVM(item, startDay);
        DataContext = VM;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Without stock, OK leaves the window open.
        if (!VM.HasStock) return;
        if (VM.IsRental && VM.Result.Units <= 0) return;   // lloguer: cal tenir almenys una unitat
        // Bookings skip the unit check, so a booking with stock can be accepted with zero units.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Cancels any typed text holding a non-digit, so only 0-9 keystrokes reach the box.
    /// </summary>
    private void NumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = new Regex("[^0-9]").IsMatch(e.Text);
}
