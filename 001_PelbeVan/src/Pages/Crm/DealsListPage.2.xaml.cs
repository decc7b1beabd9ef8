/*
 * Lists deals in a grid with forecast totals and reloads whenever DealsHelper raises Changed while
 * the page is loaded. Double-clicking a deal opens it in DealEditor.
 */
using PelbeVan.CRM;
using PelbeVan.cs;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Crm
{
    public partial class DealsListPage : Page
    {
        public DealsListPage()
        {
            InitializeComponent();
            // Subscribing on Loaded and unsubscribing on Unloaded keeps one handler per load, so a
            // page that has left the view stops reloading.
            Loaded += async (_, __) => { DealsHelper.Changed += OnDealsChanged; await LoadAsync(); };
            Unloaded += (_, __) => DealsHelper.Changed -= OnDealsChanged;
        }

        private void OnDealsChanged()
        {
            // The reload is queued on the page's dispatcher, so the grid and labels are touched
            // from the UI thread whichever thread raised Changed.
            Dispatcher.BeginInvoke(new System.Action(async () => await LoadAsync()));
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                // The grid is filled before the forecast is fetched, so a forecast failure still
                // leaves the new list shown.
                grd.ItemsSource = await DealsHelper.GetAllAsync();
                var fc = await DealsHelper.GetForecastAsync();
                lblOpenCount.Text = fc.OpenCount.ToString();
                lblOpenValue.Text = fc.OpenValue.ToString("N0");
                lblWeighted.Text = fc.WeightedOpenValue.ToString("N0");
                lblWon.Text = fc.WonCount.ToString();
            }
            catch (System.Exception ex) { MessageBox1.ShowE(ex.Message, "Deals"); }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private void New_Click(object sender, RoutedEventArgs e)
        {
            new DealEditor().ShowDialog();
        }

        private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (grd.SelectedItem is not ZendeRix.Models.DealModel sel) return;
            var full = await DealsHelper.GetByIdAsync(sel.idx);
            if (full == null) return;
            new DealEditor(full).ShowDialog();
        }
    }
}
