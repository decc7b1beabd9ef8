/*
 * Hosts an account form whose DataContext is a GenerealAccountModel that receives the edit id at
 * construction. The model is assigned as DataContext only after its Initialize call finishes on
 * load. Save closes the hosting window only when SaveAccount reports success, while cancel
 * disposes the model and then closes.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for vmNewAccount.xaml
    /// </summary>
    public partial class vmNewAccount : System.Windows.Controls.UserControl
    {
        public GenerealAccountModel GeneralAccount { get; set; } = new GenerealAccountModel();

        public vmNewAccount(string EditID = "")
        {
            InitializeComponent();
            GeneralAccount.EditId = EditID;
        }

        private void NextTab(object sender, KeyEventArgs e) =>PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            bool success = await GeneralAccount.NewAccount.SaveAccount();
            if (success)
            {
                this.CloseTheWindow();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            GeneralAccount.Dispose();
            this.CloseTheWindow();
        }

        private void CloseTheWindow()
        {
            // GetWindow returns null when the control is not inside a window, so Close is skipped
            // in that case.
            Window window = Window.GetWindow(this);
            window?.Close();
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);

        private void TaxRegNo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Replacing Text moves the caret, so its index is saved and restored to keep
                // typing in place. For example, "ab12" becomes "AB12" with the caret where it was.
                var caretIndex = textBox.CaretIndex;
                textBox.Text = textBox.Text.ToUpper();
                textBox.CaretIndex = caretIndex;
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await GeneralAccount.Initialize();
            this.DataContext = GeneralAccount;
        }
    }
}
