/*
 * Code-behind for a WPF page where stock lines are checked in a list and then moved to a rack
 * place. A row can be checked by a click, a Shift-click range, a quantity box getting focus, or a
 * search ticked with Enter. Checked lines move in two ways: the Move button opens a
 * keyboard-driven destination popup, or rows are dragged onto a tree node. Both paths end in
 * MoveCheckedToAsync. The mouse handlers share _downLine, _downAt and _dragging. A press records
 * the row, and then either the mouse-up toggles it or a move past the system drag threshold starts
 * a drag. _anchor is where Shift ranges start.
 */
using System;
using System.Linq;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.Pages.Stock
{
    public partial class RackMove : Page
    {
        /// <summary>
        /// Drag data key; DragOver and Drop accept only data stored under it, so only drags started
        /// by this list are taken.
        /// </summary>
        private const string DragFormat = "PelbeVan.RackLines";

        /// <summary>
        /// Last line clicked, ticked, focused or dragged; Shift ranges run from here.
        /// </summary>
        private RackLine? _anchor;
        /// <summary>
        /// Row under the last left press; null when the press hit a text box, toggle button or no
        /// row. It is cleared once a mouse-up or a drag start uses it.
        /// </summary>
        private RackLine? _downLine;
        private Point _downAt;
        /// <summary>
        /// Set while a drag is running so the following mouse-up does not also toggle the row.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Tree node whose IsDropTarget highlight is currently on.
        /// </summary>
        private RackPlace? _dropPlace;

        private RackMoveVM? Vm => DataContext as RackMoveVM;

        public RackMove()
        {
            InitializeComponent();
            // Focus is deferred to Input priority so it runs after the page has finished loading.
            Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => SearchBox.Focus()));
        }

        // ───────────────────────────────────────────────────────────── tree
        private void tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Vm != null && e.NewValue is RackPlace place) Vm.SelectedPlace = place;
        }

        private async void btnManage_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.UI.Items.UC_LocationTreePicker.Manage();
            // Reloads the view model once Manage returns.
            if (Vm != null) await Vm.RefreshAsync();
        }

        // ───────────────────────────────────────────────────────────── worklist
        private static T? Up<T>(DependencyObject? d) where T : DependencyObject
        {
            // Visual and Visual3D nodes climb the visual tree; other elements, which have no
            // visual parent, climb the logical tree. The result is null when no ancestor of type T
            // exists.
            while (d != null && d is not T)
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        private static RackLine? LineAt(object? source)
            => Up<ListBoxItem>(source as DependencyObject)?.DataContext as RackLine;

        /// <summary>
        /// CheckBox derives from ToggleButton, so presses on a row's checkbox or quantity box are
        /// left to that control.
        /// </summary>
        private static bool InControl(object? source)
            => Up<System.Windows.Controls.Primitives.TextBoxBase>(source as DependencyObject) != null
               || Up<System.Windows.Controls.Primitives.ToggleButton>(source as DependencyObject) != null;

        private void list_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            _downLine = InControl(e.OriginalSource) ? null : LineAt(e.OriginalSource);
            _downAt = e.GetPosition(list);
            if (_downLine != null) e.Handled = true;   // no selection rectangle on a drag
        }

        private void list_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var line = _downLine;
            _downLine = null;
            // Nothing happens if the press missed a row or turned into a drag.
            if (line == null || _dragging || Vm == null) return;

            // Shift+click checks the whole range from the last item touched
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchor != null && !ReferenceEquals(_anchor, line))
                Vm.CheckRange(_anchor, line, true);
            else
                line.IsChecked = !line.IsChecked;
            // For example, with the anchor on row 2, a Shift-click on row 5 checks rows 2 to 5. A
            // plain click flips only the clicked row. Either way the clicked row becomes the new
            // anchor.
            _anchor = line;
            e.Handled = true;
        }

        private void RowCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.DataContext is not RackLine line || Vm == null) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchor != null && !ReferenceEquals(_anchor, line))
                Vm.CheckRange(_anchor, line, line.IsChecked);
            _anchor = line;
        }

        // ───────────────────────────────────────────────────────────── qty
        private void Qty_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // focusing a quantity checks its line and makes it the range anchor
            if (sender is TextBox tb && tb.DataContext is RackLine line)
            {
                line.IsChecked = true;
                _anchor = line;
            }

            // select the text so typing replaces it
            if (sender is TextBox t)
                t.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)t.SelectAll);
        }

        private void Qty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is TextBox tb)
            {
                // Commits the typed quantity at once, then returns focus to the search box for the
                // next entry.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
                SearchBox.Focus();
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Vm != null)
            {
                e.Handled = true;
                // Pushes the text to the view model first, so the search uses what was just typed.
                if (SearchBox.GetBindingExpression(TextBox.TextProperty) is { } be)
                    be.UpdateSource();
                // A false result with non-empty text shows the several-matches hint. Empty text
                // clears the message.
                if (!Vm.TickSearchResult())
                    Vm.InfoMessage = string.IsNullOrWhiteSpace(Vm.SearchText)
                        ? ""                                     // emptied → clear the hint
                        : "Several items match — tick the one you want, or type more.";
                // Selecting the text lets the next scan or typed entry replace it.
                SearchBox.SelectAll();
            }
        }

        // ──────────────────────────────────────────────────────────── dest
        private void btnMove_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // The view model builds DestOptions before the popup shows them.
            Vm.OpenDestPicker();
            destPopup.IsOpen = true;
        }

        private void destPopup_Opened(object sender, EventArgs e)
        {
            // Popup content may not accept focus during Opened, so focus and select-all are
            // queued. Both Focus and Keyboard.Focus are called.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                DestBox.Focus();
                Keyboard.Focus(DestBox);
                DestBox.SelectAll();
            }));
        }

        private void DestBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Vm == null) return;
            var opts = Vm.DestOptions;
            // -1 means nothing is selected, so Down lands on the first option and Up is clamped to
            // it.
            int idx = Vm.SelectedDest == null ? -1 : opts.IndexOf(Vm.SelectedDest);

            switch (e.Key)
            {
                case Key.Up when opts.Count > 0:
                case Key.Down when opts.Count > 0:
                    // For example, with 5 options and nothing selected, Down picks index 0. At
                    // index 4, Down stays at 4.
                    idx = Math.Clamp(idx + (e.Key == Key.Down ? 1 : -1), 0, opts.Count - 1);
                    Vm.SelectedDest = opts[idx];
                    destList.ScrollIntoView(opts[idx]);
                    e.Handled = true;
                    break;

                case Key.PageUp when opts.Count > 0:
                case Key.PageDown when opts.Count > 0:
                    // Pages move by 8. For example, with 20 options, PageDown from index 3 gives
                    // 11, and from 15 it clamps to 19.
                    idx = Math.Clamp(idx + (e.Key == Key.PageDown ? 8 : -8), 0, opts.Count - 1);
                    Vm.SelectedDest = opts[idx];
                    destList.ScrollIntoView(opts[idx]);
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // Pushes the filter text so DestOptions matches what was typed before falling
                    // back to the first option.
                    if (DestBox.GetBindingExpression(TextBox.TextProperty) is { } be)
                        be.UpdateSource();
                    e.Handled = true;
                    // With no selection the first option is used. An empty list gives null, which
                    // PickDest ignores.
                    PickDest(Vm.SelectedDest ?? opts.FirstOrDefault());
                    break;

                case Key.Escape:
                    destPopup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        private void MoveHere_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is DestOption option)
                PickDest(option);
        }

        private void destList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Vm == null) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // A null SelectedDest is ignored by PickDest.
                PickDest(Vm.SelectedDest);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                destPopup.IsOpen = false;
            }
        }

        private async void PickDest(DestOption? option)
        {
            // Options whose place has no Node cannot be moved to.
            if (option?.Place.Node == null || Vm == null) return;
            // The popup closes before the await, so it is not left open while the move runs.
            destPopup.IsOpen = false;
            await Vm.MoveCheckedToAsync(option.Place.Node);
        }

        // ─────────────────────────────────────────────────────── drag & drop
        private void list_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_downLine == null || e.LeftButton != MouseButtonState.Pressed || Vm == null) return;

            var p = e.GetPosition(list);
            // A drag starts only once the pointer passes the system threshold on either axis.
            if (Math.Abs(p.X - _downAt.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _downAt.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            _dragging = true;
            var grabbed = _downLine;
            // Clearing the pressed row makes later moves and the closing mouse-up do nothing.
            _downLine = null;

            // carry every checked line along with the grabbed one
            var lines = Vm.CheckedLines(grabbed);
            _anchor = grabbed;

            try
            {
                // DoDragDrop blocks until the drop or cancel. The finally clears the highlight and
                // the flag even if it throws.
                DragDrop.DoDragDrop(list, new DataObject(DragFormat, lines), DragDropEffects.Move);
            }
            finally
            {
                SetDropPlace(null);
                _dragging = false;
            }
        }

        private static RackPlace? PlaceAt(object? source)
            => Up<System.Windows.Controls.TreeViewItem>(source as DependencyObject)?.DataContext as RackPlace;

        private void SetDropPlace(RackPlace? place)
        {
            // Repeated DragOver on the same node changes nothing.
            if (ReferenceEquals(_dropPlace, place)) return;
            if (_dropPlace != null) _dropPlace.IsDropTarget = false;
            _dropPlace = place;
            if (place != null) place.IsDropTarget = true;
        }

        private void tree_DragOver(object sender, DragEventArgs e)
        {
            // Foreign data or a point off any tree item yields no place, so the drop is refused.
            var place = e.Data.GetDataPresent(DragFormat) ? PlaceAt(e.OriginalSource) : null;
            if (place?.Node != null)
            {
                e.Effects = DragDropEffects.Move;
                SetDropPlace(place);
            }
            else
            {
                e.Effects = DragDropEffects.None;
                SetDropPlace(null);
            }
            // Marked handled so the tree's own drag handling does not override Effects.
            e.Handled = true;
        }

        private void tree_DragLeave(object sender, DragEventArgs e) => SetDropPlace(null);

        private async void tree_Drop(object sender, DragEventArgs e)
        {
            var place = PlaceAt(e.OriginalSource);
            // The highlight is cleared before the checks, so a rejected drop leaves no node
            // marked.
            SetDropPlace(null);
            e.Handled = true;
            if (place?.Node == null || Vm == null || !e.Data.GetDataPresent(DragFormat)) return;

            // let the drag session fully end before the move's events are raised
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            await Vm.MoveCheckedToAsync(place.Node);
        }
    }
}
