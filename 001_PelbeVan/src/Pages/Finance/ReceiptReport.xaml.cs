/*
 * Builds the report page's header controls and keeps a column-settings popup anchored to whichever
 * export control is showing. Outside the designer, the constructor creates a ReceiptReportVM for
 * the given type, which is "Receipt" by default. Each Loaded places a panel into
 * MainStatic.mainVM.RightHeaderContent that holds an Add button and one UC_ReportExport host per
 * report type, with the hosts' visibility bound to IsReceipt and IsPayment. Both hosts share one
 * command that re-targets the popup and sets IsColumnSettingsOpen, and a visibility change
 * re-targets it too. Unloaded unhooks the hosts, nulls the fields and clears the header.
 */
using ZendeRix.VM.Finance;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using System.Windows.Data;
using PelbeVan.cs;
using Constants = ZendeRix.Constants;

namespace PelbeVan.Pages.Finance
{
    using ZendeRix;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ReceiptReport.xaml
    /// </summary>
    public partial class ReceiptReport
    {
        /// <summary>
        /// Set by SetBreadcrumbExport and nulled on unload; SyncColumnSettingsPopupPlacement does
        /// nothing while either is null.
        /// </summary>
        UC_ReportExport? _exportReceipt, _exportPayment;

        public ReceiptReport() : this("Receipt")
        {
        }

        public ReceiptReport(string type)
        {
            // In the designer no view model is made, so DataContext stays unset and the header
            // bindings built later have no source.
            if (!(System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()) || System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime))
            {
                // Assigned before InitializeComponent so the page's XAML bindings find the view
                // model as they are created.
                DataContext = new ReceiptReportVM(type);
            }
            InitializeComponent();
            Loaded += ReceiptReport_Loaded;
            Unloaded += ReceiptReport_Unloaded;

        }

        private void ReceiptReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void ReceiptReport_Unloaded(object sender, RoutedEventArgs e)
        {
            // Handlers are removed before the fields are nulled; the next Loaded builds fresh
            // hosts, so each pair is hooked only once.
            DetachExportHostHandlers();
            ClearBreadcrumbExport();
        }

        private void DetachExportHostHandlers()
        {
            if (_exportReceipt != null)
            {
                _exportReceipt.IsVisibleChanged -= ExportHost_IsVisibleChanged;
                _exportReceipt = null;
            }

            if (_exportPayment != null)
            {
                _exportPayment.IsVisibleChanged -= ExportHost_IsVisibleChanged;
                _exportPayment = null;
            }
        }

        private void SetBreadcrumbExport()
        {
            // The panel is handed to MainStatic.mainVM rather than added to this page, so it
            // cannot inherit this page's DataContext; each control below is given it explicitly.
            StackPanel panel = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            var boolToVis = (IValueConverter)FindResource("BoolToVisibilityConverter");

            var addBtn = new Wpf.Ui.Controls.Button
            {
                Content = "Add",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Add24 },
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                DataContext = DataContext
            };
            addBtn.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty,
                new System.Windows.Data.Binding("AddBtn"));
            panel.Children.Add(addBtn);

            var receiptExport = new UC_ReportExport
            {
                ReportType = Constants.PelbeVanReports.ReceiptReport,
                DataContext = DataContext
            };
            // Data is bound to the view model object itself, fixed as the binding Source at this
            // moment.
            receiptExport.SetBinding(UC_ReportExport.DataProperty,
                new System.Windows.Data.Binding(".") { Source = DataContext });
            // The receipt host shows by IsReceipt and the payment host below by IsPayment, both
            // through the same converter resource.
            receiptExport.SetBinding(System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("IsReceipt") { Converter = boolToVis });

            var paymentExport = new UC_ReportExport
            {
                ReportType = Constants.PelbeVanReports.PaymentReport,
                DataContext = DataContext
            };
            paymentExport.SetBinding(UC_ReportExport.DataProperty,
                new System.Windows.Data.Binding(".") { Source = DataContext });
            paymentExport.SetBinding(System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("IsPayment") { Converter = boolToVis });

            panel.Children.Add(receiptExport);
            panel.Children.Add(paymentExport);

            _exportReceipt = receiptExport;
            _exportPayment = paymentExport;

            // Both hosts share the command that opens the column settings popup.
            var openColumnsSettingsCmd = new ZendeRix.Models.RelayCommand(_ =>
            {
                // Re-targeting first makes the popup open beside the host currently shown; without
                // a ReceiptReportVM nothing opens.
                SyncColumnSettingsPopupPlacement();
                if (DataContext is ReceiptReportVM vm)
                    vm.IsColumnSettingsOpen = true;
            }, null);
            receiptExport.ExtraMenuCommand = openColumnsSettingsCmd;
            paymentExport.ExtraMenuCommand = openColumnsSettingsCmd;
            receiptExport.IsVisibleChanged += ExportHost_IsVisibleChanged;
            paymentExport.IsVisibleChanged += ExportHost_IsVisibleChanged;
            // Deferred to Loaded priority so the visibility bindings have been applied before the
            // target is chosen.
            Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);

            MainStatic.mainVM.RightHeaderContent = panel;
        }

        private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SyncColumnSettingsPopupPlacement();
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // A queued call can run after Unloaded has nulled the hosts, so it returns early.
            if (ColumnSettingsPopup == null || _exportReceipt == null || _exportPayment == null)
                return;

            // Example: IsReceipt true makes the receipt host visible and the popup anchors to it;
            // in every other case, even with both hidden, the payment host is chosen.
            ColumnSettingsPopup.PlacementTarget = _exportReceipt.Visibility == Visibility.Visible
                ? _exportReceipt
                : _exportPayment;
        }

        private void ClearBreadcrumbExport()
        {
            // Clears the header whatever it currently holds.
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
