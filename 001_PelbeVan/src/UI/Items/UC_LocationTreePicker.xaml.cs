/*
 * Shows the stock-location tree loaded from LocationTreeStore, either as a picker dialog that
 * returns the chosen node or as a manager that adds, renames, disables and re-parents nodes. Each
 * successful edit is sent to the store, and ReloadAsync then rebuilds the whole tree and reselects
 * the affected node by its stock-location id, expanding its ancestors. The _linking field puts the
 * control into a two-step move mode: btnLink_Click records the node to move, the user selects a
 * target, and LinkAsync or EndLink leaves the mode. UpdateButtons recalculates enabled states and
 * the path text from the selection and _linking after each such change.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.Dialogs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Properties.language;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Stock-location hierarchy: pick a stock location in a dialog (Choose Stock Location)
    /// or manage the sub-locations (names / kind / hierarchy).
    /// </summary>
    public partial class UC_LocationTreePicker : UserControl
    {
        /// <summary>
        /// Decides whether a double-click chooses a node and which title EndLink restores.
        /// </summary>
        private readonly bool _pickMode;
        private readonly string _initialLocationId; // may be a composite id

        public LocationTreeNode Result { get; private set; }

        private ObservableCollection<LocationTreeNode> _roots = new();
        /// <summary>
        /// While this is set, the edit buttons are disabled, Enter in the name box adds nothing,
        /// double-click does not choose, and selection changes do not copy name and kind into the
        /// form.
        /// </summary>
        private LocationTreeNode _linking; // node awaiting a re-parent

        private UC_LocationTreePicker(bool pickMode, string locationId)
        {
            _pickMode = pickMode;
            _initialLocationId = locationId;

            InitializeComponent();
            cmbKind.ItemsSource = LocationTreeStore.Kinds;

            if (!pickMode)
            {
                txtTitle.Text = lang.TX_SubLocations;
                btnSelect.Visibility = Visibility.Collapsed;
                btnCancel.Content = lang.Close;
            }

            // The tree is reloaded each time the control is loaded; in manage mode the id is null,
            // so nothing is reselected.
            Loaded += async (_, _) => await ReloadAsync(_initialLocationId);
        }

        /// <summary>Picks a stock location in its own dialog; returns null when cancelled.</summary>
        public static LocationTreeNode Pick(string locationId)
        {
            var ctrl = new UC_LocationTreePicker(pickMode: true, locationId);
            new PelbeVanDialogHost(ctrl).ShowDialog();
            // Result stays null unless Choose ran, so Cancel or closing the window returns null.
            return ctrl.Result;
        }

        /// <summary>Manage SubLocations window (names / kind / hierarchy).</summary>
        public static void Manage()
        {
            new PelbeVanDialogHost(new UC_LocationTreePicker(pickMode: false, null)).ShowDialog();
        }

        private LocationTreeNode Selected => tree.SelectedItem as LocationTreeNode;

        private async Task ReloadAsync(string stockLocationId)
        {
            busy.Visibility = Visibility.Visible;
            try
            {
                _roots = await LocationTreeStore.LoadTreeAsync();
                tree.ItemsSource = _roots;

                // Reselect + expand down to the target.
                if (stockLocationId != null)
                {
                    // The main-stock node matches only when the extracted id is empty; every other
                    // node matches when its Id as a string equals the extracted id.
                    string want = PelbeVanItemHelper.ExtractLocationNumericId(stockLocationId);
                    var hit = Find(_roots, n => n.IsMainStock ? want.Length == 0
                                                              : n.Id.ToString() == want);
                    if (hit != null)
                    {
                        // Expands every ancestor so the reselected node is visible in the tree.
                        for (var p = hit.Parent; p != null; p = p.Parent) p.IsExpanded = true;
                        hit.IsSelected = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
            finally
            {
                busy.Visibility = Visibility.Collapsed;
                // Runs on failure too, so the busy indicator is hidden and the buttons reflect
                // whatever tree is now shown.
                UpdateButtons();
            }
        }

        /// <summary>
        /// Depth-first pre-order search: a parent is tested before its children, and the first
        /// match wins.
        /// </summary>
        private static LocationTreeNode Find(System.Collections.Generic.IEnumerable<LocationTreeNode> nodes,
                                             System.Func<LocationTreeNode, bool> match)
        {
            foreach (var n in nodes)
            {
                if (match(n)) return n;
                var hit = Find(n.Children, match);
                if (hit != null) return hit;
            }
            return null;
        }

        private void UpdateButtons()
        {
            var sel = Selected;
            // The main-stock node can be selected and used as a parent for Add, but it cannot be
            // renamed, deleted or moved.
            bool real = sel != null && !sel.IsMainStock;
            btnAdd.IsEnabled = sel != null && _linking == null;
            btnRename.IsEnabled = real && _linking == null;
            btnDelete.IsEnabled = real && _linking == null;
            btnLink.IsEnabled = real && _linking == null;
            btnSelect.IsEnabled = sel != null;

            // The target may not be the moving node or any of its descendants, since that would
            // form a cycle. For example, with A moving and A's grandchild selected, walking up the
            // parents reaches A, so the button is disabled.
            btnLinkHere.IsEnabled = sel != null && _linking != null && !IsSelfOrBelow(sel, _linking);
            // In link mode this shows "moving path → target path", with an ellipsis until a target
            // is selected.
            txtPath.Text = _linking != null ? $"{_linking.Path}  →  {sel?.Path ?? "…"}" : (sel?.Path ?? "");
        }

        private static bool IsSelfOrBelow(LocationTreeNode candidate, LocationTreeNode moving)
        {
            // Walks from the candidate up through its Parent links; the candidate itself counts as
            // a match.
            for (var p = candidate; p != null; p = p.Parent)
                if (ReferenceEquals(p, moving)) return true;
            return false;
        }

        private void tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateButtons();

            var sel = Selected;
            // The form is filled only outside link mode, so picking a move target does not
            // overwrite a typed name.
            if (_linking == null && sel != null && !sel.IsMainStock)
            {
                txtName.Text = sel.Name;
                cmbKind.Text = sel.Kind;
            }
        }

        private async void btnAdd_Click(object sender, RoutedEventArgs e) => await AddAsync();

        private async Task AddAsync()
        {
            var sel = Selected;
            if (sel == null) return;

            var name = txtName.Text.Trim();
            if (name.Length == 0) { txtName.Focus(); return; }

            // The child is created under the selected node's ParentIdForChild, the same value
            // LinkAsync uses as a move target.
            var (id, err) = await LocationTreeStore.AddAsync(sel.ParentIdForChild, name, cmbKind.Text);
            if (err != null) { MessageBox2.GetService().Alert(err, lang.TX_AddSubLocation, MessageType.Info); return; }

            // The name is cleared only on success, so a rejected name stays in the box for
            // editing.
            txtName.Text = "";
            // Builds the stock-location id of the new node so the reload selects it.
            await ReloadAsync("LC_" + id);
        }

        private async void btnRename_Click(object sender, RoutedEventArgs e)
        {
            var node = Selected;
            // Blank names are ignored silently; the emptiness check uses the trimmed text.
            if (node == null || node.IsMainStock || txtName.Text.Trim().Length == 0) return;

            var err = await LocationTreeStore.RenameAsync(node.Id, txtName.Text, cmbKind.Text);
            if (err != null) { MessageBox2.GetService().Alert(err, lang.TX_Rename, MessageType.Info); return; }

            await ReloadAsync(node.StockLocationId);
        }

        private async void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var node = Selected;
            if (node == null || node.IsMainStock) return;

            var answer = await MessageBox2.GetService().ShowMD(
                $"{lang.TX_DeleteSubLocationConfirm}\n{node.Path}", lang.Delete);
            if (answer != ZendeRix.Constants.MessageBoxResult.Yes) return;

            // The tree is reloaded only when DisableAsync reports success; it then reselects the
            // parent, or nothing when the node was top-level.
            if (await LocationTreeStore.DisableAsync(node.Id))
                await ReloadAsync(node.Parent?.StockLocationId);
        }

        private void btnLink_Click(object sender, RoutedEventArgs e)
        {
            var sel = Selected;
            if (sel == null || sel.IsMainStock) return;

            _linking = sel;
            pnlActions.Visibility = Visibility.Collapsed;
            pnlLink.Visibility = Visibility.Visible;
            txtTitle.Text = lang.TX_LinkHint;
            UpdateButtons();
        }

        private void EndLink()
        {
            _linking = null;
            pnlLink.Visibility = Visibility.Collapsed;
            pnlActions.Visibility = Visibility.Visible;
            txtTitle.Text = _pickMode ? lang.TX_SelectLocation : lang.TX_SubLocations;
            UpdateButtons();
        }

        private void btnLinkCancel_Click(object sender, RoutedEventArgs e) => EndLink();

        private async void btnLinkHere_Click(object sender, RoutedEventArgs e)
        {
            if (_linking == null || Selected == null) return;
            // The target parent is the selected node's ParentIdForChild, the same rule AddAsync
            // uses.
            await LinkAsync(_linking, Selected.ParentIdForChild);
        }

        private async void btnTopLevel_Click(object sender, RoutedEventArgs e)
        {
            // A null parent id moves the node to the top level.
            if (_linking != null) await LinkAsync(_linking, null);
        }

        private async Task LinkAsync(LocationTreeNode moving, int? parentId)
        {
            var err = await LocationTreeStore.MoveAsync(moving.Id, parentId);
            if (err != null) { MessageBox2.GetService().Alert(err, lang.TX_LinkToParent, MessageType.Info); return; }

            // The moved node is reselected at its new position once the tree is rebuilt.
            var movedId = moving.StockLocationId;
            EndLink();
            await ReloadAsync(movedId);
        }

        private async void txtName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter is always marked handled, even in link mode where nothing is added.
            e.Handled = true;
            if (_linking != null) return;
            await AddAsync();
        }

        private void tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The click source must carry a LocationTreeNode data context, so double-clicks on
            // empty space do not choose the previously selected node.
            if (_pickMode && _linking == null && Selected != null
                && e.OriginalSource is FrameworkElement fe
                && fe.DataContext is LocationTreeNode)
                Choose();
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e) => Choose();

        private void Choose()
        {
            // The main-stock node is a valid result here.
            Result = Selected;
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Closes without setting Result, so Pick returns null.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
    }
}
