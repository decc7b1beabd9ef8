/*
 * Code-behind for a goods receipt entry page. On load it takes the supplied GoodsReceiptVM, or
 * creates a standalone one when none was given, and sets the view-model's close action to go back
 * to the receipt note list. A non-standalone receipt loads its supplier first; a standalone one
 * puts focus on the uidx box. A pending-purchase combo works as a one-shot picker that loads the
 * chosen purchase into the receipt. Key handlers give an Enter-driven flow from item to quantity
 * to add, and the quantity boxes reject typed text that would not parse as a number.
 */
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using System.Windows.Controls;
using System.Windows;
using Wpf.Ui.Controls;
using System.Windows.Input;
using PelbeVan.Controls;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.cs;
using System;
using PelbeVan.cs;

namespace PelbeVan.Pages.Purchase
{
    public partial class GoodsReceipt : Page
    {
        /// <summary>
        /// Stays null until Page_Loaded runs, so every handler checks it before use.
        /// </summary>
        private GoodsReceiptVM? VM;

        public GoodsReceipt()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting DataContext here keeps Page_Loaded from replacing it with a new standalone
        /// view-model.
        /// </summary>
        public GoodsReceipt(GoodsReceiptVM vm) : this()
        {
            DataContext = vm;
        }
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Opened from the menu with no view-model: a new, standalone receipt.
            if (DataContext == null) DataContext = new GoodsReceiptVM(null);
            VM = DataContext as GoodsReceiptVM;
            if (VM == null) return;
            VM.CloseFn = () => PelbeVanMainHelper2.GetService().Navigate(MenuUri.GoodsReceiptNote);

            // Only a receipt opened with a view-model that is not standalone awaits supplier
            // setup. The focus step below then does not run for it.
            if (!VM.IsStandaloneEntry)
                await VM.InitializeSupplierAsync();

            if (VM.IsStandaloneEntry)
                uidx?.Focus();
        }

        private async void PendingPurchaseCombo_DropDownOpened(object sender, EventArgs e)
        {
            if (VM != null)
                await VM.RefreshPendingPurchasesAsync();
        }

        private void PendingPurchaseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VM == null || PendingPurchaseCombo.SelectedItem is not GrnPickItem item)
                return;
            // Clearing the selection lets the same purchase be picked again. The SelectionChanged
            // this raises returns early because SelectedItem is then null.
            PendingPurchaseCombo.SelectedItem = null;
            VM.LoadFromPurchaseCmd.Execute(item);
        }

        private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);

        /// <summary>Enter in Items field moves to quantity box.</summary>
        private void ItemName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                qtyBox?.Focus();
        }

        /// <summary>Enter in Qty field: commit qty, add item, focus Barcode.</summary>
        private void QtyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && VM != null)
            {
                // The qty text is pushed to the view-model first, so the add command uses the
                // value just typed.
                CommitEntryQty();
                VM.AddItemBtn.Execute(null);
                uidx?.Focus();
            }
        }

        /// <summary>Ensure typed qty is written to VM before add.</summary>
        private void CommitEntryQty()
        {
            // A TextBox Text binding with the default LostFocus trigger has not yet updated the
            // source while focus is still in the box, so it is forced here.
            qtyBox?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        }

        private void ActiveItem_Changed(object sender, RoutedEventArgs e) => VM?.RefreshSummary();

        private void DecimalQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;
            // Builds the text as it would look after the keystroke by replacing the selection with
            // the typed characters. For example, with "12" selected in "125", typing "a" gives
            // "a5"; that fails to parse and the input is blocked.
            var text = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
            e.Handled = string.IsNullOrEmpty(text) || !double.TryParse(text, out _);
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Checks the current text with the typed characters added at the end, ignoring caret
            // and selection. For example, "5" plus "x" gives "5x", which fails and is blocked.
            e.Handled = !(double.TryParse(((System.Windows.Controls.TextBox)sender).Text + e.Text, out _));
        }
    }
}
