/*
 * Sales page code-behind that pins the page to one view model and, while the page is loaded, puts
 * a sidebar toggle button into the main window's right header slot. The constructor fetches the
 * page VM from PelbeVanMainHelper and locks DataContext to it. Loaded builds the button, stores it
 * in _headerActions and hands it to MainStatic.mainVM.RightHeaderContent. Unloaded removes it only
 * if the slot still holds that same button.
 */
using ZendeRix;
using ZendeRix.Records;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;
using PelbeVan.Models;
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using Wpf.Ui.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PelbeVan.cs;

namespace PelbeVan.Pages
{
    public partial class SalesPage : Page
    {
        /// <summary>
        /// The button this page last put in the header; it is compared by reference on unload so
        /// that content placed by another page is not removed.
        /// </summary>
        UIElement? _headerActions;
        public SalesPage()
        {
            object vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(SalesPage));
            // Set before InitializeComponent so bindings created from the XAML resolve against
            // this VM from the start.
            DataContext = vm;
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // Any later outside assignment is reverted, so the page stays bound to the VM it
                // was created with; the inequality check stops the reassignment from looping when
                // it raises this event again.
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
                Command = main.ToggleSalesSidebar
            };

            // Binding holder for switching icon

            var expandIcon = new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.PanelLeft20,
                FontSize = 18,
                Width = 25
            };
            expandIcon.SetResourceReference(Wpf.Ui.Controls.SymbolIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
            // Both icons share one Grid cell and bind Visibility to IsSalesSidebarVisible on the
            // main VM through two different converters found with FindResource, which throws if a
            // key is missing, so which icon shows follows that flag.
            expandIcon.SetBinding(UIElement.VisibilityProperty,
                new Binding("IsSalesSidebarVisible")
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
                new Binding("IsSalesSidebarVisible")
                {
                    Source = main,
                    Converter = (IValueConverter)FindResource("InverseBooleanToVisibilityConverter")
                });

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
            // The identity check leaves the slot alone if another page has replaced the button
            // since this page set it.
            if (main != null && main.RightHeaderContent == _headerActions)
            {
                main.RightHeaderContent = null;
            }
            _headerActions = null;
        }

    }
}
