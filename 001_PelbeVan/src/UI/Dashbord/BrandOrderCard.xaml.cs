/*
 * Keeps the brand colours of a dashboard card as hex strings and turns them into frozen brushes in
 * its local resources under the Bc* keys. Any change to one of the five colour properties runs
 * Repaint, which rebuilds all four brushes at once. An empty or unparseable colour resolves to
 * another colour of the same palette, so a card given only BrandColor still gets a full,
 * consistent set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Hero card for the dashboard: the brand gradient header, today's orders
    /// and a button.
    ///
    /// The gradient slab and the button are painted in code from the brand palette
    /// and stored as local resources: a malformed colour falls back to a default
    /// instead of making the brush vanish.
    /// </summary>
    public partial class BrandOrderCard : UserControl
    {
        public BrandOrderCard()
        {
            InitializeComponent();
            // Needed because property-changed callbacks do not run for default values; without
            // this call the Bc* resources would not exist until a colour was assigned.
            Repaint();
        }

        /// <summary>
        /// Text properties have no callback, since nothing in code depends on them.
        /// </summary>
        public static readonly DependencyProperty WordmarkProperty =
            DependencyProperty.Register(nameof(Wordmark), typeof(string), typeof(BrandOrderCard),
                new PropertyMetadata(""));

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(BrandOrderCard),
                new PropertyMetadata("TODAY'S ORDERS"));

        public static readonly DependencyProperty BrandColorProperty =
            ColorProperty(nameof(BrandColor), "#3A3F4B");

        /// <summary>
        /// An empty default here means Repaint derives the colour from another one instead of using
        /// a fixed value.
        /// </summary>
        public static readonly DependencyProperty BrandColorDeepProperty =
            ColorProperty(nameof(BrandColorDeep), "");

        public static readonly DependencyProperty OnBrandColorProperty =
            ColorProperty(nameof(OnBrandColor), "#FFFFFF");

        public static readonly DependencyProperty ButtonColorProperty =
            ColorProperty(nameof(ButtonColor), "");

        public static readonly DependencyProperty ButtonTextColorProperty =
            ColorProperty(nameof(ButtonTextColor), "");

        public string Wordmark
        {
            get => (string)GetValue(WordmarkProperty);
            set => SetValue(WordmarkProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        /// <summary>
        /// Registers each colour as a plain string and wires every change to a full Repaint, so
        /// order of assignment does not matter.
        /// </summary>
        private static DependencyProperty ColorProperty(string name, string fallback) =>
            DependencyProperty.Register(name, typeof(string), typeof(BrandOrderCard),
                new PropertyMetadata(fallback, (d, _) => ((BrandOrderCard)d).Repaint()));

        public string BrandColor
        {
            get => (string)GetValue(BrandColorProperty);
            set => SetValue(BrandColorProperty, value);
        }

        public string BrandColorDeep
        {
            get => (string)GetValue(BrandColorDeepProperty);
            set => SetValue(BrandColorDeepProperty, value);
        }

        public string OnBrandColor
        {
            get => (string)GetValue(OnBrandColorProperty);
            set => SetValue(OnBrandColorProperty, value);
        }

        public string ButtonColor
        {
            get => (string)GetValue(ButtonColorProperty);
            set => SetValue(ButtonColorProperty, value);
        }

        public string ButtonTextColor
        {
            get => (string)GetValue(ButtonTextColorProperty);
            set => SetValue(ButtonTextColorProperty, value);
        }

        /// <summary>
        /// Null, blank or text that throws FormatException yields the fallback; surrounding spaces
        /// are trimmed first, so " #FFF " parses.
        /// </summary>
        private static Color Parse(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return fallback;
            }
            try
            {
                return (Color)ColorConverter.ConvertFromString(hex.Trim());
            }
            catch (System.FormatException)
            {
                return fallback;
            }
        }

        private static SolidColorBrush Solid(Color c)
        {
            var brush = new SolidColorBrush(c);
            // Freezing makes the brush read-only, which lets WPF share it without change tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Fallbacks chain through already-resolved colours: deep defaults to primary, the button
        /// to onBrand, its text to primary.
        /// </summary>
        private void Repaint()
        {
            // This literal matches the BrandColor default, so an unparseable BrandColor looks the
            // same as an unset one.
            var primary = Parse(BrandColor, Color.FromRgb(0x3A, 0x3F, 0x4B));
            var deep = Parse(BrandColorDeep, primary);
            var onBrand = Parse(OnBrandColor, Colors.White);

            // Runs from the top-left to the bottom-right corner; with BrandColorDeep unset, both
            // stops equal primary and the slab is flat.
            var gradient = new LinearGradientBrush(primary, deep, new Point(0, 0), new Point(1, 1));
            gradient.Freeze();

            Resources["BcCardBrush"] = gradient;
            Resources["BcOnBrandBrush"] = Solid(onBrand);
            // Example: only BrandColor "#1E88E5" set gives a white button with #1E88E5 text.
            Resources["BcButtonBrush"] = Solid(Parse(ButtonColor, onBrand));
            Resources["BcButtonTextBrush"] = Solid(Parse(ButtonTextColor, primary));
        }
    }
}
