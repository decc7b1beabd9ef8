/*
 * Hosts the customer-creation form as a window bound to a CreateCustomerVM, which is built from
 * whichever of the customer id, prefill text and quick-add flag the caller supplies. Each
 * constructor hands the view model callbacks that move focus or close the window, and hooks
 * window-level keys. Ctrl+S first pushes pending text bindings into the view model and then runs
 * its save command. Escape closes the hosting window. Pressing the save button commits the same
 * bindings on mouse-down, before its click.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;

using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.VM.Crm;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for AddCustomerNew.xaml
    /// </summary>
    public partial class AddCustomerNew : Wpf.Ui.Controls.FluentWindow
    {

        /// <summary>
        /// Public so callers can reach the view model; each constructor assigns it together with
        /// DataContext.
        /// </summary>
        public CreateCustomerVM VM;
        public AddCustomerNew(string custId, bool invoiceQuickAdd = false)
        {
            InitializeComponent();
            DataContext = VM = new CreateCustomerVM(custId, invoiceQuickAdd);
            // Must come after the VM assignment, because WireVmActions dereferences VM.
            WireVmActions();
            // The Preview (tunneling) event lets these shortcuts be seen before the focused child
            // control handles the key.
            PreviewKeyDown += OnPreviewKeyDown;
            
        }
        /// <summary>
        /// Focuses the user control first, then queues a second focus onto its inner text box at
        /// Input priority, so that focus lands after the current loading work finishes.
        /// </summary>
        void MobileNumberTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            TxtMobileNo.Focus();
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                TxtMobileNo.MobileNumberTextBox.Focus();
            });
        }
        public AddCustomerNew()
        {
            InitializeComponent();
            DataContext = VM = new CreateCustomerVM();
            WireVmActions();
            PreviewKeyDown += OnPreviewKeyDown;
            
        }

        public AddCustomerNew(string custId, string prefill, bool invoiceQuickAdd = false)
        {
            InitializeComponent();
            DataContext = VM = new CreateCustomerVM(custId, prefill, invoiceQuickAdd);
            WireVmActions();
            PreviewKeyDown += OnPreviewKeyDown;
        }
        #region AddCustomer Hot Keys
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Marking the key handled stops it from reaching the focused control.
                e.Handled = true;
                // A text box binding normally writes back when it loses focus, and Ctrl+S leaves
                // focus in the box, so without this the save could see stale values.
                CommitBasicFieldsBeforeSave();
                VM?.SaveCustomerCommand?.Execute(null);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseTheWindow();
            }
        }

        /// <summary>
        /// Forces the name, mobile number and country code bindings to write into the view model,
        /// then lets the view model apply them; each null-conditional makes its step a no-op when
        /// the control or binding is absent.
        /// </summary>
        private void CommitBasicFieldsBeforeSave()
        {
            nam?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            TxtMobileNo?.GetBindingExpression(PelbeVan.UI.CRM.UC_MobileNumberInput.MobileNumberProperty)?.UpdateSource();
            TxtMobileNo?.GetBindingExpression(PelbeVan.UI.CRM.UC_MobileNumberInput.MobileCountryCodeProperty)?.UpdateSource();
            VM?.FlushPendingBasicFields();
        }

        /// <summary>
        /// Preview mouse-down fires before the button's click, so the committed values are already
        /// in the view model when the save runs.
        /// </summary>
        private void SaveButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommitBasicFieldsBeforeSave();
        }
        /// <summary>
        /// Gives the view model delegates for moving focus and closing the window, so it can drive
        /// these controls without referencing them.
        /// </summary>
        private void WireVmActions()
        {
            VM.MobileNumberFocus = () => TxtMobileNo?.FocusMobileNumber();
            VM.CustomerWindowClose = () => CloseTheWindow();
            VM.TagperFocus = () => Tagper.Focus();
            VM.VehicleNoFocus = () => VehicleNo.Focus();
        }

        private async void MoreDetailsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (VM != null)
                await VM.EnsureMoreDetailsInitializedAsync();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Rejects every character once the box holds 15; below that, e.Handled takes
        /// IsTextNumber's result, so with 14 characters typed that method alone decides the next
        /// one.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            if (((System.Windows.Controls.TextBox)sender).Text.Length < 15)
            {
                e.Handled = PelbevanValidate.IsTextNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }
        #endregion
        private void gst_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textbox = sender as System.Windows.Controls.TextBox; // Cast sender to TextBox
            if (textbox != null)
            {
                int index = textbox.CaretIndex; // Store caret position
                // Setting Text moves the caret, so the index saved beforehand is restored; typing
                // "b" after "a" leaves the caret after "AB".
                textbox.Text = textbox.Text.ToUpper(); // Convert text to uppercase
                textbox.CaretIndex = index; // Restore caret position
            }
        }

        #region Common Function
        /// <summary>
        /// For a top-level window GetWindow returns the window itself, so this closes this window.
        /// </summary>
        private void CloseTheWindow()
        {
            var n = System.Windows.Window.GetWindow(this);
            if (n != null)
                n.Close();
        }
        #endregion
    }
}
