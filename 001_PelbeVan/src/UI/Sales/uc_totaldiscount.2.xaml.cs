/*
 * Input handling for discount text boxes backed by a SalesDiscountVM. Enter or Tab moves focus to
 * the next element, and typed text the view model rejects is blocked. Each box's Tag holds an
 * integer that tells the view model which discount field is being edited on focus and finished on
 * blur.
 */
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace PelbeVan.UI.Sales {

public partial class UC_TotalDiscount : System.Windows.Controls.UserControl {
        public UC_TotalDiscount()
        {
            InitializeComponent();
        }
        private void FocusNext(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                // Marking Tab as handled too stops default tab navigation, so both keys move focus
                // the same single step.
                e.Handled = true;
                TraversalRequest traversalReq = new TraversalRequest(FocusNavigationDirection.Next);
                if (sender is UIElement elem) elem.MoveFocus(traversalReq);
            }
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true discards the typed text, so only input the view model
            // accepts reaches the box.
            e.Handled = SalesDiscountVM.IsInvalidDiscountNumericInput(e.Text);
        }

        private void TextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // Boxes without a numeric string Tag are ignored; for example, Tag "2" becomes 2.
            if (element.Tag is not string tagText || !int.TryParse(tagText, out var tag)) return;
            if (DataContext is not SalesDiscountVM vm) return;
            vm.SetDiscountTextEditing(tag, true);
        }

        private void TextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            if (element.Tag is not string tagText || !int.TryParse(tagText, out var tag)) return;
            if (DataContext is not SalesDiscountVM vm) return;
            // The pending text is pushed to the bound source before the editing flag is cleared,
            // so the value is committed first.
            element.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            vm.SetDiscountTextEditing(tag, false);
        }
    }
}
