/*
 * Services page code-behind built the same way as the sales page. The page is held to the VM
 * returned by PelbeVanMainHelper.GetOrCreatePageVM, and while it is loaded it places a sidebar
 * toggle in MainStatic.mainVM.RightHeaderContent. Loaded builds a new button wired to
 * ToggleServicesSidebar and records it in _headerActions. Unloaded clears the header slot only
 * when it still holds that recorded button, then forgets it.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages
{
    public partial class ServicesPage : Page
    {
        UIElement? _headerActions;

        public ServicesPage()
        {
            object vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(ServicesPage));
            // Assigned ahead of InitializeComponent so the XAML's bindings see this VM when they
            // are first evaluated.
            DataContext = vm;
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // Setting DataContext raises this event again; the check makes that second call
                // find the values equal and stop.
                if (DataContext != vm) DataContext = vm;
            };

            Loaded += (_, __) =>
            {
                SetBreadcrumbHeaderActions();
            };
            Unloaded += (_, __) => ClearBreadcrumbHeaderActions();
        }

        void SetBreadcrumbHeaderActions()
        {
            var main = MainStatic.mainVM;

            var toggleBtn = new Wpf.Ui.Controls.Button
            {
                Appearance = ControlAppearance.Secondary,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(4),
                ToolTip = "Toggle Sidebar",
                Command = main.ToggleServicesSidebar
            };

            // Binding holder for switching icon

            var expandIcon = new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.PanelLeft20,
                FontSize = 18,
                Width = 25
            };
            // SetResourceReference makes the foreground a dynamic resource, so it follows later
            // changes to the TextFillColorTertiaryBrush resource.
            expandIcon.SetResourceReference(Wpf.Ui.Controls.SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            expandIcon.SetBinding(UIElement.VisibilityProperty,
                new Binding("IsServicesSidebarVisible")
                {
                    Source = main,
                    Converter = (IValueConverter)FindResource("BoolToVisibilityConverter")
                });

            var collapseIcon = new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.PanelLeftContract20,
                FontSize = 18,
                Width = 25
            };
            collapseIcon.SetResourceReference(Wpf.Ui.Controls.SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            collapseIcon.SetBinding(UIElement.VisibilityProperty,
                new Binding("IsServicesSidebarVisible")
                {
                    Source = main,
                    Converter = (IValueConverter)FindResource("InverseBooleanToVisibilityConverter")
                });

            // The Grid stacks both icons in one cell, and their Visibility bindings on
            // IsServicesSidebarVisible decide which one is seen.
            var icons = new System.Windows.Controls.Grid();
            icons.Children.Add(expandIcon);
            icons.Children.Add(collapseIcon);
            toggleBtn.Content = icons;
            _headerActions = toggleBtn;
            main.RightHeaderContent = toggleBtn;
        }

        void ClearBreadcrumbHeaderActions()
        {
            var main = MainStatic.mainVM;
            // Content that another page has put in the slot since then is not cleared.
            if (main != null && main.RightHeaderContent == _headerActions)
            {
                main.RightHeaderContent = null;
            }
            _headerActions = null;
        }
    }
}
