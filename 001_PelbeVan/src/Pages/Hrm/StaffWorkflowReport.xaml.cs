/*
 * Builds the HRM workflow report's header on each load: an Add button that runs the view model's
 * AddBtn command and an export control whose extra menu command opens the column settings popup,
 * both in a horizontal panel set as the main window's right header. The popup is anchored to the
 * export control, and that anchor is set again after loading, whenever the export control's
 * visibility changes and just before opening. Double-clicking a workflow passes the selected item
 * to the view model's MouseBtn command, and unloading removes the header only if it is still this
 * page's panel.
 */
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Hrm
{
    public partial class StaffWorkflowReport : Page
    {
        /// <summary>
        /// Replaced on every load; ClearHeaderContent compares against the latest instance.
        /// </summary>
        private StackPanel _headerContainer;
        private UI.reports.UC_ReportExport _export;

        public StaffWorkflowReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) => SetHeaderContent();
        private void Page_Unloaded(object sender, RoutedEventArgs e) => ClearHeaderContent();

        private void SetHeaderContent()
        {
            _headerContainer = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // 1. Add Button
            var btnAdd = new Wpf.Ui.Controls.Button
            {
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Add New Workflow"
            };

            // Button content is an icon whose foreground follows the theme brush, next to the
            // localized Add label.
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var i = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Add24, FontSize = 16 };
            i.SetResourceReference(Control.ForegroundProperty, "TextFillColorTertiaryBrush");
            sp.Children.Add(i);
            sp.Children.Add(new TextBlock { Text = ZendeRix.Properties.language.lang.Add, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            btnAdd.Content = sp;

            btnAdd.Click += AddBtn_Click;
            _headerContainer.Children.Add(btnAdd);

            // 2. Export Component
            _export = new UI.reports.UC_ReportExport
            {
                ReportType = PelbeVanReports.StaffWorkflowReport,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = this.DataContext
            };

            // Bind Data property of Export to VM 
            _export.SetBinding(UI.reports.UC_ReportExport.DataProperty, new System.Windows.Data.Binding("."));

            // The anchor is set before opening so the popup appears next to the export control
            // currently in the header.
            _export.ExtraMenuCommand = new ZendeRix.Models.RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is ZendeRix.VM.Hrm.WorkflowReportVM vm)
                    vm.IsColumnSettingsOpen = true;
            });
            _export.IsVisibleChanged += ExportHost_IsVisibleChanged;
            // Queued at Loaded priority, so it runs after this method has finished and the new
            // header has been handed to the main view model.
            Dispatcher.BeginInvoke(SyncColumnSettingsPopupPlacement, System.Windows.Threading.DispatcherPriority.Loaded);

            _headerContainer.Children.Add(_export);

            MainStatic.mainVM.RightHeaderContent = _headerContainer;
        }

        private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SyncColumnSettingsPopupPlacement();
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // ColumnSettingsPopup comes from the page's XAML and _export exists only after
            // SetHeaderContent has run, so if either is null nothing is changed.
            if (ColumnSettingsPopup == null || _export == null)
                return;

            ColumnSettingsPopup.PlacementTarget = _export;
        }

        /// <summary>
        /// The command runs only when the DataContext is a WorkflowReportVM; otherwise the click
        /// does nothing.
        /// </summary>
        private async void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ZendeRix.VM.Hrm.WorkflowReportVM vm)
            {
                await vm.AddBtn.ExecuteAsync(null);
            }
        }

        private void listWorkflow_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.DataContext is ZendeRix.VM.Hrm.WorkflowReportVM vm)
            {
                // Double-clicks with no Staff_workflow item selected are ignored.
                if (listWorkflow.SelectedItem is ZendeRix.Models.Staff_workflow item)
                {
                    vm.MouseBtn.Execute(item);
                }
            }
        }

        private void ClearHeaderContent()
        {
            // Clears only while the header still holds this page's panel, so a header set by a
            // page loaded in the meantime survives.
            if (MainStatic.mainVM.RightHeaderContent == _headerContainer)
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
