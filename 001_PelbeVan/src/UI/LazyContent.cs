/*
 * Content control that stays collapsed and unfocusable until When becomes true. On that change it
 * turns visible and, if no Content was given, takes its DataContext as Content. The DataContext
 * handler covers the reverse order, where When is already true before a DataContext arrives. Once
 * filled, Content is kept when When goes false; only Visibility collapses.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public class LazyContent : ContentControl
    {
        public static readonly DependencyProperty WhenProperty = DependencyProperty.Register(
                                                "When",
                                                typeof(bool),
                                                typeof(LazyContent),
                                                new PropertyMetadata(false, OnWhenChanged));

        public bool When
        {
            get => (bool)GetValue(WhenProperty);
            set => SetValue(WhenProperty, value);
        }

        public LazyContent()
        {
            // Starts collapsed to match When's default of false, since the change callback does
            // not run for the default.
            Visibility = Visibility.Collapsed;
            Focusable = false;

            // DataContext may arrive after When has been set.
            DataContextChanged += (_, e) =>
            {
                // Only fills an empty Content, so an explicitly set Content is never replaced.
                if (When && Content == null && e.NewValue != null)
                    Content = e.NewValue;
            };
        }

        private static void OnWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (LazyContent)d;
            // A null or non-bool new value counts as false.
            var isVisible = e.NewValue is bool b && b;

            control.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

            // Fall back to the DataContext when Content was left empty.
            if (isVisible && control.Content == null && control.DataContext != null)
                control.Content = control.DataContext;
        }
    }
}
