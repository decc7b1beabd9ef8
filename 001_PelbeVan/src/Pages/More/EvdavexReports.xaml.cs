/*
 * Page that shows Evdavex reports and serves as the view for EvdavexReportVM, through the
 * IEvdavexReportView interface. It registers itself with whichever report view model becomes its
 * DataContext and unregisters when the context changes or the page unloads, so a view model never
 * keeps calling a page that is gone. The view model calls ShowOrderDetail to open a modal detail
 * dialog. Status edits from the grid's combo boxes are passed back to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.Pages.More
{
    public partial class EvdavexReports : Page, IEvdavexReportView
    {
        private EvdavexReportVM _hookedVm;
        /// <summary>
        /// Set while a detail dialog is queued or open, so repeated requests don't stack several
        /// dialogs.
        /// </summary>
        private bool _dialogOpen;
        public EvdavexReports()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Unloaded += (_, __) =>
            {
                if (_hookedVm != null)
                {
                    _hookedVm.SetView(null);
                    _hookedVm = null;
                }
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The previous view model is released before hooking the new one. When the new value
            // is not an EvdavexReportVM, the page stays unhooked.
            if (_hookedVm != null)
            {
                _hookedVm.SetView(null);
                _hookedVm = null;
            }

            if (e.NewValue is EvdavexReportVM vm)
            {
                vm.SetView(this);
                _hookedVm = vm;
            }
        }

        public void ShowOrderDetail(EvdavexOrderDetailData order, EvdavexReportVM vm)
        {
            // A second call made while a dialog is pending or showing is dropped, not queued.
            if (_dialogOpen) return;
            _dialogOpen = true;
            // The dialog is posted at Background priority, so it opens only after the current
            // input and layout work has finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    var dialog = new EvdavexOrderDetailDialog(order, vm);
                    // Owning the dialog by the page's window keeps it on top of that window and
                    // modal to it.
                    dialog.Owner = Window.GetWindow(this);
                    dialog.ShowDialog();
                }
                finally
                {
                    // The flag is cleared even if building or showing the dialog throws, so later
                    // requests still work.
                    _dialogOpen = false;
                }
            }));
        }

        private void OrderStatusComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // The view model is notified on every drop-down close, even when the selection did not
            // change; a null selection is passed as an empty string.
            if (sender is ComboBox combo && combo.DataContext is EvdavexOrderSummary row && DataContext is EvdavexReportVM vm)
            {
                var newStatus = combo.SelectedValue?.ToString() ?? "";
                vm.OnOrderStatusChangedFromView(row, newStatus);
            }
        }
    }
}
