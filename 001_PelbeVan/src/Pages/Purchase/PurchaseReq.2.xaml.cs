/*
 * Drives keyboard entry on the purchase request page. Focus starts on the uidx field, Enter in the
 * item field moves to quantity, and Enter in quantity commits the typed value, runs the view
 * model's add command and returns focus to uidx for the next line. Quantity typing is limited to
 * text that still parses as a number, and text boxes select their whole content when focused.
 */
using System.Windows.Controls;
using PelbeVan.Controls;
using PelbeVan.cs;

using ZendeRix.VM.Purchase;
using System.Windows.Input;

namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Interaction logic for PurchaseReq.xaml
/// </summary>
public partial class PurchaseReq
{
    /// <summary>
    /// Up-key counter read and reset only by itemlist_KeyUp.
    /// </summary>
    private int upPressesAtTop;

    public PurchaseReq()
    {
        this.InitializeComponent();
    }

    private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without the expected view model the page leaves focus where it is.
        if (this.DataContext is not PurchaseReqVM)
            return;
        uidx.Focus();
    }

    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void TextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox tb)
        {
            tb.CaretIndex = tb.Text.Length;
            tb.SelectAll();
        }
    }

    private void purchase_Qty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Committed before AddBtn runs so the add uses the quantity just typed, not the last value
        // the binding pushed.
        CommitEntryQty();
        if (this.DataContext is PurchaseReqVM vm)
        {
            vm.AddBtn.Execute(null);
            uidx.Focus();
        }
    }

    /// <summary>Pushes the Qty field to the ViewModel before add/save.</summary>
    private void CommitEntryQty()
    {
        this.purchase_Qty?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        
    }

    private void DecimalQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb) return;
        // Builds the text as it would read after this keystroke, replacing any selection; e.g.
        // with 12 and the caret at the end, typing 5 gives 125 and is allowed, typing x gives 12x
        // and is blocked.
        var pending = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
        // Handled = true drops the keystroke; the parse uses the current culture's number format.
        e.Handled = string.IsNullOrEmpty(pending) || !double.TryParse(pending, out _);
    }

    private void Itemreque_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        this.purchase_Qty.Focus();
    }

    private void itemlist_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Up && upPressesAtTop == 0)
        {
            upPressesAtTop = upPressesAtTop + 1;
            if (upPressesAtTop == 2)
            {
                this.Itemreque.Focus();
                upPressesAtTop = 0;
            }
        }
    }
}
