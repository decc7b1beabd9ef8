/*
 * Declares six attached properties that let XAML put icon, caption, shortcut, accent brush and
 * corner radius values on any element, with the static Get/Set pairs WPF needs for
 * attached-property syntax. No change callback is registered, so setting a value does nothing by
 * itself; it only shows up where a style, template or binding reads it.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace PelbeVan.Resources
{
    public static class ButtonHelper
    {
        /// <summary>
        /// The default is SymbolRegular.Empty, so an element that never sets this reads Empty
        /// rather than null.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.RegisterAttached(
                "IconKind",
                typeof(SymbolRegular),
                typeof(ButtonHelper),
                new PropertyMetadata(SymbolRegular.Empty)
            );

        /// <summary>
        /// A second icon slot with the same type and default as IconKind; the two values are stored
        /// independently.
        /// </summary>
        public static readonly DependencyProperty IconKind2Property =
            DependencyProperty.RegisterAttached(
                "IconKind2",
                typeof(SymbolRegular),
                typeof(ButtonHelper),
                new PropertyMetadata(SymbolRegular.Empty)
            );

        /// <summary>
        /// The default is an empty string, so GetText returns "" on unset elements, and null only
        /// if null was set explicitly.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                "Text",
                typeof(string),
                typeof(ButtonHelper),
                new PropertyMetadata(string.Empty)
            );

        /// <summary>
        /// Kept as a plain string; nothing here parses it or registers it as a key binding.
        /// </summary>
        public static readonly DependencyProperty ShortKeyProperty =
            DependencyProperty.RegisterAttached(
                "ShortKey",
                typeof(string),
                typeof(ButtonHelper),
                new PropertyMetadata(string.Empty)
            );

        /// <summary>
        /// The default is null, so GetAccentBrush returns null for elements that never set it, and
        /// readers must allow for a missing brush.
        /// </summary>
        public static readonly DependencyProperty AccentBrushProperty =
            DependencyProperty.RegisterAttached(
                "AccentBrush",
                typeof(Brush),
                typeof(ButtonHelper),
                new PropertyMetadata(null)
            );

        /// <summary>
        /// A single-value CornerRadius of 15 rounds all four corners equally; elements read it
        /// until they set their own value.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(ButtonHelper),
                new PropertyMetadata(new CornerRadius(15))
            );

        // Static getters and setters
        public static void SetIconKind(
            UIElement element,
            SymbolRegular value)
        {
            element.SetValue(IconKindProperty, value);
        }
        public static SymbolRegular GetIconKind(UIElement element)
        {
            return (SymbolRegular)element.GetValue(IconKindProperty);
        }

        public static void SetIconKind2(
            UIElement element,
            SymbolRegular value)
        {
            element.SetValue(IconKind2Property, value);
        }
        public static SymbolRegular GetIconKind2(UIElement element)
        {
            return (SymbolRegular)element.GetValue(IconKind2Property);
        }

        public static void SetText(UIElement element, string value)
        {
            element.SetValue(TextProperty, value);
        }
        public static string GetText(UIElement element)
        {
            return (string)element.GetValue(TextProperty);
        }

        public static void SetShortKey(UIElement element, string value)
        {
            element.SetValue(ShortKeyProperty, value);
        }

        public static string GetShortKey(UIElement element)
        {
            return (string)element.GetValue(ShortKeyProperty);
        }

        public static void SetAccentBrush(UIElement element, Brush value)
        {
            element.SetValue(AccentBrushProperty, value);
        }

        public static Brush GetAccentBrush(UIElement element)
        {
            return (Brush)element.GetValue(AccentBrushProperty);
        }

        public static void SetCornerRadius(UIElement element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Unboxing cannot fail on an unset element because the default is a CornerRadius value,
        /// not null.
        /// </summary>
        public static CornerRadius GetCornerRadius(UIElement element)
        {
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }
    }
}
