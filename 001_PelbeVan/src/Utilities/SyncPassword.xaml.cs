/*
 * Sync password control that takes a view model from its caller and gives it callbacks to close
 * the hosting window and to focus or select the password box.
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
            VM.CloseFn = new(CloseTheWindow);
            VM.FocusFn = new(() => txtSyncPass.Focus());
            VM.SelectAllFn = new(() => txtSyncPass.SelectAll());
        }
        private void CloseTheWindow()
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
