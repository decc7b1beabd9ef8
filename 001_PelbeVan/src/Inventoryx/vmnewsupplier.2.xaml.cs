/*
 * Supplier dialog that builds a NewSupplierVM, either from a supplier id or with no arguments,
 * binds it before loading the XAML and gives it CloseDialog so the view model can close the
 * window. The other handlers route text-box events to shared helpers that cap input length, block
 * pasting, filter phone digits, upper-case text and move focus on key press.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.DBBase;
using ZendeRix.Globals;
using ZendeRix.Tables;
using ZendeRix.VM.Purchase;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using static ZendeRix.cs.PelbevanValidate;

namespace PelbeVan.Inventoryx
{
    public partial class vmNewSupplier : FluentWindow
    {

        private NewSupplierVM VM;

        public vmNewSupplier(string SupplierId)
        {
            // Set before InitializeComponent so the bindings see this view model on their first
            // evaluation.
            this.DataContext = VM = new NewSupplierVM(SupplierId);
            InitializeComponent();
            VM.CloseWindow = CloseDialog;
        }

        public vmNewSupplier()
        {
            this.DataContext = VM = new NewSupplierVM();
            InitializeComponent();
            VM.CloseWindow = CloseDialog;
        }
        public void CloseDialog()
        {
            this.Close();
        }

        /// <summary>
        /// Runs only when SupplierMob has text while both MobileCountryCode and MobileNumber are
        /// empty.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(VM.NewSupplier.SupplierMob) &&
                string.IsNullOrEmpty(VM.NewSupplier.MobileCountryCode) &&
                string.IsNullOrEmpty(VM.NewSupplier.MobileNumber))
            {
                // Setting SupplierMob to empty and then back to the saved value raises two
                // changes, so any logic or binding tied to that property runs again with the
                // stored number now that the view exists.
                var mobile = VM.NewSupplier.SupplierMob;
                VM.NewSupplier.SupplierMob = "";
                VM.NewSupplier.SupplierMob = mobile;
            }
            // Queued at Loaded priority so it runs after layout; FindName searches the mob
            // element, and the null-conditional skips focusing when no Control named
            // MobileNumberTextBox is found.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                (mob.FindName("MobileNumberTextBox") as Control)?.Focus(); // focus the first textbox
            });
        }
        private void Next_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
        }
        private void name_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // e.Handled takes the helper's result for a 50-character limit; a true result drops
            // the typed text.
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
        }

        private void shop_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
        }

        private void adderss_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Address and the email field below share a 450-character limit; the gstno handler
            // uses 45.
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(450, sender);
        }

        private void email_Copy_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(450, sender);
        }
        private void gstno_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(45, sender);
        }
        private void Nopaste(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)

        {
            PelbeVan.cs.PelbevanValidate.Nopastehere(e);

        }
        private void PhoneNumbervalidate(object sender, TextCompositionEventArgs e)
        {
            // Below 15 characters the handled flag is the IsTextPhoneNumber result from
            // ZendeRix.cs; at 15 or more every keystroke is blocked.
            if ((sender as System.Windows.Controls.TextBox).Text.Length < 15)
            {
                e.Handled = ZendeRix.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }

        private void gstno_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Delegates to the helper that upper-cases the GST number box's text as it changes.
            PelbeVan.cs.PelbeVanHelper1.TextChangeToUpper(sender, e);
        }

        private void btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            CloseTheWindow();
        }

        private void emailvalidator(object sender, TextCompositionEventArgs e)
        {
            e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(100, sender);
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        /// <summary>
        /// Window.GetWindow finds the window hosting this element, here the dialog itself; the null
        /// check skips closing when there is no host.
        /// </summary>
        private void CloseTheWindow()
        {
            Window window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
