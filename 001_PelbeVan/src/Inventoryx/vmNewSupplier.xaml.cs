/*
 * Supplier window built either empty or with a supplier id passed to its view model; both
 * constructors set the data context before loading the XAML and hand the view model CloseDialog.
 * On load it re-assigns the stored mobile when only the combined value is filled, then focuses the
 * mobile number box. The remaining handlers cap text length, block paste, upper-case or restrict
 * input through shared helpers, and pass key presses to MoveToNext.
 */
using PelbeVan.cs;
using ZendeRix.VM.Purchase;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for vmNewSupplier.xaml
    /// </summary>
    public partial class vmNewSupplier : Wpf.Ui.Controls.FluentWindow
    {
        private NewSupplierVM VM;
        public vmNewSupplier(string SupplierId)
        {
            VM = new NewSupplierVM(SupplierId);
            DataContext = VM;
            InitializeComponent();

            VM.CloseWindow = CloseDialog;
        }

        public vmNewSupplier()
        {
            VM = new NewSupplierVM();
            DataContext = VM;
            InitializeComponent();

            VM.CloseWindow = CloseDialog;
        }
        public void CloseDialog() => this.Close();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs only when SupplierMob has a value but the country code and number parts are
            // both empty.
            if(!string.IsNullOrEmpty(VM.NewSupplier.SupplierMob) && string.IsNullOrEmpty(VM.NewSupplier.MobileCountryCode) && string.IsNullOrEmpty(VM.NewSupplier.MobileNumber))
            {
                var val = VM.NewSupplier.SupplierMob;
                // Writing an empty string first means the original value is assigned as a change
                // rather than a repeat of the same value.
                VM.NewSupplier.SupplierMob = "";
                VM.NewSupplier.SupplierMob = val;
            }

            // Queued at Loaded priority so the lookup runs after layout, when MobileNumberTextBox
            // inside mob can be found.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (mob.FindName("MobileNumberTextBox") is Control mobileTextBox)
                {
                    mobileTextBox.Focus();
                }
            }));

        }
        private void Next_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbevanValidate.MoveToNext(sender, e);
        }

        private void name_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // A true result from MaxLengthofTextBox marks the input handled, which drops the typed
            // text; the limit here is 50.
            e.Handled = PelbevanValidate.MaxLengthofTextBox(50, sender);
        }

        private void shop_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(50, sender);
        }

        private void adderss_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(450, sender);
        }



        private void email_Copy_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(450, sender);
        }

        private void gstno_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Same pattern with a 45 character limit.
            e.Handled = PelbevanValidate.MaxLengthofTextBox(45, sender);
        }

        private void Nopaste(object sender, ExecutedRoutedEventArgs e)
        {
            PelbevanValidate.Nopastehere(e);
        }

        private void PhoneNumbervalidate(object sender, TextCompositionEventArgs e)
        {
            // Once the box holds 15 characters every input is rejected; below that, a true result
            // from IsTextPhoneNumber blocks the text.
            if ((sender as TextBox).Text.Length < 15)
                e.Handled = PelbeVan.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);
            else
                e.Handled = true;
        }

        private void gstno_TextChanged(object sender, TextChangedEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.TextChangeToUpper(sender, e);
        }

        private void btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            CloseTheWindow();
        }

        private void emailvalidator(object sender, TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(100, sender);
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void CloseTheWindow()
        {
            // GetWindow on a window returns that window, so this closes the supplier dialog
            // directly, without going through the view model.
            var window = Window.GetWindow(this);
            window?.Close();
        }

    }
}
