/*
 * Shows a given UserControl inside a Material Design DialogHost in a separate window, owned by
 * whichever application window is active when it is built. On load the dialog opens with the
 * control as content, and closing the dialog, pressing Enter or clicking the close button each
 * close the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for PelbeVanDialogHost.xaml
    /// </summary>
    public partial class PelbeVanDialogHost : Window
    {
        UserControl _uc;

        public PelbeVanDialogHost(UserControl uc)
        {
            InitializeComponent();

            // FirstOrDefault gives null when no window is active, and the window is then left
            // without an owner.
            ChangeOwner();

            _uc = uc;
        }

        private void ChangeOwner()
        {
            Window Owner = System.Windows.Application.Current.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive);
            this.Owner = Owner;
        }

        /// <summary>
        /// Any closing of the dialog also closes the hosting window.
        /// </summary>
        private void dialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A null control leaves nothing to show, so the window closes at once.
            if (_uc == null)
            {
                this.Close();
                return;
            }

            this.dialogHost.IsOpen = true;
            this.dialogItem.Content = _uc;

            this.AddHandler(Keyboard.KeyDownEvent, (KeyEventHandler)HandleKeyDownEvent);
        }

        private void CancelButtonClickedEvent(object sender, System.EventArgs e)
        {
            MessageBox1.Debug("CLOSE", "");
        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
