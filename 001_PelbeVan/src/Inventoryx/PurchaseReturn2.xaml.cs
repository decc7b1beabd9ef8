/*
 * Code-behind for a purchase return window. It binds the form to a PurchaseReturnVM and gives that
 * model callbacks for focusing controls, committing the quantity and closing the window. It also
 * turns keyboard shortcuts into model calls: Ctrl+Enter pushes the quantity box into its source
 * and then adds the return line, Ctrl+S opens the save dialog, and plain Enter moves between
 * fields. Input filters keep the quantity text parseable as a number.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using PelbeVan.cs;

using PelbeVan.UI.Items;
using ZendeRix.VM.Purchase;

using static ZendeRix.cs.PelbeVanInventoryHelper2;


namespace PelbeVan.Inventoryx
{
    public partial class PurchaseReturn2 : Wpf.Ui.Controls.FluentWindow
    {
        public ZendeRix.VM.PurchaseReturnVM _vm = new ZendeRix.VM.PurchaseReturnVM();
        public PurchaseReturn2(ZendeRix.VM.PurchaseReturnVM _vmx)
        {
            InitializeComponent();
            // When a model is passed, the form works on what DeepCopy returns. If the passed
            // model's Data has more than one entry, the form is flagged for reprint; with zero or
            // one entry, ReprintBool keeps whatever value DeepCopy gave.
            if (_vmx != null)
            {
                _vm = _vmx.DeepCopy();
                if (_vmx.Data.Count() > 1)
                {
                    _vm.ReprintBool = true;
                }
            }
            DataContext = _vm;
            _vm.OnViewLoaded();

            // These callbacks are assigned after OnViewLoaded, so that call runs before this
            // window's focus, commit and close hooks are in place.
            _vm.ItemListBoxFocus = () => { Item_listBox.Focus(); };
            _vm.ItemPriceFocus = () => { ItemBuyingPriceNEW.Focus(); };
            _vm.CommitEntryPurchaseQty = CommitPurchaseQuantity;
            _vm.ActiveWindowClose = () => { Close(); };

            this.Handlers();
        }


        /// <summary>
        /// Expects a Wpf.Ui TextBox as sender; any other sender gives null and throws. SelectAll
        /// overrides the caret placement, so the whole text ends up selected, ready to be
        /// overwritten.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as Wpf.Ui.Controls.TextBox).CaretIndex = (sender as Wpf.Ui.Controls.TextBox).Text.Length;
            (sender as Wpf.Ui.Controls.TextBox).SelectAll();
        }

        private void ItemNameSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as Wpf.Ui.Controls.TextBox;
            if (tb != null)
            {
                tb.CaretIndex = tb.Text.Length;
            }
        }

        private void Handlers()
        {
            // Registered for bubbling KeyDown on the whole window. Events already marked handled,
            // such as plain Enter in the quantity box, do not arrive here.
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
        }

        /// <summary>
        /// Forces qnty's current text into its bound source right away, so the model sees the typed
        /// quantity even while focus is still in the box.
        /// </summary>
        private void CommitPurchaseQuantity()
        {
            qnty?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

        }

        private async void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                CommitPurchaseQuantity();
                await this._vm.AddPurchaseReturn();
            }

            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                GetService().ShowSavePurchaseReturn(this._vm);
            }
        }



        /// <summary>
        /// Copies the toggled tax-included flag into the shared inventory settings, then saves
        /// them.
        /// </summary>
        private async void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Models.InvetoryModel._inventorySetting.PurchaseIncl = this._vm.tempData.PurchaseTaxIncl;
            this._vm.SaveSettings();
        }

        /// <summary>
        /// Checks the text as it would read after the keystroke. Example: with text 12 and the 2
        /// selected, typing x gives 1x, which fails double.TryParse and is blocked, while typing 5
        /// gives 15 and passes. Deletions raise no text input, so they are not checked here.
        /// </summary>
        private void DecimalQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = sender as Wpf.Ui.Controls.TextBox;
            if (tb == null) return;

            // Build FULL future text
            string fullText = tb.Text.Remove(
                    tb.SelectionStart,
                    tb.SelectionLength)
                .Insert(tb.SelectionStart, e.Text);

            // Block invalid numeric
            e.Handled = string.IsNullOrEmpty(fullText) || !double.TryParse(fullText, out _);
        }



        /// <summary>
        /// Ctrl+Enter leaves e.Handled false, so the KeyDown still bubbles up to
        /// HandleKeyDownEvent, which commits again and adds the line. Plain Enter is consumed and
        /// moves focus to Discount.
        /// </summary>
        private void Qnty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                CommitPurchaseQuantity();
                return;
            }
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                e.Handled = true;

                Discount?.Focus();

                return;
            }


        }

        /// <summary>
        /// Replays a Tab key press through the input manager so focus moves to the next control,
        /// then selects all the text if the newly focused control is a TextBox.
        /// </summary>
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


        private void SelectAllContant(object sender, RoutedEventArgs e)
        {
            (sender as Wpf.Ui.Controls.TextBox).CaretIndex = (sender as Wpf.Ui.Controls.TextBox).Text.Length;
            (sender as Wpf.Ui.Controls.TextBox).SelectAll();
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this._vm.CancelAdd();
        }
    }
}
