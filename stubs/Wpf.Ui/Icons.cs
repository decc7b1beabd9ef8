// Stand-in for the Wpf.Ui package (not served here): icon elements and the {ui:SymbolIcon X} markup extension.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Wpf.Ui.Controls
{
    /// <summary>Base of the icons a button or page shows: a text block holding one glyph.</summary>
    public abstract class IconElement : TextBlock
    {
        protected IconElement()
        {
            VerticalAlignment = VerticalAlignment.Center;
            TextAlignment = TextAlignment.Center;
        }
    }

    /// <summary>Shows the glyph for a <see cref="SymbolRegular"/> value.</summary>
    public class SymbolIcon : IconElement
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new FrameworkPropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = SymbolGlyphs.For((SymbolRegular)e.NewValue)));

        public SymbolIcon()
        {
        }

        public SymbolIcon(SymbolRegular symbol)
        {
            Symbol = symbol;
        }

        public SymbolIcon(SymbolRegular symbol, double fontSize) : this(symbol)
        {
            FontSize = fontSize;
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }
    }

    /// <summary>Shows one glyph of a given font.</summary>
    public class FontIcon : IconElement
    {
        public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
            nameof(Glyph), typeof(string), typeof(FontIcon),
            new FrameworkPropertyMetadata(string.Empty, (d, e) => ((FontIcon)d).Text = (string)e.NewValue ?? string.Empty));

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }
    }

    /// <summary>Unicode text shown for each symbol (the icon font is not available here).</summary>
    internal static class SymbolGlyphs
    {
        /// <summary>
        /// In this stub a symbol's text is one plain Unicode character picked by the start of its
        /// enum name, with a bullet for unmatched names and empty text for Empty; Wpf.Ui's
        /// SymbolIcon instead shows each symbol's own glyph from its bundled Fluent icon font.
        /// </summary>
        public static string For(SymbolRegular symbol)
        {
            string name = symbol.ToString();
            if (symbol == SymbolRegular.Empty) return string.Empty;
            if (name.StartsWith("ZoomIn")) return "\u2295";
            if (name.StartsWith("ZoomOut")) return "\u2296";
            if (name.StartsWith("Add") || name.StartsWith("FolderAdd")) return "+";
            if (name.StartsWith("ChevronDown")) return "\u2304";
            if (name.StartsWith("ChevronUp")) return "\u2303";
            if (name.StartsWith("ChevronLeft")) return "\u2039";
            if (name.StartsWith("ChevronRight")) return "\u203A";
            if (name.StartsWith("Delete")) return "\u2715";
            if (name.StartsWith("Attach")) return "\u2398";
            if (name.StartsWith("Folder") || name.StartsWith("Open")) return "\u25A4";
            if (name.StartsWith("Document")) return "\u25A5";
            if (name.StartsWith("Image")) return "\u25A3";
            if (name.StartsWith("Info")) return "\u2139";
            if (name.StartsWith("Globe")) return "\u25CE";
            if (name.StartsWith("Navigation") || name.StartsWith("PanelLeft")) return "\u2630";
            if (name.StartsWith("EditArrowBack")) return "\u21B6";
            if (name.StartsWith("DrawerArrowDownload")) return "\u2913";
            if (name.StartsWith("CloudOff")) return "\u2601";
            if (name.StartsWith("Food")) return "\u2615";
            if (name.StartsWith("VehicleCar")) return "\u26DF";
            return "\u2022";
        }
    }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Controls;

    /// <summary><c>{ui:SymbolIcon Add24}</c>: a new <see cref="SymbolIcon"/> for the given symbol.</summary>
    [MarkupExtensionReturnType(typeof(SymbolIcon))]
    public class SymbolIconExtension : MarkupExtension
    {
        public SymbolIconExtension()
        {
        }

        public SymbolIconExtension(SymbolRegular symbol)
        {
            Symbol = symbol;
        }

        [ConstructorArgument("symbol")]
        public SymbolRegular Symbol { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
    }
}
