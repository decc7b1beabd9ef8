/*
 * Edits the variants of the item bound as this control's DataContext. When an item is bound or the
 * type combo closes, tax is synced, variant rows are rebuilt from the chosen types, and the shared
 * default view of the rows is grouped by Type. The Done button runs ReloadVariantItem, which fills
 * in a default quantity, code and price, then copies rows with a quantity into the matching saved
 * entry of itemVariantList. Key and button handlers add or remove codes on a row and move focus on
 * Enter.
 */
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using WooCommerceNET.WooCommerce.v3;
using PelbeVan.cs;
using static ZendeRix.cs.PelbeVanHelper1;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DatePicker = System.Windows.Controls.DatePicker;

namespace PelbeVan.UI.Items
{
    public partial class UC_VariantinItemsMain : System.Windows.Controls.UserControl
    {
        public UC_VariantinItemsMain()
        {
            InitializeComponent();
            // Runs setup each time a new item is bound, not only once at construction.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext, including null when unbound, is ignored.
            if (e.NewValue is not ItemsMain item)
            {
                return;
            }

            item.SyncItemVariantTax();

            var itemVariant = item.moredetails?.itemVariant;
            // Rows are rebuilt only when some already exist; an item with none stays empty until a
            // type is picked in the combo.
            if (itemVariant != null && itemVariant.Variants.Any())
            {
                itemVariant.SyncTypeSelectionFromVariants();
                itemVariant.RefreshVariantsFromType();
            }

            ApplyGrouping();
        }

        private void btnClearVariantType_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ItemsMain item || item.moredetails?.itemVariant == null)
            {
                return;
            }

