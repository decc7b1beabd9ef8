/*
 * Sets up the CRM page. It pins the page to its view model and, on each load, refreshes the
 * employee list, staff-login details and two CRM card widgets. It then places a sidebar toggle
 * button in the main view model's right header slot. The button and its two icons are built in
 * code and bind to the main view model's sidebar flag. Unloading removes the button again, but
 * only if it is still the one this page put there.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using PelbeVan.cs;
using PelbeVan.UI.Dashbord;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using Button = Wpf.Ui.Controls.Button;

namespace PelbeVan.Pages
{
    public partial class CrmPage : Page
    {
        /// <summary>
        /// The button this page last placed in the header, compared on unload so the page clears
        /// only its own content.
        /// </summary>
        private UIElement? _headerActions;

        public CrmPage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(CrmPage));
            // Assigned before InitializeComponent so XAML bindings resolve against this view model
            // from the start.
            DataContext = vm;
            InitializeComponent();
            // Restores the view model whenever the DataContext is changed to anything else.
            DataContextChanged += (s, e) => { if (DataContext != vm) DataContext = vm; };

            Loaded += async (_, __) =>
            {
                try
                {
                    // These calls are awaited one after another; if any throws, the later
                    // refreshes are skipped and only a debug message is written.
                    await PelbevanPref._hrmModel.LoadEmployeeList();
                    await HrmStatic._staffLoginList.LoadStaffLoginDetails();
                    await CrmStatusCard.RefreshAsync();
                    await RecentLeadsCard.RefreshAsync();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"CrmPage widget refresh failed: {ex.Message}");
                }

                // This call sits outside the try, so the header button is still set when a refresh
                // fails.
                SetBreadcrumbHeaderActions();
            };

            Unloaded += (_, __) => ClearBreadcrumbHeaderActions();
        }

        private void SetBreadcrumbHeaderActions()
        {
            var mainVM = MainStatic.mainVM;

            var toggleButton = new Button
            {
                Appearance = ControlAppearance.Secondary,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(4),
                ToolTip = "Toggle CRM Sidebar",
                Command = mainVM.ToggleCrmSidebar
            };

            var grid = new Grid();

            var showIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.DrawerArrowDownload24,
                FontSize = 18,
                Width = 25
            };
            showIcon.SetResourceReference(IconElement.ForegroundProperty, "TextFillColorTertiaryBrush");
            showIcon.SetBinding(VisibilityProperty, new Binding("IsCrmSidebarVisible")
            {
                Source = mainVM,
                Converter = (IValueConverter)FindResource("BoolToVisibilityConverter")
            });

            var hideIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.DrawerArrowDownload20,
                FontSize = 18,
                Width = 25
            };
            hideIcon.SetResourceReference(IconElement.ForegroundProperty, "TextFillColorTertiaryBrush");
            hideIcon.SetBinding(VisibilityProperty, new Binding("IsCrmSidebarVisible")
            {
                Source = mainVM,
                Converter = (IValueConverter)FindResource("InverseBooleanToVisibilityConverter")
            });

            grid.Children.Add(showIcon);
            grid.Children.Add(hideIcon);

            toggleButton.Content = grid;

            _headerActions = toggleButton;
            mainVM.RightHeaderContent = toggleButton;
        }

        private void ClearBreadcrumbHeaderActions()
        {
            var mainVM = MainStatic.mainVM;
            // Leaves the header alone if different content has replaced this page's button since
            // it was set.
            if (mainVM != null && mainVM.RightHeaderContent == _headerActions)
                mainVM.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}
