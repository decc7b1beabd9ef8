using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.UI.Dashbord
{
    public partial class UC_ThemeToggle : UserControl
    {
        public UC_ThemeToggle()
        {
            InitializeComponent();
            DataContext = SettingsModel._PelbevanSet;
        }


        private async void toggleTheme_Click(object sender, RoutedEventArgs e) {
            // Give the toggle's UI a moment to update before applying the theme
            await Task.Delay(100);

            // The theme is applied before saving, so the visual switch does not wait on the save
            // or depend on it.
            PelbeVanSettingsHelper2.GetService().SetTheme();

            // Save Settings
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }
    }
}
