/*
 * Loads one rental item's statement once the window is shown, binds it as the data context, and
 * closes the window after telling the user when the item is missing or loading fails.
 */
using ZendeRix.cs;
using ZendeRix.VM.Stock;
using ZendeRix.Constants;
using System;
using System.Windows;

namespace PelbeVan.Items
{
    /// <summary>
    /// Dialog showing the statement of one rental item.
    /// </summary>
    public partial class RentalItemStatementDialog : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Kept from the constructor so loading can wait for the Loaded event.
        /// </summary>
        private readonly string _uid;

        public RentalItemStatementDialog(string uid)
        {
            InitializeComponent();
            _uid = uid;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = await RentalItemStatementVM.LoadAsync(_uid);
                // A null result means no item matched the identifier, so the window closes instead
                // of showing an empty statement.
                if (vm == null)
                {
                    MessageBox2.GetService().Alert(
                        $"Item '{_uid}' not found.",
                        "",
                        MessageType.error);
                    Close();
                    return;
                }
                DataContext = vm;
                // A statement with zero rows shows the empty-state element; one or more rows
                // collapse it.
                EmptyState.Visibility = vm.Rows.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Catching here keeps a load failure inside this async void handler, which has no
                // caller to receive the exception.
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
                Close();
            }
        }
    }
}
