/*
 * Pins the page to its view model and, on every load, puts a sidebar toggle button into the main
 * view model's right header slot, removing it on unload. The button runs the main view model's
 * finance sidebar command. Its two stacked icons bind to IsFinanceSidebarVisible, so their
 * visibility follows the sidebar state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using Button = Wpf.Ui.Controls.Button;

namespace PelbeVan.Pages
{
    public partial class FinancePage : Page
    {
        private UIElement? _headerActions;

        public FinancePage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(FinancePage));
            DataContext = vm;
            InitializeComponent();
            DataContextChanged += (s, e) => { if (DataContext != vm) DataContext = vm; };

            // Loaded can fire again after Unloaded, so each load builds a fresh button.
            Loaded += (_, __) => SetBreadcrumbHeaderActions();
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
                ToolTip = "Toggle Sidebar",
                Command = mainVM.ToggleFinanceSidebar
            };

            var grid = new Grid();

            var showIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.DrawerArrowDownload24,
                FontSize = 18,
                Width = 25
            };
            // A resource reference, unlike a fixed brush, updates the icon colour when the theme
            // resource changes.
            showIcon.SetResourceReference(IconElement.ForegroundProperty, "TextFillColorTertiaryBrush");
            // Both icons sit in the grid's single cell; one binding uses BoolToVisibilityConverter
            // and the other the inverse converter, and FindResource throws if a key is missing.
            showIcon.SetBinding(VisibilityProperty, new Binding("IsFinanceSidebarVisible")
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
            hideIcon.SetBinding(VisibilityProperty, new Binding("IsFinanceSidebarVisible")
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
            // Clears the header only if it still holds this page's button, so content another page
            // set in the meantime is kept.
            if (mainVM != null && mainVM.RightHeaderContent == _headerActions)
                mainVM.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}
