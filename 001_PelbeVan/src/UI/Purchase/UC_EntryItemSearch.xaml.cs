/*
 * Handles Enter-key navigation for an item search entry with a barcode box and an item-name box,
 * and exposes a bindable ShowSellingProduct flag that defaults to true. With an InventoryVM as
 * DataContext, Enter in a filled box runs the matching lookup command, and Enter in any other
 * field asks the view model to focus purchase quantity. Without one, Enter only advances focus.
 * FocusBarcode and FocusItemNameSearch are public so other code can place the cursor.
 */
using ZendeRix.VM.Purchase;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Purchase;

public partial class UC_EntryItemSearch : UserControl
{
    public static readonly DependencyProperty ShowSellingProductProperty =
        DependencyProperty.Register(nameof(ShowSellingProduct), typeof(bool), typeof(UC_EntryItemSearch), new PropertyMetadata(true));

    public bool ShowSellingProduct
    {
        get => (bool)GetValue(ShowSellingProductProperty);
        set => SetValue(ShowSellingProductProperty, value);
    }

    public UC_EntryItemSearch()
    {
        this.InitializeComponent();
    }

    
    /* MARK: Controls Methods */
    private void NextFocus(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+Enter is left alone so it can reach other handlers; only plain Enter is taken over
        // here.
        if (e.Key == System.Windows.Input.Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (sender == txtBarcode)
            {
                e.Handled = true;

                if (string.IsNullOrWhiteSpace(txtBarcode?.Text))
                {
                    FocusItemNameSearch();
                    return;
                }
                else if (!string.IsNullOrWhiteSpace(txtBarcode?.Text) &&
                         !string.IsNullOrWhiteSpace(txtItemNameSearch?.Text))
                {
                    // When both boxes are filled, this re-enters as if Enter came from the
                    // item-name box, so the item-name lookup runs instead of the barcode lookup.
                    SkiptxtItemNameSearch(e);
                    return;
                }
            }
            else if (sender == txtItemNameSearch)
            {
                e.Handled = true;
                if (string.IsNullOrWhiteSpace(txtItemNameSearch?.Text)) { FocusBarcode(); return; }
            }
            else
            {
                e.Handled = true;
            }

            // Reached with a barcode alone (barcode lookup), a filled item name (item-name
            // lookup), or any other sender, which moves on to quantity.
            if (DataContext is InventoryVM vm)
            {
                if (sender == txtBarcode && !string.IsNullOrWhiteSpace(txtBarcode.Text))
                {
                    vm.UidWiseCheckNameCommand?.Execute(null);
                    return;
                }
                else if (sender == txtItemNameSearch && !string.IsNullOrWhiteSpace(txtItemNameSearch.Text))
                {
                    vm.ItemWiseCheckNameCommand?.Execute(null);
                    return;
                }

                vm.PurchaseQtyFocus?.Invoke();
            }
            else
            {
                if (sender is DatePicker)
                {

                    // A DatePicker keeps focus inside its own text part, so a synthetic Tab
                    // keystroke is fed through the input system instead of calling MoveFocus.
                    var args = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, System.Windows.Input.Key.Tab)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };

                    InputManager.Current.ProcessInput(args);
                }
                else
                {
                    if (sender is FrameworkElement elem) elem.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    if (Keyboard.FocusedElement is TextBox tb) tb.SelectAll();
                }
            }
        }
    }

    private void SkiptxtItemNameSearch(KeyEventArgs e)
    {

        NextFocus(txtItemNameSearch, e);
    }

    public void FocusBarcode()
    {
        txtBarcode?.Focus();
        // The caret goes to the end rather than selecting the text, so further typing appends to
        // the barcode.
        if (!string.IsNullOrEmpty(txtBarcode?.Text)) { txtBarcode.CaretIndex = txtBarcode.Text.Length; }
    }

    public void FocusItemNameSearch()
    {
        txtItemNameSearch?.Focus();
        txtItemNameSearch?.SelectAll();
    }

    private void txtItemNameSearch_KeyUp(object sender, KeyEventArgs e)
    {
        // The Down arrow moves into the result list and preselects its first row.
        if (e.Key == Key.Down) { ListPurchase.Focus(); ListPurchase.SelectedIndex = 0; }

        if (e.Key == Key.Enter && !string.IsNullOrEmpty(txtItemNameSearch.Text))
            if (DataContext is InventoryVM vm) vm.PurchaseQtyFocus?.Invoke(); //focus on qty
    }

}
