/*
 * Modal contact search dialog. Typing runs a debounced search through
 * ActivitiesHelper.SearchContactsAsync and fills the result list. A double-click or Pick stores
 * the selected hit in Selected and closes with DialogResult true, while Cancel closes with false.
 * Each qualifying keystroke replaces the shared CancellationTokenSource, so only the newest search
 * may update the list.
 */
using ZendeRix.cs;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.CRM
{
    public partial class ContactPicker : Wpf.Ui.Controls.FluentWindow
    {
        public ActivitiesHelper.ContactHit Selected { get; private set; }

        /// <summary>
        /// Token source of the most recent pending search, replaced on every keystroke that reaches
        /// the debounce.
        /// </summary>
        private CancellationTokenSource _cts;

        public ContactPicker()
        {
            InitializeComponent();
            Loaded += (_, __) => txtSearch.Focus();
        }

        private async void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            string term = (txtSearch.Text ?? "").Trim();
            if (term.Length < 2)
            {
                lstResults.ItemsSource = null;
                lblStatus.Text = "Type at least 2 characters to search.";
                return;
            }

            // debounce 250ms
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                await Task.Delay(250, ct);
                if (ct.IsCancellationRequested) return;

                lblStatus.Text = "Searching…";
                var hits = await ActivitiesHelper.SearchContactsAsync(term, 30);
                // The search call is not given the token, so a result that comes back after a
                // newer keystroke is dropped here instead of overwriting newer hits.
                if (ct.IsCancellationRequested) return;

                lstResults.ItemsSource = hits;
                lblStatus.Text = hits.Count == 0 ? "No matches." : $"{hits.Count} match(es). Double-click or Pick to select.";
            }
            catch (TaskCanceledException) { /* superseded */ }
            catch (Exception ex)
            {
                lblStatus.Text = "Search failed: " + ex.Message;
            }
        }

        private void Result_DoubleClick(object sender, MouseButtonEventArgs e) => PickCurrent();

        private void Pick_Click(object sender, RoutedEventArgs e) => PickCurrent();

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void PickCurrent()
        {
            // With nothing selected this does nothing, so the dialog stays open and Selected is
            // left unchanged.
            if (lstResults.SelectedItem is ActivitiesHelper.ContactHit hit)
            {
                Selected = hit;
                DialogResult = true;
                Close();
            }
        }
    }
}
