/*
 * Code-behind for a WPF item master editor. It attaches to an ItemsMasterVM once that becomes the
 * DataContext and gives the view model focus callbacks and a dialog launcher, so the view model
 * can move the view without referring to its controls. Keyboard handlers move focus between fields
 * on Enter, filter typed numeric input and run a two-step HSN search list. Other handlers open
 * dialogs for sub categories and warranty or guarantee details, then reload or notify the view
 * model. Most handlers return early while VM is null, because VM is only set once a matching
 * DataContext arrives.
 */
using PelbeVan.cs;
using PelbeVan.Dialogs;
using PelbeVan.Dialogs.Items;
using PelbeVan.ViewModel;
using ZendeRix;
using ZendeRix.Helpers;
using ZendeRix.j;
using ZendeRix.Models;
using ZendeRix.Models.ClearTax;
using ZendeRix.VM.Stock;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UC_ItemsMaster.xaml
    /// </summary>
    public partial class UC_ItemsMaster : UserControl
    {
        /// <summary>
        /// Set only in the DataContextChanged handler, and stays null until an ItemsMasterVM is
        /// assigned as DataContext.
        /// </summary>
        public ItemsMasterVM? VM;
        /// <summary>
        /// Counts Up key releases while the HSN list's first row is selected; after the second
        /// press focus returns to txtHSN and the count goes back to zero.
        /// </summary>
        int upPressesAtTop = 0;
        public UC_ItemsMaster()
        {
            InitializeComponent();
            // Subscribing to the change, instead of reading DataContext once, means a view model
            // assigned after construction still gets wired.
            this.DataContextChanged += UC_ItemsMaster_DataContextChanged;
        }

        private void UC_ItemsMaster_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other type is ignored, so the previous VM and its callbacks
            // stay in place.
            if (e.NewValue is ItemsMasterVM vm)
            {
                VM = vm;
                WireVm();
            }
        }

        /// <summary>
        /// Each assignment replaces the delegate already on the view model, so running this again
        /// for the same VM leaves only one set of callbacks.
        /// </summary>
        private void WireVm()
        {
            if (VM == null) return;

            VM.BarcodeFocus = () => txtBarcode.Focus();

            VM.CustomerGroupFocus = () => CustomerGroup.Focus();
            VM.GPriceFocus = () => GPrice.Focus();
            VM.PreprodItemTxtFocus = () => PreprodItemTxt.ItemNameTxt.Focus();
            VM.txtAddonTitleFocus = () => txtAddonTitle.Focus();
            // This callback resets childQty to its first entry instead of moving focus.
            VM.childQtySelectedIndex = () => childQty.SelectedIndex = 0;
            VM.ShowWarrantyGuaranteeEditorFn = ShowWarrantyGuaranteeDialog;
        }

        /// <summary>
        /// Opens <see cref="ItemWarrantyGuaranteeEdit"/> and invokes <paramref name="onComplete"/> with the dialog result.
        /// </summary>
        private void ShowWarrantyGuaranteeDialog(Action<bool> onComplete)
        {
            // With nothing to edit, the caller is still told the result, as false, so code waiting
            // on onComplete is not left hanging.
            if (VM?.ItemTemp?.moredetails?.WarrantyGuarantee == null)
            {
                onComplete?.Invoke(false);
                return;
            }

            var dialogVm = new ItemWarrantyGuaranteeDialogVM(
                VM.ItemTemp.moredetails.WarrantyGuarantee,
                VM.SubscriptionPeriods,
                ok =>
                {
                    // NotifyWarrantyGuaranteeChanged is raised only on a positive result, and
                    // before the caller's callback runs.
                    if (ok)
                        VM.NotifyWarrantyGuaranteeChanged();
                    onComplete?.Invoke(ok);
                });

            var editor = new ItemWarrantyGuaranteeEdit { DataContext = dialogVm };
            var host = new PelbeVanDialogHost(editor);
            // CloseDialog may be invoked from another thread, so the close is routed through the
            // host's Dispatcher when the current thread has no access.
            dialogVm.CloseDialog = () =>
            {
                if (host.Dispatcher.CheckAccess())
                    host.Close();
                else
                    host.Dispatcher.Invoke(() => host.Close());
            };
            // ShowDialog blocks until the host closes, so this method returns only after the
            // dialog ends.
            host.ShowDialog();
        }

        private async void txtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Enter)
            {
                // The Enter key is marked handled and focus moves to the item name before the
                // barcode lookup is awaited.
                e.Handled = true;
                ItemnameNEW.Focus();
                if(VM != null)
                await VM.SearchBarcode();
            }
        }

        /// <summary>
        /// Setting e.Handled to true rejects the typed text. For example, typing "." into "12.5" is
        /// rejected by the first check, typing "a" is rejected because IsTextNumeric finds a
        /// character outside 0-9 and '.', and typing "7" is accepted. Only the current text is
        /// checked, not the text with the new character added.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            var tb = sender as TextBox;
            string proposedText = tb?.Text;

            // Only allow one decimal point
            if (e.Text == "." && proposedText != null && proposedText.Contains('.'))
            {
                e.Handled = true;
                return;
            }
            e.Handled = IsTextNumeric(e.Text);
        }

        /// <summary>
        /// Returns true when the input holds any character other than a digit or '.', meaning the
        /// input must be blocked; an empty string returns false.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            var reg = new System.Text.RegularExpressions.Regex("[^0-9.]"); // Allow digits and decimal point
            return reg.IsMatch(str);
        }

        /// <summary>
        /// This handler and the two after it pass the key event to the shared NextTab helper.
        /// </summary>
        private void ItemnameNEW_KeyUp(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void location_Copy_KeyUp(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void Tax_KeyUp(object sender, KeyEventArgs e)
        {
            FocusOnEnter(e, txtNick);
        }
        private void Department_KeyUp(object sender, KeyEventArgs e)
        {
            FocusOnEnter(e, cmbMainCategory);
        }

        private void PurchasePrice_KeyUp(object sender, KeyEventArgs e)
        {
            FocusOnEnter(e, PTax);
        }

        private void PurchaseTax_KeyUp(object sender, KeyEventArgs e)
        {
            FocusOnEnter(e, Cost);

        }
        /// <summary>
        /// Ctrl+Enter is left unhandled. After the move, a focused TextBox has its whole text
        /// selected, so typing replaces the old value. A null target still marks the key as
        /// handled.
        /// </summary>
        private static void FocusOnEnter(KeyEventArgs e, FrameworkElement target)
        {
            if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                return;
            e.Handled = true;
            target?.Focus();

            if (Keyboard.FocusedElement is TextBox tb)
            {
                tb.CaretIndex = tb.Text.Length;
                tb.SelectAll();
            }
        }

        /// <summary>
        /// Selects all text whenever a box gains focus, so a new entry overwrites the old one.
        /// </summary>
        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
            
        }

        /// <summary>
        /// Doubles backslashes and single quotes for use inside single-quoted SQL literals, for
        /// example O'Brien\x becomes O''Brien\\x.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private async void button1_Copy1_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null) return;
            var mainCat = VM.ItemTemp.main;
            var category = VM.ItemTemp.Category;
            if (mainCat == null) return;
            if (category == null) return;
            // The statement is passed as a prefix that ends after main's value and a suffix ");",
            // which leaves the sub column's value to go between them.
            Window window = new AddSingleItemM
                    ("INSERT INTO `subcat` (`category`,`main`,`sub`) VALUES ('" + EscapeSql(category) + "','" + EscapeSql(mainCat) + "',", ");", "Sub category", VM.ItemTemp)
            {
                Owner = Window.GetWindow(this),
                Title = "Sub Category"
            };
            window.ShowDialog();
            // After the dialog closes, isListLoading is cleared, the sub categories are reloaded
            // and then the selected department is applied again, in that order.
            VM.TempCategories.isListLoading = false;
            await VM.TempCategories.LoadSubSubCategories();
            VM.TempCategories.OnSelectedDeptChanged();
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Checking backorder sets reorder level and max stock to -1 and locks both fields.
            // Unchecking sets both to 0 and unlocks them, which discards any earlier values.
            if (backorder.IsChecked == true)
            {
                reorderlevel.Text = "-1";
                reorderlevel.IsEnabled = false;
                MaxStockTxt.Text = "-1";
                MaxStockTxt.IsEnabled = false;
            }
            else
            {
                reorderlevel.Text = "0";
                reorderlevel.IsEnabled = true;
                MaxStockTxt.Text = "0";
                MaxStockTxt.IsEnabled = true;
            }
        }

        private async void  BrcodeNames_DropDownClosed_1(object sender, EventArgs e)
        {
            try
            {
                if (BrcodeNames.SelectedItem == null || VM == null) return;
                // The template's path is copied into RawjsonTxt1, and that text is what LoadJson
                // receives after AddBarcodeItem runs. Errors from either await are shown as a
                // message instead of escaping the async void handler.
                if (!string.IsNullOrEmpty(BrcodeNames.SelectedItem.ToString()))
                {
                    PrintTemplate brcTemp = (PrintTemplate)BrcodeNames.SelectedItem;
                    RawjsonTxt1.Text = brcTemp.path;
                    await ZendeRix.cs.PelbeVanItemHelper.AddBarcodeItem(VM.ItemTemp, VM.ItemTemp.uidx, 0);
                    await VM.LoadJson(RawjsonTxt1.Text);
                    printbar.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowN(ex.Message);
            }
        }

        private void PriceGroup_DropDownClosed(object sender, EventArgs e)
        {
            if (VM == null) return;
            VM.SelectionChangedPriceGroup();

        }

        private void listHsnSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listHsnSearch.SelectedItem == null || VM == null) return;
            // canHsnSearch is switched off while SelectedHsn is set and switched back on
            // afterwards. The Enter path in itemlist_KeyUp repeats the same sequence.
            VM.canHsnSearch = false;
            VM.SelectedHsn = (HsnModel.Hit)listHsnSearch.SelectedItem;
            VM.canHsnSearch = true;
            txtNick.Focus();
            VM.HsnSearchPopupOpen = false;
        }

        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (VM == null) return;
            if (e.Key == Key.Enter)
            {
                if (listHsnSearch.SelectedItem == null) return;
                VM.canHsnSearch = false;
                VM.SelectedHsn = (HsnModel.Hit)listHsnSearch.SelectedItem;
                VM.canHsnSearch = true;
                txtNick.Focus();
                VM.HsnSearchPopupOpen = false;
            }
            if (e.Key == Key.Up)
            {
                // Example: with the first row selected, one Up press raises the count to 1 and a
                // second raises it to 2, which moves focus to txtHSN and resets the count.
                if (listHsnSearch.SelectedIndex == 0)
                {
                    upPressesAtTop = upPressesAtTop + 1;
                    if (upPressesAtTop == 2)
                    {
                        txtHSN.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }
        private void txtHSN_KeyUp(object sender, KeyEventArgs e)
        {
            if (VM == null) return;
            // Enter moves on to txtNick only while the search text is empty; Down moves into the
            // list and selects its first row.
            if (e.Key == Key.Enter && string.IsNullOrEmpty(VM.HsnSearch))
            {
                txtNick.Focus();
            }
            if (e.Key == Key.Down)
            {
                listHsnSearch.Focus();
                listHsnSearch.SelectedIndex = 0;
            }
        }


        private void OrderTypeAmounts_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = VM?.ItemTemp;
                if (item == null)
                    return;
                // Rows are seeded first. Each row then takes the DisplayName of the order type
                // whose key matches its OrderType, ignoring case, and rows without a match keep
                // their current name.
                item.EnsureOrderTypeAmountsSeeded();

                var orderTypes = PelbevanPref._orgRules?.POS?.OrderTypeList;
                if (orderTypes == null)
                    return;

                foreach (var row in item.OrderTypeAmounts)
                {
                    var meta = orderTypes.FirstOrDefault(x =>
                        string.Equals(x.Key, row.OrderType, StringComparison.OrdinalIgnoreCase));
                    if (meta != null)
                        row.DisplayName = meta.DisplayName;
                }
            }
            catch
            {
            }
        }

        private void WarrantyGuarantee_Checked(object sender, RoutedEventArgs e)
        {
            // The suppress flag lets the dialog callback uncheck the box without this pair of
            // handlers reacting, so a cancelled dialog does not also clear the warranty data.
            if (VM == null || VM.SuppressWarrantyCheckboxEvent)
                return;

            // When warranty data already exists, checking the box keeps it and no dialog opens.
            if (VM.ItemTemp?.moredetails?.WarrantyGuarantee?.HasData == true)
                return;

            ShowWarrantyGuaranteeDialog(ok =>
            {
                // Only a cancelled or failed dialog reaches the uncheck below, which reverts the
                // box.
                if (ok)
                    return;

                if (sender is CheckBox cb)
                {
                    VM.SuppressWarrantyCheckboxEvent = true;
                    cb.IsChecked = false;
                    VM.SuppressWarrantyCheckboxEvent = false;
                }
            });
        }

        private void WarrantyGuarantee_Unchecked(object sender, RoutedEventArgs e)
        {
            if (VM == null || VM.SuppressWarrantyCheckboxEvent)
                return;

            // Only an uncheck made by the user, not one made under the suppress flag, clears the
            // stored warranty and guarantee.
            VM.ClearWarrantyGuarantee();
        }
    }
}
