/*
 * User control bound to a SyncPasswordVM from the caller, which it gives callbacks to close the
 * hosting window and to focus or select all of txtSyncPass.
 */
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Utilities
{

    public partial class SyncPassword : UserControl
    {
        public SyncPassword(SyncPasswordVM VM)
        {
            DataContext = VM;

            InitializeComponent();

            VM.CloseFn = new System.Action(CloseTheWindow);
            VM.FocusFn = new System.Action(() =>
            {
                txtSyncPass.Focus();
            });

            VM.SelectAllFn = new System.Action(() =>
            {
                txtSyncPass.SelectAll();
            });
        }

        private void CloseTheWindow()
        {
            // Window.GetWindow returns null when the control has no hosting window, and then
            // nothing is closed.
            var parentWindow = Window.GetWindow(this);
            parentWindow?.Close();
        }
    }
}
