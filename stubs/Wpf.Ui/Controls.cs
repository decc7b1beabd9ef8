// Stand-in for the Wpf.Ui package (not served here): the controls the program's XAML and code name,
// each built on the nearest WPF control.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>Handler with a typed sender, as the navigation events use.</summary>
    public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

    /// <summary>A window whose content may run under the title bar. The backdrop is only kept.</summary>
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
            nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        public WindowBackdropType WindowBackdropType
        {
            get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
            set => SetValue(WindowBackdropTypeProperty, value);
        }
    }

    /// <summary>A bar that shows the window title (template in Themes/Generic.xaml).</summary>
    public class TitleBar : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(string.Empty));

        static TitleBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    /// <summary>A button that can show an icon beside its content (template in Themes/Generic.xaml).</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null));

        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Primary));

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(Button), new PropertyMetadata(new CornerRadius(4)));

        static Button()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
        }

        public IconElement Icon
        {
            get => (IconElement)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }

    /// <summary>A button; its drop-down part is not needed by the program.</summary>
    public class SplitButton : Button
    {
    }

    /// <summary>A text box that shows <see cref="PlaceholderText"/> while it is empty.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((TextBox)d).RefreshPlaceholder()));

        private PlaceholderAdorner _placeholder;

        public TextBox()
        {
            Loaded += (_, _) => AttachPlaceholder();
            Unloaded += (_, _) => DetachPlaceholder();
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        /// <summary>What the placeholder test looks at: the text, or for a password box its password.</summary>
        protected virtual bool IsEmpty => string.IsNullOrEmpty(Text);

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            RefreshPlaceholder();
        }

        private void AttachPlaceholder()
        {
            if (_placeholder != null) return;
            var layer = AdornerLayer.GetAdornerLayer(this);
            if (layer == null) return;
            _placeholder = new PlaceholderAdorner(this);
            layer.Add(_placeholder);
            RefreshPlaceholder();
        }

        private void DetachPlaceholder()
        {
            if (_placeholder == null) return;
            AdornerLayer.GetAdornerLayer(this)?.Remove(_placeholder);
            _placeholder = null;
        }

        private void RefreshPlaceholder()
        {
            if (_placeholder == null) return;
            _placeholder.Visibility = IsEmpty && !string.IsNullOrEmpty(PlaceholderText) ? Visibility.Visible : Visibility.Collapsed;
            _placeholder.InvalidateVisual();
        }

        private sealed class PlaceholderAdorner : Adorner
        {
            private readonly TextBox _box;

            public PlaceholderAdorner(TextBox box) : base(box)
            {
                _box = box;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var text = new FormattedText(
                    _box.PlaceholderText ?? string.Empty,
                    CultureInfo.CurrentUICulture,
                    _box.FlowDirection,
                    new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
                    _box.FontSize,
                    Brushes.Gray,
                    VisualTreeHelper.GetDpi(_box).PixelsPerDip)
                {
                    MaxTextWidth = Math.Max(1, _box.ActualWidth - 8),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                double top = Math.Max(0, (_box.ActualHeight - text.Height) / 2);
                drawingContext.DrawText(text, new Point(_box.Padding.Left + _box.BorderThickness.Left + 4, top));
            }
        }
    }

    /// <summary>
    /// A password box built on <see cref="TextBox"/> (the WPF one is sealed): the box shows one dot per
    /// character and <see cref="Password"/> holds what was typed.
    /// </summary>
    public class PasswordBox : TextBox
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
            nameof(Password), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((PasswordBox)d).ShowMask()));

        public static readonly DependencyProperty PasswordCharProperty = DependencyProperty.Register(
            nameof(PasswordChar), typeof(char), typeof(PasswordBox), new PropertyMetadata('\u25CF'));

        private bool _masking;

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value ?? string.Empty);
        }

        public char PasswordChar
        {
            get => (char)GetValue(PasswordCharProperty);
            set => SetValue(PasswordCharProperty, value);
        }

        protected override bool IsEmpty => string.IsNullOrEmpty(Password);

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!_masking)
            {
                // Apply each edit to the real password: the removed characters go, the added
                // characters (typed or pasted, so not dots) come in at the same place.
                string password = Password ?? string.Empty;
                foreach (TextChange change in e.Changes)
                {
                    int offset = Math.Min(change.Offset, password.Length);
                    int removed = Math.Min(change.RemovedLength, password.Length - offset);
                    password = password.Remove(offset, removed);
                    string added = change.AddedLength > 0 && change.Offset + change.AddedLength <= Text.Length
                        ? Text.Substring(change.Offset, change.AddedLength)
                        : string.Empty;
                    password = password.Insert(offset, added);
                }
                int caret = CaretIndex;
                SetCurrentValue(PasswordProperty, password);
                CaretIndex = Math.Min(caret, Text.Length);
            }
            base.OnTextChanged(e);
        }

        private void ShowMask()
        {
            string mask = new string(PasswordChar, (Password ?? string.Empty).Length);
            if (Text == mask) return;
            _masking = true;
            try
            {
                int caret = CaretIndex;
                Text = mask;
                CaretIndex = Math.Min(caret, mask.Length);
            }
            finally
            {
                _masking = false;
            }
        }
    }

    /// <summary>A framed content area (template in Themes/Generic.xaml).</summary>
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }

    /// <summary>A card that folds open and shut.</summary>
    public class CardExpander : Expander
    {
    }

    public class DataGrid : System.Windows.Controls.DataGrid
    {
    }

    public class ListView : System.Windows.Controls.ListView
    {
    }

    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }

    /// <summary>A busy indicator; shown as an indeterminate progress bar.</summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
        }
    }

    /// <summary>An on/off switch; a check box.</summary>
    public class ToggleSwitch : CheckBox
    {
    }

    /// <summary>Content that appears in a pop-up while <see cref="IsOpen"/> is true (template in Themes/Generic.xaml).</summary>
    public class Flyout : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static Flyout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }

    /// <summary>
    /// Shows pages: <see cref="Navigate(Type, object)"/> makes the page and puts it in the content
    /// presenter, then raises <see cref="Navigated"/>.
    /// </summary>
    public class NavigationView : ContentControl
    {
        private readonly NavigationViewContentPresenter _presenter = new();

        public NavigationView()
        {
            Content = _presenter;
        }

        public event TypedEventHandler<NavigationView, RoutedEventArgs> SelectionChanged;

        public event TypedEventHandler<NavigationView, RoutedEventArgs> Navigated;

        public bool Navigate(Type pageType, object dataContext = null)
        {
            if (pageType == null) return false;
            object page = Activator.CreateInstance(pageType);
            if (page is FrameworkElement element && dataContext != null)
                element.DataContext = dataContext;
            bool navigated = _presenter.Navigate(page);
            if (!navigated) return false;
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
            Navigated?.Invoke(this, new RoutedEventArgs());
            return true;
        }
    }

    /// <summary>The frame a <see cref="NavigationView"/> shows its pages in.</summary>
    public class NavigationViewContentPresenter : Frame
    {
        public NavigationViewContentPresenter()
        {
            NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden;
        }
    }

    /// <summary>The theme resources an App.xaml merges. <see cref="Theme"/> is kept for callers.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        public ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;
    }

    /// <summary>The control resources an App.xaml merges: the icon font the views name.</summary>
    public class ControlsDictionary : ResourceDictionary
    {
        public ControlsDictionary()
        {
            this["FluentSystemIconFilled"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol");
            this["FluentSystemIconRegular"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol");
        }
    }

    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast
    }
}
