/*
 * Hosts the report export settings in a user control backed by a ReportSettingsVM built from the
 * given settings and data nodes. When the view model raises CloseDialogRequested, the control sets
 * the result on the window that contains it and closes that window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Reports;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for ReportExportSettingsDialog.xaml
    /// </summary>
    public partial class ReportExportSettingsDialog : UserControl
    {
        private ReportSettingsVM _viewModel;

        /// <summary>
        /// Without a view model, callers get fresh default settings and a false result.
        /// </summary>
        public ReportExportSettings Settings => _viewModel?.Settings ?? new ReportExportSettings();
        public bool DialogResult => _viewModel?.DialogResult ?? false;

        public ReportExportSettingsDialog(ReportExportSettings settings, List<ReportDataNode> dataNodes = null)
        {
            InitializeComponent();
            _viewModel = new ReportSettingsVM(settings, dataNodes);
            _viewModel.CloseDialogRequested += OnCloseDialogRequested;
            DataContext = _viewModel;
        }

        private void OnCloseDialogRequested(bool dialogResult)
        {
            // Close the parent window/dialog
            var parentWindow = Window.GetWindow(this);
            // If the control is not inside a window, the close request is ignored.
            if (parentWindow != null)
            {
                parentWindow.DialogResult = dialogResult;
                parentWindow.Close();
            }
        }
    }
}
