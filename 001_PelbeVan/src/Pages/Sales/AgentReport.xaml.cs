/*
 * Puts this page's actions into the main view model's shared right-header slot when the page loads
 * and takes them out when it unloads. The actions are a report export control bound to the page's
 * data context and an "Invoice Items" button. That button, like the page's own load handler,
 * toggles a side grid column between 400 and 0 width. The main view model is reached through
 * MainStatic and may be null, in which case nothing is placed or cleared there.
 */
using ZendeRix;
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.UI.reports;
using PelbeVan.UI.Sales;
using ZendeRix.VM.Sales;
using PelbeVan.ViewModel;
using ClosedXML.Excel;
using Path = System.IO.Path;
using Microsoft.Win32;
using PelbeVan.cs;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for AgentReport.xaml
    /// </summary>
    public partial class AgentReport : Page
    {
        /// <summary>
        /// The panel last placed in the header, kept so that unloading can tell whether the header
        /// still shows this page's actions.
        /// </summary>
        StackPanel? _headerActions;

        public AgentReport()
        {
            InitializeComponent();
            Loaded += AgentReport_Loaded;
            Unloaded += Page_Unloaded;
        }

        private void AgentReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetupBreadcrumbButtons();
        }

        void SetupBreadcrumbButtons()
        {
            _headerActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            var exportButton = new UC_ReportExport
            {
                ReportType = PelbeVanReports.AgentReport,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The binding's source is the DataContext object held at setup time, so the export
            // control's Data follows that object and not a data context assigned later.
            exportButton.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            _headerActions.Children.Add(exportButton);

            var btnInvoiceItems = new Wpf.Ui.Controls.Button
            {
                Height = 38,
                Padding = new Thickness(12, 6, 12, 6),
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.Open24,
                FontSize = 16,
                Margin = new Thickness(0, 0, 8, 0)
            });
            sp.Children.Add(new TextBlock
            {
                Text = "Invoice Items",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            btnInvoiceItems.Content = sp;
            btnInvoiceItems.Click += Button_Click_11;
            _headerActions.Children.Add(btnInvoiceItems);

            // Assigning RightHeaderContent replaces whatever another page had put there.
            if (MainStatic.mainVM != null)
                MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearBreadcrumbButtons()
        {
            // The header is only cleared while it still holds this page's panel, so content
            // another page has already put there is left alone.
            if (MainStatic.mainVM != null && MainStatic.mainVM.RightHeaderContent == _headerActions)
                MainStatic.mainVM.RightHeaderContent = null;
            _headerActions = null;
        }

        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            HideDatagrid();
        }

        private void HideDatagrid()
        {
            // A toggle: a width of exactly 400 collapses the column to 0, and any other width, 0
            // included, opens it to 400.
            if (col2sales.Width.Value == (400))
                col2sales.Width = new GridLength(0);
            else
                col2sales.Width = new GridLength(400);
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both combo boxes start on their first item. The column is toggled once here, so a
            // column that starts at 400 ends up collapsed and one that starts at 0 ends up open.
            RefererName.SelectedIndex = SalesManCombo.SelectedIndex = 0;
            HideDatagrid();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbButtons();
        }
    }
}
