/*
 * Hosts the report export settings view inside whichever window contains it. The view model
 * receives the incoming settings and the optional data nodes, and its close request sets that
 * window's DialogResult and closes the window, so callers read Settings and DialogResult
 * afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Reports;

namespace PelbeVan.UI.reports
{
    public partial class ReportExportSettingsDialog : UserControl
    {
        private ReportSettingsVM _viewModel;

        public ReportExportSettings Settings => _viewModel?.Settings ?? new ReportExportSettings();
        public bool DialogResult => _viewModel?.DialogResult ?? false;

        public ReportExportSettingsDialog(ReportExportSettings settings, System.Collections.Generic.List<ZendeRix.Models.ReportDataNode>? dataNodes = null)
        {
            InitializeComponent();
            _viewModel = new ReportSettingsVM(settings, dataNodes);
            _viewModel.CloseDialogRequested += OnCloseDialogRequested;
            this.DataContext = _viewModel;
        }

        private void OnCloseDialogRequested(bool dialogResult)
        {
            var window = Window.GetWindow(this);
            // If the control is not inside a window, the close request has no effect.
            if (window != null)
            {
                window.DialogResult = dialogResult;
                window.Close();
            }
        }
    }
}
