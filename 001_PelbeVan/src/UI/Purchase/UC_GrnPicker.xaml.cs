using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZendeRix.cs;
using ZendeRix.VM.Purchase;

namespace PelbeVan.UI.Purchase
{
    /// <summary>
    /// Open-GRN picker. Lists the GRNs matching the filter; double-click or Enter loads
    /// the selected GRN.
    /// </summary>
    public partial class UC_GrnPicker : System.Windows.Controls.UserControl
    {
        private readonly InventoryVM _vm;

        // Sequence number so a slow search doesn't clobber a newer one.
        private int _searchSeq;

        private readonly DispatcherTimer _debounce = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        public UC_GrnPicker(InventoryVM vm)
        {
            _vm = vm;
            InitializeComponent();

            _debounce.Tick += async (_, _) =>
            {
                // Stopping here makes the timer fire once per pause, not every 300 ms.
                _debounce.Stop();
                await SearchAsync();
            };

            // The dialog opens straight onto the list so a double-click is all it takes;
            // the filter textbox keeps focus for narrowing.
            Loaded += async (_, _) =>
            {
                Keyboard.Focus(txtSearch);
                await SearchAsync();
            };
            // Cancel the settle timer if the dialog is closed mid-debounce so it can't
            // fire against an unloaded control.
            Unloaded += (_, _) => _debounce.Stop();
        }

        private async Task SearchAsync()
        {
            // Each call takes a new number before awaiting. Only the latest call may touch the
            // list, count or busy ring, so an older result that arrives late is dropped.
            var seq = ++_searchSeq;
            busy.Visibility = Visibility.Visible;
            List<GrnPickItem> items;
            try
            {
                items = await PelbeVanInventoryHelper.GetGrnPickListAsync(txtSearch.Text);
            }
            catch (Exception ex)
            {
                // If a newer search has started, the busy ring is left for that search to hide.
                // The error message still shows.
                if (seq == _searchSeq) busy.Visibility = Visibility.Collapsed;
                MessageBox2.GetService().Debug(ex.Message, "");
                return;
            }
            if (seq != _searchSeq) return; // superseded by a newer keystroke
            busy.Visibility = Visibility.Collapsed;
            lstGrns.ItemsSource = items;
            txtCount.Text = items.Count.ToString();
            pnlEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Selecting the first row enables Load and lets Enter in the filter box load it
            // straight away.
            if (items.Count > 0) lstGrns.SelectedIndex = 0;
        }

        private void txtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Restarting the timer pushes the search to 300 ms after the last keystroke.
            _debounce.Stop();
            _debounce.Start();
        }

        private void txtSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down arrow moves from the filter box into the list (TextBox swallows it for
            // caret movement in single-line boxes, so the tunnel is the reliable route).
            if (e.Key == Key.Down && lstGrns.Items.Count > 0)
            {
                e.Handled = true;
                lstGrns.Focus();
                (lstGrns.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, lstGrns.SelectedIndex))
                    as System.Windows.Controls.ListViewItem)?.Focus();
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                LoadSelected();
            }
        }

        private void lstGrns_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                LoadSelected();
            }
        }

        private void lstGrns_MouseDoubleClick(object sender, MouseButtonEventArgs e) => LoadSelected();

        private void lstGrns_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
            btnLoad.IsEnabled = lstGrns.SelectedItem is GrnPickItem;

        private void btnLoad_Click(object sender, RoutedEventArgs e) => LoadSelected();

        private void btnCancel_Click(object sender, RoutedEventArgs e) =>
            Window.GetWindow(this)?.Close();

        private void LoadSelected()
        {
            // With nothing selected, for example an empty result, this does nothing.
            if (lstGrns.SelectedItem is not GrnPickItem row) return;
            // The row is captured before the window closes and is then passed to the command.
            Window.GetWindow(this)?.Close();
            _vm.LoadFromGrnCommand.Execute(row);
        }
    }
}
