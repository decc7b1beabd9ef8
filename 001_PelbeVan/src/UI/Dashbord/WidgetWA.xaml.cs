/*
 * Binds to the shared WhatsappHelper._waVM and forwards each button to WhatsappHelper. One button
 * sets BreakWALoop and requests a "LogOut" QR load; the other two await a local logout or a local
 * restart.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    public partial class WidgetWA : UserControl
    {
        public WidgetWA()
        {
            InitializeComponent();
            DataContext = WhatsappHelper._waVM;
        }

        private void ButtonGo_Copy2_Click(object sender, RoutedEventArgs e)
        {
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
}
