/*
 * Adds an opt-in floating hint to a DatePicker through attached properties. Turning the flag on
 * hooks Loaded and Unloaded. Loaded creates one adorner in the picker's adorner layer, stores it
 * in a private attached property, and subscribes to date, focus, calendar and text changes. Each
 * of these events calls Update, which recomputes whether the hint floats. Unloaded, or turning the
 * flag off, unsubscribes and removes the adorner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace PelbeVan.StyleSheets
{
    public static class FloatingPlaceholderDatePicker
    {
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
    DependencyProperty.RegisterAttached(
        "UsePlaceholderAsFloatingHint",
        typeof(bool),
        typeof(FloatingPlaceholderDatePicker),
        new PropertyMetadata(false, OnUseChanged));

        /// <summary>
        /// Holds the adorner created for this picker; Update and Detach find it here, and an empty
        /// value means no adorner is attached.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner",
                typeof(FloatingPlaceholderDatePickerAdorner),
                typeof(FloatingPlaceholderDatePicker));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value)
            => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);

        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj)
            => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached(
                "PlaceholderText",
                typeof(string),
                typeof(FloatingPlaceholderDatePicker),
                new PropertyMetadata(null));

        public static void SetPlaceholderText(DependencyObject obj, string value)
            => obj.SetValue(PlaceholderTextProperty, value);

        public static string GetPlaceholderText(DependencyObject obj)
            => (string)obj.GetValue(PlaceholderTextProperty);

        /// <summary>
        /// Setting the flag on a non-DatePicker is ignored, and turning it on for a picker that is
        /// already loaded only takes effect at the picker's next Loaded event.
        /// </summary>
        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DatePicker dp) return;

            if ((bool)e.NewValue)
            {
                dp.Loaded += OnLoaded;
                dp.Unloaded += OnUnloaded;
            }
            else
            {
                dp.Loaded -= OnLoaded;
                dp.Unloaded -= OnUnloaded;
                // Removes any adorner right away, because no Unloaded event will arrive now that
                // the handler is unhooked.
                Detach(dp);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var dp = (DatePicker)sender;

            // An adorner stored from an earlier Loaded with no Unloaded in between means the
            // picker is already set up, so nothing is added or subscribed twice.
            if (dp.GetValue(AdornerProperty) is FloatingPlaceholderDatePickerAdorner)
                return;

            var layer = AdornerLayer.GetAdornerLayer(dp);
            // Without an adorner layer nothing is attached; the next Loaded event tries again.
            if (layer == null) return;

            var adorner = new FloatingPlaceholderDatePickerAdorner(dp);
            layer.Add(adorner);
            // This must happen before Update, because Update returns early when no adorner is
            // stored.
            dp.SetValue(AdornerProperty, adorner);

            dp.SelectedDateChanged += OnStateChanged;
            dp.GotKeyboardFocus += OnStateChanged;
            dp.LostKeyboardFocus += OnStateChanged;

            dp.CalendarOpened += OnStateChanged;
            dp.CalendarClosed += OnStateChanged;

            // The inner text box may hold typed text that has not yet become a SelectedDate, so
            // its changes also refresh the hint.
            var tb = GetEditableTextBox(dp);
            if (tb != null)
                tb.TextChanged += (_, __) => Update(dp);

            Update(dp);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var dp = (DatePicker)sender;

            dp.SelectedDateChanged -= OnStateChanged;
            dp.GotKeyboardFocus -= OnStateChanged;
            dp.LostKeyboardFocus -= OnStateChanged;

            dp.CalendarOpened -= OnStateChanged;
            dp.CalendarClosed -= OnStateChanged;

            Detach(dp);
        }

        private static void OnStateChanged(object sender, RoutedEventArgs e)
        {
            Update((DatePicker)sender);
        }

        /// <summary>
        /// The hint floats when the picker has keyboard focus, its calendar popup is open, a date
        /// is selected, or the text box holds any text. It is shown only while it floats and the
        /// placeholder is not blank. For example, an empty unfocused picker collapses the hint, and
        /// focusing it makes the hint visible and raises it.
        /// </summary>
        private static void Update(DatePicker dp)
        {
            if (dp.GetValue(AdornerProperty) is not FloatingPlaceholderDatePickerAdorner adorner)
                return;

            string? placeholder = GetPlaceholderText(dp);

            bool hasPlaceholder = !string.IsNullOrWhiteSpace(placeholder);
            bool hasValue = dp.SelectedDate.HasValue;
            bool hasFocus = dp.IsKeyboardFocusWithin || IsDropDownOpen(dp);

            bool editable = false;
            var tb = GetEditableTextBox(dp);
            if (tb != null)
                editable = !string.IsNullOrEmpty(tb.Text);

            bool shouldFloat = hasFocus || hasValue || editable;

            adorner.Visibility = (hasPlaceholder && shouldFloat)
                ? Visibility.Visible
                : Visibility.Collapsed;

            adorner.SetText(placeholder);
            // Copies the picker's current Foreground on every update, so the label tracks brush
            // changes made between events.
            adorner.SetForeground(dp.Foreground);
            adorner.SetFloating(shouldFloat);
        }

        private static TextBox? GetEditableTextBox(DatePicker dp)
        {
            // Applying the template first makes PART_TextBox findable even before the picker has
            // rendered; the result is null when the template has no TextBox with that name.
            dp.ApplyTemplate();
            return dp.Template?.FindName("PART_TextBox", dp) as TextBox;
        }

        /// <summary>
        /// Reports false when the template has no Popup named PART_Popup or when that popup is
        /// closed.
        /// </summary>
        private static bool IsDropDownOpen(this DatePicker dp)
        {
            
            var popup = dp.Template?.FindName("PART_Popup", dp) as Popup;
            return popup?.IsOpen == true;
        }

        /// <summary>
        /// Removes the adorner from the layer when a layer is still found, then clears the stored
        /// reference so a later Loaded builds a new adorner and Update does nothing meanwhile.
        /// </summary>
        private static void Detach(DatePicker dp)
        {
            var layer = AdornerLayer.GetAdornerLayer(dp);
            var adorner = dp.GetValue(AdornerProperty) as FloatingPlaceholderDatePickerAdorner;

            if (adorner != null)
            {
                if (layer != null)
                    layer.Remove(adorner);

                dp.ClearValue(AdornerProperty);
            }
        }
    }
}
