/*
 * Gives a ComboBox the same floating placeholder behaviour, but the text comes from an attached
 * PlaceholderText property instead of reflection. Setting the flag hooks Loaded and Unloaded only,
 * so attaching happens at the next Loaded event. On load, an adorner is stored in a private
 * attached property, and selection, focus and drop-down events are hooked, plus the inner edit
 * box's TextChanged for editable combos. Update recomputes visibility and float state on each
 * event, then pushes the current text and foreground to the adorner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Duration = System.Windows.Duration;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;

namespace PelbeVan.StyleSheets
{
    public static class FloatingPlaceholderCombo
    {
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholderCombo),
                new PropertyMetadata(false, OnUseChanged));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject o, bool v) => o.SetValue(UsePlaceholderAsFloatingHintProperty, v);
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject o) => (bool)o.GetValue(UsePlaceholderAsFloatingHintProperty);

        /// <summary>
        /// The change callback does nothing, so a new value only reaches the adorner at the next
        /// Update.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached(
                "PlaceholderText",
                typeof(string),
                typeof(FloatingPlaceholderCombo),
                new PropertyMetadata(null, (_, __) => { }));

        public static void SetPlaceholderText(DependencyObject o, string v) => o.SetValue(PlaceholderTextProperty, v);
        public static string GetPlaceholderText(DependencyObject o) => (string)o.GetValue(PlaceholderTextProperty);

        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached("Adorner", typeof(FloatingPlaceholderComboAdorner), typeof(FloatingPlaceholderCombo));

        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComboBox cb) return;

            if ((bool)e.NewValue)
            {
                cb.Loaded += OnLoaded;
                cb.Unloaded += OnUnloaded;
            }
            else
            {
                cb.Loaded -= OnLoaded;
                cb.Unloaded -= OnUnloaded;
                Detach(cb);
            }
        }

        private static void OnLoaded(object s, RoutedEventArgs e)
        {
            var cb = (ComboBox)s;

            // Guards against repeated Loaded events adding a second adorner or a second set of
            // handlers.
            if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner) return;

            var layer = AdornerLayer.GetAdornerLayer(cb);
            if (layer is null) return;

            var ad = new FloatingPlaceholderComboAdorner(cb);
            layer.Add(ad);
            cb.SetValue(AdornerProperty, ad);

            cb.SelectionChanged += OnStateChanged;
            cb.GotKeyboardFocus += OnStateChanged;
            cb.LostKeyboardFocus += OnStateChanged;
            cb.DropDownOpened += OnStateChanged;
            cb.DropDownClosed += OnStateChanged;

            if (cb.IsEditable)
            {
                // The template is applied first so that FindName can locate the edit box. Typing
                // does not change SelectedIndex, so without this TextChanged hook, typed text
                // would never make the label float.
                cb.ApplyTemplate();
                if (cb.Template.FindName("PART_EditableTextBox", cb) is TextBox edit)
                    edit.TextChanged += (_, __) => Update(cb);
            }

            Update(cb);
        }

        private static void OnUnloaded(object s, RoutedEventArgs e)
        {
            var cb = (ComboBox)s;
            cb.SelectionChanged -= OnStateChanged;
            cb.GotKeyboardFocus -= OnStateChanged;
            cb.LostKeyboardFocus -= OnStateChanged;
            cb.DropDownOpened -= OnStateChanged;
            cb.DropDownClosed -= OnStateChanged;
            Detach(cb);
        }

        /// <summary>
        /// DropDownOpened and DropDownClosed are plain EventHandler events and use this overload.
        /// Selection and focus events use the RoutedEventArgs one.
        /// </summary>
        private static void OnStateChanged(object s, System.EventArgs e) => Update((ComboBox)s);
        private static void OnStateChanged(object s, RoutedEventArgs e) => Update((ComboBox)s);

        private static void Update(ComboBox cb)
        {
            if (cb.GetValue(AdornerProperty) is not FloatingPlaceholderComboAdorner ad) return;

            var ph = GetPlaceholderText(cb);
            // Whitespace-only text counts as no placeholder, which is stricter than the TextBox
            // version.
            bool hasPh = !string.IsNullOrWhiteSpace(ph);

            bool hasSelection = cb.SelectedIndex >= 0;
            bool focusedOrOpen = cb.IsKeyboardFocusWithin || cb.IsDropDownOpen;

            bool hasEditableText = false;
            if (cb.IsEditable && cb.Template is not null)
            {
                if (cb.Template.FindName("PART_EditableTextBox", cb) is TextBox tb)
                    hasEditableText = !string.IsNullOrEmpty(tb.Text);
            }

            // Example: a non-editable combo with SelectedIndex -1, unfocused and closed, gives
            // false, so the label collapses. Opening the drop-down makes it visible and floating.
            bool shouldFloat = focusedOrOpen || hasSelection || hasEditableText;

            ad.Visibility = (hasPh && shouldFloat) ? Visibility.Visible : Visibility.Collapsed;
            // Float state, text and foreground are sent even while the adorner is collapsed, so it
            // is current when it next appears.
            ad.SetFloating(shouldFloat);
            ad.SetText(ph);
            ad.SetForeground(cb.Foreground);
        }

        private static void Detach(ComboBox cb)
        {
            var layer = AdornerLayer.GetAdornerLayer(cb);
            if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner ad)
            {
                layer?.Remove(ad);
                cb.ClearValue(AdornerProperty);
            }
        }
    }
}
