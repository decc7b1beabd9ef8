/*
 * Code-behind for a stock adjustment window. It binds to the supplied StockAdjustmentVM or to a
 * new one, and lets that model close the window through CloseFn. Plain Enter is turned into Tab,
 * and the quantity boxes filter their input.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using PelbeVan.cs;
using PelbeVan.UI.Items;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;

namespace PelbeVan.Inventoryx
{
    public partial class StockAdjustment2 : Wpf.Ui.Controls.FluentWindow
    {

        private ZendeRix.VM.Stock.StockAdjustmentVM _vm;

        public StockAdjustment2(StockAdjustmentVM vm)
        {
            this.InitializeComponent();

            _vm = vm?? new ZendeRix.VM.Stock.StockAdjustmentVM();
            this.DataContext = _vm;

            _vm.CloseFn = () =>
            {
                this.Close();
            };
        }


        private void Next_Tab(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Enter) && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                e.Handled = true;
                var ea = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(ea);
                (Keyboard.FocusedElement as System.Windows.Controls.TextBox)?.SelectAll();
            }
        }

        /// <summary>
        /// Enter is not marked handled, so it still reaches the add button. The focus change is
        /// queued at Input priority, so it runs after the current key handling and returns the
        /// cursor to the item name search.
        /// </summary>
        private void AddBtn_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Enter) && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    this.ItemSearch.FocusItemName();
                }
                , System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// HasActQty is set on every text input to this box, whatever NumericOnly decided about the
        /// character. The handler below does the same for the second quantity box.
        /// </summary>
        private void qnty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
            _vm.tempData.HasActQty = true;
        }

        private void qnty_Copy1_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
            _vm.tempData.HasActQty = true;
        }

    }
}
