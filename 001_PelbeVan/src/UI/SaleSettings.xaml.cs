/*
 * Window that edits a SalesSettings object bound as its DataContext; its button awaits that
 * object's own save method and then closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using PelbeVan.Utilities;
using ZendeRix.Models;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for SaleSettings.xaml
    /// </summary>
    public partial class SaleSettings : Window
    {
        public SaleSettings(SalesSettings salesSettings)
        {
            InitializeComponent();
            DataContext = salesSettings;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Close runs only after the save finishes, so a save that throws leaves the window
            // open.
            await SaveToSetting();
            this.Close();
        }

        private async Task SaveToSetting()
        {
            await (this.DataContext as SalesSettings).SaveSalesSettings();
        }
    }
}
