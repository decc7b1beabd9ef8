/*
 * Pins the page to its view model and, while loaded, shows a sidebar toggle in
 * mainVM.RightHeaderContent that runs ToggleServicesSidebar. The two stacked icons in the button
 * follow IsServicesSidebarVisible through separate converters, and unloading clears the header
 * slot only when this page's button is still in it.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.VM.Menu;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages
{
    public partial class ServicesPage : Page
    {
        private UIElement? _headerActions;

        public ServicesPage()
        {
            // Assigned before InitializeComponent so XAML bindings resolve against this view model
            // from the start.
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(ServicesPage));
            DataContext = vm;
            InitializeComponent();

            // Reverts any replacement of DataContext; writing vm back raises the event again,
            // which ends because DataContext now equals vm.
            DataContextChanged += (s, _) =>
            {
                if (DataContext != vm)
                    DataContext = vm;
            };

            // Each load creates a fresh button and overwrites _headerActions with it; each unload
            // clears the slot only if it still holds that button.
            Loaded += (_, _) => { SetBreadcrumbHeaderActions(); };
            Unloaded += (_, _) => { ClearBreadcrumbHeaderActions(); };
        }

        private void SetBreadcrumbHeaderActions()
        {
            var mainVm = PelbeVan.cs.MainStatic.mainVM;

            var button = new Wpf.Ui.Controls.Button
            {
                Appearance = ControlAppearance.Transparent,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(4),
                ToolTip = "Toggle Sidebar",
                Command = mainVm.ToggleServicesSidebar
            };

            // Both icons share the Grid's single cell, so their bound Visibility alone decides
            // which one is seen.
            var grid = new System.Windows.Controls.Grid();

            var openIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.PanelLeftContract24,
                FontSize = 18,
                Width = 25
            };
            openIcon.SetResourceReference(SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            openIcon.SetBinding(Page.VisibilityProperty,
                new System.Windows.Data.Binding("IsServicesSidebarVisible")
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
            // The same flag is bound through a different converter, so this icon's visibility is
            // set separately from openIcon's.
            closeIcon.SetBinding(Page.VisibilityProperty,
                new System.Windows.Data.Binding("IsServicesSidebarVisible")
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
            // The reference check avoids wiping a button that another page has already put in the
            // slot.
            if (mainVm != null && mainVm.RightHeaderContent == _headerActions)
                mainVm.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}
