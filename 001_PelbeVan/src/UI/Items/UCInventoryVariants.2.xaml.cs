/*
 * Binds the control to an InventoryVM and its mainGrid to one InventoryData record, then groups
 * that record's variant rows by Type through ApplyGrouping. Closing the variant-type drop-down
 * resolves a type if none was chosen, lets the model build variants for an empty list, and
 * reapplies grouping. The Enter key handlers either move focus onward or keep it in place, and
 * then select the focused box's text.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeVan.cs;
using PelbeVan.Utilities;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsVariantsPref;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryVariants.xaml
    /// </summary>
    public partial class UCInventoryVariants : UserControl
    {
        InventoryVM inventoryVM;

        public UCInventoryVariants(InventoryVM _inventoryVM, InventoryData data)
        {
            inventoryVM = _inventoryVM;
            // Set before InitializeComponent so bindings created while the XAML loads already
            // resolve against the view model.
            DataContext = inventoryVM;
            
            InitializeComponent();
            // Set after InitializeComponent because mainGrid exists only once the XAML is loaded,
            // and the grid's bindings then use the record instead of the view model.
            mainGrid.DataContext = data;

            ApplyGrouping(data);
        }

        /// <summary>
        /// Groups variant rows by their variant type.
        /// </summary>
        private void ApplyGrouping(InventoryData data)
        {
            // No grouping is possible until a variant collection exists, and the drop-down handler
            // calls this again later.
            if (data?.itemVariant?.Variants == null)
                return;

            var view = CollectionViewSource.GetDefaultView(data.itemVariant.Variants);
            // GetDefaultView returns the same view for the same collection, so this check keeps
            // repeated calls from adding a second Type grouping.
            if (view != null && view.GroupDescriptions.Count == 0)
            {
                view.GroupDescriptions.Add(
                    new PropertyGroupDescription("Type"));
            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (mainGrid.DataContext is not InventoryData data)
                return;

            data.itemVariant ??= new ZendeRix.Models.InvetoryModel.ItemVariant();

            if (data.itemVariant.TempVariantType == null)
            {
                // Fallback when no type was picked: the item's stored VType is matched against the
                // known types ignoring case, so "size" finds "Size", and no match leaves it null.
                var typeName = data.Item?.moredetails?.Variant?.VType;

                if (!string.IsNullOrWhiteSpace(typeName))
                {
                    data.itemVariant.TempVariantType =
                        data.itemVariant._AllVariantTypes
                            ?.FirstOrDefault(t =>
                                string.Equals(t.Type, typeName,
                                StringComparison.OrdinalIgnoreCase));
                }
            }

            data.itemVariant.IsItemVariant = true;
            if (data.itemVariant.TempVariantType != null)
            {
                // Variants are generated only for an empty or missing list, so reopening the
                // drop-down does not replace rows already entered.
                if (data.itemVariant.Variants == null || !data.itemVariant.Variants.Any())
                {
                    data.itemVariant.OnItemsVariantChanged();
                }
            }
            
            // Repeated here because Variants may now refer to a collection the constructor never
            // grouped.
            ApplyGrouping(data);
            
            // Refresh rebuilds the grouped view after the list was filled.
            CollectionViewSource.GetDefaultView(
                data.itemVariant.Variants)?.Refresh();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is FrameworkElement fe)
                {
                    fe.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }

                // Posted at Input priority so it runs after the focus move is processed, and
                // Keyboard.FocusedElement then holds the newly focused box.
                Dispatcher.BeginInvoke(() =>
                {
                    var textBox = Keyboard.FocusedElement;

                    if (textBox is TextBox tb)
                    {
                        tb.SelectAll();
                    }
                    else if (textBox is Wpf.Ui.Controls.TextBox w)
                    {
                        w.SelectAll();
                    }


                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        /// <summary>
        /// Unlike NextTab, Enter here keeps focus on the same box and leaves the event unhandled,
        /// then selects its text so the next entry overwrites it.
        /// </summary>
        private void AddNewCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            if (sender is FrameworkElement fe)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    Keyboard.Focus(fe);

                    if (fe is TextBox tb)
                    {
                        tb.SelectAll();
                    }
                    else if (fe is Wpf.Ui.Controls.TextBox w)
                    {
                        w.SelectAll();
                    }
                }, DispatcherPriority.Input);

            }
        }


    }
}
