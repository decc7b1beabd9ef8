using PelbeVan.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// The open-ended batch grid for one purchase item: one row per physical batch, add/remove freely,
    /// with a running total and remaining counter.
    /// </summary>
    public partial class UCInventoryBatches : UserControl
    {
        private readonly InventoryData _data;
        // The quantity the batches must add up to.
        private readonly double _lineQty;

        public UCInventoryBatches(InventoryVM inventoryVM, InventoryData data)
        {
            _data = data;
            _lineQty = data.PurchaseQty;
            // The control binds to the view model, while mainGrid below takes the item data so the
            // row template resolves against InventoryData; mainGrid exists only after
            // InitializeComponent.
            DataContext = inventoryVM;
            InitializeComponent();

            mainGrid.DataContext = data;

            // Handlers are attached on Loaded and detached on Unloaded, so a control taken out of
            // the tree stops refreshing from data it no longer shows.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _data.InvDataMore.BatchSplits.CollectionChanged += Splits_CollectionChanged;
            foreach (BatchDetails row in _data.InvDataMore.BatchSplits)
                row.PropertyChanged += Split_PropertyChanged;
            RefreshTotals();
            FocusRow(_data.InvDataMore.BatchSplits.FirstOrDefault());
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _data.InvDataMore.BatchSplits.CollectionChanged -= Splits_CollectionChanged;
            foreach (BatchDetails row in _data.InvDataMore.BatchSplits)
                row.PropertyChanged -= Split_PropertyChanged;
        }

        private void Splits_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps one PropertyChanged handler per row in step with rows added and removed.
            if (e.OldItems != null)
                foreach (BatchDetails row in e.OldItems)
                    row.PropertyChanged -= Split_PropertyChanged;
            if (e.NewItems != null)
                foreach (BatchDetails row in e.NewItems)
                    row.PropertyChanged += Split_PropertyChanged;
            RefreshTotals();
        }

        private void Split_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Qty feeds the totals; edits to other fields don't refresh them.
            if (e.PropertyName == nameof(BatchDetails.Qty)) RefreshTotals();
        }

        private void RefreshTotals()
        {
            double total = _data.InvDataMore.BatchSplitsQty;
            // Negative when the batches exceed the line, e.g. a line of 10 with batches of 6 and 5
            // shows Remaining -1.
            double remaining = _lineQty - total;
            runCount.Text = _data.InvDataMore.BatchSplits.Count.ToString();
            // Up to three decimals with trailing zeros dropped: 2.5 shows "2.5", 3 shows "3".
            runTotal.Text = total.ToString("0.###");
            runRemaining.Text = remaining.ToString("0.###");
            // Show the remaining hint only while the batches don't add up to the line quantity.
            txtRemaining.Visibility = Math.Abs(remaining) > 0.000000001 ? Visibility.Visible : Visibility.Collapsed;
            _data.InvDataMore.NotifyBatchSplits();
        }

        private void btnAddBatch_Click(object sender, RoutedEventArgs e)
        {
            _data.AddBatchSplit();
            FocusRow(_data.InvDataMore.BatchSplits.LastOrDefault());
        }

        // Scroll the new row into view and drop the cursor in its batch number.
        private void FocusRow(BatchDetails? split)
        {
            if (split == null) return;
            // Deferred to Loaded priority so a row just added has its container generated first;
            // if there is still no container, nothing happens.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (batchRows.ItemContainerGenerator.ContainerFromItem(split) is not ContentPresenter presenter) return;
                presenter.BringIntoView();
                if (presenter.ContentTemplate?.FindName("txtBatchNo", presenter) is Wpf.Ui.Controls.TextBox batchNo)
                {
                    Keyboard.Focus(batchNo);
                    batchNo.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Tabbing (or clicking) out of a row's qty box redraws the Total / Remaining counters.
        private void Qty_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshTotals();
        }

        // Pick this split's location from the dropdown of the location tree.
        private async void LocationCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement card || card.DataContext is not BatchDetails split) return;
            // A split without its own location opens on the item's location.
            await LocationDropDown.ShowAsync(card, split.LocationId ?? _data.InvDataMore.LocationId,
                node => node.ApplyTo(split));
        }

        // Open the full location tree picker for this split.
        private void ManageLocation_Click(object sender, RoutedEventArgs e)
        {
            BatchDetails? split = (sender as FrameworkElement)?.DataContext as BatchDetails;
            if (split == null) return;
            LocationTreeNode? picked = UC_LocationTreePicker.Pick(split.LocationId ?? _data.InvDataMore.LocationId);
            // A null result leaves the split's location unchanged.
            picked?.ApplyTo(split);
        }

        // Enter in the last row's qty adds a new batch while part of the line is still unallocated;
        // otherwise it moves on to the next field.
        private void Qty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (sender is FrameworkElement field && field.DataContext is BatchDetails split
                && ReferenceEquals(split, _data.InvDataMore.BatchSplits.LastOrDefault()))
            {
                (sender as Wpf.Ui.Controls.TextBox)?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                // The Text binding is pushed just above because it otherwise waits for focus loss;
                // without that this check would see the old qty. Only a positive shortfall adds a
                // row; an exact or over-allocated line moves on.
                if (_lineQty - _data.InvDataMore.BatchSplitsQty > 0.000000001)
                {
                    // Marked handled so the Enter doesn't also reach the text box.
                    e.Handled = true;
                    _data.AddBatchSplit();
                    FocusRow(_data.InvDataMore.BatchSplits.LastOrDefault());
                    return;
                }
            }
            // Rows other than the last, or a fully allocated line, fall through to normal
            // field-to-field Enter.
            NextTab(sender, e);
        }

        // Enter moves to the next field of the batch row and selects its text.
        private void NextTab(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (sender is FrameworkElement field)
            {
                field.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }

            // Input priority runs after the focus move has settled, so the newly focused box gets
            // selected; anything that isn't a TextBox is left as it is.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (Keyboard.FocusedElement)
                {
                    case System.Windows.Controls.TextBox textBox:
                        textBox.SelectAll();
                        break;
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
    }
}
