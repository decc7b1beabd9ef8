/*
 * Window for adding a workflow task that binds a WorkFlowAddVM passed in by the caller, gives it a
 * close callback and runs its async initialize once the window has loaded. Keyboard handlers move
 * focus through the form and the assignee popup. Down from the search box jumps to the first
 * visible staff row, and Enter toggles a staff member's isSelect flag. After each toggle or
 * selection change, SyncAssignedNames is called on the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Controls;

using ZendeRix.VM.Hrm;
using ZendeRix.Models;

using PelbeVan.UI.CRM;
using PelbeVan.cs;
using PelbeVan.Controls;

namespace PelbeVan.HRM
{
    public partial class WorkFlowAdd2 : FluentWindow
    {
        /// <summary>
        /// The constructor replaces this new instance with the passed model, which may be null.
        /// </summary>
        WorkFlowAddVM VM = new WorkFlowAddVM();

        public WorkFlowAdd2(WorkFlowAddVM _workflow_model)
        {
            InitializeComponent();
            VM = _workflow_model;
            this.DataContext = VM;

            if (VM != null)
            {
                // Closing is queued through the dispatcher so the callback may be invoked off the
                // UI thread; errors from Close are ignored.
                VM.CloseFn = () =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { this.Close(); } catch { }
                    }));
                };
            }

            // หลัง load เรียก initialize
            this.Loaded += async (_, __) =>
            {
                // Any exception from initialize is swallowed, including the one raised when VM is
                // null.
                try { await VM.initialize(); } catch { }
            };
        }

        private void NextKey(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        /// <summary>กดลูกศรลง = เลือกรายการแรก (index 0)</summary>
        private void task_status_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                this.task_status.Focus();
                this.task_status.SelectedIndex = 0;
            }
        }

        private void AssigneePopup_Opened(object sender, EventArgs e)
        {
            this.AssignedToSearchBox.Focus();
        }

        private void AssignedToSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // The key is marked handled so the text box ignores it, then focus goes to the
                // first visible row whose container has been generated.
                e.Handled = true;
                this.AssignedStaffListBox.Focus();
                for (int i = 0; i < this.AssignedStaffListBox.Items.Count; i++)
                {
                    if (this.AssignedStaffListBox.Items[i] is StaffLoginModel m && m.IsVisible)
                    {
                        if (this.AssignedStaffListBox.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem item)
                        {
                            item.Focus();
                            break;
                        }
                    }
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter toggles only the first visible staff member, even when several rows match.
                for (int i = 0; i < this.AssignedStaffListBox.Items.Count; i++)
                {
                    if (this.AssignedStaffListBox.Items[i] is StaffLoginModel m && m.IsVisible)
                    {
                        m.isSelect = !m.isSelect;
                        this.VM.SyncAssignedNames();
                        e.Handled = true;
                        break;
                    }
                }
            }
        }

        private void AssignedStaffListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter toggles the staff member of the focused row, not the list's selected item.
                if (Keyboard.FocusedElement is ListBoxItem item && item.DataContext is StaffLoginModel m)
                {
                    m.isSelect = !m.isSelect;
                    this.VM.SyncAssignedNames();
                    e.Handled = true;
                }
            }
        }

        private void AssignedStaffListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.VM.SyncAssignedNames();
        }
    }
}
