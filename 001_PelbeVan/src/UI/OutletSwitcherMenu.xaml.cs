using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using Wpf.Ui.Controls;
using Wpf.Ui.Tray.Controls;

namespace PelbeVan.UI;

public partial class OutletSwitcherMenu : UserControl
{
    /// <summary>Fires with the chosen outlet when the operator commits
    /// (Enter or a single click). `Load` re-fills the list.</summary>
    public event Action<PelbeVanBranch>? OutletChosen;

    private List<Row> _all = new();

    public OutletSwitcherMenu() => InitializeComponent();

    public void Load(IReadOnlyList<PelbeVanBranch> outlets, int currentId)
    {
        _all = outlets.Select(b => new Row { Outlet = b, IsCurrent = b.Id == currentId }).ToList();
        SearchBox.Text = "";
        SearchBox.Visibility = _all.Count > 8 ? Visibility.Visible : Visibility.Collapsed;   // search pays off on multi-outlet fleets
        Apply("");
    }

    // Seed keyboard focus into whichever surface is up.
    public void FocusSearch()
    {
        if (SearchBox.Visibility == Visibility.Visible) Keyboard.Focus(SearchBox);
        else Keyboard.Focus(OutletList);
    }

    private void Apply(string query)
    {
        query = query.Trim();
        // Filtered rows rank 0 for an exact code match, 1 for a name or code prefix, and 2 for a
        // match elsewhere. OrderBy is stable, so ties keep load order. For example, "NE" puts code
        // "NE" before "Newtown", which comes before "Lane End".
        var view = query.Length == 0
            ? _all
            : _all.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Code.Contains(query, StringComparison.OrdinalIgnoreCase))
                  .OrderBy(r => r.Code.Equals(query, StringComparison.OrdinalIgnoreCase) ? 0
                              : r.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) || r.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                  .ToList();

        OutletList.ItemsSource = view;
        // With no query and no current outlet in the list, nothing is selected, so Enter picks
        // nothing.
        OutletList.SelectedItem = query.Length == 0
            ? view.FirstOrDefault(r => r.IsCurrent)      // default: highlight the outlet you are on
            : view.FirstOrDefault();
        if (OutletList.SelectedItem != null) OutletList.ScrollIntoView(OutletList.SelectedItem);
        EmptyText.Visibility = view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Apply(SearchBox.Text ?? "");

    /// <summary>Row model for the outlet list.</summary>
    public sealed class Row
    {
        public PelbeVanBranch Outlet { get; init; } = null!;
        public string Name => Outlet.Name;
        public string Code => Outlet.Code;
        public bool IsCurrent { get; init; }
        public string Initials => PelbeVan.Dialogs.OutletPickerDialog.InitialsOf(Outlet.Name);
    }

    /// <summary>Arrow keys move WITHOUT stealing keyboard focus (the search
    /// box keeps it); Enter picks the highlighted outlet.</summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Returning unhandled lets the key reach the search box. With no rows, there is nothing to
        // move or pick.
        if (OutletList.Items.Count == 0) return;
        int idx = OutletList.SelectedIndex;
        switch (e.Key)
        {
            case Key.Down:
                // With no selection idx is -1, so both Down and Up land on row 0.
                OutletList.SelectedIndex = Math.Min(idx + 1, OutletList.Items.Count - 1);
                break;
            case Key.Up:
                OutletList.SelectedIndex = Math.Max(idx - 1, 0);
                break;
            case Key.Enter:
                Pick(OutletList.SelectedItem as Row);
                break;
            default:
                // Other keys stay unhandled so typing still edits the query.
                return;
        }
        if (OutletList.SelectedItem != null) OutletList.ScrollIntoView(OutletList.SelectedItem);
        e.Handled = true;
    }

    /// <summary>Reads the release at the item under the pointer, so a single
    /// click picks the outlet even when popup mouse capture swallows the
    /// item's own click.</summary>
    private void OutletList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the element under the release to its ListBoxItem. The result is null for
        // releases outside any item, such as on the scrollbar.
        var clicked = ItemsControl.ContainerFromElement(OutletList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (clicked?.DataContext is Row row) Pick(row);
    }

    private void OutletList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Pick(OutletList.SelectedItem as Row);
            e.Handled = true;
        }
    }

    private void Pick(Row? r)
    {
        if (r == null || r.IsCurrent) return;     // the current outlet is not re-chosen
        OutletChosen?.Invoke(r.Outlet);
    }
}
