/*
 * Puts an Add button and a report-export control side by side in the main window's right header
 * while the page is loaded, and takes them down on unload. Both controls read the page's
 * DataContext: the button's command comes from its AddBtn property and the export control's data
 * is the whole object. The panel is rebuilt on each load and kept in a field, so unloading clears
 * the header only if this page's panel is still the one shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeVan.UI.reports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Constants = ZendeRix.Constants;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for financier.xaml
    /// </summary>
    public partial class financier : Page
    {
        /// <summary>
        /// Panel most recently placed in the header; compared by reference when the page unloads.
        /// </summary>
        StackPanel _headerActions;

        public financier()
        {
            InitializeComponent();

            // Handlers are wired here, so the header content is rebuilt each time the page enters
            // the visual tree.
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetHeaderContent();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearHeaderContent();
        }

        private void SetHeaderContent()
        {
            _headerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = this.DataContext
            };

            // Add button
            var btnAction = new Wpf.Ui.Controls.Button
            {
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                Padding = new Thickness(12, 0, 12, 0),
                Height = 35,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var actionContent = new StackPanel { Orientation = Orientation.Horizontal };

            var actionIcon = new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.Add24,
                FontSize = 16
            };
            // Resource references rather than fixed brushes let the icon and text follow theme
            // changes at run time.
            actionIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                "TextFillColorTertiaryBrush");
            actionContent.Children.Add(actionIcon);

            var actionText = new TextBlock
            {
                Text = "Add",
                FontSize = 13,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            actionText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                "TextFillColorPrimaryBrush");
            actionContent.Children.Add(actionText);

            btnAction.Content = actionContent;
            // Source is the DataContext captured at this moment, so a DataContext assigned later
            // does not reach this command binding.
            btnAction.SetBinding(Wpf.Ui.Controls.Button.CommandProperty, new Binding("AddBtn") { Source = DataContext });

            // Export button
            var btnExport = new UC_ReportExport
            {
                ReportType = Constants.PelbeVanReports.financierReport,
                DataContext = this.DataContext,
                Height = 35
            };
            btnExport.SetBinding(UC_ReportExport.DataProperty,
              new Binding(".") { Source = DataContext });

            _headerActions.Children.Add(btnAction);
            _headerActions.Children.Add(btnExport);

            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearHeaderContent()
        {
            // Another page's Loaded handler may already have replaced the header during
            // navigation; this reference check keeps this page from wiping that newer content.
            if (PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _headerActions)
            {
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
