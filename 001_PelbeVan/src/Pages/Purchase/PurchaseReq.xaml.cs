/*
 * Keyboard-driven code-behind for the purchase requisition entry page. Focus starts on uidx, and
 * Enter in the item field moves focus to quantity. Enter in the quantity box pushes the typed
 * value to the view model, runs its add command and returns focus to uidx for the next line.
 * Quantity keystrokes are accepted only if the resulting text still parses as a number. Supplier
 * changes are forwarded to a view-model command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.VM.Purchase;
using PelbeVanItemHelper = ZendeRix.cs.PelbeVanItemHelper2;

namespace PelbeVan.Pages.Purchase;

public partial class PurchaseReq : Page
{
    int upPressesAtTop = 0;

    public PurchaseReq()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e) {
        // Focus is set only when the page is bound to a purchase requisition view model.
        if (DataContext is not PurchaseReqVM)
            return;
        uidx.Focus();
    }

    private void NextTab(object sender, KeyEventArgs e) {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
        var textBox = sender as TextBox;
        if (textBox == null)
            return;
        // The caret goes to the end and then all text is selected, so the next keystroke replaces
        // the old value.
        textBox.CaretIndex = textBox.Text.Length;
        textBox.SelectAll();
    }

    // Qty-Enter key invokes AddBtn
    private void purchase_Qty_KeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter || e.Key == Key.Return) {
            // Pushes the box's text to its bound source now, so AddBtn runs with the quantity just
            // typed rather than whatever the binding last sent.
            CommitEntryQty();
            if (DataContext is PurchaseReqVM vm) {
                vm.AddBtn.Execute(null);
                // Returning focus to uidx readies the page for the next line.
                uidx.Focus();
            }
        }
    }

    private void CommitEntryQty() {
        BindingExpression? be = purchase_Qty?.GetBindingExpression(TextBox.TextProperty);
        be?.UpdateSource();
    }

    private void DecimalQty_PreviewTextInput(object sender, TextCompositionEventArgs e) {
        if (sender is not TextBox textBox)
            return;
        // Builds the text as it would read after this keystroke, replacing any selection: with
        // "12" shown and "2" selected, typing "5" gives "15".
        string fullText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                          .Insert(textBox.SelectionStart, e.Text);
        // Setting Handled blocks the keystroke; typing "a" after "12" gives "12a", which fails to
        // parse and is dropped.
        e.Handled = string.IsNullOrEmpty(fullText) || !double.TryParse(fullText, out _);
    }

    // The supplier picked for the line: the requisition takes its name and keeps it for the next lines.
    private void Supplier_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (DataContext is PurchaseReqVM vm)
            vm.TempSupplierChangedCommand.Execute(null);
    }

    private void Itemreque_KeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter)
            purchase_Qty.Focus();
    }

    private void itemlist_KeyUp(object sender, KeyEventArgs e) {
        if (e.Key == Key.Up && upPressesAtTop == 0) {
            upPressesAtTop += 1;
            if (upPressesAtTop == 2) {
                Itemreque.Focus();
                upPressesAtTop = 0;
            }
        }
    }
}
