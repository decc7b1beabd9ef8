/*
 * Builds the staff workflow report page's header content and connects its controls to a
 * WorkflowReportVM. Each load puts a new horizontal panel in the shared right header; the panel
 * holds an Add button and an export control for the workflow report. The export control's extra
 * menu command opens the column settings popup, and that popup is anchored to the export control.
 * Unloading clears the header only if it still holds this page's panel. Add clicks and list
 * double-clicks are passed to view model commands, and they do nothing when DataContext is not a
 * WorkflowReportVM.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.Properties.language;
using ZendeRix.VM.Hrm;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;
using PelbeVan.cs;

namespace PelbeVan.Pages.Hrm
{
    public partial class StaffWorkflowReport : Page
    {
        private StackPanel _headerContainer;
        private UC_ReportExport _export;

        public StaffWorkflowReport()
        {
            InitializeComponent();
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
            // Each call replaces _headerContainer and _export with new instances, so the unload
            // check compares against the panel from the latest load.
            _headerContainer = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var btn = new Wpf.Ui.Controls.Button
            {
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 5, 0),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Add New Workflow"
            };

            var iconPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            var icon = new SymbolIcon
            {
                Symbol = SymbolRegular.Add24,
                FontSize = 16
            };
            // A resource reference keeps the icon colour in step with the current theme brush
            // rather than a fixed colour.
            icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorTertiaryBrush");

            var contentText = new System.Windows.Controls.TextBlock
            {
                Text = lang.Add,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            iconPanel.Children.Add(icon);
            iconPanel.Children.Add(contentText);
            btn.Content = iconPanel;

            btn.Click += AddBtn_Click;
            _headerContainer.Children.Add(btn);

            _export = new UC_ReportExport
            {
                ReportType = PelbeVanReports.Workflow,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                DataContext = DataContext
            };
            // The binding has no Source, so "." resolves to the export control's own DataContext,
            // which is set to the page's DataContext just above.
            _export.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") );

            // Sets the popup's anchor before opening it, so the popup appears next to the export
            // control that was just built.
            _export.ExtraMenuCommand = new ZendeRix.Models.RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is WorkflowReportVM vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            }, null);

            _export.IsVisibleChanged += ExportHost_IsVisibleChanged;
            // Runs the placement sync again at Loaded priority, after the new header content has
            // had a chance to be laid out.
            Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);

            _headerContainer.Children.Add(_export);

            MainStatic.mainVM.RightHeaderContent = _headerContainer;
        }

        private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SyncColumnSettingsPopupPlacement();
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // The popup may not exist yet and _export stays null until SetHeaderContent has run,
            // so either case skips the sync.
            if (ColumnSettingsPopup == null || _export == null)
            {
                return;
            }

            ColumnSettingsPopup.PlacementTarget = _export;
        }

        private async void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is WorkflowReportVM vm)
            {
                // async void, so an exception thrown by ExecuteAsync is not returned to the caller
                // of this handler.
                await vm.AddBtn.ExecuteAsync(null);
            }
        }

        private void listWorkflow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is WorkflowReportVM vm)
            {
                // A double-click with nothing selected, or with a selection that is not a
                // Staff_workflow, is ignored.
                if (listWorkflow.SelectedItem is ZendeRix.Models.Staff_workflow workflow)
                {
                    vm.MouseBtn.Execute(workflow);
                }
            }
        }

        private void ClearHeaderContent()
        {
            // Another page may have set its own header content after this one, so the header is
            // cleared only when it still shows this page's panel.
            if (MainStatic.mainVM.RightHeaderContent == _headerContainer)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
