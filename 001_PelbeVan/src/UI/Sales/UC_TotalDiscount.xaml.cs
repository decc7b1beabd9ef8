/*
 * Code-behind for the discount entry: Enter or Tab moves focus to the next control, typed text is
 * filtered by the view model's numeric check, and each box's integer Tag tells SalesDiscountVM
 * which field starts or stops editing.
 */
#pragma warning disable CS0105
using PelbeVan;
#pragma warning restore CS0105

using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI.Sales;

/// <summary>Final amount summary plus discount entry: amount, value, and percent.</summary>
public partial class UC_TotalDiscount : UserControl
{
    public UC_TotalDiscount()
    {
        InitializeComponent();
    }

    private void FocusNext(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Tab)
        {
            // Marking the key handled stops Tab's default navigation, so focus moves only once.
            e.Handled = true;
            TraversalRequest request = new(FocusNavigationDirection.Next);
            (sender as UIElement)?.MoveFocus(request);
        }
    }

    private void NumericOnly(object sender, TextCompositionEventArgs e)
    {
        // Rejects the typed characters when the check reports them invalid.
        e.Handled = SalesDiscountVM.IsInvalidDiscountNumericInput(e.Text);
    }

    private void TextBoxGotFocus(object sender, RoutedEventArgs e)
    {
        // Boxes without an integer Tag are ignored; a Tag of "1" gives index 1.
        if (sender is not FrameworkElement { Tag: string tagStr } || !int.TryParse(tagStr, out int index))
            return;
        if (DataContext is not SalesDiscountVM vm)
            return;
        vm.SetDiscountTextEditing(index, true);
    }

    private void TextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tagStr } || !int.TryParse(tagStr, out int index))
            return;
        if (DataContext is not SalesDiscountVM vm)
            return;
        // Pushes the text to the source before editing ends, so the view model sees the final
        // value.
        BindingOperations.GetBindingExpression((DependencyObject)sender, TextBox.TextProperty)?.UpdateSource();
        vm.SetDiscountTextEditing(index, false);
    }
}
