/*
 * Moves focus forward when plain Enter is pressed in the sales section's fields, leaving
 * Ctrl+Enter untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Purchase;

public partial class UC_EntrySalesSection : UserControl
{
    public UC_EntrySalesSection()
    {
        this.InitializeComponent();
    }

    
    /* MARK Controls Methods */
    private void NextFocus(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;

        e.Handled = true;

        // A DatePicker is advanced by feeding a synthetic Tab through the input system. Other
        // elements move to the next focusable control, and a text box that receives focus has its
        // text selected.
        if (sender is DatePicker)
        {
            var args = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, System.Windows.Input.Key.Tab)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };

            InputManager.Current.ProcessInput(args);
        }
        else
        {
            if (sender is FrameworkElement elem) elem.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            if (Keyboard.FocusedElement is TextBox tb) tb.SelectAll();
        }
    }
}
