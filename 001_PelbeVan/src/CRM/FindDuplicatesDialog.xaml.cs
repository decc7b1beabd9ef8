/*
 * Lists leads that share a mobile number as one card per group and lets the user merge each group
 * into a single chosen survivor lead. When the window loads, and again on Refresh, TryLoadAsync
 * runs LoadAsync, which calls LeadDedupHelper.FindDuplicatesAsync and rebuilds GroupsPanel from
 * the returned groups. Each card's merge button handler captures that card's group and radio list,
 * so one click merges only that group. After a successful merge the whole panel is rebuilt from a
 * new scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZendeRix.cs;
using PelbeVan.cs;
using Border = System.Windows.Controls.Border;
using Grid = System.Windows.Controls.Grid;
using RadioButton = System.Windows.Controls.RadioButton;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PelbeVan.CRM
{
    public partial class FindDuplicatesDialog : FluentWindow
    {
        public FindDuplicatesDialog()
        {
            InitializeComponent();
            // Scanning waits for Loaded. Exceptions from LoadAsync are caught inside TryLoadAsync,
            // so this async lambda does not pass them to the dispatcher.
            Loaded += async (_, __) => await TryLoadAsync();
        }

        private async Task TryLoadAsync()
        {
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // If FindDuplicatesAsync throws, lblStatus is still in the panel from the scanning
                // step, so this text replaces "Scanning leads…" in place.
                lblStatus.Text = "Scan failed.";
                MessageBox1.ShowE("Scan failed: " + ex.Message, "Find duplicates", 2);
            }
        }

        private async Task LoadAsync()
        {
            // This clear must come first because lblStatus may still be a child from an earlier
            // load, and WPF throws when an element that already has a parent is added again.
            GroupsPanel.Children.Clear();
            lblStatus.Text = "Scanning leads…";
            GroupsPanel.Children.Add(lblStatus);

            var groups = await LeadDedupHelper.FindDuplicatesAsync(100);

            // Removes the status label so that only the results stay in the panel.
            GroupsPanel.Children.Clear();

            // An empty result shows a single message and returns early, so no count header is
            // drawn.
            if (groups.Count == 0)
            {
                GroupsPanel.Children.Add(new TextBlock
                {
                    Text    = "No duplicate mobile numbers found. 🎉",
                    Opacity = 0.6,
                    Margin  = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            GroupsPanel.Children.Add(new TextBlock
            {
                Text       = $"{groups.Count} duplicate group(s).",
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0, 0, 0, 10)
            });

            foreach (var g in groups)
                GroupsPanel.Children.Add(BuildGroupCard(g));
        }

        /// <summary>
        /// Builds one card with a header (mobile, lead count and merge button), a divider and one
        /// radio row per lead. The button's handler closes over g and radios, which ties it to this
        /// card's group alone.
        /// </summary>
        private Border BuildGroupCard(LeadDedupHelper.DupGroup g)
        {
            var outer = new StackPanel();

            // Header row: mobile + merge button
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The star column takes the spare width, which pushes the merge button to the right
            // edge.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hdrText = new TextBlock
            {
                Text       = $"📞  {g.Mobile}   ·   {g.Rows.Count} leads",
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(hdrText, 0);
            header.Children.Add(hdrText);

            var mergeBtn = new Wpf.Ui.Controls.Button
            {
                Content    = "Merge selected",
                Appearance = ControlAppearance.Primary,
                Padding    = new Thickness(12, 4, 12, 4),
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetColumn(mergeBtn, 1);
            header.Children.Add(mergeBtn);

            outer.Children.Add(header);

            outer.Children.Add(new Border
            {
                Height = 1,
                Background = (System.Windows.Media.Brush)FindResource("DividerStrokeColorDefaultBrush"),
                Opacity = 0.4,
                Margin  = new Thickness(0, 8, 0, 8)
            });

            // One row per member: radio (survivor) + details
            var radios = new List<(RadioButton Rb, LeadDedupHelper.DupRow Row)>();
            // Each card gets a unique GroupName, so checking a radio in one card does not uncheck
            // the radios in other cards that share the same window.
            string groupName = "dupgroup_" + Guid.NewGuid().ToString("N");

            foreach (var r in g.Rows)
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var rb = new RadioButton
                {
                    GroupName         = groupName,
                    Content           = "Keep #" + r.Id,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(rb, 0);
                row.Children.Add(rb);
                // Pairing each radio with its row lets the click handler map the checked radio
                // back to a lead Id.
                radios.Add((rb, r));

                var det = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                det.Children.Add(new TextBlock
                {
                    Text       = string.IsNullOrEmpty(r.FullName) ? "(no name)" : r.FullName,
                    FontWeight = FontWeights.SemiBold
                });

                var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
                if (!string.IsNullOrEmpty(r.Email))
                    sub.Children.Add(new TextBlock { Text = r.Email, Opacity = 0.6, FontSize = 11, Margin = new Thickness(0, 0, 8, 0) });
                if (!string.IsNullOrEmpty(r.Source))
                    sub.Children.Add(new TextBlock { Text = "· " + r.Source, Opacity = 0.55, FontSize = 11, Margin = new Thickness(0, 0, 8, 0) });
                // The insert date is optional and appears only when present, formatted as day,
                // abbreviated month and four-digit year.
                if (r.InsDate != null)
                    sub.Children.Add(new TextBlock { Text = "· " + r.InsDate.Value.ToString("dd MMM yyyy"), Opacity = 0.55, FontSize = 11 });
                det.Children.Add(sub);

                Grid.SetColumn(det, 1);
                row.Children.Add(det);

                outer.Children.Add(row);
            }

            // Auto-select the last row so there's a default.
            if (radios.Count > 0) radios[^1].Rb.IsChecked = true;

            mergeBtn.Click += async (_, __) =>
            {
                // When nothing is checked, FirstOrDefault on a value tuple returns the default
                // tuple, whose Rb is null. That is why the check below tests chosen.Rb rather than
                // chosen.
                var chosen = radios.FirstOrDefault(x => x.Rb.IsChecked == true);
                if (chosen.Rb == null)
                {
                    MessageBox1.ShowE("Pick a survivor row first.", "Merge", 2);
                    return;
                }

                // The losers are the Ids of every row except the survivor's. Any row that carries
                // the survivor's Id is also left out.
                var losers = g.Rows.Where(r => r.Id != chosen.Row.Id).Select(r => r.Id).ToList();

                try
                {
                    // The button is disabled so that a second click cannot start a second merge of
                    // the same group. The finally block turns it back on even when the merge
                    // fails.
                    mergeBtn.IsEnabled = false;
                    // MergeAsync returns a count, which is reported to the user as the number of
                    // duplicates merged.
                    int n = await LeadDedupHelper.MergeAsync(chosen.Row.Id, losers);
                    MessageBox1.ShowI($"Merged {n} duplicate(s) into lead #{chosen.Row.Id}.",
                                      "Merge", 2);
                    // Rebuilds every card from a new scan, which replaces this card and its
                    // button.
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowE("Merge failed: " + ex.Message, "Merge", 2);
                }
                finally
                {
                    mergeBtn.IsEnabled = true;
                }
            };

            // The card colours come from theme resources by key, and FindResource throws if a key
            // cannot be resolved.
            return new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(14, 10, 14, 10),
                Margin       = new Thickness(0, 0, 0, 10),
                Background   = (System.Windows.Media.Brush)FindResource("CardBackgroundFillColorDefaultBrush"),
                BorderBrush  = (System.Windows.Media.Brush)FindResource("ControlStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                Child = outer
            };
        }

        /// <summary>
        /// Reuses TryLoadAsync so that a failed rescan is shown in the status text and a message
        /// box, just as a failed scan is on load.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await TryLoadAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
