// Stand-in for the MaterialDesignThemes package (not served here): the controls, assists, event
// arguments and enums the program names, each control built on the nearest WPF control.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>The icons the program names. The text each one shows is in <see cref="PackIcon"/>.</summary>
    public enum PackIconKind
    {
        Cancel,
        CarKeyAlert,
        CarO2Sensor,
        Check,
        CommentQuestion,
        EngineWarningOutline,
        Eye,
        GoogleNearby,
        Info,
        Printer,
        Search,
        SegmentQuestion,
        ShoppingOutline,
        Table,
        TextBoxMinus,
        TextBoxPlus,
        TruckFastOutline,
        Web
    }

    public enum ShadowDepth
    {
        Depth0,
        Depth1,
        Depth2,
        Depth3,
        Depth4,
        Depth5
    }

    public enum BaseTheme
    {
        Inherit,
        Light,
        Dark
    }

    /// <summary>Shows the glyph for a <see cref="PackIconKind"/> (the icon font is not available here).</summary>
    public class PackIcon : TextBlock
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Cancel, (d, e) => ((PackIcon)d).Text = Glyph((PackIconKind)e.NewValue)));

        public PackIcon()
        {
            TextAlignment = TextAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            Text = Glyph(Kind);
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// Each kind is shown as one Unicode character in the text, and any kind not listed gets a
        /// bullet; the library's PackIcon draws a vector path for every kind instead.
        /// </summary>
        private static string Glyph(PackIconKind kind) => kind switch
        {
            PackIconKind.Cancel => "\u2715",
            PackIconKind.Check => "\u2713",
            PackIconKind.Eye => "\u25C9",
            PackIconKind.Printer => "\u2399",
            PackIconKind.Search => "\u2315",
            PackIconKind.TextBoxMinus => "\u2212",
            PackIconKind.TextBoxPlus => "+",
            PackIconKind.Info => "\u2139",
            PackIconKind.CommentQuestion or PackIconKind.SegmentQuestion => "?",
            PackIconKind.CarKeyAlert or PackIconKind.EngineWarningOutline => "\u26A0",
            PackIconKind.Table => "\u25A6",
            PackIconKind.Web or PackIconKind.GoogleNearby => "\u25CE",
            PackIconKind.TruckFastOutline or PackIconKind.CarO2Sensor => "\u26DF",
            PackIconKind.ShoppingOutline => "\u25A2",
            _ => "\u2022"
        };
    }

    /// <summary>A framed content area (template in Themes/Generic.xaml).</summary>
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }

    /// <summary>A small rounded button that can show a delete mark raising <see cref="DeleteClick"/>.</summary>
    public class Chip : Button
    {
        public static readonly DependencyProperty IsDeletableProperty = DependencyProperty.Register(
            nameof(IsDeletable), typeof(bool), typeof(Chip), new PropertyMetadata(false));

        public static readonly RoutedEvent DeleteClickEvent = EventManager.RegisterRoutedEvent(
            nameof(DeleteClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Chip));

        static Chip()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Chip), new FrameworkPropertyMetadata(typeof(Chip)));
        }

        public bool IsDeletable
        {
            get => (bool)GetValue(IsDeletableProperty);
            set => SetValue(IsDeletableProperty, value);
        }

        public event RoutedEventHandler DeleteClick
        {
            add => AddHandler(DeleteClickEvent, value);
            remove => RemoveHandler(DeleteClickEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_DeleteButton") is ButtonBase delete)
                delete.Click += (_, e) =>
                {
                    e.Handled = true;
                    RaiseEvent(new RoutedEventArgs(DeleteClickEvent, this));
                };
        }
    }

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    /// <summary>Raised before a dialog closes; <see cref="Cancel"/> keeps it open.</summary>
    public class DialogClosingEventArgs : RoutedEventArgs
    {
        public DialogClosingEventArgs(RoutedEvent routedEvent, object source, object parameter) : base(routedEvent, source)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }

        public bool IsCancelled { get; private set; }

        public void Cancel() => IsCancelled = true;
    }

    public class DialogOpenedEventArgs : RoutedEventArgs
    {
        public DialogOpenedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }

    /// <summary>
    /// Shows <see cref="DialogContent"/> over its content while <see cref="IsOpen"/> is true. Closing
    /// raises <see cref="DialogClosing"/>, whose handlers can cancel it; a click outside the dialog
    /// closes it when <see cref="CloseOnClickAway"/> is set.
    /// </summary>
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty CloseOnClickAwayProperty = DependencyProperty.Register(
            nameof(CloseOnClickAway), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly RoutedEvent DialogClosingEvent = EventManager.RegisterRoutedEvent(
            nameof(DialogClosing), RoutingStrategy.Bubble, typeof(DialogClosingEventHandler), typeof(DialogHost));

        public static readonly RoutedEvent DialogOpenedEvent = EventManager.RegisterRoutedEvent(
            nameof(DialogOpened), RoutingStrategy.Bubble, typeof(DialogOpenedEventHandler), typeof(DialogHost));

        private bool _reopening;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public bool CloseOnClickAway
        {
            get => (bool)GetValue(CloseOnClickAwayProperty);
            set => SetValue(CloseOnClickAwayProperty, value);
        }

        public event DialogClosingEventHandler DialogClosing
        {
            add => AddHandler(DialogClosingEvent, value);
            remove => RemoveHandler(DialogClosingEvent, value);
        }

        public event DialogOpenedEventHandler DialogOpened
        {
            add => AddHandler(DialogOpenedEvent, value);
            remove => RemoveHandler(DialogOpenedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Overlay") is UIElement overlay)
                overlay.MouseLeftButtonDown += (_, e) =>
                {
                    if (e.OriginalSource == overlay && CloseOnClickAway)
                        IsOpen = false;
                };
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if (host._reopening) return;
            if ((bool)e.NewValue)
            {
                host.RaiseEvent(new DialogOpenedEventArgs(DialogOpenedEvent, host));
                return;
            }
            var args = new DialogClosingEventArgs(DialogClosingEvent, host, null);
            host.RaiseEvent(args);
            if (!args.IsCancelled) return;
            host._reopening = true;
            try { host.SetCurrentValue(IsOpenProperty, true); }
            finally { host._reopening = false; }
        }
    }

    /// <summary>Shows <see cref="RightDrawerContent"/> at the right edge while <see cref="IsRightDrawerOpen"/> is true.</summary>
    public class DrawerHost : ContentControl
    {
        /// <summary>
        /// This stub has only a right drawer; the library's DrawerHost also has left, top and
        /// bottom drawers, each with its own content and open flag.
        /// </summary>
        public static readonly DependencyProperty RightDrawerContentProperty = DependencyProperty.Register(
            nameof(RightDrawerContent), typeof(object), typeof(DrawerHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsRightDrawerOpenProperty = DependencyProperty.Register(
            nameof(IsRightDrawerOpen), typeof(bool), typeof(DrawerHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
        }

        public object RightDrawerContent
        {
            get => GetValue(RightDrawerContentProperty);
            set => SetValue(RightDrawerContentProperty, value);
        }

        public bool IsRightDrawerOpen
        {
            get => (bool)GetValue(IsRightDrawerOpenProperty);
            set => SetValue(IsRightDrawerOpenProperty, value);
        }
    }

    /// <summary>A button that opens its content in a pop-up (template in Themes/Generic.xaml).</summary>
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
            nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static PopupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));
        }

        public bool IsPopupOpen
        {
            get => (bool)GetValue(IsPopupOpenProperty);
            set => SetValue(IsPopupOpenProperty, value);
        }
    }

    /// <summary>A time entry box: the text is read as a time of day on leaving the box.</summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((TimePicker)d).ShowTime()));

        public DateTime? SelectedTime
        {
            get => (DateTime?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        /// <summary>
        /// In this stub the time comes only from typed text, read when focus leaves. Text that does
        /// not parse is overwritten by ShowTime with the last valid time. The library's TimePicker
        /// also offers a clock pop-up for picking the time.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            if (string.IsNullOrWhiteSpace(Text))
                SetCurrentValue(SelectedTimeProperty, null);
            else if (DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var t))
                SetCurrentValue(SelectedTimeProperty, t);
            ShowTime();
        }

        private void ShowTime()
        {
            Text = SelectedTime.HasValue ? SelectedTime.Value.ToString("t", CultureInfo.CurrentCulture) : string.Empty;
        }
    }

    /// <summary>Hint text of an input. Shown as the tooltip of an element that has none.</summary>
    public static class HintAssist
    {
        /// <summary>
        /// In this stub the hint becomes the tooltip unless the element already has a tooltip other
        /// than the previous hint. The library shows the hint as placeholder text inside the
        /// input's template instead.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, (d, e) =>
            {
                if (d is FrameworkElement fe && (fe.ToolTip == null || Equals(fe.ToolTip, e.OldValue)))
                    fe.ToolTip = e.NewValue;
            }));

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
    }

    /// <summary>Colours of a zone; applied to the element's own background and foreground.</summary>
    public static class ColorZoneAssist
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.RegisterAttached(
            "Background", typeof(Brush), typeof(ColorZoneAssist), new PropertyMetadata(null, (d, e) =>
            {
                if (d is Control c && e.NewValue is Brush b) c.Background = b;
            }));

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.RegisterAttached(
            "Foreground", typeof(Brush), typeof(ColorZoneAssist), new PropertyMetadata(null, (d, e) =>
            {
                if (d is Control c && e.NewValue is Brush b) c.Foreground = b;
            }));

        public static void SetBackground(DependencyObject element, Brush value) => element.SetValue(BackgroundProperty, value);

        public static Brush GetBackground(DependencyObject element) => (Brush)element.GetValue(BackgroundProperty);

        public static void SetForeground(DependencyObject element, Brush value) => element.SetValue(ForegroundProperty, value);

        public static Brush GetForeground(DependencyObject element) => (Brush)element.GetValue(ForegroundProperty);
    }

    /// <summary>Whether a combo box shows its selected item in the drop-down too. Only kept.</summary>
    public static class ComboBoxAssist
    {
        public static readonly DependencyProperty ShowSelectedItemProperty = DependencyProperty.RegisterAttached(
            "ShowSelectedItem", typeof(bool), typeof(ComboBoxAssist), new PropertyMetadata(true));

        public static void SetShowSelectedItem(DependencyObject element, bool value) => element.SetValue(ShowSelectedItemProperty, value);

        public static bool GetShowSelectedItem(DependencyObject element) => (bool)element.GetValue(ShowSelectedItemProperty);
    }

    /// <summary>Shadow depth of an element. Only kept.</summary>
    public static class ShadowAssist
    {
        public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.RegisterAttached(
            "ShadowDepth", typeof(ShadowDepth), typeof(ShadowAssist), new PropertyMetadata(ShadowDepth.Depth0));

        public static void SetShadowDepth(DependencyObject element, ShadowDepth value) => element.SetValue(ShadowDepthProperty, value);

        public static ShadowDepth GetShadowDepth(DependencyObject element) => (ShadowDepth)element.GetValue(ShadowDepthProperty);
    }

    /// <summary>
    /// The theme an App.xaml merges: the named styles the program's views ask for, built on the plain
    /// WPF controls.
    /// </summary>
    public class BundledTheme : ResourceDictionary
    {
        public BundledTheme()
        {
            this["MaterialDesignFloatingHintTextBox"] = new Style(typeof(TextBox));
            this["MaterialDesignGroupBox"] = new Style(typeof(GroupBox));
            this["MaterialDesignToolTip"] = new Style(typeof(ToolTip));
            var iconButton = new Style(typeof(Button));
            iconButton.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            iconButton.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            this["MaterialDesignIconButton"] = iconButton;
            var raised = new Style(typeof(Button));
            raised.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.LightSkyBlue));
            this["MaterialDesignRaisedSecondaryLightButton"] = raised;
        }

        /// <summary>
        /// BaseTheme, PrimaryColor and SecondaryColor are only stored in this stub and change none
        /// of the styles set above. The library's BundledTheme builds its colours from them.
        /// </summary>
        public BaseTheme BaseTheme { get; set; } = BaseTheme.Light;

        public string PrimaryColor { get; set; }

        public string SecondaryColor { get; set; }
    }
}

namespace MaterialDesignThemes.Wpf.Transitions
{
    /// <summary>Shows only its selected item (template in Themes/Generic.xaml).</summary>
    public class Transitioner : Selector
    {
        static Transitioner()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Transitioner), new FrameworkPropertyMetadata(typeof(Transitioner)));
        }

        /// <summary>
        /// In this stub, changing the selection plays no animation, unlike the library's
        /// Transitioner, which animates the change between slides. Adding items while nothing is
        /// selected selects the first one.
        /// </summary>
        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        }
    }
}
