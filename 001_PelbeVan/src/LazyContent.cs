/*
 * Keeps a content control collapsed until When becomes true. On the first true it turns visible
 * and, if Content is still null, takes its DataContext as Content. Turning When false only
 * collapses it again and leaves Content in place.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan
{
    public class LazyContent : ContentControl
    {
        public static readonly DependencyProperty WhenProperty =
            DependencyProperty.Register(
                nameof(When),
                typeof(bool),
                typeof(LazyContent),
                new PropertyMetadata(false, OnWhenChanged)
            );

        public bool When
        {
            get => (bool)GetValue(WhenProperty);
            set => SetValue(WhenProperty, value);
        }

        public LazyContent()
        {
            Visibility = Visibility.Collapsed; // hidden/collapsed until When = true
            Focusable = false;

            // Handles a DataContext that arrives after When is already true. It fills Content only
            // while Content is null, so later DataContext changes don't replace it.
            DataContextChanged += (_, e) =>
            {
                if (When && Content == null && e.NewValue != null)
                {
                    Content = e.NewValue;
                }
            };
        }

        private static void OnWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (LazyContent)d;
            bool val = (e.NewValue is true);

            host.Visibility = val ? Visibility.Visible : Visibility.Collapsed;

            if (val && host.Content == null && host.DataContext != null)
            {
                host.Content = host.DataContext;
            }
        }
    }
}
