/*
 * Declares two attached properties, an icon kind from the Material Design icon enum and a text
 * string, that any UIElement can carry so styles or templates can read them from the element. The
 * static Get/Set pairs are the accessors that XAML attached-property syntax requires.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;

namespace PelbeVan.StyleSheets
{
    public static class ButtonHelper
    {
        /// <summary>
        /// Unset elements report default(PackIconKind), the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.RegisterAttached(
                "IconKind", typeof(PackIconKind), typeof(ButtonHelper),
                new PropertyMetadata(default(PackIconKind)));

        public static void SetIconKind(UIElement element, PackIconKind value) =>
            element.SetValue(IconKindProperty, value);

        public static PackIconKind GetIconKind(UIElement element) =>
            (PackIconKind)element.GetValue(IconKindProperty);

        /// <summary>
        /// Defaults to an empty string rather than null, so GetText on an unset element still
        /// returns a string.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                "Text", typeof(string), typeof(ButtonHelper),
                new PropertyMetadata(string.Empty));

        public static void SetText(UIElement element, string value) =>
            element.SetValue(TextProperty, value);

        public static string GetText(UIElement element) =>
            (string)element.GetValue(TextProperty);
    }
}
