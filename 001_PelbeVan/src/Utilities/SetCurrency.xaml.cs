/*
 * Currency setup window bound to its own view model, which receives a callback that closes the
 * window. Clicking a denomination check box makes that row's denomination the view model's
 * selected one.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.More;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    public partial class SetCurrency : Wpf.Ui.Controls.FluentWindow
    {
        private SetCurrencyVM VM = new();
        public SetCurrency()
        {
            DataContext = VM;
            InitializeComponent();
            VM.CloseFn = new(() =>
            {
                Close();
            });
        }

        private void DenominationCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.DataContext is CurrencyDenominationSingle denomination)
                {
                    VM.SelectedDenomination = denomination;
                }
            }
        }
    }
}
