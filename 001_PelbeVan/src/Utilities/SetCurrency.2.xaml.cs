/*
 * Window bound to its own SetCurrencyVM, which is given a CloseFn callback so the view model can
 * close this window.
 */
using ZendeRix.ApplicationHelpers;
using ZendeRix.VM.More;
using System.Windows;

namespace PelbeVan.Utilities
{
    public partial class SetCurrency : Wpf.Ui.Controls.FluentWindow
    {
        private SetCurrencyVM VM = new SetCurrencyVM();
        public SetCurrency()
        {
            DataContext = VM;

            InitializeComponent();

            VM.CloseFn = new System.Action(() =>
            {
                this.Close();
            });
        }

    }
}
