/*
 * Pins the page to one view model, and while the page is loaded it reloads that view model's
 * overview on load and whenever the poller's daily-task or ticket events fire, calls TickCountdown
 * every 30 seconds and places a sidebar toggle button in the main view model's right header slot.
 * Page_Unloaded undoes each of these steps, and a load counter lets only the latest load finish
 * setup.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.VM;
using ZendeRix.VM.Menu;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages
{
    public partial class HrmPage : Page
    {
        private DispatcherTimer? _countdownTimer;
        private UIElement? _headerActions;
        private int _loadVersion;

        public HrmPage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(HrmPage));
            DataContext = vm;
            InitializeComponent();

            // Any later DataContext change is reverted to vm; the reassignment raises this event
            // once more, which then stops because DataContext equals vm.
            DataContextChanged += (s, _) =>
            {
                if (DataContext != vm)
                    DataContext = vm;
            };
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not HrmPageViewModel vm) return;
            // Capture this load's number: if the page unloads and loads again during the await
            // (version 1, then 2), the first load sees 1 != 2 and returns, so the timer and
            // handlers are set up once, not twice.
            var version = ++_loadVersion;

            try { await vm.LoadOverviewAsync(); }
            catch { }

            // The page may have been unloaded, or loaded again, while the overview was loading.
            if (!IsLoaded || version != _loadVersion) return;

            // Start countdown timer
            if (_countdownTimer == null)
            {
                // A DispatcherTimer raises Tick on the UI thread, so TickCountdown runs there
                // every 30 seconds.
                _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _countdownTimer.Tick += OnCountdownTick;
            }
            _countdownTimer.Start();

            // These events are static, so they keep the page referenced until Page_Unloaded
            // removes the handlers; both events trigger the same reload.
            TaskNotificationPollerVM.DailyTaskChanged += OnDailyTaskChanged;
            TaskNotificationPollerVM.TicketChanged += OnDailyTaskChanged;

            // Breadcrumb bar sidebar toggle
            SetBreadcrumbHeaderActions();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            TaskNotificationPollerVM.DailyTaskChanged -= OnDailyTaskChanged;
            TaskNotificationPollerVM.TicketChanged -= OnDailyTaskChanged;

            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer.Tick -= OnCountdownTick;
                _countdownTimer = null;
            }

            ClearBreadcrumbHeaderActions();
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            if (DataContext is HrmPageViewModel vm)
                vm.TickCountdown();
        }

        private void OnDailyTaskChanged(object? sender, EventArgs e)
        {
            // BeginInvoke queues the reload on the page's dispatcher and returns at once; a failed
            // reload is ignored.
            Dispatcher.BeginInvoke(async () =>
            {
                if (DataContext is HrmPageViewModel vm)
                {
                    try { await vm.LoadOverviewAsync(); }
                    catch { }
                }
            });
        }

        // ══════════════════════════════════════════════════════════════
        // Breadcrumb Bar Sidebar Toggle (same pattern as SalesPage / ServicesPage)
        // ══════════════════════════════════════════════════════════════

        private void SetBreadcrumbHeaderActions()
        {
            var mainVm = PelbeVan.cs.MainStatic.mainVM;

            var button = new Wpf.Ui.Controls.Button
            {
                Appearance = ControlAppearance.Transparent,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(4),
                ToolTip = "Toggle HRM Sidebar",
                Command = mainVm.ToggleHrmSidebar
            };

            // A Grid with no rows or columns puts both icons in one cell, overlapping, so only
            // their Visibility decides which shows.
            var grid = new System.Windows.Controls.Grid();

            var openIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.PanelLeftContract24,
                FontSize = 18,
                Width = 25
            };
            openIcon.SetResourceReference(SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            // Page.VisibilityProperty is the inherited UIElement.Visibility property, so this
            // drives the icon's own visibility from IsHrmSidebarVisible.
            openIcon.SetBinding(Page.VisibilityProperty,
                new System.Windows.Data.Binding("IsHrmSidebarVisible")
                {
                    Source = mainVm,
                    Converter = (System.Windows.Data.IValueConverter)FindResource("BoolToVisibilityConverter")
                });

            var closeIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.PanelLeftExpand24,
                FontSize = 18,
                Width = 25
            };
            closeIcon.SetResourceReference(SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            closeIcon.SetBinding(Page.VisibilityProperty,
                new System.Windows.Data.Binding("IsHrmSidebarVisible")
                {
                    Source = mainVm,
                    Converter = (System.Windows.Data.IValueConverter)FindResource("InverseBooleanToVisibilityConverter")
                });

            grid.Children.Add(openIcon);
            grid.Children.Add(closeIcon);

            button.Content = grid;
            _headerActions = button;
            mainVm.RightHeaderContent = _headerActions;
        }

        private void ClearBreadcrumbHeaderActions()
        {
            var mainVm = PelbeVan.cs.MainStatic.mainVM;
            // Clears the slot only if it still holds this page's button, so a button another page
            // has already installed is left in place.
            if (mainVm != null && mainVm.RightHeaderContent == _headerActions)
                mainVm.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}
