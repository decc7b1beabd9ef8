/*
 * Binds a theme toggle to the shared settings object; on click it applies the theme and then saves
 * the general settings.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_ThemeToggle.xaml
    /// </summary>
    public partial class UC_ThemeToggle : UserControl
    {
        public UC_ThemeToggle()
        {
            InitializeComponent();
            DataContext = SettingsModel._PelbevanSet;
        }

        private async void toggleTheme_Click(object sender, RoutedEventArgs e)
        {
            // Waits 100 ms, then applies the theme before saving, both on the same settings object
            // that is bound as DataContext.
            await Task.Delay(100);
            PelbeVanSettingsHelper2.GetService().SetTheme();
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }
    }
}
