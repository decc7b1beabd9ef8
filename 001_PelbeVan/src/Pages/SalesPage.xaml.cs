/*
 * Pins the page to its view model and, on each load, builds a button bound to the main view
 * model's ToggleSalesSidebar command and shows it in mainVM.RightHeaderContent. Two overlapping
 * icons inside the button switch visibility with IsSalesSidebarVisible, and on unload the button
 * is removed only if it still occupies the header slot.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.VM.Menu;
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages
{
    public partial class SalesPage : Page
    {
        private UIElement? _headerActions;

        public SalesPage()
        {
            // The view model is assigned before InitializeComponent, so the bindings built there
            // already have it as their source.
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(SalesPage));
            DataContext = vm;
            InitializeComponent();

            // Subscribed after the first assignment, so only later changes reach it; setting vm
            // again re-raises the event once, and it stops there.
            DataContextChanged += (s, _) =>
            {
                if (DataContext != vm)
                    DataContext = vm;
            };

            // Loaded and Unloaded can fire many times; each load builds and installs a new button,
            // and each unload clears it only if it is still installed.
            Loaded += (_, _) => { SetBreadcrumbHeaderActions(); };
            Unloaded += (_, _) => { ClearBreadcrumbHeaderActions(); };
        }

        private void SetBreadcrumbHeaderActions()
        {
            var mainVm = PelbeVan.cs.MainStatic.mainVM;

            // Create a visual sidebar toggle button for the breadcrumb bar
            var button = new Wpf.Ui.Controls.Button
            {
                Appearance = ControlAppearance.Transparent,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(4),
                ToolTip = "Toggle Sidebar",
                Command = mainVm.ToggleSalesSidebar
            };

            // Use a Grid overlay with visibility binding for each icon
            var grid = new System.Windows.Controls.Grid();

            var openIcon = new SymbolIcon
            {
                Symbol = SymbolRegular.PanelLeftContract24,
                FontSize = 18,
                Width = 25
            };
            openIcon.SetResourceReference(SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            // Page.VisibilityProperty is UIElement.Visibility, so the binding sets this icon's
            // visibility; FindResource throws if the converter key cannot be found.
            openIcon.SetBinding(Page.VisibilityProperty,
                new System.Windows.Data.Binding("IsSalesSidebarVisible")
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
                new System.Windows.Data.Binding("IsSalesSidebarVisible")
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
            // The reference check keeps a button that another page installed during its own load
            // from being removed here.
            if (mainVm != null && mainVm.RightHeaderContent == _headerActions)
                mainVm.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}