            // Clears both the model's selection and the combo's selected item and typed text, so
            // the combo does not keep showing the old type.
            item.moredetails.itemVariant.ClearVariantTypeSelection();
            cmbVariantType.SelectedItem = null;
            cmbVariantType.Text = string.Empty;
        }

        private void ApplyGrouping()
        {
            if (DataContext is not ItemsMain item || item.moredetails?.itemVariant?.Variants == null)
            {
                return;
            }

            // GetDefaultView returns one shared view per collection, so a grouping added here
            // persists; the Count check stops a duplicate "Type" grouping on every rebind or
            // drop-down close.
            var view = CollectionViewSource.GetDefaultView(item.moredetails.itemVariant.Variants);
            if (view != null && view.GroupDescriptions.Count == 0)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("Type"));
            }
        }

        private void btnManageVariantType_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemsMain item)
            {
                item.IsManageVariantTypesOpen = true;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {

                // Marks Enter handled so parent handlers that skip handled events do not also
                // react to it.
                e.Handled = true;
               
                // Assumes the sender is a TextBox bound to a PurchaseVariants; when AddCodeList
                // returns false, the text is selected so the user can retype it.
                if (!((sender as TextBox).DataContext as PurchaseVariants).AddCodeList()) 
                {
                    (sender as TextBox).SelectAll();
                }
            }
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            ReloadVariantItem();
        }

        /// <summary>
        /// Order matters: quantities are defaulted first, so the later Qty &gt; 0 filters include
        /// rows just set to 1. For example, a SingleCode row with Qty 0, Code "A1" and Price 0 gets
        /// Qty 1, keeps its code, and takes the item's SellingPrice. Each All call only visits
        /// every match, because its lambda always returns true.
        /// </summary>
        public void ReloadVariantItem() 
        {
            (DataContext as ItemsMain)?.SyncItemVariantTax();

            if ((DataContext as ItemsMain).moredetails.itemVariant.Variants.Count > 0)
            {
                (DataContext as ItemsMain).moredetails.itemVariant.Variants.Where(x => x.SingleCode && x.Qty == 0 && (!string.IsNullOrEmpty(x.Code) || x.Price != 0)).All(z => { z.Qty = 1; return true; });

                (DataContext as ItemsMain).moredetails.itemVariant.Variants.Where(x => x.SingleCode && x.Code == "" && x.Qty > 0 ).All(z => { z.Code = (this.DataContext as ItemsMain).uidx; return true; });

                (DataContext as ItemsMain).moredetails.itemVariant.Variants.Where(x => x.Price == 0 && x.Qty > 0).All(y => { y.Price = (this.DataContext as ItemsMain).SellingPrice; return true; });
            }

            ItemsMain item = DataContext as ItemsMain;
            
            // Only saved entries with the same invId as the working itemVariant are updated, and
            // only when the list has entries.
            if (item.moredetails.itemVariantList.Any()) 
            {
                item.moredetails.itemVariantList.Where(x => item.moredetails.itemVariant.invId == x.invId).All(variant =>
                {
                    foreach (PurchaseVariants CheckItem in variant.Variants)
                    {
                        // The quantity starts as the saved row's Qty and is replaced by VQty from
                        // the first item in _itemList with the same UID, code, variant name and
                        // idx.
                        var qty = Convert.ToDouble(CheckItem.Qty);
                        if (ItemsModel._itemList.ItemList.Any(x => x.UID == item.UID && x.code == CheckItem.Code && x.moredetails.Variant.VName == CheckItem.Name && x.moredetails.Variant.VIdx == CheckItem.idx)) 
                        {
                            qty = ItemsModel._itemList.ItemList.Where(x => x.UID == item.UID && x.code == CheckItem.Code && x.moredetails.Variant.VName == CheckItem.Name && x.moredetails.Variant.VIdx == CheckItem.idx).FirstOrDefault().moredetails.Variant.VQty;
                        }


                        // The quantity goes to working rows with the same idx and Type but a
                        // different Code.
                        item.moredetails.itemVariant.Variants.Where(var => CheckItem.Code != var.Code && CheckItem.idx == var.idx && CheckItem.Type == var.Type).All(var =>
                        {
                            var.Qty = Convert.ToInt32(qty.ToString());

                            MessageBox1.ShowN($"Code  {var.Code} Name  {var.Name} Qty  {var.Qty}");
                            return true;
                        });

                    }

                    // The saved row list is rebuilt from working rows with Qty > 0, so
                    // zero-quantity rows are dropped. ToList takes a snapshot before copying.
                    variant.Variants.Clear();

                    foreach (var CheckItem in item.moredetails.itemVariant.Variants.Where(x => x.Qty > 0).ToList())
                    {
                        variant.AddVariants(CheckItem.ShallowCopy());
                    }

                    return true;
                });

                

                // Saved rows are shallow copies, so they are separate row objects from the working
                // set disposed here.
                item.moredetails.itemVariant.Dispose();
            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (DataContext is not ItemsMain item)
            {
                return;
            }

            item.SyncItemVariantTax();

            var itemVariant = item.moredetails.itemVariant;
            itemVariant.IsItemVariant = true;

            // If a pending type exists and there are no rows yet, rows are generated from it.
            // Otherwise the existing rows are refreshed from the current types.
            if (itemVariant.TempVariantType != null && !itemVariant.Variants.Any())
            {
                itemVariant.OnItemsVariantChanged();
            }
            else
            {
                itemVariant.RefreshVariantsFromType();
            }

            ApplyGrouping();

            // Refreshing re-evaluates sorting and grouping after the rows changed.
            CollectionViewSource.GetDefaultView(itemVariant.Variants)?.Refresh();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // The checks compare exact runtime types, so a control of a derived type matches none
            // of them and focus does not move.
            if (typeof(TextBox) == sender.GetType())
            {
                ((TextBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (typeof(ComboBox) == sender.GetType())
            {
                ((ComboBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (typeof(DatePicker) == sender.GetType())
            {
                // For a DatePicker, a synthetic Tab key-down is sent through the input manager
                // instead, so focus moves as if Tab had been pressed.
                KeyEventArgs e2 = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(e2);
            }
            // Selects the text of the newly focused box so typing replaces it.
            if (Keyboard.FocusedElement is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void Chip_DeleteClick(object sender, RoutedEventArgs e)
        {
            (DataContext as ItemsMain).moredetails.itemVariant.Variants.Where(x => x.CodeList.Any(y => y.Code == ((sender as Button).DataContext as PurchaseVariants.VariantCode).Code)).All(x => {
                // Removes the chip's code from every row whose CodeList contains it, not just the
                // row that shows the chip.
                x.CodeList.Remove(a => a.Code == ((sender as Button).DataContext as PurchaseVariants.VariantCode).Code) ; return true; 
            });
        }

        private void btnAddCode_Click(object sender, RoutedEventArgs e)
        {
            var variant = (sender as Button).DataContext as PurchaseVariants;

            if (variant != null && !variant.AddCodeList())
            {
                // When adding fails, the sibling input box is focused with its text selected for
                // correction.
                var textBox = FindTextBoxInVisualTree(sender as Button);
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
        }

        private void btnRemoveVariantType_Click(object sender, RoutedEventArgs e)
        {
            // The type to remove travels in the button's Tag. The null-conditional chain makes
            // this a no-op when there is no item or variant.
            if (sender is Button button && button.Tag is string variantType)
            {
                (DataContext as ItemsMain)?.moredetails?.itemVariant?.RemoveVariantType(variantType);
            }
        }

        /// <summary>
        /// Searches only the button's direct parent, and only if that parent is a StackPanel. It
        /// returns null when there is no TextBox named txtAddNewCode among that panel's children.
        /// </summary>
        private Wpf.Ui.Controls.TextBox FindTextBoxInVisualTree(Button button)
        {
            var stackPanel = VisualTreeHelper.GetParent(button) as StackPanel;
            if (stackPanel != null)
            {
                foreach (var child in stackPanel.Children)
                {
                    if (child is Wpf.Ui.Controls.TextBox txtBox && txtBox.Name == "txtAddNewCode")
                    {
                        return txtBox;
                    }
                }
            }
            return null;
        }
    }
}
