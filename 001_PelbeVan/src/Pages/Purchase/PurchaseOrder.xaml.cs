/*
 * Code-behind for the purchase order entry page. On load it takes the PurchaseOrderVM from the
 * DataContext and gives it view callbacks: navigating to the purchase order report, focusing the
 * barcode search, focusing and selecting the quantity box, and committing that box's text. Only
 * after that does it initialise the view model and build the supplier checkboxes. Numeric input
 * filters block keystrokes that would leave text that does not parse. The multi-supplier panel
 * keeps its selection in VM.SelectedQuoteSuppliers, matched by SupplierId. Checkboxes, chip
 * removal and cancel all edit that list, and the checkbox list is rebuilt from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.SupplierModel;
using ZendeRix.VM.Purchase;
using PelbeVan.UI.Purchase;

namespace PelbeVan.Pages.Purchase
{

    public partial class PurchaseOrder : System.Windows.Controls.Page
    {
        /// <summary>
        /// Null until Page_Loaded runs, or when the DataContext is not a PurchaseOrderVM; every
        /// handler below checks it before use.
        /// </summary>
        private PurchaseOrderVM VM;

        public PurchaseOrder()
        {
            InitializeComponent();
        }

        public PurchaseOrder(PurchaseOrderVM vm) : this()
        {
            DataContext = vm;
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            VM = DataContext as PurchaseOrderVM;
            if (VM == null) return;

            // These callbacks are assigned before InitializeVM, so they are already in place
            // whenever the view model calls them.
            VM.CloseLpoWindow = () =>
            {
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.PurchaseOrderReport);
            };
            VM.FocusBarcodeFocus = () =>
            {
                ItemSearchUC.FocusBarcode();
            };
            VM.PurchaseQtyFocus = () =>
            {
                // Deferred to ApplicationIdle so focus and selection apply after pending layout
                // and input work, which could otherwise take focus away again.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    txtPurchaseQty?.Focus();
                    txtPurchaseQty?.SelectAll();
                }), DispatcherPriority.ApplicationIdle);
            };
            VM.CommitEntryPurchaseQty = CommitPurchaseQuantity;
            VM.InitializeVM();
            LoadSupplierCheckboxes("");
            VM.RefreshSupplierFilterOptions();
        }

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Pushes the box's current text into its bound source now, so the view model can read a
        /// quantity the user has typed but not yet committed through the binding's own trigger.
        /// </summary>
        private void CommitPurchaseQuantity()
        {
            txtPurchaseQty?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void DecimalQty_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Builds the text as it would read after the keystroke, with the selection replaced by
            // the typed text. For example, "125" with "2" selected, typing "9" gives "195".
            string newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                                        .Insert(textBox.SelectionStart, e.Text);

            double dummy;
            // Blocks the keystroke when the result is empty or fails double.TryParse under the
            // current culture, e.g. "12a".
            e.Handled = string.IsNullOrEmpty(newText) || !double.TryParse(newText, out dummy);
        }


        private void NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            double val;
            // Checks the box's full text with the typed text added at the end, whatever the caret
            // position or selection. The sender must be a TextBox or the cast throws.
            e.Handled = !double.TryParse(((TextBox)sender).Text + e.Text, out val);
        }

        // ==================== Multi-Supplier Checkbox Methods ====================

        private void LoadSupplierCheckboxes(string filter = "")
        {
            // Safe to call before the page has loaded: with no view model it leaves the list
            // untouched.
            if (VM == null) return;
            MultiSupplierListBox.Items.Clear();
            IEnumerable<Supplier_model> suppliers = VM.SupplierList;
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Case-insensitive substring match on the supplier name; suppliers with a null
                // name are dropped only when a filter is given.
                suppliers = suppliers.Where(s => s.Supplier != null && s.Supplier.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var supplier in suppliers)
            {
                var checkbox = new System.Windows.Controls.CheckBox
                {
                    Content = supplier.Supplier,
                    Tag = supplier,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(2, 0, 0, 0),
                    IsChecked = VM.SelectedQuoteSuppliers.Any(s => s.SupplierId == supplier.SupplierId)
                };
                // Handlers are attached after IsChecked is set in the initializer, so building the
                // list does not fire MultiSupplierCheck_Changed.
                checkbox.Checked += MultiSupplierCheck_Changed;
                checkbox.Unchecked += MultiSupplierCheck_Changed;
                MultiSupplierListBox.Items.Add(checkbox);
            }
        }

        private void SupplierSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only reacts when the sender is the Wpf.Ui text box; any other sender leaves the list
            // as it is.
            if (sender is Wpf.Ui.Controls.TextBox searchBox)
            {
                LoadSupplierCheckboxes(searchBox.Text);
            }
        }

        private void MultiSupplierCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (VM == null) return;
            if (sender is System.Windows.Controls.CheckBox checkbox && checkbox.Tag is Supplier_model supplier)
            {
                if (checkbox.IsChecked == true)
                {
                    // Add if not already present
                    if (!VM.SelectedQuoteSuppliers.Any(s => s.SupplierId == supplier.SupplierId))
                    {
                        // The SupplierId check above keeps the selection free of duplicates if a
                        // checkbox fires Checked twice.
                        VM.SelectedQuoteSuppliers.Add(supplier);
                    }
                }
                else
                {
                    // Remove from selection
                    var toRemove = VM.SelectedQuoteSuppliers.FirstOrDefault(s => s.SupplierId == supplier.SupplierId);
                    // Removal is by SupplierId rather than by reference, because the entry in the
                    // selection may be a different object with the same id.
                    if (toRemove != null) VM.SelectedQuoteSuppliers.Remove(toRemove);
                }
            }
        }

        private void ApplyMultiSupplier_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (VM == null) return;
            VM.ApplyMultiSupplierToItems();
        }

        private void RemoveSupplierChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (VM == null) return;
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Supplier_model supplier)
            {
                // Matched by SupplierId, as with the checkboxes.
                var toRemove = VM.SelectedQuoteSuppliers.FirstOrDefault(s => s.SupplierId == supplier.SupplierId);
                if (toRemove != null)
                {
                    VM.SelectedQuoteSuppliers.Remove(toRemove);
                }
                // Refresh checkboxes to sync
                LoadSupplierCheckboxes(SupplierSearchBox?.Text ?? "");
            }
        }

        private void CancelMultiSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null) return;
            // Clear any partial selection and close
            VM.SelectedQuoteSuppliers.Clear();
            // The selection is cleared before the panel is hidden, so nothing half-selected
            // carries over when it is reopened.
            VM.ShowMultiSupplierPanel = false;
            // Reset checkboxes
            LoadSupplierCheckboxes("");
        }
    }
}
