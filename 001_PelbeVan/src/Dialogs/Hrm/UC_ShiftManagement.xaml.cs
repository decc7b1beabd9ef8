using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Hrm;

namespace PelbeVan.Dialogs.Hrm
{
    /// <summary>
    /// The work shifts (ShiftMasterVM) in a dialog, opened from the staff registration's shift
    /// picker through PelbevanHRMHelper.OpenShiftManagement. Closing runs the caller's onClose
    /// (the registration reloads its shift list).
    /// </summary>
    public partial class UC_ShiftManagement : UserControl
    {
        private readonly Action? _onClose;

        public UC_ShiftManagement(Action? onClose = null)
        {
            _onClose = onClose;
            InitializeComponent();
            DataContext = new ShiftMasterVM();
            Loaded += (_, _) => { HookClose(); txtName.Focus(); };
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null) window.Close();
        }

        private bool _hooked;

        /// <summary>The caller's onClose runs once the dialog's window has closed, however it closes.</summary>
        private void HookClose()
        {
            var window = Window.GetWindow(this);
            if (_hooked || window == null) return;
            _hooked = true;
            window.Closed += (_, _) => _onClose?.Invoke();
        }
    }
}
