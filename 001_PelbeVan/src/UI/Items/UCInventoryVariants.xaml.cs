using ZendeRix.VM.Purchase;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{
    public partial class UCInventoryVariants : UserControl
    {
        /// <summary>
        /// Bound to the window-level DataContext; the editable grid uses the InventoryData passed
        /// alongside it.
        /// </summary>
        private readonly InventoryVM inventoryVM;

        public UCInventoryVariants(InventoryVM _inventoryVM, InventoryData data)
        {
            // The DataContext is set before InitializeComponent so XAML bindings resolve against
            // the view model from the start.
            inventoryVM = _inventoryVM;
            DataContext = inventoryVM;
            InitializeComponent();
            // Set after InitializeComponent because mainGrid exists only then. It overrides the
            // view model, so every itemVariant binding resolves against this item.
            mainGrid.DataContext = data;

            // Grouping is attached before the sync so regenerated rows appear already grouped by
            // Type.
            ApplyGrouping(data);
            SyncOnOpen(data);
        }

        /// <summary>
        /// When an item that already has variants is opened for editing, rebuild the type
        /// selection from its variants and refresh the variant set from that type.
        /// </summary>
        private void SyncOnOpen(InventoryData data)
        {
            // A new item or one without variants keeps its empty state; there is no type selection
            // to rebuild.
            if (data?.itemVariant == null ||
                !data.itemVariant.Variants.Any())
                return;

            data.itemVariant.SyncTypeSelectionFromVariants();

            RefreshFromVariantType(data);
        }

        private void RefreshFromVariantType(InventoryData data)
        {
            // The default price is applied after regeneration so newly created rows receive it.
            data.itemVariant.RefreshVariantsFromType();
            data.itemVariant.ApplyDefaultPrice(data.SalesWithoutTaxPerUnit);
            ApplyGrouping(data);
            // Forces the grouped view to re-evaluate rows whose Type changed in place.
            System.Windows.Data.CollectionViewSource.GetDefaultView(data.itemVariant.Variants)?.Refresh();
        }

        private async void btnManageVariantType_Click(object sender, RoutedEventArgs e)
        {
            // Open the type manager, then reload the saved variant types.
            ZendeRix.cs.PelbeVanMainHelper2.GetService().OpenVariantTypeWindow();

            // Awaited so the type list is reloaded before the selection is rebuilt from it.
            await ZendeRix.Models.Sealed.PelbevanPref._itemsVariants.LoadFromPref();

            // After types changed, reconstruct the type selection from this item's existing
            // variants and regenerate so the grid captures any type-level changes.
            if (mainGrid.DataContext is InventoryData data && data.itemVariant != null)
            {
                data.itemVariant.SyncTypeSelectionFromVariants();
                RefreshFromVariantType(data);
            }
        }

        private void btnClearVariantType_Click(object sender, RoutedEventArgs e)
        {
            if (mainGrid.DataContext is InventoryData data && data.itemVariant != null)
            {
                data.itemVariant.ClearVariantTypeSelection();
                // The combo is reset directly as well, so the displayed text clears even if the
                // binding leaves it stale.
                cmbVariantType.SelectedItem = null;
                cmbVariantType.Text = string.Empty;
            }
        }

        private void ApplyGrouping(InventoryData data)
        {
            if (data?.itemVariant?.Variants == null)
                return;

            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(data.itemVariant.Variants);
            // The Count check stops repeated calls from stacking duplicate Type groupings.
            if (view != null && view.GroupDescriptions.Count == 0)
            {
                view.GroupDescriptions.Add(
                    new System.Windows.Data.PropertyGroupDescription("Type"));
            }
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (mainGrid.DataContext is not InventoryData data)
                return;

            // The first type selection on an item without variants creates its variant holder
            // here.
            data.itemVariant ??= new ZendeRix.Models.InvetoryModel.ItemVariant();

            // If the type wasn't re-selected via the dropdown, find it by name from the separately saved VType.
            if (data.itemVariant.TempVariantType == null)
            {
                // Matches the saved type name case-insensitively; an unknown name leaves
                // TempVariantType null.
                var typeName = data.Item?.moredetails?.Variant?.VType;
                if (!string.IsNullOrWhiteSpace(typeName))
                    data.itemVariant.TempVariantType = data.itemVariant._AllVariantTypes
                        ?.FirstOrDefault(t => string.Equals(t.Type, typeName, StringComparison.OrdinalIgnoreCase));
            }

            data.itemVariant.IsItemVariant = true;

            // Only reset variants when a type is actually selected AND no variants exist yet.
            if (data.itemVariant.TempVariantType != null &&
                (data.itemVariant.Variants == null || !data.itemVariant.Variants.Any()))
            {
                data.itemVariant.OnItemsVariantChanged();
            }
            else
            {
                // Otherwise refresh the existing variants from the type
                data.itemVariant.RefreshVariantsFromType();
            }

            ApplyGrouping(data);
            System.Windows.Data.CollectionViewSource.GetDefaultView(data.itemVariant.Variants)?.Refresh();

            // Runs last so rows created or refreshed above pick up the current sale price.
            data.itemVariant.ApplyDefaultPrice(data.SalesWithoutTaxPerUnit);
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is FrameworkElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    // Marked handled only when focus was actually moved.
                    e.Handled = true;
                }

                // After the focus moves, select all text in the newly focused box
                // so a new value can be typed straight over the old one.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Keyboard.FocusedElement is TextBox focusedTb)
                        focusedTb.SelectAll();
                    else if (Keyboard.FocusedElement is Wpf.Ui.Controls.TextBox focusedWui)
                        focusedWui.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);

            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void AddNewCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any other key passes through untouched.
            if (e.Key != Key.Enter) return;

            if (sender is FrameworkElement fe)
            {
                // Enter is not marked handled; deferring returns focus here after its default
                // processing and selects the text for retyping.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Keyboard.Focus(fe);
                    if (fe is TextBox tb) tb.SelectAll();
                    else if (fe is Wpf.Ui.Controls.TextBox wtb) wtb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
