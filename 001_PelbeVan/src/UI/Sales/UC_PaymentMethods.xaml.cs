/*
 * Drives keyboard focus and selection for the seven payment radio buttons, in the fixed order
 * Cash, Due, Card, UPI, Bank, Wallet, Part. Digit shortcuts count every Visible button, whether
 * enabled or not; focus fallback and Tab cycling use only the Visible, enabled ones. A button is
 * selected by running its Command when CanExecute allows it, otherwise by setting IsChecked. A
 * shortcut to a disabled button shows the same payee or wallet warnings as a click.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Tray.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.UI.Sales;

public partial class UC_PaymentMethods : UserControl
{
    public UC_PaymentMethods()
    {
        InitializeComponent();
        PreviewKeyDown += OnPaymentMethodsPreviewKeyDown;
    }

    public void FocusCashPaymentMethod(bool selectMethod = true)
    {
        FocusPaymentMethod(RbCash, selectMethod);
    }

    /// <summary>
    /// After DataContext is set when opening an existing invoice: focus the method whose saved payment flag is set.
    /// If no flag is set, the first available method is focused.
    /// </summary>
    public void FocusLoadedPaymentMethod(InvPaymentModel invPay, bool selectMethod = false)
    {
        // Flags are checked in this priority, and the first set flag wins; with XCash and XCard
        // both set, Cash is chosen. If none is set, target stays null and the first visible,
        // enabled button is used.
        RadioButton? target = null;
        if (invPay.XCash)
            target = RbCash;
        else if (invPay.XDue)
            target = RbDue;
        else if (invPay.XCard)
            target = RbCard;
        else if (invPay.XUPI)
            target = RbUPI;
        else if (invPay.XBank)
            target = RbBank;
        else if (invPay.XWallet)
            target = RbWallet;
        else if (invPay.XPart)
            target = RbPart;

        FocusPaymentMethod(target, selectMethod);
    }

    public void FocusPaymentMethod(RadioButton? preferred = null, bool selectMethod = true)
    {
        // The preferred button is used only if it is Visible and enabled. Otherwise the first
        // visible, enabled button is taken, and if there is none nothing happens.
        RadioButton? target = preferred is not null
            && preferred.Visibility == Visibility.Visible
            && preferred.IsEnabled
            ? preferred
            : GetVisiblePaymentMethodButtons().FirstOrDefault();

        if (target is null)
            return;

        if (selectMethod)
            SelectPaymentMethod(target);
        else
            FocusOnly(target);
    }

    /// <summary>
    /// Counts the methods switched on in settings, giving 0 to 7, from the flags alone rather than
    /// from the buttons.
    /// </summary>
    public static int GetStackPanelVisiblePaymentMethodCount(BillPaymentMethods payMethods) =>
        (payMethods.Cash ? 1 : 0)
        + (payMethods.Due ? 1 : 0)
        + (payMethods.Card ? 1 : 0)
        + (payMethods.UPI ? 1 : 0)
        + (payMethods.Bank ? 1 : 0)
        + (payMethods.Wallet ? 1 : 0)
        + (payMethods.Part ? 1 : 0);

    /// <summary>Digit keys 1…7 follow buttons visible in settings StackPanel, in fixed order.</summary>
    public bool TrySelectVisiblePaymentMethodByShortcutIndex(int shortcutIndex)
    {
        if (shortcutIndex < 1)
            return false;

        // Slots are 1-based over Visible buttons, including disabled ones. With Cash, Card, UPI
        // and Wallet visible, index 3 selects UPI.
        var visible = GetStackPanelVisiblePaymentMethodButtons().ToList();
        if (shortcutIndex > visible.Count)
            return false;

        var target = visible[shortcutIndex - 1];
        // A disabled target is only focused, and the call counts as handled only when a warning
        // was shown.
        if (!target.IsEnabled)
            return TryHandleDisabledPaymentMethod(target);
        SelectPaymentMethod(target);
        return true;
    }

    /// <summary>When a shortcut targets a disabled method, surface the same validation messages as a direct click.</summary>
    private bool TryHandleDisabledPaymentMethod(RadioButton target)
    {
        FocusOnly(target);
        var pay = (DataContext as InvoiceMainDatas)?.invPay;
        if (pay is null)
            return false;

        var param = target.CommandParameter as string;
        // Due and Wallet need a selected payee, and that check comes before the wallet balance
        // check.
        if ((param == "Due" || param == "Wallet") && !pay.HasPayee)
        {
            MessageBox2.GetService().ShowN("Please Select Customer ", "", 2);
            return true;
        }

        if (param == "Wallet" && pay.walletBalance < 0)
        {
            MessageBox2.GetService().Alert("Wallet balance is negative. You cannot pay using wallet.", "Insufficient Balance", ZendeRix.Constants.MessageType.Warning);
            return true;
        }

        return false;
    }

    private void OnPaymentMethodsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab)
            return;

        // Tab is taken over only while focus is on, or inside, one of the visible, enabled
        // buttons; otherwise normal navigation applies.
        var visible = GetVisiblePaymentMethodButtons().ToList();
        if (visible.Count == 0)
            return;
        if (!visible.Any(IsFocusOnButton))
            return;
        var index = visible.FindIndex(IsFocusOnButton);
        if (index < 0)
            return;

        bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Wraps around both ways. With 3 buttons, Shift+Tab from index 0 gives (0 - 1 + 3) % 3 =
        // 2.
        var nextIndex = backward
            ? (index - 1 + visible.Count) % visible.Count
            : (index + 1) % visible.Count;

        SelectPaymentMethod(visible[nextIndex]);
        // Marks Tab as handled, so it moves between methods instead of leaving the group.
        e.Handled = true;
    }

    private void SelectPaymentMethod(RadioButton target)
    {
        target.Focus();
        Keyboard.Focus(target);
        // An already checked button is only focused, so its command does not run again.
        if (target.IsChecked == true)
            return;

        // Prefers the command so the payment model's own selection logic runs; IsChecked is set
        // directly only when there is no runnable command.
        if (target.Command?.CanExecute(target.CommandParameter) == true)
            target.Command.Execute(target.CommandParameter);
        else
            target.IsChecked = true;
    }

    private static void FocusOnly(RadioButton target) {
        target.Focus();
        Keyboard.Focus(target);
    }

    private static bool IsFocusOnButton(RadioButton rb)
    {
        if (rb.IsKeyboardFocused || rb.IsFocused)
            return true;
        if (Keyboard.FocusedElement is not DependencyObject focusedObj)
            return false;
        // Walks up the visual tree from the focused element, so focus on a part inside the button
        // also counts.
        for (DependencyObject? cur = focusedObj; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur == rb)
                return true;
        }

        return false;
    }

    private IEnumerable<RadioButton> GetVisiblePaymentMethodButtons()
    {
        return GetStackPanelVisiblePaymentMethodButtons().Where(rb => rb.IsEnabled);
    }

    /// <summary>Buttons in StackPanel order that are not Collapsed (settings POS shortcut slots).</summary>
    private IEnumerable<RadioButton> GetStackPanelVisiblePaymentMethodButtons()
    {
        return GetPaymentMethodButtons().Where(rb => rb.Visibility == Visibility.Visible);
    }

    private IEnumerable<RadioButton> GetPaymentMethodButtons()
    {
        // This order sets both the shortcut numbering and the Tab order.
        return new[] { RbCash, RbDue, RbCard, RbUPI, RbBank, RbWallet, RbPart };
    }
}
