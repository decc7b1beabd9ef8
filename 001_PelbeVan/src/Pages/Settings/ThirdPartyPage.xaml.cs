/*
 * Third-party integration settings page that opens hyperlinks with the system's default handler.
 * It loads Uber Eats stores when that section is expanded.
 */
using System.Diagnostics;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace PelbeVan.Pages.Settings
{
    public partial class ThirdPartyPage
    {
        public ThirdPartyPage()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the OS open the URL with its default handler. A launch
                // failure is ignored, and the event is still marked handled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
            e.Handled = true;
        }

        private void UberEatsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            var cfg = SettingsModel._PelbevanSet.ecom.uberEats;
            // Stores are fetched only when the integration is enabled and none are loaded yet, so
            // reopening the expander after a load does not fetch again.
            if (cfg.Enable && cfg.Stores.Count == 0)
                cfg.RefreshStoresAsync();
        }
    }
}
