/*
 * Backs the purchase section's location combo box and quantity box. Locations come from
 * LocationTreeStore as a tree and are flattened for the combo. They load on Loaded, reload when
 * the drop-down opens if more than a minute old, and reload after the picker dialog; a chosen
 * location is applied to the view model's tempData. The quantity box rejects keystrokes that would
 * leave an unparsable number, commits its binding on Ctrl+Enter and moves focus on plain Enter.
 */
using ZendeRix.Helper;
using ZendeRix.VM.Purchase;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeVan.UI.Purchase;

public partial class UC_EntryPurchaseSection : UserControl
{
    /// <summary>
    /// Set while a load runs; it blocks overlapping loads and makes SelectionChanged ignore the
    /// selection churn caused by replacing ItemsSource.
    /// </summary>
    private bool _loadingLocations;
    /// <summary>
    /// Time of the last successful load; MinValue forces the next drop-down to reload. A failed or
    /// skipped load leaves it unchanged, so the next opening retries.
    /// </summary>
    private DateTime _locationsLoaded = DateTime.MinValue;

    public UC_EntryPurchaseSection()
    {
        this.InitializeComponent();
        Loaded += async (_, _) => await LoadLocationsAsync();
        cmbLocation.DropDownOpened += async (_, _) =>
        {
            if (DateTime.Now - _locationsLoaded > TimeSpan.FromMinutes(1))
                await LoadLocationsAsync();
        };
    }

    private async Task LoadLocationsAsync()
    {
        // A hidden combo is not loaded, and because the timestamp stays old it loads on a later
        // drop-down.
        if (_loadingLocations || cmbLocation.Visibility != Visibility.Visible)
            return;

        _loadingLocations = true;
        try
        {
            var flat = new List<LocationTreeNode>();
            void Flatten(IEnumerable<LocationTreeNode> nodes)
            {
                // Depth-first, so each parent is listed just before its children.
                foreach (var n in nodes) { flat.Add(n); Flatten(n.Children); }
            }
            Flatten(await LocationTreeStore.LoadTreeAsync("", "Main Stock"));

            cmbLocation.ItemsSource = flat;

            // Re-bind after ItemsSource change so SelectedValue resolves
            cmbLocation.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();

            _locationsLoaded = DateTime.Now;
        }
        catch (Exception)
        {
            // Silently ignore location load failures
        }
        finally { _loadingLocations = false; }
    }

    private void cmbLocation_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        if (_loadingLocations || DataContext is not InventoryVM vm
            || vm.tempData is null) return;

        if (cmbLocation.SelectedItem is not LocationTreeNode node) return;
        // Skips re-applying when the node already matches the stored location id after
        // normalising.
        if (StockLocationIdConverter.Normalise(vm.tempData.InvDataMore.LocationId)
            == node.StockLocationId) return;

        vm.tempData.ApplyLocation(node);
    }

    private async void PickLocation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not InventoryVM vm || vm.tempData is null) return;
        var d = vm.tempData;

        var pick = Items.UC_LocationTreePicker.Pick(d.InvDataMore.LocationId);
        if (pick is not null) d.ApplyLocation(pick);

        // Reload tree in case a new location was created
        _locationsLoaded = DateTime.MinValue;
        // Clearing the timestamp first means that if this load is skipped, because one is already
        // running or the combo is hidden, the next drop-down opening still reloads.
        await LoadLocationsAsync();
    }

    private void DecimalQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Example: with text "12", the caret at the end and "a" typed, the result is "12a", which
        // fails double.TryParse in the current culture, so the character is dropped. Deletions do
        // not raise this event.
        if (sender is not TextBox tb) return;

        // Read and preview what the full proposed value would be
        string current = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
                                .Insert(tb.SelectionStart, e.Text);

        // cancel the keystroke if the result isn't a valid double
        e.Handled = string.IsNullOrEmpty(current) || !double.TryParse(current, out _);
    }

    public void FocusQuantity()
    {
        txtPurchaseQty?.Focus();
        txtPurchaseQty?.SelectAll();
    }

    public void CommitPurchaseQuantity()
    {
        if (txtPurchaseQty == null) return;
        // Pushes the typed text into the bound property while focus stays in the box.
        txtPurchaseQty.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void PurchaseQty_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter commits without moving focus; any other key goes to NextFocus, which acts
        // only on plain Enter.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CommitPurchaseQuantity();
            return;
        }

        NextFocus(sender, e);
    }

    /* MARK Controls Methods */
    private void NextFocus(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;

        e.Handled = true;

        // A DatePicker gets a synthetic Tab through the input system rather than MoveFocus on the
        // picker itself.
        if (sender is DatePicker)
        {
            var args = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, System.Windows.Input.Key.Tab)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };

            InputManager.Current.ProcessInput(args);
        }
        else
        {
            if (sender is FrameworkElement elem) elem.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Selecting the new box's text lets the next keystrokes replace it.
            if (Keyboard.FocusedElement is TextBox tb) tb.SelectAll();
        }
    }
}
