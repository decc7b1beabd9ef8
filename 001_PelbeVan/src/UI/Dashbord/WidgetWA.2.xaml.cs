/*
 * Dashboard widget bound to WhatsappHelper._waVM with buttons to log out and to restart the local
 * WhatsApp session.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for WidgetWA.xaml
/// </summary>
public partial class WidgetWA : UserControl
{
    public WidgetWA()
    {
        InitializeComponent();
        DataContext = WhatsappHelper._waVM;
    }

    private void ButtonGo_Copy2_Click(object sender, RoutedEventArgs e)
    {
        // The loop flag is set before loadqrAsync is called with "LogOut", so it is already true
        // when that call starts.
        WhatsappHelper._waVM.BreakWALoop = true;
        WhatsappHelper.loadqrAsync("LogOut");
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        await WhatsappHelper.LocalWaLogout();
    }

    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        await WhatsappHelper.LocalWaRestart();
    }
}
