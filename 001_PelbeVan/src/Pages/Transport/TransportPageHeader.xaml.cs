using ZendeRix.Models;
using ZendeRix.VM.Transport;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Controls = System.Windows.Controls;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportPageHeader : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty MenuIdProperty =
            Register(nameof(MenuId), typeof(int), 0);
        public static readonly DependencyProperty TitleProperty =
            Register(nameof(Title), typeof(string), null);
        public static readonly DependencyProperty DescriptionProperty =
            Register(nameof(Description), typeof(string), null);
        public static readonly DependencyProperty KindProperty =
            Register(nameof(Kind), typeof(string), "");
        public static readonly DependencyProperty BadgeProperty =
            Register(nameof(Badge), typeof(string), "");
        public static readonly DependencyProperty IconKeyProperty =
            Register(nameof(IconKey), typeof(string), null);
        public static readonly DependencyProperty ActionsProperty =
            Register(nameof(Actions), typeof(object), null);
        public static readonly DependencyProperty ExtraProperty =
            Register(nameof(Extra), typeof(object), null);

        public int MenuId { get => (int)GetValue(MenuIdProperty); set => SetValue(MenuIdProperty, value); }
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string? Description { get => (string?)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public string? Kind { get => (string?)GetValue(KindProperty); set => SetValue(KindProperty, value); }
        public string? Badge { get => (string?)GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }
        public string? IconKey { get => (string?)GetValue(IconKeyProperty); set => SetValue(IconKeyProperty, value); }
        public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
        public object? Extra { get => GetValue(ExtraProperty); set => SetValue(ExtraProperty, value); }

        /// <summary>
        /// Every header property shares this callback, so any change re-runs Refresh and then Fit.
        /// </summary>
        private static DependencyProperty Register(string name, Type type, object? def) =>
            DependencyProperty.Register(name, type, typeof(TransportPageHeader),
                new PropertyMetadata(def, (d, _) => ((TransportPageHeader)d).Refresh()));

        private void Refresh()
        {
            // A MenuId of 0 or less skips the lookup, and an unknown id gives null. Either way,
            // the menu fallbacks become empty.
            MenuDatas? def = MenuId > 0 ? ZendeRix.Models.MenuList.AllMenuCards.FirstOrDefault(m => m.id == MenuId) : null;

            TitleText.Text = string.IsNullOrEmpty(Title) ? (def?.Submenu ?? "") : Title;
            // Unlike Title, an empty Description still overrides the menu text, because only null
            // falls through.
            string desc = Description ?? def?.Descri ?? "";
            DescriptionText.Text = desc;
            DescriptionText.Visibility = desc.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            KindText.Text = Kind ?? "";
            KindChip.Visibility = string.IsNullOrEmpty(Kind) ? Visibility.Collapsed : Visibility.Visible;
            BadgeText.Text = Badge ?? "";
            BadgeChip.Visibility = string.IsNullOrEmpty(Badge) ? Visibility.Collapsed : Visibility.Visible;

            string iconKey = string.IsNullOrEmpty(IconKey) ? (def?.svg ?? "") : IconKey;
            // An unknown key, or a resource that is not an ImageSource, leaves the icon empty.
            Icon.Source = iconKey.Length > 0 ? TryFindResource(iconKey) as ImageSource : null;

            // The reference checks keep Refresh from re-assigning the same content on every
            // property change.
            if (!ReferenceEquals(ActionsHost.Content, Actions)) ActionsHost.Content = Actions;
            if (!ReferenceEquals(ExtraHost.Content, Extra))
            {
                ExtraHost.Content = Extra;
                // The host's visibility follows the Extra element's own Visibility. Content that
                // is not an element leaves the host collapsed.
                if (Extra is UIElement el)
                    ExtraHost.SetBinding(System.Windows.UIElement.VisibilityProperty,
                        new System.Windows.Data.Binding(nameof(System.Windows.UIElement.Visibility)) { Source = el });
                else
                    ExtraHost.Visibility = Visibility.Collapsed;
            }
            Fit();
        }

        private Page? _page;
        private ZendeRix.VM.Transport.TransportLiveWatch? _live;

        public TransportPageHeader()
        {
            InitializeComponent();
            SizeChanged += (_, _) => Fit();
            Loaded += (_, _) =>
            {
                HookPage();
                Refresh();
                Fit();
                // A second pass at Loaded priority runs after layout, when the measured widths are
                // real.
                Dispatcher.BeginInvoke(new Action(Fit), System.Windows.Threading.DispatcherPriority.Loaded);
                // Loaded can fire again, so any earlier watch is disposed first and only one runs.
                _live?.Dispose();
                // The page's DataContext wins over the header's own. Only a VM implementing
                // ITransportLive is watched.
                ZendeRix.VM.Transport.ITransportLive? live = (_page?.DataContext ?? DataContext) as ZendeRix.VM.Transport.ITransportLive;
                _live = live != null ? ZendeRix.VM.Transport.TransportLiveWatch.Start(live) : null;
            };
            Unloaded += (_, _) =>
            {
                // Unhooking here keeps the page from holding this header; the next Loaded hooks it
                // again.
                if (_page != null) _page.SizeChanged -= OnPageSize;
                _page = null;
                _live?.Dispose();
                _live = null;
            };
        }

        private void HookPage()
        {
            DependencyObject? p = this;
            // Walks the visual parent and falls back to the logical parent. It stops at the first
            // Page, leaving null if none is found.
            while (p != null && p is not Page)
                p = System.Windows.Media.VisualTreeHelper.GetParent(p) ?? LogicalTreeHelper.GetParent(p);
            _page = p as Page;
            if (_page != null) _page.SizeChanged += OnPageSize;
        }

        private void OnPageSize(object? sender, SizeChangedEventArgs e) => Fit();

        /// <summary>
        /// Null means not yet decided, so the first Fit always applies both layouts.
        /// </summary>
        private bool? _narrow, _compact;

        /// Pure layout maths — no logic, no page behaviour changes.
        ///
        /// Width: the header moves the action strip BELOW the title when the actions' natural width
        /// leaves the title column too narrow to breathe beside the fixed icon + chips.
        ///
        /// Height: on short windows the header costs a large share of the page. Below
        /// 640 page-px the subtle context line yields (redundant with the sidebar); below 820 the
        /// card tightens padding and icon a step. DesiredSize lies in a ScrollViewer, so the bound
        /// comes from the page / window, not from the native pane.
        private void Fit()
        {
            // Before the first layout the width is 0, and breakpoints would be meaningless.
            if (ActualWidth <= 0) return;

            double actionsNatural = 0;
            if (ActionsHost.Content is UIElement actionsEl)
            {
                // Measuring unbounded gives the natural width, independent of the slot the actions
                // sit in now.
                actionsEl.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                actionsNatural = actionsEl.DesiredSize.Width;
            }

            // Two zones at the breakpoint: the title column always keeps >=320 px; actions that
            // don't fit beside that on their natural width move below. Strictly increasing width
            // => monotonic, so the guard below settles in a single re-measure pass, no oscillation.
            double beside = ActualWidth - Card.Padding.Left - Card.Padding.Right
                          - IconBox.Width - 32 - 320;
            // A header without actions never goes narrow.
            var narrow = actionsNatural > 0 && actionsNatural > beside;

            // The grid is only touched when the zone flips, so repeated Fit calls cause no extra
            // layout.
            if (narrow != _narrow)
            {
                _narrow = narrow;
                Grid.SetRow(ActionsHost, narrow ? 1 : 0);
                Grid.SetColumn(ActionsHost, narrow ? 0 : 2);
                Grid.SetColumnSpan(ActionsHost, narrow ? 3 : 1);
                ActionsHost.HorizontalAlignment = narrow ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;
                ActionsHost.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(0);
            }

            // Height bound: page viewport, further capped by the window (80+40 chrome) in case a
            // host ever declares an unbounded page — then the window is the real limit.
            Window? w = Window.GetWindow(this);
            double viewH = _page?.ActualHeight ?? 0;
            if (w != null && w.ActualHeight > 0)
                viewH = viewH > 0 ? Math.Min(viewH, w.ActualHeight - 120) : w.ActualHeight - 120;
            // With no usable height yet, the height layout is left as it was.
            if (viewH <= 0) return;

            // This overrides the visibility Refresh set, so short windows hide even non-empty
            // text.
            DescriptionText.Visibility = viewH < 640 || DescriptionText.Text.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;

            var compact = viewH < 820;
            if (compact != _compact)
            {
                _compact = compact;
                Card.Padding = compact ? new Thickness(16, 10, 16, 10) : new Thickness(20, 16, 20, 16);
                IconBox.Width = IconBox.Height = compact ? 48 : 64;
                Icon.Width = Icon.Height = compact ? 36 : 48;
                TitleText.FontSize = compact ? 19 : 22;
                _narrow = null;         // re-derive the action zone at the new padding
                Fit();                  // single re-entrant pass: compact is now settled; guards hold
            }
        }

        /// <summary>
        /// False until a Fit has run with a known height.
        /// </summary>
        public bool IsCompact => _compact == true;
    }
}
