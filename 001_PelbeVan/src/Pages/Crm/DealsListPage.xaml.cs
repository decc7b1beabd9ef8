/*
 * Shows all deals in a grid with four forecast figures beside it. They reload when the page loads,
 * when Refresh is clicked, and whenever DealsHelper raises Changed while the page is loaded. The
 * Changed subscription is tied to Loaded and Unloaded, so an unloaded page stops reloading.
 * Double-clicking a row refetches the deal by id before opening the editor, New opens an empty
 * editor, and both editors are modal.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for DealsListPage.xaml
    /// </summary>
    public partial class DealsListPage : Page
    {
        public DealsListPage()
        {
            InitializeComponent();
            Loaded += async (_, __) => { DealsHelper.Changed += OnDealsChanged; await LoadAsync(); };
            Unloaded += (_, __) => { DealsHelper.Changed -= OnDealsChanged; };
        }

        private void OnDealsChanged()
        {
            // Posted to the page's dispatcher so the reload touches the grid and labels on the UI
            // thread, whichever thread raised Changed.
            Dispatcher.BeginInvoke(new Action(async () => await LoadAsync()));
        }

        private async Task LoadAsync()
        {
            // A failure in either call is shown in a message box; if only the forecast fails, the
            // grid already holds the new list.
            try
            {
                grd.ItemsSource = await DealsHelper.GetAllAsync();
                var f = await DealsHelper.GetForecastAsync();
                lblOpenCount.Text = f.OpenCount.ToString();
                lblOpenValue.Text = f.OpenValue.ToString("N0");
                lblWeighted.Text = f.WeightedOpenValue.ToString("N0");
                lblWon.Text = f.WonCount.ToString();
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "Deals");
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var w = new PelbeVan.CRM.DealEditor();
            w.ShowDialog();
        }

        private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (grd.SelectedItem is not ZendeRix.Models.DealModel m) return;
            // Fetches a fresh copy so the editor gets current data rather than the grid row; if
            // the deal no longer exists, nothing opens.
            var fresh = await ZendeRix.cs.DealsHelper.GetByIdAsync(m.idx);
            if (fresh == null) return;
            var w = new PelbeVan.CRM.DealEditor(fresh);
            w.ShowDialog();
        }
    }
}
