/*
 * Adds a floating placeholder label to Wpf.Ui TimePicker controls. The text comes from this
 * class's own PlaceholderText attached property, not from a property of the control. Opting in
 * hooks Loaded and Unloaded. Loaded creates the adorner once, stores it, and subscribes focus,
 * enablement and value-change notifications that all lead to Update. Unloaded reverses those
 * subscriptions and removes the adorner, so each load cycle starts clean. Unlike the number-box
 * variant, the label is shown only while floating, and a missing adorner layer leaves the control
 * without a label.
 */
using System;
using System.ComponentModel; // DependencyPropertyDescriptor
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using PelbeVan.StyleSheets;

namespace PelbeVan.Resources
{
    public static class FloatingPlaceholderTimePicker
    {
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached("UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholderTimePicker),
                new PropertyMetadata(false, OnUseChanged));

        /// <summary>
        /// Set on the TimePicker as an attached value. Update reads it and passes it to the adorner
        /// on every refresh.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached("PlaceholderText",
                typeof(string),
                typeof(FloatingPlaceholderTimePicker),
                new PropertyMetadata(null));

        /// <summary>
        /// Per-control adorner storage. Its presence is what OnLoaded checks to avoid a second
        /// adorner and a second set of subscriptions.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached("Adorner",
                typeof(FloatingPlaceholderTimePickerAdorner),
                typeof(FloatingPlaceholderTimePicker));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value) => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj) => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        public static void SetPlaceholderText(DependencyObject obj, string value) => obj.SetValue(PlaceholderTextProperty, value);
        public static string GetPlaceholderText(DependencyObject obj) => (string)obj.GetValue(PlaceholderTextProperty);

        // ---------------- Attach/detach ----------------
        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Other element types are ignored because every handler casts sender to TimePicker.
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
                // Turning the feature off removes the adorner at once instead of waiting for
                // Unloaded.
                Detach(tp);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var tp = (TimePicker)sender;
            // Loaded can fire again without an Unloaded in between. Returning when an adorner
            // exists keeps the += subscriptions below from being doubled.
            if (tp.GetValue(AdornerProperty) is FloatingPlaceholderTimePickerAdorner) return;

            var layer = AdornerLayer.GetAdornerLayer(tp);
            // There is no retry here, so the label appears only if a later Loaded finds a layer.
            if (layer == null) return;

            var adorner = new FloatingPlaceholderTimePickerAdorner(tp);
            layer.Add(adorner);
            tp.SetValue(AdornerProperty, adorner);

            tp.GotKeyboardFocus += OnStateChanged;
            tp.LostKeyboardFocus += OnStateChanged;
            tp.IsEnabledChanged += OnIsEnabledChanged;

            // Subscribe to value changes so we can re-evaluate "isFilled":
            TryHookValueChanged(tp, "SelectedTimeProperty", OnValueChanged);
            TryHookValueChanged(tp, "TimeProperty", OnValueChanged);

            Update(tp);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var tp = (TimePicker)sender;
            tp.GotKeyboardFocus -= OnStateChanged;
            tp.LostKeyboardFocus -= OnStateChanged;
            tp.IsEnabledChanged -= OnIsEnabledChanged;

            TryUnhookValueChanged(tp, "SelectedTimeProperty", OnValueChanged);
            TryUnhookValueChanged(tp, "TimeProperty", OnValueChanged);

            Detach(tp);
        }

        private static void OnStateChanged(object sender, RoutedEventArgs e) => Update((TimePicker)sender);
        private static void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => Update((TimePicker)sender);
        private static void OnValueChanged(object sender, EventArgs e) => Update((TimePicker)sender);

        /// <summary>
        /// Resolves the dependency property from a public field on the runtime type and watches it
        /// with DependencyPropertyDescriptor, which needs no CLR change event. A missing field or
        /// any reflection failure leaves the control without that notification.
        /// </summary>
        private static void TryHookValueChanged(TimePicker tp, string dpFieldName, EventHandler handler)
        {
            try
            {
                var dp = tp.GetType().GetField(dpFieldName)?.GetValue(null) as DependencyProperty;
                if (dp == null) return;
                DependencyPropertyDescriptor
                    .FromProperty(dp, tp.GetType())
                    ?.AddValueChanged(tp, handler);
            }
            catch { }
        }
        /// <summary>
        /// Needs the same field name and handler as the hook call so RemoveValueChanged matches the
        /// earlier registration.
        /// </summary>
        private static void TryUnhookValueChanged(TimePicker tp, string dpFieldName, EventHandler handler)
        {
            try
            {
                var dp = tp.GetType().GetField(dpFieldName)?.GetValue(null) as DependencyProperty;
                if (dp == null) return;
                DependencyPropertyDescriptor
                    .FromProperty(dp, tp.GetType())
                    ?.RemoveValueChanged(tp, handler);
            }
            catch { }
        }

        // ---------------- State logic ----------------
        private static void Update(TimePicker tp)
        {
            // With no adorner (not loaded, or no layer was found) there is nothing to update.
            var adorner = tp.GetValue(AdornerProperty) as FloatingPlaceholderTimePickerAdorner;
            if (adorner == null) return;

            string text = GetPlaceholderText(tp);
            bool hasText = !string.IsNullOrWhiteSpace(text);

            // is filled if a time is selected or the time property holds a value
            bool isFilled = tp.SelectedTime.HasValue || HasTimeViaTimeProperty(tp);

            // float when filled or when focused (so it stays in place while editing)
            bool floating = tp.IsKeyboardFocusWithin || isFilled;

            // Example: placeholder text set, no time, no focus gives floating false, so the label
            // is collapsed. Focusing the picker or selecting a time makes it visible and floating.
            // Blank text keeps it collapsed in every case.
            adorner.Visibility = hasText && floating ? Visibility.Visible : Visibility.Collapsed;
            // Text and foreground are passed on each update instead of being bound, so a change to
            // either shows only at the next focus, enablement or value event.
            adorner.SetText(text);
            adorner.SetForeground(tp.Foreground);
            adorner.SetFloating(floating);
        }

        /// <summary>
        /// Reflection lets this run whether or not the control has a Time property. A DateTime
        /// equal to default counts as empty. Any other non-null value, such as a TimeSpan of zero,
        /// counts as filled.
        /// </summary>
        private static bool HasTimeViaTimeProperty(TimePicker tp)
        {
            try
            {
                var prop = tp.GetType().GetProperty("Time");
                if (prop == null) return false;
                var val = prop.GetValue(tp);
                if (val == null) return false;
                if (val is DateTime dt) return dt != default;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The layer is looked up first. If none is found, the adorner reference is still cleared,
        /// and OnLoaded will create a new adorner.
        /// </summary>
        private static void Detach(TimePicker tp)
        {
            var layer = AdornerLayer.GetAdornerLayer(tp);
            if (tp.GetValue(AdornerProperty) is FloatingPlaceholderTimePickerAdorner a)
            {
                if (layer != null) layer.Remove(a);
                tp.ClearValue(AdornerProperty);
            }
        }
    }
}
