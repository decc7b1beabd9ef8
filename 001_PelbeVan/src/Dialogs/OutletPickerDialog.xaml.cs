/*
 * Shows a searchable list of outlets and returns the one the user picks. ShowAsync reads the
 * current and last-used outlet ids from shared static settings, builds the control with them,
 * hosts it through ShowDialog, and hands back Result. The constructor wraps each outlet in a Row
 * with a badge, and Apply filters, ranks and reselects rows on every search change. Arrow, page
 * and Enter keys in the search box move the list selection, and Open stores the selected outlet in
 * Result before closing the host window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.Dialogs
{
    /// <summary>Pick an outlet from a searchable list.</summary>
    public partial class OutletPickerDialog : UserControl
    {
        public sealed class Row
        {
            public PelbeVanBranch Outlet { get; init; }
            public string Name => Outlet.Name;
            public string Code => Outlet.Code;
            public string Initials => InitialsOf(Outlet.Name);
            /// <summary>
            /// Empty unless the constructor marks this outlet as the current or last used one.
            /// </summary>
            public string Badge { get; init; } = "";
        }

        public static string InitialsOf(string name)
        {
            return PelbeVanBranch.InitialsOf(name);
        }

        readonly List<Row> _all;

        public PelbeVanBranch Result { get; private set; }

        public OutletPickerDialog(System.Collections.Generic.IReadOnlyList<PelbeVanBranch> outlets, int preselectId, int currentId, int lastUsedId)
        {
            InitializeComponent();

            // When both ids match the same outlet, "Current" wins because it is tested first.
            _all = outlets.Select(b => new Row
            {
                Outlet = b,
                Badge = b.Id == currentId ? "Current" : b.Id == lastUsedId ? "Last used" : ""
            }).ToList();

            SubtitleText.Text = $"{_all.Count} outlets available to you";
            // An empty query shows every row and selects preselectId, or the first row if that id
            // is absent.
            Apply("", preselectId);

            // Focusing once the control has loaded lets typing go straight into the search box.
            Loaded += (_, _) =>
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            };
        }

        public static System.Threading.Tasks.Task<PelbeVanBranch> ShowAsync(
            System.Collections.Generic.IReadOnlyList<PelbeVanBranch> outlets, int preselectId)
        {
            var login = PelbeVanNonRefHelper._loginData;
            // The current id falls back to 0 when the runtime object is missing or not logged in.
            int currentId = PelbevanPref._runtime?.IsLoggedIn == true ? login.branchId : 0;
            int lastUsedId = SettingsModel._PelbevanSet?.LastBranchId ?? 0;

            var picker = new OutletPickerDialog(outlets, preselectId, currentId, lastUsedId);
            new PelbeVanDialogHost(picker).ShowDialog();
            // The task is already completed, and Result is null if the window closed without Open.
            return System.Threading.Tasks.Task.FromResult(picker.Result);
        }

        void Apply(string query, int selectId)
        {
            query = query.Trim();
            // Rows rank as an exact code match (0), then a name or code prefix (1), then a plain
            // contains match (2). For the query "ab", code "AB" sorts first, name "Abbey" second
            // and name "Crab" last. OrderBy is stable, so tied rows keep their input order.
            var visible = query.Length == 0 ? _all : _all
                .Where(r => r.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase)
                         || r.Code.Contains(query, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Code.Equals(query, System.StringComparison.OrdinalIgnoreCase) ? 0
                         : (r.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase)
                            || r.Code.StartsWith(query, System.StringComparison.OrdinalIgnoreCase)) ? 1 : 2)
                .ToList();

            OutletList.ItemsSource = visible;
            // The previous selection is kept if it survives the filter, otherwise the first row is
            // chosen, or null on an empty list.
            OutletList.SelectedItem = visible.FirstOrDefault(r => r.Outlet.Id == selectId) ?? visible.FirstOrDefault();
            if (OutletList.SelectedItem != null)
                OutletList.ScrollIntoView(OutletList.SelectedItem);

            EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = visible.Count == _all.Count ? $"{_all.Count} outlets" : $"Showing {visible.Count} of {_all.Count}";
            OpenButton.IsEnabled = OutletList.SelectedItem != null;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With nothing selected this is 0, so Apply falls back to the first visible row.
            int selectId = (OutletList.SelectedItem as Row)?.Outlet.Id ?? 0;
            Apply(SearchBox.Text ?? "", selectId);
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // On an empty list every key, Enter included, passes through unhandled.
            if (OutletList.Items.Count == 0)
                return;

            // SelectedIndex is -1 when nothing is selected, so Down then picks row 0.
            int current = OutletList.SelectedIndex;
            switch (e.Key)
            {
                case Key.Down:
                    OutletList.SelectedIndex = Math.Min(current + 1, OutletList.Items.Count - 1);
                    break;
                case Key.Up:
                    OutletList.SelectedIndex = Math.Max(current - 1, 0);
                    break;
                case Key.PageDown:
                    // Page keys move eight rows and clamp to the list ends: with 5 rows at index
                    // 2, PageDown lands on 4.
                    OutletList.SelectedIndex = Math.Min(current + 8, OutletList.Items.Count - 1);
                    break;
                case Key.PageUp:
                    OutletList.SelectedIndex = Math.Max(current - 8, 0);
                    break;
                case Key.Enter:
                    Open();
                    break;
                default:
                    // Other keys return without setting Handled, so ordinary typing still reaches
                    // the search box.
                    return;
            }

            if (OutletList.SelectedItem != null)
                OutletList.ScrollIntoView(OutletList.SelectedItem);
            // Marking the key handled keeps the search box from acting on it as well.
            e.Handled = true;
        }

        private void OutletList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OpenButton.IsEnabled = OutletList.SelectedItem != null;
        }

        private void OutletList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (OutletList.SelectedItem != null)
                Open();
        }

        private void OutletList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Open();
                e.Handled = true;
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e) => Open();

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing this way leaves Result null.
            Window.GetWindow(this)?.Close();
        }

        private void Open()
        {
            var row = OutletList.SelectedItem as Row;
            if (row == null)
                return;

            // Result is set before closing so that ShowAsync reads it after ShowDialog returns.
            Result = row.Outlet;
            Window.GetWindow(this)?.Close();
        }
    }
}
