/*
 * Gives a Wpf.Ui TimePicker an opt-in floating hint through attached properties. The flag hooks
 * Loaded and Unloaded. Loaded adds one adorner to the adorner layer, stores it privately and
 * listens for keyboard focus changes. Update decides from focus and SelectedTime whether the label
 * floats and is shown. Unloaded, or clearing the flag, unsubscribes and removes the adorner.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.StyleSheets
{
    public static class FloatingPlaceholderTimePicker
    {
        // Property oficial que se usa en XAML
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholderTimePicker),
                new PropertyMetadata(false, OnUseChanged));

        // Texto del placeholder, asignable desde XAML
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached(
                "PlaceholderText",
                typeof(string),
                typeof(FloatingPlaceholderTimePicker),
                new PropertyMetadata(null));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value)
            => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);

        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj)
            => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        public static void SetPlaceholderText(DependencyObject obj, string? value)
            => obj.SetValue(PlaceholderTextProperty, value);

        public static string? GetPlaceholderText(DependencyObject obj)
            => (string?)obj.GetValue(PlaceholderTextProperty);

        /// <summary>
        /// The private slot for this picker's adorner; Update and Detach read it, and it is empty
        /// whenever no adorner is attached.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner",
                typeof(FloatingPlaceholderTimePickerAdorner),
                typeof(FloatingPlaceholderTimePicker));

        /// <summary>
        /// Other element types are ignored. When the flag turns off, the adorner is detached at
        /// once because the Unloaded handler no longer runs.
        /// </summary>
        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TimePicker tp) return;

            if ((bool)e.NewValue)
            {
                tp.Loaded += OnLoaded;
                tp.Unloaded += OnUnloaded;
            }
            else
            {
                tp.Loaded -= OnLoaded;
                tp.Unloaded -= OnUnloaded;
                Detach(tp);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var tp = (TimePicker)sender;
            // A stored adorner means setup already happened, which avoids a second adorner and
            // duplicate focus handlers.
            if (tp.GetValue(AdornerProperty) is FloatingPlaceholderTimePickerAdorner) return;

            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(tp);
            // No adorner layer means no hint until a later Loaded event finds one.
            if (layer == null) return;

            var adorner = new FloatingPlaceholderTimePickerAdorner(tp);
            layer.Add(adorner);
            // The adorner must be stored before Update runs, since Update exits when it finds
            // none.
            tp.SetValue(AdornerProperty, adorner);

            // The hint is recomputed only on load and on keyboard focus changes.
            tp.GotKeyboardFocus += OnStateChanged;
            tp.LostKeyboardFocus += OnStateChanged;

            Update(tp);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var tp = (TimePicker)sender;

            tp.GotKeyboardFocus -= OnStateChanged;
            tp.LostKeyboardFocus -= OnStateChanged;

            Detach(tp);
        }

        private static void OnStateChanged(object sender, RoutedEventArgs e)
            => Update((TimePicker)sender);

        /// <summary>
        /// The hint floats when focus is inside the picker or a time is selected. It is visible
        /// only while floating with a non-blank placeholder. For example, a focused empty picker
        /// with a placeholder shows the raised label, and losing focus with no time collapses it.
        /// </summary>
        private static void Update(TimePicker tp)
        {
            if (tp.GetValue(AdornerProperty) is not FloatingPlaceholderTimePickerAdorner a) return;

            string? placeholder = GetPlaceholderText(tp);
            bool hasPlaceholder = !string.IsNullOrWhiteSpace(placeholder);

            bool hasValue = tp.SelectedTime.HasValue;
            bool floating = tp.IsKeyboardFocusWithin || hasValue;

            a.Visibility = (hasPlaceholder && floating) ? Visibility.Visible : Visibility.Collapsed;

            a.SetText(placeholder);
            a.SetForeground(tp.Foreground);
            a.SetFloating(floating);
        }

        /// <summary>
        /// Takes the adorner out of the layer if a layer exists, then clears the stored value so
        /// the next Loaded starts fresh.
        /// </summary>
        private static void Detach(TimePicker tp)
        {
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(tp);
            var adorner = tp.GetValue(AdornerProperty) as FloatingPlaceholderTimePickerAdorner;

            if (adorner != null)
            {
                if (layer != null) layer.Remove(adorner);
                tp.ClearValue(AdornerProperty);
            }
        }
    }
}
