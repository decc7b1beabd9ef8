/*
 * Header bar for invoice reports that exposes three bindable settings and passes clicks on its
 * side-panel button on to the host. The report type, button caption and button visibility are
 * dependency properties, so the hosting XAML can bind or style them; the registered defaults apply
 * when the host sets nothing. The control does not act on the click itself; it re-raises it
 * through InvoiceItemsClick with the original sender and arguments.
 */
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UC_InvoiceReportHeaderActions.xaml
    /// </summary>
    public partial class UC_InvoiceReportHeaderActions : UserControl
    {
        public UC_InvoiceReportHeaderActions()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty ExportReportTypeProperty =
            DependencyProperty.Register(
                nameof(ExportReportType),
                typeof(PelbeVanReports),
                typeof(UC_InvoiceReportHeaderActions),
                new PropertyMetadata(PelbeVanReports.InvoiceReport));

        public PelbeVanReports ExportReportType
        {
            get => (PelbeVanReports)GetValue(ExportReportTypeProperty);
            set => SetValue(ExportReportTypeProperty, value);
        }

        public static readonly DependencyProperty SidePanelButtonTextProperty =
            DependencyProperty.Register(
                nameof(SidePanelButtonText),
                typeof(string),
                typeof(UC_InvoiceReportHeaderActions),
                new PropertyMetadata("Invoice items"));

        public string SidePanelButtonText
        {
            get => (string)GetValue(SidePanelButtonTextProperty);
            set => SetValue(SidePanelButtonTextProperty, value);
        }

        public static readonly DependencyProperty ShowSidePanelButtonProperty =
            DependencyProperty.Register(
                nameof(ShowSidePanelButton),
                typeof(bool),
                typeof(UC_InvoiceReportHeaderActions),
                new PropertyMetadata(true));

        public bool ShowSidePanelButton
        {
            get => (bool)GetValue(ShowSidePanelButtonProperty);
            set => SetValue(ShowSidePanelButtonProperty, value);
        }

        /// <summary>
        /// This is a plain CLR event rather than a routed one, so only handlers subscribed directly
        /// on this control receive it.
        /// </summary>
        public event RoutedEventHandler InvoiceItemsClick;

        /// <summary>
        /// When no handler is attached, the null-conditional invoke makes the click a no-op.
        /// </summary>
        private void InvoiceItemsButton_Click(object sender, RoutedEventArgs e)
        {
            InvoiceItemsClick?.Invoke(sender, e);
        }
    }
}
