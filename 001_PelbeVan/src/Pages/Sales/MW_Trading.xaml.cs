/*
 * Runs the sales trading page: cart lines can be reordered by drag and drop, keyboard shortcuts
 * drive focus, selection and payment actions, and radio buttons switch the detail panes. Loaded
 * hooks the page into the shared main view model (go-back guard and header content) and into the
 * invoice view model, its cart collection and each line's qty. Unloaded undoes those hooks the
 * same way. Drag state passes from mouse-down (item and start point) to mouse-move (drag start) to
 * DragOver (insert index and line) and then to Drop, which asks the view model to move the line.
 * Quantity changes are compared against a stored per-line baseline: any change schedules a
 * recalculation, and an increase also marks a pending free-item divert. Many focus steps are
 * queued at Loaded dispatcher priority so they run after item containers and panes exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.cs;
using PelbeVan.Pages.Sales;
using PelbeVan.Pages.Purchase;
using PelbeVan.UI.Sales;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using Wpf.Ui.Controls;
using Point = System.Windows.Point;
using RouteEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace PelbeVan.Pages.Sales;

public partial class MW_Trading : System.Windows.Controls.Page
{
    InvoiceData _listBoxDragItem;   // InvoiceData is read only
    /// <summary>
    /// Pointer position, relative to the list box, where the left button went down; null means no
    /// press is waiting to become a drag.
    /// </summary>
    Point? _listBoxDragStart;
    /// <summary>
    /// Distance in WPF device-independent units that the pointer must move on either axis before a
    /// press turns into a drag.
    /// </summary>
    const double DragThreshold = 8;
    /// <summary>
    /// Created the first time an insertion line is shown and dropped on hide, so at most one line
    /// adorner is attached at a time.
    /// </summary>
    InsertionLineAdorner _listBoxAdorner;
    /// <summary>
    /// Insert position worked out by DragOver and used by Drop; it is cleared on drag leave, after
    /// a drop, and when DragOver fails.
    /// </summary>
    int? _listBoxDropIndex;
    /// <summary>
    /// 0 means idle and 1 means one Escape press is armed; a second press within
    /// EscapeBackArmTimeout goes back.
    /// </summary>
    private int _escapeBackStage;
    private DateTime _escapeBackArmedUtc;
    private static readonly TimeSpan EscapeBackArmTimeout = TimeSpan.FromSeconds(2);
    private UC_TradingTopActionButtons? _headerActions;
    /// <summary>
    /// Set once in the constructor so that Unloaded can check whether the guard on the main view
    /// model is still this page's handler before clearing it.
    /// </summary>
    private readonly Func<Task<bool>> _goBackGuardHandler;
    /// <summary>
    /// Makes the return manager-password prompt run at most once per page instance, even if Loaded
    /// fires again.
    /// </summary>
    private bool _managerPasswordChecked;
    /// <summary>
    /// Each watched cart line mapped to the qty last seen for it; OnCartLinePropertyChanged
    /// compares against this to tell increases from decreases.
    /// </summary>
    private readonly Dictionary<InvoiceData, double> _qtyWatchedLines = new();
    /// <summary>
    /// The Data collection whose CollectionChanged is currently hooked, kept so it can be unhooked
    /// when the view model swaps in a new collection.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<InvoiceData>? _subscribedData;
    /// <summary>
    /// Set on unload so that any invoice or line handler still raised afterwards detaches itself
    /// instead of acting on the page.
    /// </summary>
    private bool _isUnloaded;

    #region DragDrop SORTING


    /// <summary>
    /// Records which cart line was pressed and where, as the first step of a possible drag.
    /// </summary>
    private void SalesListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (sender is not ListBox list || list.ItemContainerGenerator == null)
                return;
            // Presses made with a stylus, or on a text box, button, combo box, menu, scroll bar or
            // thumb inside the row, clear the drag state so those controls keep their own mouse
            // handling.
            if (e.StylusDevice != null || IsInteractiveControl(e.OriginalSource as DependencyObject))
            {
                _listBoxDragItem = null;
                _listBoxDragStart = null;
                return;
            }
            var screenPoint = e.GetPosition(list);
            var item = FindListItemAt(list, screenPoint);
            // If the press is outside any row, the item is null and the later mouse-move does
            // nothing.
            _listBoxDragItem = item != null ? list.ItemContainerGenerator.ItemFromContainer(item) as InvoiceData : null;
            _listBoxDragStart = screenPoint;
        }
        catch (Exception)
        {
            _listBoxDragItem = null;
            _listBoxDragStart = null;
        }
    }

    /// <summary>
    /// Starts the drag once the button is still held and the pointer has moved at least
    /// DragThreshold on X or Y. For example, a move of (3, 9) from the start point begins a drag,
    /// while (7, 7) does not.
    /// </summary>
    private void SalesListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        try
        {
            if (e.LeftButton != MouseButtonState.Pressed || _listBoxDragItem == null || !_listBoxDragStart.HasValue ||
                sender is not ListBox listBox) return;

            var currentPosition = e.GetPosition(listBox);
            if (Math.Abs(currentPosition.X - _listBoxDragStart.Value.X) < DragThreshold &&
                Math.Abs(currentPosition.Y - _listBoxDragStart.Value.Y) < DragThreshold)
                return;

            // The start point is cleared before the drag so the same press cannot start a second
            // drag. DoDragDrop blocks until the drop or cancel, and only after that is the item
            // cleared.
            _listBoxDragStart = null;
            DragDrop.DoDragDrop(listBox, _listBoxDragItem, DragDropEffects.Move);
            _listBoxDragItem = null;
        }
        catch (Exception)
        {
            _listBoxDragItem = null;
            _listBoxDragStart = null;
        }
    }

    /// <summary>
    /// Works out where the dragged line would land, stores it in _listBoxDropIndex and draws the
    /// insertion line there.
    /// </summary>
    private void SalesListBox_DragOver(object sender, DragEventArgs e)
    {
        var vm = DataContext as InvoiceMainDatas;
        if (vm == null)
            return;
        try
        {
            if (sender is not ListBox listBox)
                return;

            // Only an InvoiceData payload is accepted as a move. The event is marked handled
            // either way, so the list's default drag feedback does not override this one.
            e.Effects = e.Data.GetDataPresent(typeof(InvoiceData))
                        ? DragDropEffects.Move
                        : DragDropEffects.None;
            e.Handled = true;

            if (!e.Data.GetDataPresent(typeof(InvoiceData)))
                return;
            if (e.Data.GetData(typeof(InvoiceData)) is not InvoiceData dragData)
                return;

            var collection = vm.Data;
            if (collection == null)
                return;

            var sourceIndex = collection.IndexOf(dragData);
            var position = e.GetPosition(listBox);
            var targetItem = FindListItemAt(listBox, position);

            double lineY;
            int insertIndex;
            // Below the last row, or over any spot with no row, the target is the end of the list
            // and the line is drawn 2 units above the list's bottom edge.
            if (targetItem == null)
            {
                insertIndex = collection.Count;
                lineY = listBox.ActualHeight - 2;
            }
            else
            {
                var hoverIndex = listBox.ItemContainerGenerator.IndexFromContainer(targetItem);
                var hoverData = listBox.ItemContainerGenerator.ItemFromContainer(targetItem) as InvoiceData;
                var itemOrigin = targetItem.TransformToAncestor(listBox).Transform(new Point(0, 0));
                // Pointer in the lower half of a row means insert after it. For example, with a
                // row at Y 40 and height 30, a pointer at Y 60 is at or past 55, so the line goes
                // at Y 70 and the index is the row index plus 1.
                var insertAfter = position.Y >= itemOrigin.Y + targetItem.RenderSize.Height / 2;
                lineY = insertAfter
                    ? itemOrigin.Y + targetItem.RenderSize.Height
                    : itemOrigin.Y;
                insertIndex = insertAfter ? hoverIndex + 1 : hoverIndex;
                // Hovering over the dragged line itself keeps its current index, so dropping it
                // there leaves the order unchanged.
                if (hoverData == dragData)
                    insertIndex = sourceIndex;
            }

            // Keeps the index between 0 and Count; if the dragged line is not in the collection,
            // IndexOf gives -1 and that value is clamped to 0.
            insertIndex = Math.Clamp(insertIndex, 0, collection.Count);
            _listBoxDropIndex = insertIndex;
            ShowListBoxInsertionLine(listBox, lineY);
        }
        catch (Exception)
        {
            HideListBoxInsertionLine();
            _listBoxDropIndex = null;
            e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Removes the insertion line and moves the dragged line through the view model. It uses the
    /// index from DragOver, or the row under the pointer if no index was stored.
    /// </summary>
    private void SalesListBox_Drop(object sender, DragEventArgs e)
    {
        try
        {
            HideListBoxInsertionLine();
            if (sender is not ListBox listBox || !e.Data.GetDataPresent(typeof(InvoiceData)))
                return;
            if (e.Data.GetData(typeof(InvoiceData)) is not InvoiceData dragData)
                return;

            var vm = DataContext as InvoiceMainDatas;
            if (vm != null)
            {
                if (_listBoxDropIndex.HasValue)
                    vm.MoveDataItemToIndex(dragData, _listBoxDropIndex.Value);
                else
                {
                    var position = e.GetPosition(listBox);
                    var targetItem = FindListItemAt(listBox, position);
                    var targetData = targetItem != null
                        ? listBox.ItemContainerGenerator.ItemFromContainer(targetItem) as InvoiceData
                        : null;
                    // Here the target is the line under the pointer, or null when the drop lands
                    // outside any row; MoveDataItem decides what null means.
                    vm.MoveDataItem(dragData, targetData);
                }
            }

            e.Handled = true;
        }
        catch (Exception)
        {
            // ignored
        }
        finally
        {
            // Runs whether the drop succeeded, returned early or threw, so no drag state carries
            // over to the next press.
            _listBoxDragItem = null;
            _listBoxDropIndex = null;
        }
    }

    private void SalesListBox_DragLeave(object sender, DragEventArgs e)
    {
        try
        {
            HideListBoxInsertionLine();
        }
        catch (Exception)
        {
            // ignored
        }

        _listBoxDropIndex = null;
    }

    /// <summary>
    /// Returns without drawing when the list box has no adorner layer above it. Otherwise it reuses
    /// the existing adorner and only moves its line.
    /// </summary>
    private void ShowListBoxInsertionLine(ListBox listBox, double y)
    {
        var layer = AdornerLayer.GetAdornerLayer(listBox);
        if (layer == null)
            return;

        if (_listBoxAdorner == null)
        {
            _listBoxAdorner = new InsertionLineAdorner(listBox);
            layer.Add(_listBoxAdorner);
        }
        _listBoxAdorner.SetInsertionY(y);
    }

    private void HideListBoxInsertionLine()
    {
        if (_listBoxAdorner == null)
            return;

        // Removes the adorner from the layer of the element it was attached to, which can differ
        // from the list box being dragged over now.
        if (_listBoxAdorner!.AdornedElement is { } element)
            AdornerLayer.GetAdornerLayer(element)?.Remove(_listBoxAdorner);
        _listBoxAdorner = null;
    }

    /// <summary>
    /// Hit-tests the point and walks up the tree to the ListBoxItem that holds it. It returns null
    /// if the walk reaches the list box itself or runs out of parents.
    /// </summary>
    private static ListBoxItem FindListItemAt(ListBox listBox, Point point)
    {
        try
        {
            if (listBox.InputHitTest(point) is DependencyObject { } depObj)
            {
                while (depObj != null && depObj != listBox)
                {
                    if (depObj is ListBoxItem item)
                        return item;
                    // Non-visual elements such as text content have no visual parent, so the walk
                    // falls back to the logical tree for them.
                    depObj = depObj is Visual
                        ? VisualTreeHelper.GetParent(depObj)
                        : LogicalTreeHelper.GetParent(depObj);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // During animations hit test results can become invalid
        }

        return null;
    }

    /// <summary>
    /// Walks up from the pressed element until it reaches its row. Any editable or clickable
    /// control on the way marks the press as meant for that control, not for dragging.
    /// </summary>
    private static bool IsInteractiveControl(DependencyObject element)
    {
        while (element != null && element is not ListBoxItem)
        {
            if (element is TextBoxBase or ButtonBase or ComboBox or System.Windows.Controls.MenuItem or System.Windows.Controls.Menu or
                ScrollBar or System.Windows.Controls.Primitives.Thumb)
                return true;
            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return false;
    }

    #endregion
    


    public MW_Trading()
    {
        InitializeComponent();
        // The handler is only stored here; Window_Loaded puts it on the main view model.
        _goBackGuardHandler = ConfirmGoBackWithCartAsync;
        Unloaded += Window_Unloaded;
    }

    /// <summary>
    /// Clears inv.txtxtx and calls inv.inputchenge before showing the compact pay dialog, the same
    /// steps taken before the other payment UIs in this page.
    /// </summary>
    private async void ChipPay_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;
        inv.txtxtx = "";
        inv.inputchenge();
        var panel = new UC_MinimalPayDialog { DataContext = inv };
        await MessageBox2.GetService().CustomDialog(panel);
    }

    /// <summary>
    /// Down arrow moves from the search box into the first suggested customer. With no suggestions
    /// the key is left alone.
    /// </summary>
    private void MinimalCustomerSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && minimalCustomerList.Items.Count > 0)
        {
            e.Handled = true;
            minimalCustomerList.SelectedIndex = 0;
            FocusListItem(minimalCustomerList, 0);
        }
    }

    /// <summary>
    /// Item containers may not exist yet, for example right after the items change or while they
    /// are virtualized. In that case focusing is retried once at Loaded priority, and nothing
    /// happens if the container still does not exist.
    /// </summary>
    private static void FocusListItem(ListBox list, int index)
    {
        if (index < 0 || index >= list.Items.Count)
            return;
        if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem container)
        {
            container.Focus();
            Keyboard.Focus(container);
            return;
        }

        list.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem deferred)
                {
                    deferred.Focus();
                    Keyboard.Focus(deferred);
                }
            }));
    }

    /// <summary>
    /// Enter in the search box picks the first filtered customer without first moving into the
    /// list.
    /// </summary>
    private void MinimalCustomerSearch_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        if (DataContext is InvoiceMainDatas inv && inv.CustomerFilterList?.Any() == true)
        {
            minimalCustomerList.SelectedIndex = 0;
            CommitMinimalCustomerFromList();
        }
    }

    /// <summary>
    /// Up on the first entry sends focus back to the search box, which together with Down in the
    /// search box lets the arrows move between the two.
    /// </summary>
    private void MinimalCustomerList_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            CommitMinimalCustomerFromList();
        else if (e.Key == Key.Up && minimalCustomerList.SelectedIndex == 0)
            minimalCustomerSearch.Focus();
    }

    private void MinimalCustomerList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        CommitMinimalCustomerFromList();
    }

    private async void CommitMinimalCustomerFromList()
    {
        if (DataContext is not InvoiceMainDatas inv ||
            minimalCustomerList.SelectedItem is not Customer cust)
            return;

        // The customer is put on the bill (read in full by its id) before OnSelectCust runs.
        inv.CustomerSelected = cust;
        await ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(inv, cust.cosid);
        await inv.OnSelectCust();
    }

    /// <summary>
    /// Lets navigation back go ahead at once when the cart is empty. Otherwise it asks the user and
    /// allows going back only on Yes.
    /// </summary>
    private async Task<bool> ConfirmGoBackWithCartAsync()
    {
        if (DataContext is not InvoiceMainDatas inv || inv.Data.Count == 0)
            return true;
        var result = await MessageBox2.GetService().ShowMD(
            "The cart has items. Do you want to go back?",
            "Go Back",
            ZendeRix.Constants.MessageBoxButton.YesNo,
            ZendeRix.Constants.MessageBoxImage.Question);
        return result == ZendeRix.Constants.MessageBoxResult.Yes;
    }

    /// <summary>
    /// The order matters. Handlers subscribe before the pay-later setup and focus delegates, and
    /// the manager check runs before any automatic customer-add dialog.
    /// </summary>
    private void Window_Loaded(object sender, RouteEventArgs e)
    {
        MainStatic.mainVM.GoBackGuard = _goBackGuardHandler;
        SetBreadcrumbActions();
        LoadCostcentre();
        rbPaneDelivery.Visibility = ZendeRix.Models.SettingsModel._PelbevanSet.shipment
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // When shipment is turned off the Delivery radio is hidden, so a checked Delivery radio is
        // moved to Discount and the page never shows a hidden choice.
        if (!ZendeRix.Models.SettingsModel._PelbevanSet.shipment && rbPaneDelivery.IsChecked == true)
            rbPaneDiscount.IsChecked = true;
        (DataContext as InvoiceMainDatas)?.Shipmentx.LoadVehicleNumber();
        Handlers();
        if (DataContext is InvoiceMainDatas invDefaults && invDefaults.BillMode == BillMode.PayLater)
            invDefaults.ApplyPayLaterTradingStreamUi();
        if (DataContext is InvoiceMainDatas inv)
        {
            inv.SearchItemFocus = () =>
            {
                ucItemSearch.FocusFirstControl(true);
            };
            inv.CustomerSearchFocus = FocusCustomerSearch;
            // When the customer-add dialog will open by itself, item search is not focused here so
            // it does not take focus from that dialog.
            if (!ZendeRix.cs.PelbeVanInvoiceHelper.IsAutoOpenCustomerAddEnabled(inv))
                inv.SearchItemFocus();
        }

        // Both loads are started without waiting, so the page finishes loading while offers and
        // customers arrive.
        _ = (DataContext as InvoiceMainDatas)?.LoadActiveOffersAsync();
        // The customers the customer searches (CustomerFilterList) list.
        _ = ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllCustomer();
        SyncTradingDetailPanesFromSelection();

        // Queued at Loaded priority so it runs after the page has finished loading. The awaits
        // keep the password prompt and the customer-add dialog from showing together.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            await CheckReturnManagerPassword();
            await TryAutoOpenCustomerAddAsync();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The empty InvokeAsync at Loaded priority lets work already queued at that priority run
    /// first. The trimmed customer search text, or an empty string, is then passed on.
    /// </summary>
    private async Task TryAutoOpenCustomerAddAsync()
    {
        var inv = DataContext as InvoiceMainDatas;
        if (inv == null || !ZendeRix.cs.PelbeVanInvoiceHelper.IsAutoOpenCustomerAddEnabled(inv))
            return;

        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        var search = inv.CustomerSearch?.Trim() ?? "";
        await ZendeRix.cs.PelbeVanInvoiceHelper.TryAutoOpenCustomerAddDialogAsync(inv, search);
    }

    /// <summary>
    /// Used by the view model through CustomerSearchFocus. It targets the compact search box in
    /// minimal design and the name field of the customer card otherwise.
    /// </summary>
    private void FocusCustomerSearch()
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;

        if (inv.UI.salesSettings.MinimalDesign)
        {
            minimalCustomerSearch?.Focus();
        }
        else
        {
            customercard?.cosname1?.Focus();
        }
    }

    /// <summary>
    /// Only return window types are checked. The flag is set before the prompt, so a second Loaded
    /// does not ask again. A failed or cancelled password sends the user to the Dashboard page.
    /// </summary>
    private async Task CheckReturnManagerPassword()
    {
        if (_managerPasswordChecked)
            return;
        if (DataContext is InvoiceMainDatas invCheck && invCheck._windowType is
                SalesWindowType.SalesReturn or SalesWindowType.SalesReturnNoRef)
        {
            _managerPasswordChecked = true;
            if (PelbevanPref._orgRules?.MngrInvoiceReturn == true &&
                !await PelbeVanInvoiceHelper2.GetService().ShowManagerPassword())
                PelbeVanMainHelper2.GetService().Navigate("Dashboard", typeof(Dashboard), null);
        }
    }

    /// <summary>
    /// A new header control, sharing this page's DataContext, is placed in the main view model's
    /// right header each time the page loads; Unloaded clears it.
    /// </summary>
    private void SetBreadcrumbActions()
    {
        _headerActions = new UC_TradingTopActionButtons
        {
            DataContext = DataContext
        };
        MainStatic.mainVM.RightHeaderContent = _headerActions;
    }

    private void ClearBreadcrumbActions()
    {
        MainStatic.mainVM.RightHeaderContent = null;
    }

    /// <summary>
    /// Shows the Delivery / Transporter / Export / E-Way / Discount / Offers / Misc
    /// pane that matches the checked pane <see cref="RadioButton"/>.
    /// </summary>
    private void SyncTradingDetailPanesFromSelection()
    {
        // The named panes are not set until the page's markup is loaded; this check stops pane
        // switching before then.
        if (paneDelivery == null)
            return;

        // Discount is the default when no pane radio is checked.
        var tag = "Discount";
        if (rbPaneDelivery.IsChecked == true) tag = "Delivery";
        else if (rbPaneTransporter.IsChecked == true) tag = "Transporter";
        else if (rbPaneExport.IsChecked == true) tag = "Export";
        else if (rbPaneEWay.IsChecked == true) tag = "EWay";
        else if (rbPaneDiscount.IsChecked == true) tag = "Discount";
        else if (rbPaneOffers.IsChecked == true) tag = "Offers";
        else if (rbPaneMisc.IsChecked == true) tag = "Misc";
        ApplyTradingDetailPaneTag(tag);
    }

    /// <summary>
    /// Every pane is collapsed first and then only the matching one is shown. A tag that matches no
    /// case leaves all panes collapsed.
    /// </summary>
    private void ApplyTradingDetailPaneTag(string tag)
    {
        if (paneDelivery == null)
            return;
        paneDelivery.Visibility = System.Windows.Visibility.Collapsed;
        paneTransporter.Visibility = System.Windows.Visibility.Collapsed;
        paneExport.Visibility = System.Windows.Visibility.Collapsed;
        paneEWay.Visibility = System.Windows.Visibility.Collapsed;
        paneDiscount.Visibility = System.Windows.Visibility.Collapsed;
        paneOffers.Visibility = System.Windows.Visibility.Collapsed;
        paneMisc.Visibility = System.Windows.Visibility.Collapsed;
        switch (tag)
        {
            case "Delivery":
                paneDelivery.Visibility = System.Windows.Visibility.Visible;
                break;
            case "Transporter":
                paneTransporter.Visibility = System.Windows.Visibility.Visible;
                break;
            case "Export":
                paneExport.Visibility = System.Windows.Visibility.Visible;
                break;
            case "EWay":
                paneEWay.Visibility = System.Windows.Visibility.Visible;
                break;
            case "Discount":
                paneDiscount.Visibility = System.Windows.Visibility.Visible;
                break;
            case "Offers":
                paneOffers.Visibility = System.Windows.Visibility.Visible;
                break;
            case "Misc":
                paneMisc.Visibility = System.Windows.Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// Each pane radio carries its pane name as a string Tag; radios without a string Tag are
    /// ignored.
    /// </summary>
    private void TradingDetailPane_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.RadioButton { Tag: string tag })
            return;
        ApplyTradingDetailPaneTag(tag);
    }

    /// <summary>
    /// Called from Loaded. Resetting _isUnloaded lets a page that is loaded again after an unload
    /// take events again.
    /// </summary>
    private void Handlers()
    {
        _isUnloaded = false;
        PreviewKeyDown += HandlePreviewKeyDownEvent;
        KeyDown += HandleKeyDownEvent;
        if (DataContext is InvoiceMainDatas inv)
        {
            inv.UI.PropertyChanged += OnTradeUiPropertyChanged;
            inv.TradePaymentUiReady += OnTradePaymentUiReady;
            inv.PropertyChanged += OnInvoicePropertyChanged;
            HookDataCollection(inv);
            // A payment default may already be pending when the page opens, so the ready handler
            // is called directly here and does not wait for the event.
            if (inv.ShouldDefaultPaymentOnOpen)
                OnTradePaymentUiReady(inv, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Unhooks the previous collection and all line subscriptions first, so a new Data collection
    /// never ends up with two handlers. Then every current line is watched with its qty as the
    /// baseline.
    /// </summary>
    private void HookDataCollection(InvoiceMainDatas inv)
    {
        UnhookDataCollection();
        _subscribedData = inv.Data;
        if (_subscribedData != null)
            _subscribedData.CollectionChanged += ListBox_CollectionChanged;

        foreach (var line in inv.Data)
        {
            if (_qtyWatchedLines.ContainsKey(line))
                continue;
            _qtyWatchedLines[line] = line.qty;
            line.PropertyChanged += OnCartLinePropertyChanged;
        }
    }

    private void UnhookDataCollection()
    {
        if (_subscribedData != null)
            _subscribedData.CollectionChanged -= ListBox_CollectionChanged;
        _subscribedData = null;

        foreach (var line in _qtyWatchedLines.Keys)
            line.PropertyChanged -= OnCartLinePropertyChanged;
        _qtyWatchedLines.Clear();
    }

    /// <summary>
    /// Re-hooks the cart when the view model replaces its Data collection with another instance.
    /// Changes to other properties are ignored.
    /// </summary>
    private void OnInvoicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isUnloaded)
        {
            if (sender is InvoiceMainDatas inv)
                inv.PropertyChanged -= OnInvoicePropertyChanged;
            return;
        }

        if (e.PropertyName != nameof(InvoiceMainDatas.Data))
            return;

        if (sender is InvoiceMainDatas mainInv && mainInv.Data != _subscribedData)
            HookDataCollection(mainInv);
    }

    /// <summary>
    /// The guard is cleared only if it is still this page's delegate, so a guard set by another
    /// page after this one is kept.
    /// </summary>
    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {
        _isUnloaded = true;
        if (MainStatic.mainVM.GoBackGuard == _goBackGuardHandler)
            MainStatic.mainVM.GoBackGuard = null;

        ClearBreadcrumbActions();

        PreviewKeyDown -= HandlePreviewKeyDownEvent;
        KeyDown -= HandleKeyDownEvent;
        if (DataContext is InvoiceMainDatas inv)
        {
            inv.UI.PropertyChanged -= OnTradeUiPropertyChanged;
            inv.TradePaymentUiReady -= OnTradePaymentUiReady;
            inv.PropertyChanged -= OnInvoicePropertyChanged;
            inv.SearchItemFocus = null;
            inv.CustomerSearchFocus = null;
        }

        UnhookDataCollection();
    }

    /// <summary>
    /// When Alt is held WPF reports Key.System and puts the real key in SystemKey; this returns the
    /// real key in both cases.
    /// </summary>
    private static Key GetEffectiveKey(KeyEventArgs e)
    {
        return e.Key == Key.System ? e.SystemKey : e.Key;
    }

    /// <summary>
    /// Treats Backspace as text editing when the item search popup is open, when focus is inside
    /// the item search or the compact customer search, or when the focused element or the key's
    /// source sits inside a text input.
    /// </summary>
    private bool IsBackspaceEditingText(KeyEventArgs e)
    {
        if (DataContext is InvoiceMainDatas inv &&
            (inv.ItemSearchVM?.ItemSearchShow ?? false))
            return true;
        if (ucItemSearch?.IsKeyboardFocusWithin == true)
            return true;
        if (minimalCustomerSearch?.IsKeyboardFocusWithin == true)
            return true;

        var focused = FocusManager.GetFocusedElement(this) ?? Keyboard.FocusedElement;
        if (IsWithinTextInput(focused as DependencyObject))
            return true;
        return IsWithinTextInput(e.OriginalSource as DependencyObject);
    }

    /// <summary>
    /// Walks up from the element looking for a text box, an editable combo box or a WPF-UI TextBox.
    /// </summary>
    private static bool IsWithinTextInput(DependencyObject element)
    {
        while (element != null)
        {
            if (element is System.Windows.Controls.Primitives.TextBoxBase)
                return true;
            if (element is Wpf.Ui.Controls.TextBox)
                return true;
            if (element is ComboBox combo && combo.IsEditable)
                return true;
            DependencyObject parent = null;
            // VisualTreeHelper.GetParent throws for elements that are not visuals, so the walk
            // continues through the logical parent for them.
            try
            {
                parent = VisualTreeHelper.GetParent(element);
            }
            catch
            {
                // skip visual tree
            }

            parent ??= LogicalTreeHelper.GetParent(element);
            element = parent;
        }

        return false;
    }

    /// <summary>
    /// Bubbling handler, so text boxes that handle Backspace themselves stop it before this runs.
    /// Outside text input, Backspace selects the last cart line in the card list and focuses it.
    /// </summary>
    private void HandleKeyDownEvent(object sender, KeyEventArgs e)
    {
        if (GetEffectiveKey(e) != Key.Back)
            return;
        if (DataContext is not InvoiceMainDatas inv)
            return;
        if (inv.IsSaving || inv.ShowBalanceWindow)
            return;
        if (IsBackspaceEditingText(e))
            return;

        e.Handled = true;
        HandleBackKey();
    }

    /// <summary>
    /// Tunnelling handler, so these shortcuts are seen before focused child controls handle the
    /// keys. All of them are ignored while saving or while the balance window is shown.
    /// </summary>
    private async void HandlePreviewKeyDownEvent(object sender, KeyEventArgs e)
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;
        if (inv.IsSaving || inv.ShowBalanceWindow)
            return;

        var effectiveKey = GetEffectiveKey(e);

        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            var payMethodIndex = 0;
            // Ctrl with 1 to 7 on the top row or the number pad picks a visible payment method by
            // position. For example, Ctrl+NumPad3 gives index 3.
            if (effectiveKey >= Key.D1 && effectiveKey <= Key.D7)
                payMethodIndex = effectiveKey - Key.D1 + 1;
            else if (effectiveKey >= Key.NumPad1 && effectiveKey <= Key.NumPad7)
                payMethodIndex = effectiveKey - Key.NumPad1 + 1;
            if (payMethodIndex > 0)
            {
                if (TryHandleCtrlPaymentMethodShortcut(payMethodIndex))
                    e.Handled = true;
                // Returns even when the shortcut was refused, so Ctrl+digit never reaches the
                // switch below.
                return;
            }
        }

        switch (effectiveKey)
        {
            case Key.F10:
                e.Handled = true;
                await HandleF10FocusPaymentAsync();
                break;
            case Key.F12:
                e.Handled = true;
                await HandleF12FocusLastQtyAsync();
                break;
            case Key.F4:
                HandleF4Key();
                break;
            case Key.I when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                e.Handled = true;
                HandleCtrlIKey();
                break;
            case Key.L when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                e.Handled = true;
                HandleCtrlLKey();
                break;
            case Key.Escape:
                e.Handled = true;
                var escNow = DateTime.UtcNow;
                // A first press, or one more than EscapeBackArmTimeout after the armed press, arms
                // the back step and focuses item search. For example, presses 1.5 s apart go back,
                // while presses 3 s apart only refocus search.
                if (_escapeBackStage == 0 || escNow - _escapeBackArmedUtc > EscapeBackArmTimeout)
                {
                    _escapeBackStage = 1;
                    _escapeBackArmedUtc = escNow;
                    ItemSearchText();
                }
                else
                {
                    _escapeBackStage = 0;
                    MainStatic.mainVM.OnGoBackClick_Public();
                }
                break;
            case Key.C when (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) ==
                            (ModifierKeys.Control | ModifierKeys.Alt):
                customercard.cosname1.Focus();
                break;
        }
    }

    /// <summary>
    /// Refuses the shortcut when the cart is empty, while saving, without payment access, in
    /// minimal design, when the pay method is locked, or when the index is beyond the methods shown
    /// in the stack panel.
    /// </summary>
    private bool TryHandleCtrlPaymentMethodShortcut(int shortcutIndex)
    {
        if (DataContext is not InvoiceMainDatas inv)
            return false;
        if (inv.Data.Count == 0 || inv.IsSaving || inv.ShowBalanceWindow)
            return false;
        if (!PelbevanPref._accessLimit.sales.invPay)
            return false;
        if (inv.UI.salesSettings.MinimalDesign)
            return false;
        if (!inv.invPay.CanChangePayMethod)
            return false;
        if (shortcutIndex < 1 ||
            shortcutIndex > UC_PaymentMethods.GetStackPanelVisiblePaymentMethodCount(inv.PayMethods))
            return false;

        EnsureTradePaymentGridVisible(inv);
        // Selection is queued because the payment methods control may only be laid out after the
        // grid has just been made visible.
        _ = SelectTradePaymentMethodByShortcutAsync(shortcutIndex);
        return true;
    }

    /// <summary>
    /// Opens the trade-only payment grid if it is hidden. It first clears inv.txtxtx and calls
    /// inv.inputchenge, as the other payment entry points do.
    /// </summary>
    private static void EnsureTradePaymentGridVisible(InvoiceMainDatas inv)
    {
        if (inv.UI.ShowTradePaymentGrid)
            return;
        inv.txtxtx = "";
        inv.inputchenge();
        inv.UI.ShowTradePaymentGrid = true;
        inv.invPay.ShowTradeOnlyPay = true;
    }

    private async Task SelectTradePaymentMethodByShortcutAsync(int shortcutIndex)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            ucPaymentMethods?.TrySelectVisiblePaymentMethodByShortcutIndex(shortcutIndex);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// F10 opens the compact pay dialog in minimal design. With a pinned or open payment grid it
    /// runs the save command when allowed, and otherwise it opens the payment card.
    /// </summary>
    private async Task HandleF10FocusPaymentAsync()
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;

        if (!PelbevanPref._accessLimit.sales.invPay)
        {
            MessageBox2.GetService().ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            return;
        }

        if (inv.UI.salesSettings.MinimalDesign)
        {
            inv.txtxtx = "";
            inv.inputchenge();
            var panel = new UC_MinimalPayDialog { DataContext = inv };
            await MessageBox2.GetService().CustomDialog(panel);
        }
        else if (ZendeRix.Models.SettingsModel._PelbevanSet.PinPaymentGrid || inv.UI.ShowTradePaymentGrid)
        {
            if (inv.TradeSaveBtn.CanExecute(null))
                inv.TradeSaveBtn.Execute(null);
        }
        else
        {
            inv.txtxtx = "";
            inv.inputchenge();
            ZendeRix.cs.PelbeVanInvoiceHelper.ShowPaymentCard(inv);
        }
    }

    private void OnTradePaymentUiReady(object sender, EventArgs e)
    {
        if (sender is not InvoiceMainDatas inv || inv.UI.salesSettings.MinimalDesign)
            return;
        _ = FocusTradeDefaultPaymentUiAsync();
    }

    /// <summary>
    /// Reacts only when ShowTradePaymentGrid turns true outside minimal design. A new invoice
    /// selects and focuses the default payment method, while an invoice being edited only focuses
    /// the method already loaded.
    /// </summary>
    private void OnTradeUiPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SalesUiModel.ShowTradePaymentGrid))
            return;
        if (DataContext is not InvoiceMainDatas { UI.ShowTradePaymentGrid: true } inv)
            return;
        if (inv.UI.salesSettings.MinimalDesign)
            return;
        if (!inv.editing)
            _ = FocusTradeDefaultPaymentUiAsync();
        else
            _ = FocusLoadedPaymentMethodUiAsync();
    }

    private async Task FocusTradeDefaultPaymentUiAsync()
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;

        // The default method is set before the queued focus call so the control focuses the new
        // selection.
        inv.SelectDefaultPaymentMethod(true);
        await Dispatcher.InvokeAsync(() =>
        {
            ucPaymentMethods?.FocusLoadedPaymentMethod(inv.invPay, true);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async Task FocusLoadedPaymentMethodUiAsync()
    {
        if (DataContext is not InvoiceMainDatas inv)
            return;

        await Dispatcher.InvokeAsync(() =>
        {
            ucPaymentMethods?.FocusLoadedPaymentMethod(inv.invPay, false);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Selects the last cart line and moves focus to its quantity input in whichever view is
    /// active. If neither grid nor card view is active, only SelectedData changes.
    /// </summary>
    private async Task HandleF12FocusLastQtyAsync()
    {
        if (DataContext is not InvoiceMainDatas inv || inv.Data == null || inv.Data.Count == 0)
            return;

        var lastIdx = inv.Data.Count - 1;
        var lastItem = inv.Data[lastIdx];
        inv.SelectedData = lastItem;

        if (PelbevanPref._runtime.salesSettings.IsGridView)
        {
            dgGridView.dgMain.SelectedItem = lastItem;
            dgGridView.dgMain.ScrollIntoView(lastItem);
            // The 50 ms pause gives the scrolled-to row time to be generated; its container is
            // then looked up by item and, failing that, by index.
            await Task.Delay(50).ConfigureAwait(true);
            var row = dgGridView.dgMain.ItemContainerGenerator.ContainerFromItem(lastItem) as DataGridRow ??
                      dgGridView.dgMain.ItemContainerGenerator.ContainerFromIndex(lastIdx) as DataGridRow;
            if (row != null)
            {
                var qtyCtrl = FindVisualChild<UC_ChangeQty>(row);
                qtyCtrl?.FocusQtyInput();
            }
        }
        else if (PelbevanPref._runtime.salesSettings.IsCardView)
        {
            listboxInvItems.SelectedIndex = lastIdx;
            listboxInvItems.ScrollIntoView(lastItem);
            await Task.Delay(50).ConfigureAwait(true);
            if (listboxInvItems.ItemContainerGenerator.ContainerFromIndex(lastIdx) is ListBoxItem lbi)
            {
                var qtyCtrl = FindVisualChild<UC_ChangeQty>(lbi);
                qtyCtrl?.FocusQtyInput();
            }
        }
    }
    /// <summary>
    /// Focuses the card list, moves focus to the next element, selects the first line and then
    /// sends two Down key-down events through the input pipeline. Those events go to whatever holds
    /// keyboard focus at that moment.
    /// </summary>
    private void HandleF4Key()
    {
        listboxInvItems.Focus();

        var uiRequest = new TraversalRequest(FocusNavigationDirection.Next);
        if (Keyboard.FocusedElement is System.Windows.UIElement keyboardFocus)
        {
            keyboardFocus.MoveFocus(uiRequest);
        }

        listboxInvItems.SelectedIndex = 0;

        // The synthetic key events need an active presentation source; without one only the focus
        // and selection steps above take effect.
        if (Keyboard.PrimaryDevice?.ActiveSource != null)
        {
            KeyEventArgs e = new(Keyboard.PrimaryDevice,
                                 Keyboard.PrimaryDevice.ActiveSource,
                                 0,
                                 Key.Down)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };
            InputManager.Current.ProcessInput(e);

            KeyEventArgs e_2 = new(Keyboard.PrimaryDevice,
                                 Keyboard.PrimaryDevice.ActiveSource,
                                 0,
                                 Key.Down)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };
            InputManager.Current.ProcessInput(e_2);
        }
    }

    private void HandleCtrlIKey()
    {
        try
        {
            var invC = DataContext as InvoiceMainDatas;
            if (invC.Data.Count == 0) return;
            listboxInvItems.Focus();
            listboxInvItems.SelectedIndex = 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// Ctrl+L selects the last cart line in the card list when the cart has any lines.
    /// </summary>
    private void HandleCtrlLKey()
    {
        try
        {
            var invC = DataContext as InvoiceMainDatas;
            if (invC.Data.Count == 0) return;
            listboxInvItems.Focus();
            listboxInvItems.SelectedIndex =
                (DataContext as InvoiceMainDatas).Data.Count - 1;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    private void HandleBackKey()
    {
        try
        {
            listboxInvItems.SelectedIndex = listboxInvItems.Items.Count - 1;
            listboxInvItems.Focus();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    public async void ItemSearchText()
    {
        ucItemSearch.FocusFirstControl(true);
    }

    /// <summary>
    /// Depth-first search of the visual tree that checks each child before its own children. It
    /// returns the first match or null.
    /// </summary>
    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
                return typedChild;

            var found = FindVisualChild<T>(child);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Only one of the three card lists is in use, chosen by the runtime view flags: minimal card,
    /// then compact, else the standard list.
    /// </summary>
    private void ScrollCartListIntoView(object item)
    {
        if (PelbevanPref._runtime.salesSettings.IsMinimalCardView)
            listboxInvItemsMinimal?.ScrollIntoView(item);
        else if (PelbevanPref._runtime.salesSettings.IsCompactView)
            listboxInvItemsCompact?.ScrollIntoView(item);
        else
            listboxInvItems?.ScrollIntoView(item);
    }

    /// <summary>
    /// Keeps qty watching in step with the cart and then scrolls the selected line into view. It
    /// does no scrolling while offers are syncing the cart or when the cart is empty.
    /// </summary>
    private async void ListBox_CollectionChanged(object sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        try
        {
            if (DataContext is not InvoiceMainDatas inv)
                return;

            UpdateCartLineQtySubscriptions(inv, e);

            if (inv.IsOfferCartSyncing)
                return;

            if (!inv.Data.Any())
                return;

            // An Add that leaves exactly one line means the cart has just gone from empty to one
            // item, so active offers are reloaded for it.
            if (e.Action == NotifyCollectionChangedAction.Add && inv.Data.Count == 1)
                await inv.LoadActiveOffersAsync();

            // Queued at ContextIdle so the new line's container is likely to exist before
            // scrolling. Without CartOrderLastToTop, only additions scroll.
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = inv.SelectedData;
                if (item == null || !inv.Data.Contains(item))
                    return;

                if (!PelbevanPref._runtime.salesSettings.CartOrderLastToTop && e.Action != NotifyCollectionChangedAction.Add)
                    return;

                if (PelbevanPref._runtime.salesSettings.IsCardView)
                {
                    ScrollCartListIntoView(item);
                    return;
                }

                if (PelbevanPref._runtime.salesSettings.IsGridView)
                    dgGridView.dgMain.ScrollIntoView(item);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (Exception exception)
        {
            MessageBox2.GetService().Debug(exception.Message, nameof(ListBox_CollectionChanged));
        }
    }

    /// <summary>
    /// A Reset drops every watch, and removals drop their lines. Any line now in the cart that is
    /// not yet watched is then added, which covers added and replaced items without reading
    /// NewItems.
    /// </summary>
    private void UpdateCartLineQtySubscriptions(InvoiceMainDatas inv,
        NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var line in _qtyWatchedLines.Keys)
                line.PropertyChanged -= OnCartLinePropertyChanged;
            _qtyWatchedLines.Clear();
        }
        else if (e.OldItems != null)
        {
            foreach (InvoiceData line in e.OldItems)
            {
                line.PropertyChanged -= OnCartLinePropertyChanged;
                _qtyWatchedLines.Remove(line);
            }
        }

        foreach (var line in inv.Data)
        {
            if (_qtyWatchedLines.ContainsKey(line))
                continue;
            _qtyWatchedLines[line] = line.qty;
            line.PropertyChanged += OnCartLinePropertyChanged;
        }
    }

    /// <summary>
    /// For a watched line, a qty change updates the baseline and schedules a recalculation, and an
    /// increase also marks a pending free divert. For example, 2 to 5 marks and recalculates, while
    /// 5 to 3 only recalculates.
    /// </summary>
    private void OnCartLinePropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isUnloaded)
        {
            if (sender is InvoiceData unloadedLine)
                unloadedLine.PropertyChanged -= OnCartLinePropertyChanged;
            return;
        }

        if (e.PropertyName != nameof(InvoiceData.qty))
            return;
        if (sender is not InvoiceData line)
            return;

        if (_qtyWatchedLines.TryGetValue(line, out var oldQty))
        {
            if (oldQty != line.qty)
            {
                _qtyWatchedLines[line] = line.qty;
                // During offer syncing the baseline is still updated, so the change is not counted
                // again after syncing ends.
                if (DataContext is InvoiceMainDatas { IsOfferCartSyncing: true })
                    return;
                if (DataContext is InvoiceMainDatas inv)
                {
                    if (line.qty > oldQty)
                        inv.MarkPendingFreeDivert(line);
                    inv.ScheduleInvoiceRecalcAfterMutation();
                }
            }
        }
        else
        {
            _qtyWatchedLines[line] = line.qty;
            if (DataContext is InvoiceMainDatas { IsOfferCartSyncing: true })
                return;
            if (DataContext is InvoiceMainDatas inv)
            {
                inv.MarkPendingFreeDivert(line);
                inv.ScheduleInvoiceRecalcAfterMutation();
            }
        }
    }

    /// <summary>
    /// Started without being awaited from Loaded, so the cost centre list loads in the background.
    /// </summary>
    public async void LoadCostcentre()
    {
        await CostCentreComboHelper.Instance.EnsureLoadedAsync();
    }

    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
}
