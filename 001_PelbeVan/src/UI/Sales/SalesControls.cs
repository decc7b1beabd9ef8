/*
 * Code-behind for several WPF user controls on the sales screens. Most of them only load their
 * XAML. The sales items grid lets the user reorder rows by drag and drop: pressing the mouse
 * records the row item and point; moving far enough starts the drag; hovering works out an
 * insertion index and draws a line; dropping asks the InvoiceMainDatas data context to move the
 * item. The shipping control moves between an address search box and its list with the keyboard.
 * The supply-type popup shows a base-country warning, switches auto mode and applies a new supply
 * type after the popup has closed.
 */
using PelbeVan.cs;
using PelbeVan.Dialogs;
using ZendeRix;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using static System.Net.WebRequestMethods;
using Grid = System.Windows.Controls.Grid;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UC_Rest_Single_ParentItem.xaml
    /// </summary>
    public partial class UC_Rest_Single_ParentItem : UserControl
    {
        public UC_Rest_Single_ParentItem()
        {
            InitializeComponent();
        }

    }

    public partial class UC_Rest_UnclosedGrid : UserControl
    {
        public UC_Rest_UnclosedGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The disable-invoice button is visible only when the sales access limit has invDisable
        /// set; it is set on each Loaded event, not bound.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            btnDisableInv.Visibility = PelbevanPref._accessLimit.sales.invDisable
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Interaction logic for UC_SalesItemsGridView.xaml
    /// </summary>
    public partial class UC_SalesItemsGridView : UserControl
    {
        /// <summary>
        /// Row item captured on mouse down and shared with the move and drop handlers; while it is
        /// null, mouse moves never start a drag.
        /// </summary>
        InvoiceData? _gridDragItem;
        /// <summary>
        /// Press point in grid coordinates; it is cleared just before DoDragDrop, so one press
        /// starts at most one drag.
        /// </summary>
        System.Windows.Point? _gridDragStart;
        /// <summary>
        /// A drag starts once the pointer moves at least this many units on either axis: 5 right
        /// and 9 down starts one, 5 and 5 does not.
        /// </summary>
        const double DragThreshold = 8.0;

        // Insertion feedback for drag-and-drop reordering.
        PelbeVan.Pages.Purchase.InsertionLineAdorner? _gridAdorner;
        /// <summary>
        /// Insertion index from the last DragOver, used by Drop; null makes Drop fall back to
        /// hit-testing the row under the pointer.
        /// </summary>
        int? _gridDropIndex;

        public UC_SalesItemsGridView()
        {
            InitializeComponent();
        }

        // ---------- Drag source: remember what was pressed ----------

        private void SalesDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is not DataGrid grid) return;

                // Pen/touch presses and presses on interactive controls don't start a drag.
                if (e.StylusDevice is not null || IsInteractiveControl(e.OriginalSource as DependencyObject))
                {
                    _gridDragItem = null;
                    _gridDragStart = null;
                    return;
                }

                // A press outside any row leaves the item null while still recording the start
                // point, so the move handler ignores it.
                var row = FindDataGridRowAt(grid, e.GetPosition(grid));
                _gridDragItem = row?.Item as InvoiceData;
                _gridDragStart = e.GetPosition(grid);
            }
            catch (Exception) // hit testing / visual-tree lookups can throw mid-layout
            {
                _gridDragItem = null;
                _gridDragStart = null;
            }
        }

        private void SalesDataGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // All three are needed: the left button must still be held down, and the press
                // must have landed on a row.
                if (e.LeftButton != MouseButtonState.Pressed || _gridDragItem is null || _gridDragStart is null)
                    return;
                if (sender is not DataGrid grid) return;

                var pos = e.GetPosition(grid);
                if (Math.Abs(pos.X - _gridDragStart.Value.X) < DragThreshold &&
                    Math.Abs(pos.Y - _gridDragStart.Value.Y) < DragThreshold)
                    return;

                _gridDragStart = null;
                // DoDragDrop runs the drag loop and returns only after a drop or a cancel, so the
                // DragOver and Drop handlers run during this call.
                DragDrop.DoDragDrop(grid, _gridDragItem, DragDropEffects.Move);
                _gridDragItem = null;
            }
            catch (Exception) // hit testing / visual-tree lookups can throw mid-layout
            {
                _gridDragItem = null;
                _gridDragStart = null;
            }
        }

        // ---------- Drop target ----------

        private void SalesDataGrid_DragOver(object sender, DragEventArgs e)
        {
            // Everything in this handler (hit-testing, visual-tree lookups, arithmetic)
            // can throw if layout is in flux. Swallowing keeps a missed indicator from
            // taking down the whole window.
            if (DataContext is not InvoiceMainDatas mainData) return;

            try
            {
                if (sender is not DataGrid grid) return;

                // The effect is set before the payload is read, so data of any other type shows
                // the no-drop cursor.
                e.Effects = e.Data.GetDataPresent(typeof(InvoiceData))
                    ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;

                if (!e.Data.GetDataPresent(typeof(InvoiceData)) ||
                    e.Data.GetData(typeof(InvoiceData)) is not InvoiceData dragged)
                    return;

                var collection = mainData.Data;
                if (collection is null) return;

                var pos = e.GetPosition(grid);
                var row = FindDataGridRowAt(grid, pos);

                int idx; double insertY;
                // This is -1 when the dragged item is not in this grid's collection.
                int oldIdx = collection.IndexOf(dragged);

                if (row?.Item is InvoiceData target)
                {
                    var targetIdx = collection.IndexOf(target);
                    var rowTop = row.TransformToAncestor(grid)
                                    .Transform(new System.Windows.Point(0, 0));
                    // The top half of a row inserts before it and the bottom half after it.
                    // Example: row top 100, height 30; a pointer at y 110 (under 115) draws the
                    // line at 100 with index targetIdx; at y 120 it draws at 130 with targetIdx +
                    // 1.
                    bool before = pos.Y < rowTop.Y + row.RenderSize.Height / 2;
                    insertY = before
                        ? rowTop.Y
                        : rowTop.Y + row.RenderSize.Height;
                    idx = before ? targetIdx : targetIdx + 1;

                    // dropping an item onto itself keeps its current position
                    if (target == dragged)
                        idx = oldIdx >= 0 ? oldIdx : idx;
                }
                else
                {
                    // empty space below the rows → drop at the end.
                    idx = collection.Count;
                    // The end-of-list line is drawn 2 units above the grid's bottom edge.
                    insertY = grid.ActualHeight - 2;
                }

                // Clamped to 0..Count, so the stored index is always a valid insertion position in
                // the current collection.
                idx = Math.Clamp(idx, 0, collection.Count);
                _gridDropIndex = idx;
                ShowGridInsertionLine(grid, insertY);
            }
            catch (Exception) // hit testing / visual-tree lookups can throw mid-layout
            {
                // A failed hover clears the line and the stored index, so a drop then uses the
                // hit-test fallback.
                HideGridInsertionLine();
                _gridDropIndex = null;
                e.Effects = DragDropEffects.None;
            }
        }

        private void SalesDataGrid_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // The line is hidden first, so it goes away even when the drop is rejected below.
                HideGridInsertionLine();

                if (sender is not DataGrid grid ||
                    !e.Data.GetDataPresent(typeof(InvoiceData)) ||
                    e.Data.GetData(typeof(InvoiceData)) is not InvoiceData item)
                    return;

                if (DataContext is InvoiceMainDatas mainData)
                {
                    // The fallback target is null when the drop lands outside any row.
                    if (_gridDropIndex is int dropIdx)
                        mainData.MoveDataItemToIndex(item, dropIdx);
                    else
                    {
                        var pos = e.GetPosition(grid);
                        var target = FindDataGridRowAt(grid, pos)?.Item as InvoiceData;
                        mainData.MoveDataItem(item, target);
                    }
                }

                // Handled is set only when the payload checks pass.
                e.Handled = true;
            }
            catch (Exception) // hit testing / model moves can throw mid-layout
            {
            }
            finally
            {
                // Runs on every path, including early returns and swallowed exceptions, so no drag
                // state lasts past a drop.
                _gridDragItem = null;
                _gridDropIndex = null;
            }
        }

        private void SalesDataGrid_DragLeave(object sender, DragEventArgs e)
        {
            try { HideGridInsertionLine(); }
            catch (Exception) { }
            // Clearing the index means a drop that arrives without a new DragOver uses hit testing
            // rather than a stale position.
            _gridDropIndex = null;
        }

        // ---------- Insertion adorner ----------

        void ShowGridInsertionLine(DataGrid grid, double y)
        {
            // With no adorner layer above the grid, no line is drawn, but the drop still works.
            var layer = AdornerLayer.GetAdornerLayer(grid);
            if (layer is null) return;

            // One adorner is created on the first hover and moved on each later DragOver.
            if (_gridAdorner is null)
            {
                _gridAdorner = new PelbeVan.Pages.Purchase.InsertionLineAdorner(grid);
                layer.Add(_gridAdorner);
            }
            _gridAdorner.SetInsertionY(y);
        }

        void HideGridInsertionLine()
        {
            if (_gridAdorner is null) return;
            // The adorner is removed from the layer of the element it adorns; dropping the
            // reference makes the next show create a new one.
            if (_gridAdorner.AdornedElement is UIElement ui)
                AdornerLayer.GetAdornerLayer(ui)?.Remove(_gridAdorner);
            _gridAdorner = null;
        }

        // ---------- Visual-tree helpers ----------

        private static DataGridRow? FindDataGridRowAt(DataGrid grid, System.Windows.Point point)
        {
            try
            {
                // The hit test returns the deepest element under the point; the loop walks up to
                // the enclosing row and stops at the grid itself.
                var element = grid.InputHitTest(point) as DependencyObject;
                while (element is not null && !ReferenceEquals(element, grid))
                {
                    if (element is DataGridRow row) return row;
                    // Content elements such as text runs are not Visuals, so their logical parent
                    // is used instead.
                    element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
                }
            }
            catch (InvalidOperationException) { }

            // Null when the point is over no row or the lookup threw.
            return null;
        }

        static bool IsInteractiveControl(DependencyObject? element)
        {
            // The walk stops at the row, so only controls inside the row are checked. A press
            // outside any row walks further up, so it can still match ancestors such as a
            // scrollbar thumb.
            while (element is not null && element is not DataGridRow)
            {
                if (element is TextBoxBase or ButtonBase or ComboBox or MenuItem or System.Windows.Controls.Menu or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb) return true;
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return false;
        }
    }

    public partial class UC_SalesItemsGridViewNonService : UserControl
    {
        public UC_SalesItemsGridViewNonService()
        {
            InitializeComponent();
        }
    }
    /// <summary>
    /// The place to select type of shipping and additional shipping/invoive details
    /// </summary>
    public partial class UC_ShippingDetails : UserControl
    {
        public UC_ShippingDetails()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Counts Up presses made while the first list item is selected; only the second such press
        /// acts, which resets the count.
        /// </summary>
        int upPressesAtTop;
        /// <summary>
        /// Key handling is delegated to the shared helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e) => cs.PelbeVanHelper1.NextTab(sender, e);

        // When pressing down arrow on the search textbox, move focus
        // to the address list and select its first item
        private void SearchAddons_KeyDown(object sender, KeyEventArgs e)
        {
            // Down in the search box moves focus into the list with the first entry selected.
            if (e.Key == Key.Down)
            {
                AddOnList.Focus();
                AddOnList.SelectedIndex = 0;
            }
        }
        // When enter key is pressed on the address list,
        // copy the selected address into the shipment and close the floating list
        // by setting 'ShownAddonsList' to 'False'
        private void AddOnList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter does nothing unless the selection is a ShipingDetails. Otherwise the
                // shipment address gets a ShallowCopy of it, the search text becomes its name, and
                // the floating list is hidden.
                if (AddOnList.SelectedItem is not ShipingDetails Addr)
                    return;
                (DataContext as InvoiceMainDatas).Shipmentx.Addr = Addr.ShallowCopy();
                (DataContext as InvoiceMainDatas).Customerx.mores.cusmores.SearchAddons
                    = (DataContext as InvoiceMainDatas).Shipmentx.Addr.name;
                (DataContext as InvoiceMainDatas).Customerx.mores.cusmores.ShownAddonsList = false;
                
            }

            // Other keys never reset the count, so two Up presses at the top trigger the refocus
            // even if other keys come between them.
            if (e.Key == Key.Up && AddOnList.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    AddOnList.Focus();
                    upPressesAtTop = 0;
                }
            }

        }
    }

    /// <summary>
    /// For single item return page.
    /// Left
    /// </summary>
    public partial class UC_SingleItemReturn_Left : UserControl
    {
        public UC_SingleItemReturn_Left()
        {
            InitializeComponent();
        }
    }
    /// <summary>
    /// For single item return page.
    /// Right
    /// </summary>
    public partial class UC_SingleItemReturn_Right : UserControl
    {
        public UC_SingleItemReturn_Right()
        {
            InitializeComponent();
        }
    }
    public partial class UC_SupplyType : UserControl
    {
        public UC_SupplyType()
        {
            InitializeComponent();
        }

        private void SupplyType_Opened(object? sender, EventArgs e)
        {
            // The warning is recomputed each time the popup opens.
            RefreshBaseCountryWarning();
        }

        // Refreshes the base-country notice while the popup is open (e.g. after changing
        // the company's country in Settings). Returns the warning text, or null.
        public string? RefreshBaseCountryWarning()
        {
            var warning = CustomerCountry.BaseCountryWarning();
            // With no warning, the text is emptied and its border collapsed.
            txtBaseCountryWarning.Text = warning ?? "";
            bdrBaseCountryWarning.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
            return warning;
        }

        private async void Mode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element
                || DataContext is not InvoiceMainDatas invModel)
                return;

            // A Tag of "True" in any letter case passes true; any other Tag, or none, passes
            // false.
            var isAuto = string.Equals(element.Tag as string, "True", StringComparison.OrdinalIgnoreCase);
            await invModel.SetSupplyTypeAutoAsync(isAuto);
        }

        /// <summary>
        /// Only a user's change from one selected type to another, made inside the open and enabled
        /// list, is applied.
        /// </summary>
        private void SupplyTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore events fired while the popup switches modes: the combo's own
            // SelectionChanged while the popup is still open, and the transient
            // remove/add the collection reset produces.
            if (!popSupplyType.IsOpen
                || e.AddedItems.Count == 0 || e.RemovedItems.Count == 0
                || !lstSupplyTypes.IsEnabled
                || (!lstSupplyTypes.IsKeyboardFocusWithin && !lstSupplyTypes.IsMouseOver))
                return;

            // The popup is closed here, before the deferred apply runs.
            popSupplyType.IsOpen = false;
            if (DataContext is InvoiceMainDatas invModel)
            {
                // Defer one dispatcher turn so the popup is closed before the
                // supply-type change refreshes the invoice behind it.
                Dispatcher.BeginInvoke(new Action(invModel.ApplySupplyTypeChoice),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}
