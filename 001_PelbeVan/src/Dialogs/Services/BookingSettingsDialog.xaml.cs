using ZendeRix.VM.Settings;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.Dialogs.Services;

/// <summary>
/// The booking settings of the booking page (BookingSettingsVM: the booking types, their
/// resources, slots and stay times, the token). Save keeps the window open when a row is invalid.
/// </summary>
public partial class BookingSettingsDialog : FluentWindow
{
    public BookingSettingsVM VM { get; }

    public BookingSettingsDialog()
    {
        InitializeComponent();
        VM = new BookingSettingsVM();
        DataContext = VM;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!await VM.SaveAsync()) return;
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
