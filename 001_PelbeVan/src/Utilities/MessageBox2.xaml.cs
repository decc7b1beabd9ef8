/*
 * A dialog window driven by a MessageBoxVM that the caller supplies. Once loaded, it opens its
 * inner dialog host. Each button writes a result into that view model before closing, so whoever
 * passed the view model in can read the choice from it after the window closes.
 */
using System.Windows;
using PelbeVan.cs;
using ZendeRix.Constants;
using MaterialDesignThemes.Wpf;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for MessageBox2.xaml
    /// </summary>

    public partial class MessageBox2 : Window
    {
        /// <summary>
        /// This is the same object as the DataContext, and the button handlers store result in it.
        /// </summary>
        PelbeVan.cs.MessageBoxVM _vm;
        public MessageBox2(MessageBoxVM messageBoxVM)
        {
            InitializeComponent();
            this.DataContext = _vm = messageBoxVM;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dialogMain.IsOpen = true;
        }
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            // A selected option takes precedence over typed text; if neither is set, option stays
            // empty.
            string? option = "";
            if (!string.IsNullOrEmpty(_vm.SelectedOption))
            {
                option = _vm.SelectedOption;
            }
            else if (!string.IsNullOrEmpty(_vm.TextFieldValue))
            {
                option = _vm.TextFieldValue;
            }

            // Only a mandatory value blocks closing; the window stays open and result is left
            // unchanged.
            if (option == "" && _vm.ValueMandatory)
            {
                MessageBox1.Alert("Please select desired option!");
                return;
            }
            _vm.result = ZendeRix.Constants.MessageBoxResult.OK;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            _vm.result = ZendeRix.Constants.MessageBoxResult.No;
            Close();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            _vm.result = ZendeRix.Constants.MessageBoxResult.Yes;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _vm.result = ZendeRix.Constants.MessageBoxResult.Cancel;
            Close();
        }
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds the clipboard, and the
                // catch turns any failure into an error message.
                System.Windows.Clipboard.Clear();
                System.Windows.Clipboard.SetText(tbSub.Text);
                MessageBox1.ShowS("", "Copied!", 2);
            }
            catch
            {
                MessageBox1.ShowE("Error", "Failed to copy text to clipboard. Please try again.", 2);
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// However the dialog host closes, the window closes too, and result keeps whatever value
        /// it already had.
        /// </summary>
        private void DialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            Close();
        }
    }
}
